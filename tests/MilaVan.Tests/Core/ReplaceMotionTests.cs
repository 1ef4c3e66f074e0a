/*
 * Tests the replacement overlay. ReplaceLayout places the expanded lines from caret boxes or from
 * rows the app reports. ReplaceMotion turns a scene and a progress from 0 to 1 into frames of
 * sprites, with bounds and an overall extent. ReplacePreview loops a timeline for the settings
 * preview. Text width is faked as ten units per character, so every coordinate in the assertions
 * can be counted by hand.
 */
using MilaVan.Core;

namespace MilaVan.Tests.Core;

public class ReplaceMotionTests
{
    /// <summary>
    /// Ten units per UTF-16 character: "Best re" is 70 wide, "Mila" 40.
    /// </summary>
    static double Measure(string text) => text.Length * 10.0;

    /// <summary>"br" typed at x 100 on the row at 100, expanding to two lines, laid out as the overlay does.</summary>
    static ReplaceScene Scene(int? cursor = null) => ReplaceLayout.OnBaseline(
        ReplaceLayout.Place("br", new Expansion("Best regards,\nMila", cursor), Measure, 19,
            new CaretBox(120, 100, 20), null, lineStart: 20)!, 14);

    /// <summary>
    /// Only fully opaque ink text, so faded or tinted copies drawn mid-animation are left out.
    /// </summary>
    static (string, double, double)[] Texts(ReplaceFrame frame) =>
        [.. frame.Sprites.Where(s => s.Part == ReplacePart.Text && s.Paint == ReplacePaint.Ink && s.Opacity >= 1)
            .Select(s => (s.Text, s.X, s.Y))];

    static (double, double)[] Carets(ReplaceFrame frame) =>
        [.. frame.Sprites.Where(s => s.Part == ReplacePart.Caret).Select(s => (s.X, s.Y))];

    [Fact]
    public void ReplacementRestsOnTheBaselineWithTheCaretAtTheCursor()
    {
        var scene = Scene();

        // "br" ends at the caret's x 120, so the first line starts at 120 - 20 = 100. The second
        // line starts at lineStart 20, one row of 20 lower.
        Assert.Equal([("Best regards,", 100.0, 106.0), ("Mila", 20.0, 126.0)], Texts(ReplaceMotion.Resting(scene)));
        // Without a cursor the caret follows the last line: 20 + 40 = 60, two units below the
        // text's y.
        Assert.Equal([(60.0, 128.0)], Carets(ReplaceMotion.Resting(scene)));
        // Cursor 5 falls after "Best " on the first line: 100 + 50 = 150.
        Assert.Equal([(150.0, 108.0)], Carets(ReplaceMotion.Resting(Scene(cursor: 5))));
        Assert.Empty(Carets(ReplaceMotion.Resting(scene, caret: false)));
    }

    /// <summary>
    /// Every selectable animation runs through the theory below.
    /// </summary>
    public static TheoryData<ReplaceAnimation> Animations => [.. ReplaceMotion.Choices];

    [Theory]
    [MemberData(nameof(Animations))]
    public void EachAnimationStartsOnTheAbbreviationAndEndsAtRest(ReplaceAnimation animation)
    {
        var scene = Scene();
        var start = ReplaceMotion.Frame(animation, scene, 0);
        var middle = ReplaceMotion.Frame(animation, scene, 0.5);
        var end = ReplaceMotion.Frame(animation, scene, 1);
        var resting = ReplaceMotion.Resting(scene);

        // At progress 0 the typed abbreviation is visible and no replacement line shows with any
        // width.
        Assert.Contains(start.Sprites, s => s.Text == "br" && s.Opacity > 0);
        Assert.DoesNotContain(start.Sprites, s => scene.Lines.Any(l => l.Text == s.Text) && s.Opacity > 0
            && ReplaceMotion.Bounds(s, scene, start.Blur) is var (left, _, right, _) && right > left);

        // Halfway, the first two sprites are covers, one per line, spanning that line horizontally
        // with the line's own box top and height. No further covers follow.
        Assert.All(middle.Sprites.Take(2).Zip(scene.Lines), pair =>
        {
            var (cover, line) = pair;
            Assert.Equal(ReplacePart.Cover, cover.Part);
            Assert.True(cover.X <= line.X && cover.X + cover.Width >= line.X + line.Width);
            Assert.Equal((line.BoxTop!.Value, line.BoxHeight!.Value), (cover.Y, cover.Height));
        });
        Assert.DoesNotContain(middle.Sprites.Skip(2), s => s.Part == ReplacePart.Cover);

        // The last frame must match the resting frame, so the hand-off to the real text shows no
        // jump.
        Assert.Equal(Texts(resting), Texts(end));
        Assert.Equal(Carets(resting), Carets(end));

        // Every visible sprite of the three frames must lie inside Extent, so an overlay sized to
        // it clips nothing.
        var (l, t, r, b) = ReplaceMotion.Extent(animation, scene);
        foreach (var frame in new[] { start, middle, end })
            foreach (var sprite in frame.Sprites.Where(s => s.Opacity > 0 || s.StrokeOpacity > 0))
            {
                var bounds = ReplaceMotion.Bounds(sprite, scene, frame.Blur);
                Assert.True(bounds.Left >= l && bounds.Top >= t && bounds.Right <= r && bounds.Bottom <= b, $"{sprite}");
            }
    }

    [Fact]
    public void OffDrawsNothingAndSpansTheScene()
    {
        var scene = Scene();

        Assert.Empty(ReplaceMotion.Frame(ReplaceAnimation.Off, scene, 0.5).Sprites);
        // Off draws nothing, yet its extent still equals the scene's bounds.
        Assert.Equal((scene.Left, scene.Top, scene.Right, scene.Bottom), ReplaceMotion.Extent(ReplaceAnimation.Off, scene));
    }

    [Fact]
    public void TypewriterStopsAtAnEnterBreakAndThenShowsTheWhole()
    {
        // With Enter as the line break the typewriter types only up to the break.
        var scene = Scene() with { LineBreak = TypedLineBreak.Enter };

        // Halfway, seven characters are typed and the caret sits after them at 100 + 70 = 170.
        Assert.Equal([("Best re", 100.0, 106.0)], Texts(ReplaceMotion.Frame(ReplaceAnimation.Typewriter, scene, 0.5)));
        Assert.Equal([(170.0, 108.0)], Carets(ReplaceMotion.Frame(ReplaceAnimation.Typewriter, scene, 0.5)));
        // By 0.86 the whole resting text shows.
        Assert.Equal(Texts(ReplaceMotion.Resting(scene)), Texts(ReplaceMotion.Frame(ReplaceAnimation.Typewriter, scene, 0.86)));

        // Enter holds the CRLF and everything after it untyped. ShiftEnter types the CRLF as one
        // unit. A combining accent stays with its base letter.
        Assert.Equal(("a|b", "\r\ncd"), Split("ab\r\ncd", TypedLineBreak.Enter));
        Assert.Equal(("a|b|\r\n|c", ""), Split("ab\r\nc", TypedLineBreak.ShiftEnter));
        Assert.Equal(("e\u0301|x", ""), Split("e\u0301x", TypedLineBreak.ShiftEnter));
        // After 300 typed units the rest ("yz") is held and shown at once.
        Assert.Equal("yz", ReplaceMotion.TypewriterSplit(new string('x', 300) + "yz").Held);

        static (string, string) Split(string text, TypedLineBreak lineBreak) =>
            ReplaceMotion.TypewriterSplit(text, lineBreak) is var (typed, held) ? (string.Join("|", typed), held) : default;
    }

    [Fact]
    public void BoundsTakeInStrokeBlurAndClip()
    {
        var scene = Scene();
        var ring = new ReplaceSprite(ReplacePart.Ellipse, ReplacePaint.Violet, 1) { X = 50, Y = 50, Width = 10, Height = 5, Stroke = 2, Blurred = true };
        var text = new ReplaceSprite(ReplacePart.Text, ReplacePaint.Ink, 1) { Text = "abc", X = 10, Y = 0, Size = 2, SquashY = 0.5 };

        // The ring grows 10 past Width 10 and Height 5 on each side from the stroke and the blur
        // of 3: 50 ± 20 and 50 ± 15.
        Assert.Equal((30.0, 35.0, 70.0, 65.0), ReplaceMotion.Bounds(ring, scene, 3));
        // Size 2 doubles the text width, 3 characters × 10 × 2 = 60, ending at 70. The height
        // comes from the font size 19 times 1.4.
        Assert.Equal((10.0, 0.0, 70.0, 19 * 1.4), ReplaceMotion.Bounds(text, scene, 3));
        Assert.Equal((10.0, 0.0, 10.0, 19 * 1.4), ReplaceMotion.Bounds(text with { ClipRight = 5 }, scene, 3));
        Assert.Equal((10.0, 0.0, 88.0, 19 * 1.4), ReplaceMotion.Bounds(text with { Mono = true }, scene, 3));
        // A line's bounds order its ends and pad by half the stroke: x from -1 to 21, y from 4 to
        // 11. It is not blurred, so the blur of 3 adds nothing.
        Assert.Equal((-1.0, 4.0, 21.0, 11.0), ReplaceMotion.Bounds(
            new ReplaceSprite(ReplacePart.Line, ReplacePaint.Violet, 1) { X = 20, Y = 5, X2 = 0, Y2 = 10, Stroke = 2 }, scene, 3));
    }

    [Fact]
    public void PlaceFollowsTheCaretSeenAfterAndBefore()
    {
        var text = new Expansion("ab\ncd", 4);

        var scene = ReplaceLayout.Place("xy", text, Measure, 19, new CaretBox(250, 101, 20), new CaretBox(300, 120, 20))!;

        // "ab" starts at 250 - 20 = 230. "cd" starts at 300 - 10 = 290, so its first character
        // ends at the second caret. Rows come from the second box: 120, and one row of 20 above
        // it.
        Assert.Equal([("ab", 230.0, 100.0), ("cd", 290.0, 120.0)], scene.Lines.Select(l => (l.Text, l.X, l.Y)));
        Assert.Equal((230.0, 1, 1), (scene.AbbreviationX, scene.CursorLine, scene.CursorColumn));
        // With the first box on an unrelated row, both the abbreviation and the first line take x
        // 290 from the second box.
        var elsewhere = ReplaceLayout.Place("xy", text, Measure, 19, new CaretBox(250, 60, 20), new CaretBox(300, 120, 20))!;
        Assert.Equal((290.0, 290.0), (elsewhere.AbbreviationX, elsewhere.Lines[0].X));
        // With no caret boxes there is no scene.
        Assert.Null(ReplaceLayout.Place("xy", text, Measure, 19, null, null));
    }

    [Fact]
    public void BoxedUsesTheAppsOwnRowsOrNothing()
    {
        var text = new Expansion("ab\n", null);

        // Each row is x, top and height. The empty last line of "ab\n" gets a row of its own, with
        // zero width.
        var scene = ReplaceLayout.Boxed("x", 5, text, Measure, 19, [(10, 100, 20), (5, 124, 20)], 14)!;

        // Baseline 14 in a row of 20 puts text 6 below each row top: 106 and 130.
        Assert.Equal([("ab", 10.0, 106.0, 20.0), ("", 5.0, 130.0, 0.0)], scene.Lines.Select(l => (l.Text, l.X, l.Y, l.Width)));
        // Line height is the row spacing 124 - 100 = 24; no cursor gives line -1.
        Assert.Equal((24.0, -1), (scene.LineHeight, scene.CursorLine));
        // With a single row the line height is that row's height, 20.
        Assert.Equal(20, ReplaceLayout.Boxed("x", 5, new Expansion("ab", null), Measure, 19, [(10, 100, 20)], 14)!.LineHeight);
        // Fewer rows than lines gives no scene.
        Assert.Null(ReplaceLayout.Boxed("x", 5, text, Measure, 19, [(10, 100, 20)], 14));
    }

    [Fact]
    public void SettingsIdsAndReducedMotion()
    {
        // Every animation round-trips through its id, while the capitalised enum name "Glide" is
        // not an id.
        Assert.All(Enum.GetValues<ReplaceAnimation>(), a => Assert.Equal(a, ReplaceMotion.FromId(ReplaceMotion.Id(a))));
        Assert.Null(ReplaceMotion.FromId("Glide"));
        Assert.Equal(ReplaceAnimation.Off, ReplaceMotion.Parse(null));
        Assert.Equal(TypedLineBreak.Enter, ReplaceMotion.ParseLineBreak(ReplaceMotion.Id(TypedLineBreak.Enter)));
        // An unknown line-break id falls back to ShiftEnter.
        Assert.Equal(TypedLineBreak.ShiftEnter, ReplaceMotion.ParseLineBreak("enter"));
        // Passing false turns Glide off but keeps Typewriter.
        Assert.Equal(ReplaceAnimation.Off, ReplaceMotion.Effective(ReplaceAnimation.Glide, false));
        Assert.Equal(ReplaceAnimation.Typewriter, ReplaceMotion.Effective(ReplaceAnimation.Typewriter, false));
        // Among these three, only Pop draws in the overlay.
        Assert.Equal([ReplaceAnimation.Pop], new[] { ReplaceAnimation.Off, ReplaceAnimation.Typewriter, ReplaceAnimation.Pop }
            .Where(ReplaceMotion.UsesOverlay));
    }

    [Fact]
    public void EasingsReachBothEndsAndBackOutOvershoots()
    {
        // NaN eases to 0, so a bad progress value never breaks a frame.
        Assert.Equal((0.0, 1.0, 0.0), (ReplaceMotion.EaseInOut(0), ReplaceMotion.EaseInOut(1), ReplaceMotion.EaseInOut(double.NaN)));
        Assert.Equal(0, ReplaceMotion.BackOut(0), 9);
        Assert.Equal(1, ReplaceMotion.BackOut(1), 9);
        // BackOut passes 1 before settling, so sprites overshoot.
        Assert.True(ReplaceMotion.BackOut(0.7) > 1);
        // An empty segment yields 0, and EaseOut clamps input above 1.
        Assert.Equal((0.0, 1.0), (ReplaceMotion.Seg(1, 1, 1), ReplaceMotion.EaseOut(2)));
    }

    [Theory]
    [InlineData(0.2, 0, false, -1, false, 0)]     // before typing
    [InlineData(0.6, 2, true, -1, false, 0)]      // typing, one character each 0.133 s
    [InlineData(0.9, 3, true, -1, false, 0)]      // typed, waiting
    [InlineData(1.5, 3, false, 0.5, false, 0)]    // the effect, half way
    [InlineData(1.975, 3, true, -1, true, 0.5)]   // the result fading in
    [InlineData(3.3, 0, false, -1, false, 0)]     // the next loop
    [InlineData(-1, 0, false, -1, false, 0)]
    public void PreviewLoopsThroughTypingEffectAndResult(double seconds, int characters, bool caret, double effect, bool done, double fade)
    {
        // A Glide preview typing 3 characters. The rows trace typing, waiting, the effect, the
        // fade-in, the next loop from 3.3 s, and negative time treated as the start.
        var moment = ReplacePreview.At(seconds, ReplaceAnimation.Glide, 3);

        Assert.Equal((characters, caret, done), (moment.Characters, moment.Caret, moment.Done));
        Assert.Equal(effect, moment.Effect ?? -1, 9);
        Assert.Equal(fade, moment.Fade, 9);
    }
}
