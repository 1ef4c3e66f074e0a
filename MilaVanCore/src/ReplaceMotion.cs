using System.Globalization;

namespace MilaVan.Core;

/// <summary>
/// Per-frame geometry of the replace animations: what you typed becomes what it expands to.
/// The frame is rebuilt from the scene at each instant, so scrubbing is free; nothing
/// measures or touches the screen.
/// </summary>
public static class ReplaceMotion
{
    public const double CrossfadeSeconds = 0.15;

    /// <summary>The most text elements the typewriter types.</summary>
    public const int TypewriterLimit = 300;

    /// <summary>The glyphs the decode animation scrambles through.</summary>
    public const string DecodeGlyphs = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789#%&@*+=<>/";

    /// <summary>The accent violet: lighter in the dark theme, deeper in the light one.</summary>
    public static (byte Red, byte Green, byte Blue) Violet(bool dark) => dark ? ((byte)0x9A, (byte)0x7F, (byte)0xFF) : ((byte)0x7C, (byte)0x5C, (byte)0xFF);

    /// <summary>The caret's blue, the same in both themes.</summary>
    public static (byte Red, byte Green, byte Blue) CaretBlue => (0x28, 0x6E, 0xFF);

    /// <summary>How long each animation plays, in seconds.</summary>
    public static double Duration(ReplaceAnimation animation) => animation switch
    {
        ReplaceAnimation.Glide => 0.8,
        ReplaceAnimation.Typewriter => 0.9,
        ReplaceAnimation.Pill => 0.9,
        ReplaceAnimation.Sweep => 0.9,
        ReplaceAnimation.Pop => 0.85,
        ReplaceAnimation.Unfold => 0.85,
        ReplaceAnimation.Decode => 0.95,
        ReplaceAnimation.Focus => 0.8,
        ReplaceAnimation.SlideIn => 0.85,
        ReplaceAnimation.Bubble => 0.9,
        _ => 0,
    };

    /// <summary>The animation's settings id.</summary>
    public static string Id(ReplaceAnimation animation) => animation switch
    {
        ReplaceAnimation.Glide => "glide",
        ReplaceAnimation.Typewriter => "typewriter",
        ReplaceAnimation.Pill => "pill",
        ReplaceAnimation.Sweep => "sweep",
        ReplaceAnimation.Pop => "pop",
        ReplaceAnimation.Unfold => "unfold",
        ReplaceAnimation.Decode => "decode",
        ReplaceAnimation.Focus => "focus",
        ReplaceAnimation.SlideIn => "slide_in",
        ReplaceAnimation.Bubble => "bubble",
        _ => "off",
    };

    /// <summary>
    /// The animation a settings id names, or null when none matches, including for "off".
    /// </summary>
    public static ReplaceAnimation? FromId(string? id)
    {
        foreach (var animation in Enum.GetValues<ReplaceAnimation>())
        {
            // Ids are compared by exact, case-sensitive match; a null id matches none and returns
            // null.
            if (Id(animation) == id)
            {
                return animation;
            }
        }
        return null;
    }

    /// <summary>The animation named by a settings id; an id that names none reads as the default.</summary>
    public static ReplaceAnimation Parse(string? id) =>
        FromId(id) ?? default;

    /// <summary>
    /// The animation that will actually play: with animation effects off only the typewriter
    /// still plays, everything else becomes <see cref="ReplaceAnimation.Off" />.
    /// </summary>
    public static ReplaceAnimation Effective(ReplaceAnimation chosen, bool animationEffects) =>
        !animationEffects && chosen != ReplaceAnimation.Typewriter ? ReplaceAnimation.Off : chosen;

    /// <summary>Whether the animation draws an overlay: all but Off and the typewriter do.</summary>
    public static bool UsesOverlay(ReplaceAnimation animation) =>
        animation is not (ReplaceAnimation.Off or ReplaceAnimation.Typewriter);

    /// <summary>An S-curve that starts and ends at rest, reaching both ends exactly.</summary>
    public static double EaseInOut(double t) =>
        (t = Clamp01(t)) * t * (3 - 2 * t);

    /// <summary>Overshoots its target and settles.</summary>
    public static double BackOut(double t, double overshoot = 1.4)
    {
        // Shifting t to t - 1 puts the curve's rest point at t = 1: at t = 0 it gives 1 -
        // (overshoot + 1) + overshoot = 0, and at t = 1 exactly 1, so only the middle overshoots.
        t = Clamp01(t) - 1;
        return 1 + (overshoot + 1) * t * t * t + overshoot * t * t;
    }

    /// <summary>
    /// A cubic ease-out that starts fast and lands at rest on 1.
    /// </summary>
    public static double EaseOut(double t)
    {
        t = Clamp01(t);
        return 1 - Math.Pow(1 - t, 3);
    }

    /// <summary>How far <paramref name="t" /> is between start and end, clamped to 0..1.</summary>
    public static double Seg(double t, double start, double end) => Clamp01((t - start) / (end - start));

    /// <summary>
    /// NaN becomes 0 so a zero-length segment in Seg (0/0) or a NaN input reads as the start rather
    /// than spreading NaN through a frame.
    /// </summary>
    private static double Clamp01(double value) => double.IsNaN(value) ? 0 : Math.Clamp(value, 0, 1);

    /// <summary>
    /// The replacement's text elements, in reading order: what the decode animation
    /// reveals in turn. One per user-perceived character (combining marks and ZWJ sequences
    /// stay with their base), counted by the Unicode rules the platform counts by.
    /// </summary>
    public static string[] Characters(string text)
    {
        var elements = new List<string>(text.Length);
        var cursor = StringInfo.GetTextElementEnumerator(text);
        while (cursor.MoveNext())
        {
            elements.Add((string)cursor.Current);
        }

        return elements.ToArray();
    }

    /// <summary>
    /// How many of the <paramref name="count" /> elements have been typed
    /// <paramref name="seconds" /> into the typewriter's round.
    /// </summary>
    public static int TypewriterTyped(int count, double seconds) =>
        (int)(count * EaseInOut(Seg(seconds / Duration(ReplaceAnimation.Typewriter), 0.05, 0.85)));

    /// <summary>
    /// The elements the typewriter types: at most <see cref="TypewriterLimit" />, stopping at
    /// the first line break when breaks are typed as Enter. <c>Held</c> is the rest of the
    /// text, which is never typed.
    /// </summary>
    public static (string[] Typed, string Held) TypewriterSplit(string text, TypedLineBreak lineBreak = TypedLineBreak.ShiftEnter)
    {
        string[] elements = Characters(text);
        // A text with more than TypewriterLimit elements leaves the rest in Held; with Enter line
        // breaks, counting also stops before the first break, which itself goes to Held.
        int count = Math.Min(elements.Length, TypewriterLimit);
        if (lineBreak == TypedLineBreak.Enter)
        {
            for (int index = 0; index < count; index++)
            {
                if (IsLineBreak(elements[index]))
                {
                    count = index;
                    break;
                }
            }
        }

        int typedLength = 0;
        for (int index = 0; index < count; index++)
        {
            typedLength += elements[index].Length;
        }

        // typedLength counts UTF-16 units, not elements, so Held is cut at the exact string offset
        // where the typed elements stop, even across surrogate pairs and combining marks.
        return (Typed: elements[..count], Held: text[typedLength..]);
    }

    /// <summary>Whether a text element is a line break: LF, CRLF or CR.</summary>
    public static bool IsLineBreak(string character) => character is "\n" or "\r\n" or "\r";

    /// <summary>The settings id of a line-break choice.</summary>
    public static string Id(TypedLineBreak lineBreak) =>
        lineBreak == TypedLineBreak.Enter ? "return" : "shift_return";

    /// <summary>
    /// Any id but Enter's, including unknown ones, reads as ShiftEnter.
    /// </summary>
    public static TypedLineBreak ParseLineBreak(string id) =>
        id == Id(TypedLineBreak.Enter) ? TypedLineBreak.Enter : TypedLineBreak.ShiftEnter;

    private static (double Angle, double Far, double Radius)[] MakeSparks()
    {
        // The fixed seed makes the spark burst the same on every run, so Extent and every frame
        // agree on where the sparks fly.
        PythonRandom random = new(4);
        var sparks = new (double Angle, double Far, double Radius)[22];
        for (int index = 0; index < sparks.Length; index++)
        {
            // Angles span 0 to about 2π, distances 30 to 90 and radii 2 to 4, all in unscaled
            // units that the pop multiplies by the scene scale.
            sparks[index] = (random.Uniform(0, 6.28), random.Uniform(30, 90), random.Uniform(2, 4));
        }

        return sparks;
    }

    /// <summary>
    /// The whole frame of <paramref name="animation" /> at progress <paramref name="t" />
    /// (0..1), in the scene's coordinates.
    /// </summary>
    public static ReplaceFrame Frame(ReplaceAnimation animation, ReplaceScene scene, double t)
    {
        if (animation == ReplaceAnimation.Off)
        {
            return ReplaceFrame.Empty;
        }

        // Progress is clamped here, so any t, even NaN, yields a frame between start and end.
        t = Clamp01(t);
        var builder = new Builder(scene);
        // Covers go in first so everything after draws over the background they lay down.
        builder.Covers();
        switch (animation)
        {
            case ReplaceAnimation.Glide:
                builder.Glide(t);
                break;
            case ReplaceAnimation.Typewriter:
                builder.Typewriter(t);
                break;
            case ReplaceAnimation.Pill:
                builder.Pill(t);
                break;
            case ReplaceAnimation.Sweep:
                builder.Sweep(t);
                break;
            case ReplaceAnimation.Pop:
                builder.Pop(t);
                break;
            case ReplaceAnimation.Unfold:
                builder.Unfold(t);
                break;
            case ReplaceAnimation.Decode:
                builder.Decode(t);
                break;
            case ReplaceAnimation.Focus:
                builder.Focus(t);
                break;
            case ReplaceAnimation.SlideIn:
                builder.SlideIn(t);
                break;
            case ReplaceAnimation.Bubble:
                builder.Bubble(t);
                break;
        }

        return new ReplaceFrame(builder.Sprites, builder.Blur);
    }

    /// <summary>
    /// The part of a frame carried into a handoff: only its boxes, ellipses and lines, with
    /// the frame's blur.
    /// </summary>
    public static ReplaceFrame HandOff(ReplaceFrame frame) => new ReplaceFrame(
        frame.Sprites.Where(s => s.Part is
            ReplacePart.Box or ReplacePart.Ellipse or ReplacePart.Line).ToArray(),
        frame.Blur);

    /// <summary>
    /// The resting frame: every line in place, and the caret at the cursor unless
    /// <paramref name="caret" /> is false.
    /// </summary>
    public static ReplaceFrame Resting(ReplaceScene scene, bool caret = true)
    {
        var builder = new Builder(scene);
        for (int index = 0; index < scene.Lines.Count; index++)
        {
            builder.Line(index, 1);
        }

        if (caret)
        {
            builder.EndCaret();
        }

        return new ReplaceFrame(builder.Sprites);
    }

    /// <summary>
    /// The area a sprite covers, half its stroke and its blur halo included, as
    /// left/top/right/bottom.
    /// </summary>
    public static (double Left, double Top, double Right, double Bottom) Bounds(
        ReplaceSprite sprite, ReplaceScene scene, double blur)
    {
        // Half the stroke lies outside the nominal edge; a blurred sprite spreads about three
        // sigmas further.
        double halo = sprite.Stroke / 2 + (sprite.Blurred ? 3 * blur : 0);
        (double Left, double Top, double Right, double Bottom) nominal = sprite.Part switch
        {
            ReplacePart.Text => (sprite.X, sprite.Y,
                sprite.X + (sprite.Text.Length == 0 ? 0 : scene.Measure(sprite.Text))
                    * sprite.Size * (sprite.Mono ? 1.3 : 1),
                sprite.Y + scene.FontSize * 1.4 * sprite.Size * sprite.SquashY),
            ReplacePart.Ellipse => (sprite.X - sprite.Width, sprite.Y - sprite.Height,
                sprite.X + sprite.Width, sprite.Y + sprite.Height),
            ReplacePart.Line => (Math.Min(sprite.X, sprite.X2), Math.Min(sprite.Y, sprite.Y2),
                Math.Max(sprite.X, sprite.X2), Math.Max(sprite.Y, sprite.Y2)),
            _ => (sprite.X, sprite.Y, sprite.X + sprite.Width, sprite.Y + sprite.Height),
        };
        (double left, double top, double right, double bottom) = nominal;
        // A right clip never pulls the right edge past the left one, so a clip left of the text
        // gives zero width rather than a negative box.
        if (sprite.Part == ReplacePart.Text && sprite.ClipRight is double clip)
        {
            right = Math.Min(right, Math.Max(left, clip));
        }

        return (left - halo, top - halo, right + halo, bottom + halo);
    }

    /// <summary>Whatever the animation ever draws, across its whole round.</summary>
    public static (double Left, double Top, double Right, double Bottom) Extent(
        ReplaceAnimation animation, ReplaceScene scene)
    {
        // The round is sampled at 61 evenly spaced instants, 0 to 1 inclusive; anything drawn only
        // between two samples is not counted.
        const int steps = 60;
        double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;
        for (int index = 0; index <= steps; index++)
        {
            ReplaceFrame frame = Frame(animation, scene, (double)index / steps);
            foreach (ReplaceSprite sprite in frame.Sprites)
            {
                // Sprites with neither fill nor stroke visible are skipped so they do not widen
                // the extent.
                if (sprite.Opacity <= 0 && sprite.StrokeOpacity <= 0)
                {
                    continue;
                }

                (double l, double t, double r, double b) = Bounds(sprite, scene, frame.Blur);
                left = Math.Min(left, l);
                top = Math.Min(top, t);
                right = Math.Max(right, r);
                bottom = Math.Max(bottom, b);
            }
        }

        // If no sprite was ever visible, left stays at double.MaxValue and exceeds right, and the
        // scene's own box is returned instead.
        return left > right
            ? (scene.Left, scene.Top, scene.Right, scene.Bottom)
            : (left, top, right, bottom);
    }

    /// <summary>The animations a user can choose from, in menu order.</summary>
    public static IReadOnlyList<ReplaceAnimation> Choices { get; } =
    [
        ReplaceAnimation.Glide,
        ReplaceAnimation.Typewriter,
        ReplaceAnimation.Pill,
        ReplaceAnimation.Sweep,
        ReplaceAnimation.Pop,
        ReplaceAnimation.Unfold,
        ReplaceAnimation.Decode,
        ReplaceAnimation.Focus,
        ReplaceAnimation.SlideIn,
        ReplaceAnimation.Bubble,
    ];

    /// <summary>The pop's spark burst: direction, distance and radius of each spark.</summary>
    public static IReadOnlyList<(double Angle, double Far, double Radius)> Sparks { get; } = MakeSparks();

    /// <summary>Collects one frame's sprites in scene coordinates.</summary>
    private sealed class Builder
    {
        private readonly ReplaceScene scene;
        public readonly List<ReplaceSprite> Sprites;

        /// <summary>The frame's blur sigma, applied to its blurred sprites.</summary>
        public double Blur;

        private readonly double k;
        private readonly int n;

        public Builder(ReplaceScene scene)
        {
            this.scene = scene;
            Sprites = new List<ReplaceSprite>(48);
            k = scene.Scale;
            n = scene.Lines.Count;
        }

        private void Add(ReplaceSprite sprite) => Sprites.Add(sprite);

        /// <summary>
        /// Each line follows the one above it by <paramref name="step" /> seconds; past four
        /// lines the step shrinks so the last line starts when the fourth would have.
        /// </summary>
        private double Stagger(double step) => n > 4 ? step * 3 / (n - 1) : step;

        /// <summary>
        /// The band is at least 40 scaled units wide, so it still shows on a very narrow scene.
        /// </summary>
        private double Band => Math.Max(scene.Width * 1.4, 40 * k);

        /// <summary>
        /// A background cover behind every line (and, on the first, the abbreviation),
        /// reaching a little past the line's end.
        /// </summary>
        public void Covers()
        {
            // The cover reaches a little past the line's end by about a third of the font size
            // plus 4 scaled units.
            double dot = 0.3 * scene.FontSize + 4 * k;
            for (int index = 0; index < n; index++)
            {
                SceneLine line = scene.Lines[index];
                // Only the first line also covers the abbreviation, which sits on that line and
                // may start before or end after it.
                double left = index == 0 ? Math.Min(line.X, scene.AbbreviationX) : line.X;
                double right = Math.Max(line.X + line.Width,
                    index == 0 ? scene.AbbreviationX + scene.AbbreviationWidth : 0);
                // A line's own box, when given, overrides the plain line top and height.
                double top = line.BoxTop ?? line.Y, height = line.BoxHeight ?? scene.LineHeight;
                Add(new ReplaceSprite(ReplacePart.Cover, ReplacePaint.Background, 1)
                {
                    X = left - 2 * k,
                    Y = top,
                    Width = right - left + dot + 2 * k,
                    Height = height,
                });
            }
        }

        private void Abbreviation(double opacity, double mix = 0)
        {
            if (opacity <= 0 || scene.Abbreviation.Length == 0)
            {
                return;
            }

            Add(new ReplaceSprite(ReplacePart.Text, ReplacePaint.Ink, opacity)
            {
                Text = scene.Abbreviation,
                X = scene.AbbreviationX,
                Y = scene.Top,
                Mix = mix,
            });
        }

        /// <summary>Line <paramref name="i" /> as it stands, optionally lifted, faded and cut off at a scene-x clip.</summary>
        public void Line(int i, double opacity, double dx = 0, double dy = 0, double? clip = null)
        {
            SceneLine line = scene.Lines[i];
            if (opacity <= 0 || line.Text.Length == 0)
            {
                return;
            }

            Add(new ReplaceSprite(ReplacePart.Text, ReplacePaint.Ink, opacity)
            {
                Text = line.Text, X = line.X + dx, Y = line.Y + dy, ClipRight = clip,
            });
        }

        public void EndCaret()
        {
            // A cursor line of -1 is after the last character: the end of the last line.
            SceneLine line = scene.CursorLine < 0 ? scene.Lines[^1] : scene.Lines[scene.CursorLine];
            int column = scene.CursorLine < 0 ? line.Text.Length : scene.CursorColumn;
            // A cursor at column 0 skips Measure, so an empty prefix is never measured.
            double width = line.X + (column == 0 ? 0 : scene.Measure(line.Text[..column]));
            Caret(width, line.Y);
        }

        private void Caret(double x, double y) => Add(new ReplaceSprite(ReplacePart.Caret, ReplacePaint.Caret, 1)
            { X = x, Y = y + 2 * k, Width = 2 * k, Height = 22 * k });

        /// <summary>Each line fades in and glides <c>10 px</c> into place, one after the other.</summary>
        public void Glide(double t)
        {
            if (t < CrossfadeSeconds)
            {
                Abbreviation(1);
            }

            double step = Stagger(0.08);
            for (int index = 0; index < n; index++)
            {
                double shown = EaseOut(Seg(t, CrossfadeSeconds + index * step, 0.4 + index * step));
                // The first line is shown fully as soon as the abbreviation goes, so the first
                // line's spot is never left blank in the crossfade.
                Line(index, index == 0 && t >= CrossfadeSeconds ? 1 : shown, 0, 10 * k * (1 - shown));
            }

            if (t > 0.75)
            {
                EndCaret();
            }
        }

        /// <summary>
        /// The replacement is typed out element by element, with the caret at the typed end.
        /// When part of the text is held back, the whole replacement appears at once as soon
        /// as the typing is done.
        /// </summary>
        public void Typewriter(double t)
        {
            (string[] typed, string held) = TypewriterSplit(string.Join("\n", scene.Lines.Select(l => l.Text)), scene.LineBreak);
            int count = typed.Length;
            int shown = (int)(count * EaseInOut(Seg(t, 0.05, 0.85)));

            // When part of the text is held back, the scene is shown whole at the end of typing
            // instead of only the typed part, so the round never stops on a partial replacement.
            if (held.Length > 0 && shown >= count)
            {
                // With nothing typed at all, shown >= count holds from the start, so the whole
                // replacement is shown once typing would have begun (0.05) rather than waiting for
                // its end.
                if (t >= (count == 0 ? 0.05 : 0.85))
                {
                    for (int index = 0; index < n; index++)
                    {
                        Line(index, 1);
                    }

                    EndCaret();
                    return;
                }
            }

            // Typed elements are joined and split again on '\n' so each piece lands on its scene
            // line; an element that is "\r\n" still splits here, leaving a trailing '\r' on that
            // piece.
            string[] lines = string.Concat(typed[..shown]).Split('\n');
            for (int index = 0; index < lines.Length && index < n; index++)
            {
                SceneLine line = scene.Lines[index];
                if (lines[index].Length > 0)
                {
                    Add(new ReplaceSprite(ReplacePart.Text, ReplacePaint.Ink, 1)
                    {
                        Text = lines[index], X = line.X, Y = line.Y,
                    });
                }
            }

            if (t < 0.05)
            {
                Abbreviation(1);
            }

            // lines always holds at least one entry because Split never returns an empty array, so
            // the index is never below zero; Math.Min keeps it within the scene when the typed
            // text has more breaks than lines.
            SceneLine active = scene.Lines[Math.Min(lines.Length, n) - 1];
            Caret(active.X + (lines[^1].Length == 0 ? 0 : scene.Measure(lines[^1])), active.Y);
        }

        /// <summary>A violet pill grows around the abbreviation, then bounces out to frame the expansion.</summary>
        public void Pill(double t)
        {
            double small = scene.AbbreviationWidth + 16 * k, smallHeight = scene.LineHeight;
            double full = scene.Width + 24 * k, fullHeight = n * scene.LineHeight + 8 * k;
            double left = scene.AbbreviationX - 8 * k, right = scene.Left - 8 * k, top = scene.Top - 2 * k;

            if (t < 0.2)
            {
                // Over the first fifth of the round the pill only grows around the abbreviation
                // and tints it; no expansion is drawn yet.
                double grow = EaseOut(t / 0.2);
                Add(new ReplaceSprite(ReplacePart.Box, ReplacePaint.Violet, Alpha(60 * grow))
                {
                    X = left, Y = top, Width = small, Height = smallHeight, Corner = 10 * k,
                    Stroke = 2 * k, StrokeOpacity = Alpha(255 * grow),
                });
                Abbreviation(1, grow);
                return;
            }

            // bounce may exceed 1 briefly, so the pill overshoots its full size before settling.
            double bounce = BackOut(Seg(t, 0.2, 0.6), 0.6), fade = 1 - Seg(t, 0.7, 1.0);
            double x = left + (right - left) * bounce, width = small + (full - small) * bounce;
            double height = smallHeight + (fullHeight - smallHeight) * bounce;
            // The pill's fill never fades below 8 of 255, so a faint frame stays until the end.
            Add(new ReplaceSprite(ReplacePart.Box, ReplacePaint.Violet, Alpha(40 * fade + 8))
            {
                X = x, Y = top, Width = width, Height = height, Corner = 12 * k,
                Stroke = 2 * k, StrokeOpacity = Alpha(200 * fade),
            });

            double step = Stagger(0.05);
            // Text is clipped to the pill's current inner edge and bottom, so lines appear only as
            // the pill uncovers them.
            double clip = x + width - 6 * k, clipBottom = top + height;
            for (int index = 0; index < n; index++)
            {
                SceneLine line = scene.Lines[index];
                double shown = index == 0 ? 1 : EaseOut(Seg(t, 0.2 + index * step, 0.35 + index * step));
                if (shown > 0 && line.Text.Length > 0)
                {
                    Add(new ReplaceSprite(ReplacePart.Text, ReplacePaint.Ink, shown)
                    {
                        Text = line.Text, X = line.X, Y = line.Y,
                        ClipRight = clip, ClipBottom = clipBottom,
                    });
                }
            }

            if (t > 0.85)
            {
                EndCaret();
            }
        }

        /// <summary>A blurred violet band sweeps across, uncovering the expansion and wiping the abbreviation away.</summary>
        public void Sweep(double t)
        {
            double start = scene.Left - 30 * k, end = scene.Right + 90 * k;
            double x = start + (end - start) * EaseInOut(Seg(t, 0.1, 0.75));

            // The abbreviation is only drawn while the band has not passed its right end; its left
            // clip at x wipes it away behind the band.
            if (scene.Abbreviation.Length > 0 && x < scene.AbbreviationX + scene.AbbreviationWidth)
            {
                Add(new ReplaceSprite(ReplacePart.Text, ReplacePaint.Ink, 1)
                {
                    Text = scene.Abbreviation, X = scene.AbbreviationX, Y = scene.Top, ClipLeft = x,
                });
            }

            for (int index = 0; index < n; index++)
            {
                // Each line is clipped at the band's x, so the expansion shows only where the band
                // has already passed.
                Line(index, 1, 0, 0, x);
            }

            if (t < 0.85)
            {
                double height = n * scene.LineHeight + 4 * k;
                Add(new ReplaceSprite(ReplacePart.Box, ReplacePaint.Violet, Alpha(200))
                    { X = x - 6 * k, Y = scene.Top - 4 * k, Width = 12 * k, Height = height, Blurred = true });
                Blur = 8 * k;
                double trailing = scene.Left - 4 * k;
                Add(new ReplaceSprite(ReplacePart.Box, ReplacePaint.Violet, Alpha(40 * (1 - Seg(t, 0.6, 0.95))))
                    { X = trailing, Y = scene.Top - 4 * k, Width = Math.Max(0, x - trailing), Height = height });
            }

            if (t > 0.8)
            {
                EndCaret();
            }
        }

        /// <summary>The abbreviation pops and fades in a burst of sparks; the lines bounce up into place.</summary>
        public void Pop(double t)
        {
            double cx = scene.AbbreviationX + 20 * k, cy = scene.Top + 12 * k;

            if (scene.Abbreviation.Length > 0)
            {
                double progress = Math.Min(1, t / 0.25);
                double size = 1 + 0.5 * Math.Sin(progress * Math.PI);
                // The abbreviation's alpha is the larger of a fade over its first quarter and a
                // drop over 0.2 to 0.26, so it is gone once both reach zero.
                double alpha = Math.Max(Alpha(255 * (1 - progress)), 1 - Math.Min(1, Seg(t, 0.2, 0.32) * 2));
                if (alpha > 0)
                {
                    Add(new ReplaceSprite(ReplacePart.Text, ReplacePaint.Violet, alpha)
                    {
                        Text = scene.Abbreviation, X = cx - scene.AbbreviationWidth * size / 2,
                        Y = cy - 12 * k * size, Size = size,
                    });
                }
            }

            if (t > 0.08 && t < 0.6)
            {
                double progress = Seg(t, 0.08, 0.6);
                double alpha = Alpha(255 * (1 - progress));
                // Every spark is drawn twice, blurred then sharp, giving each a soft glow under a
                // crisp dot.
                foreach (bool blurred in new[] { true, false })
                {
                    foreach ((double angle, double far, double radius) in Sparks)
                    {
                        double d = far * k * EaseOut(progress);
                        Add(new ReplaceSprite(ReplacePart.Ellipse, ReplacePaint.Violet, alpha)
                        {
                            X = cx + Math.Cos(angle) * d, Y = cy + Math.Sin(angle) * d,
                            Width = radius * k, Height = radius * k, Blurred = blurred,
                        });
                    }
                }

                Blur = 0.6 * k;
            }

            double step = Stagger(0.07);
            for (int index = 0; index < n; index++)
            {
                double shown = Math.Min(1, Seg(t, 0.2 + index * step, 0.32 + index * step) * 2);
                // BackOut overshoots, so a line rises past its rest point before settling; shift
                // starts at -18 scaled units.
                double shift = -18 * k * (1 - BackOut(Seg(t, 0.2 + index * step, 0.5 + index * step)));
                Line(index, shown, 0, shift);
            }

            if (t > 0.8)
            {
                EndCaret();
            }
        }

        /// <summary>Each line unfolds out of a fading violet band, one after the other.</summary>
        public void Unfold(double t)
        {
            // The abbreviation stays until the first line is 60% unfolded, based on the first
            // line's timing alone.
            bool sooner = EaseOut(Seg(t, 0.1, 0.4)) >= 0.6;
            double step = Stagger(0.12);
            for (int index = 0; index < n; index++)
            {
                double shown = EaseOut(Seg(t, 0.1 + index * step, 0.4 + index * step));
                if (shown <= 0)
                {
                    continue;
                }

                SceneLine line = scene.Lines[index];
                // Height never falls below 1 so the band stays drawable while a line is just
                // starting.
                double height = Math.Max(1, scene.LineHeight * shown);
                double top = line.Y + (scene.LineHeight - height) / 2 - 3 * k;
                if (line.Text.Length > 0)
                {
                    Add(new ReplaceSprite(ReplacePart.Text, ReplacePaint.Ink, 1)
                    {
                        Text = line.Text, X = line.X, Y = top + 3 * k * shown, SquashY = shown,
                    });
                }

                if (shown < 1)
                {
                    Add(new ReplaceSprite(ReplacePart.Box, ReplacePaint.Violet, Alpha(70 * (1 - shown)))
                        { X = line.X, Y = top, Width = Band, Height = height });
                }
            }

            if (!sooner)
            {
                Abbreviation(1);
            }

            if (t > 0.85)
            {
                EndCaret();
            }
        }

        /// <summary>
        /// Each line resolves left to right, with a run of random violet glyphs running just
        /// ahead of the resolved text.
        /// </summary>
        public void Decode(double t)
        {
            // The seed changes only 60 times across the round, so the scrambled glyphs hold still
            // for a sixtieth of the round and the same t always draws the same glyphs, which keeps
            // scrubbing repeatable.
            PythonRandom random = new((uint)(t * 60));
            if (t < 0.1)
            {
                Abbreviation(1);
            }

            double step = Stagger(0.06);
            for (int index = 0; index < n; index++)
            {
                double start = 0.05 + index * step;
                if (t < start)
                {
                    continue;
                }

                SceneLine line = scene.Lines[index];
                string[] elements = Characters(line.Text);
                int total = elements.Length;
                int shown = (int)(total * EaseInOut(Seg(t, start, start + 0.55)));

                string revealed = string.Concat(elements[..shown]);
                if (revealed.Length > 0)
                {
                    Add(new ReplaceSprite(ReplacePart.Text, ReplacePaint.Ink, 1)
                        { Text = revealed, X = line.X, Y = line.Y });
                }

                double x = line.X + (revealed.Length == 0 ? 0 : scene.Measure(revealed));
                // Up to 8 elements past the revealed text are scrambled; spaces get no glyph but
                // still advance x by their measured width so the glyphs sit where the real text
                // will be.
                for (int scramble = shown; scramble < Math.Min(total, shown + 8); scramble++)
                {
                    if (elements[scramble] != " ")
                    {
                        char glyph = DecodeGlyphs[random.Choice(DecodeGlyphs.Length)];
                        Add(new ReplaceSprite(ReplacePart.Text, ReplacePaint.Violet, 1)
                            { Text = glyph.ToString(), X = x, Y = line.Y, Mono = true });
                    }

                    x += scene.Measure(elements[scramble]);
                }
            }

            if (t > 0.85)
            {
                EndCaret();
            }
        }

        /// <summary>
        /// The expansion shrinks from slightly enlarged and blurred back into focus while the
        /// abbreviation fades out.
        /// </summary>
        public void Focus(double t)
        {
            double expand = EaseOut(Seg(t, 0.05, 0.8)), revert = Math.Min(1, expand * 1.6);
            // The abbreviation fades with whichever is slower: the crossfade or the expansion's
            // return.
            Abbreviation(Math.Max(1 - t / CrossfadeSeconds, 1 - revert));

            // Near the end the blurred, scaled copy gives way to the plain lines so the last
            // frames are sharp.
            if (expand < 0.99)
            {
                double scale = 1 + 0.06 * (1 - expand);
                double blockLeft = scene.Left - 10 * k, blockWidth = Band + 10 * k;
                double blockTop = scene.Top - 10 * k, blockHeight = n * scene.LineHeight + 20 * k;
                // Scaling is about a point a tenth into the block and at its vertical middle, so
                // the text shrinks toward the left side.
                double x = blockLeft + 0.1 * blockWidth, y = blockTop + blockHeight / 2;
                foreach (SceneLine line in scene.Lines)
                {
                    if (line.Text.Length == 0)
                    {
                        continue;
                    }

                    Add(new ReplaceSprite(ReplacePart.Text, ReplacePaint.Ink, revert)
                    {
                        Text = line.Text,
                        X = x + (line.X - x) * scale, Y = y + (line.Y - y) * scale,
                        Size = scale, Blurred = true,
                    });
                }

                Blur = 6 * k * (1 - expand);
            }
            else
            {
                for (int index = 0; index < n; index++)
                {
                    Line(index, revert);
                }
            }

            if (t > 0.85)
            {
                EndCaret();
            }
        }

        /// <summary>
        /// The abbreviation drifts up and away with a blurred flick while the lines slide in
        /// from the right, trailing fading violet ghosts.
        /// </summary>
        public void SlideIn(double t)
        {
            // settle reaches 1 two thirds of the way through the first line's ease, which hides
            // the abbreviation sooner.
            double settle = Math.Min(1, EaseOut(Seg(t, 0.06, 0.38)) * 1.5);

            if (scene.Abbreviation.Length > 0)
            {
                double depart = EaseOut(Math.Min(1, t / 0.25));
                double alpha = Math.Max(
                    Alpha(255 * (1 - depart)), 1 - settle);
                if (alpha > 0)
                {
                    Add(new ReplaceSprite(ReplacePart.Text, ReplacePaint.Violet, alpha)
                    {
                        Text = scene.Abbreviation,
                        X = scene.AbbreviationX + 30 * k * depart,
                        Y = scene.Top - 24 * k * depart,
                        Size = (19 * (1 - 0.5 * depart) + 1) / 19,
                    });
                }
            }

            if (t < 0.25)
            {
                double progress = EaseOut(t / 0.25);
                // 4 * p * (1 - p) peaks at 1 when p is 0.5, so the flick is brightest halfway and
                // invisible at both ends.
                Add(new ReplaceSprite(ReplacePart.Ellipse, ReplacePaint.Violet, Alpha(220 * progress * (1 - progress) * 4))
                {
                    X = scene.AbbreviationX + 30 * k * progress + 20 * k,
                    Y = scene.Top - 24 * k * progress + 6 * k,
                    Width = 6 * k, Height = 6 * k, Blurred = true,
                });
                Blur = 4 * k;
            }

            double step = Stagger(0.08);
            for (int index = 0; index < n; index++)
            {
                double shown = EaseOut(Seg(t, 0.06 + index * step, 0.38 + index * step));
                SceneLine line = scene.Lines[index];
                if (shown <= 0 || line.Text.Length == 0)
                {
                    continue;
                }

                double gone = 220 * k * (1 - shown);
                // Three ghosts trail each line, the farthest (hue 3) faintest; each fades out as
                // the line settles.
                for (int hue = 3; hue >= 1; hue--)
                {
                    // Ghosts dimmer than 1% are not added, which keeps near-finished frames lean.
                    double backdrop = (1 - shown) * 0.18 / hue;
                    if (backdrop > 0.01)
                    {
                        Add(new ReplaceSprite(ReplacePart.Text, ReplacePaint.Violet, Alpha(255 * backdrop))
                        {
                            Text = line.Text, X = line.X + gone + hue * 18 * k * (1 - shown), Y = line.Y,
                        });
                    }
                }

                Add(new ReplaceSprite(ReplacePart.Text, ReplacePaint.Ink, Alpha(255 * Math.Min(1, shown * 1.5)))
                {
                    Text = line.Text, X = line.X + gone, Y = line.Y,
                });
            }

            if (t > 0.85)
            {
                EndCaret();
            }
        }

        /// <summary>A violet bubble swells around the abbreviation and bursts into spokes; the lines bounce in.</summary>
        public void Bubble(double t)
        {
            double cx = scene.AbbreviationX + 30 * k, cy = scene.Top + 14 * k;

            if (t < 0.35)
            {
                double progress = EaseInOut(t / 0.35);
                double diameter = (14 + 46 * progress) * k;
                Add(new ReplaceSprite(ReplacePart.Ellipse, ReplacePaint.Violet, Alpha(60 + 60 * progress))
                {
                    X = cx, Y = cy, Width = diameter, Height = diameter * 0.8,
                    Stroke = 2 * k, StrokeOpacity = Alpha(220),
                });
                Add(new ReplaceSprite(ReplacePart.Ellipse, ReplacePaint.White, Alpha(140))
                {
                    X = cx - 0.35 * diameter, Y = cy - 0.425 * diameter,
                    Width = 0.15 * diameter, Height = 0.125 * diameter,
                });
                if (scene.Abbreviation.Length > 0)
                {
                    // The abbreviation grows from its size by up to 6 of 19, about a third, as the
                    // bubble swells.
                    double size = (19 + 6 * progress) / 19;
                    Add(new ReplaceSprite(ReplacePart.Text, progress > 0.3 ? ReplacePaint.Caret : ReplacePaint.Ink, 1)
                    {
                        Text = scene.Abbreviation,
                        X = cx - scene.AbbreviationWidth * size / 2,
                        Y = cy - (12 + 3 * progress) * k,
                        Size = size,
                    });
                }
            }
            else if (t < 0.5)
            {
                // The burst runs from 0.35 to 0.5, a span equal to CrossfadeSeconds, so progress
                // goes 0 to 1 across it.
                double progress = (t - 0.35) / CrossfadeSeconds;
                double far = (60 + 40 * progress) * k, fade = Alpha(255 * (1 - progress));
                for (int spoke = 0; spoke < 14; spoke++)
                {
                    // The spokes are spread evenly around the ellipse, 14 in all.
                    double angle = spoke / 14.0 * 6.283;
                    Add(new ReplaceSprite(ReplacePart.Line, ReplacePaint.Violet, fade)
                    {
                        X = cx + Math.Cos(angle) * far * 0.7, Y = cy + Math.Sin(angle) * far * 0.6,
                        X2 = cx + Math.Cos(angle) * far, Y2 = cy + Math.Sin(angle) * far * 0.8,
                        Stroke = 3 * k,
                    });
                }
            }

            double step = Stagger(0.06);
            for (int index = 0; index < n; index++)
            {
                double shown = EaseOut(Seg(t, 0.3 + index * step, 0.52 + index * step));
                Line(index, shown, 0, -12 * k * (1 - BackOut(Seg(t, 0.3 + index * step, 0.62 + index * step))));
            }

            if (t > 0.85)
            {
                EndCaret();
            }
        }

        /// <summary>
        /// The value is truncated to a whole 0..255 step before scaling, so Alpha(127.9) gives
        /// 127/255 and values outside the range clamp.
        /// </summary>
        private static double Alpha(double value) => Math.Clamp((int)value, 0, 255) / 255.0;
    }
}
