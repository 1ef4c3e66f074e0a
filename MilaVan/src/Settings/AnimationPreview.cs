using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using MilaVan.Core;
using MilaVan.Expansion;
using MilaVan.Foundation;
using MilaVan.Resources;

using static MilaVan.Core.ReplaceMotion;

namespace MilaVan.Settings;

/// <summary>
/// The chooser's picture of the typing animation: a mail window at a fixed crop, its signature,
/// and the chosen <see cref="ReplaceAnimation"/> playing over it on its own clock.
/// </summary>
/// <remarks>
/// The mail is drawn once per colour scheme into its own layer; the typed text is drawn into a second layer,
/// and the stage that plays the animation sits above both. The clock runs from the render loop while the
/// picture is loaded and stops when it is unloaded.
/// </remarks>
internal sealed class AnimationPreview : Border
{
    /// <summary>The part of the scene that is shown, in the coordinates the mail and the stage are drawn in.</summary>
    public static readonly Rect Crop = new(100, 44, 760, 528);

    /// <summary>The reading width the picture of the mail fits to, in device-independent pixels.</summary>
    public const double ShownWidth = 480;

    /// <summary>The text's left edge, in the coordinates the mail and the stage are drawn in.</summary>
    private const double X0 = 160;
    /// <summary>The first line's top, in scene coordinates.</summary>
    private const double Line0 = 330;
    /// <summary>A line's pitch, in scene coordinates.</summary>
    private const double LineHeight = 30;
    /// <summary>The letters' size, in scene coordinates.</summary>
    private const double FontSize = 19;

    private readonly Grid _scene;
    private readonly DrawingLayer _mail;
    private readonly DrawingLayer _text;
    private ReplaceStage? _stage;
    private readonly Stopwatch _clock;
    private readonly Func<string, double> _measure;
    private EventHandler? _frame;
    private bool? _dark;
    private MailColors _colors;
    private string _abbreviation;
    private ReplaceScene _sceneData;
    private ReplacePreview.Moment? _shown;

    /// <summary>The animation the picture was chosen for.</summary>
    public ReplaceAnimation Chosen { get; private set; }

    /// <summary>The address-block placement that picture was shown for.</summary>
    public TypedLineBreak LineBreak { get; private set; }

    /// <summary>Whether that picture was asked for with reduced motion.</summary>
    public bool Reduced { get; private set; }

    /// <summary>What the picture plays.</summary>
    public ReplaceAnimation Playing => Effective(Chosen, !Reduced);

    /// <summary>Whether the mail this picture draws is the dark one; when unset, the window's background decides.</summary>
    public bool? Dark { get; set; }

    /// <summary>How many frames the picture has drawn, for the test that says a resting chooser draws none.</summary>
    public int Frames { get; private set; }

    /// <summary>Whether the animation's clock is running.</summary>
    public bool Running => _clock.IsRunning;

    /// <summary>The stage the picture plays on, for the test that says a chosen still builds none.</summary>
    internal ReplaceStage? Stage => _stage;

    /// <summary>Builds the picture: its width at <see cref="ShownWidth"/>, its height at the crop's shape, the signature drawn and the clock stopped until it is shown.</summary>
    public AnimationPreview()
    {
        _scene = new Grid { Width = Crop.Width, Height = Crop.Height, ClipToBounds = true };
        _mail = new DrawingLayer();
        _text = new DrawingLayer();
        _clock = new Stopwatch();
        _measure = ReplaceStage.Measurer(FontSize, 1);
        _abbreviation = ";sig";

        Width = ShownWidth;
        // Keeps the crop's aspect ratio at the fixed width: 480 * 528 / 760 is about 333.5, so the
        // Viewbox scales the 760 by 528 scene by the same factor both ways.
        Height = ShownWidth * Crop.Height / Crop.Width;
        CornerRadius = new CornerRadius(8);
        // Clipped to the same round corners the border draws, so the scene's square edge does not show.
        Clip = new RectangleGeometry(new Rect(0, 0, Width, Height), 8, 8);
        Focusable = false;
        AutomationProperties.SetName(this, Strings.Animation_Preview);

        _scene.Children.Add(_mail);
        _scene.Children.Add(_text);
        Child = new Viewbox { Child = _scene, Stretch = Stretch.Uniform };

        _sceneData = MakeScene();

        // The clock runs only while the picture is loaded.
        Loaded += (_, _) => Start();
        Unloaded += (_, _) => Stop();
    }

    /// <summary>Shows <paramref name="animation"/> at the <paramref name="lineBreak"/> placement chosen, <paramref name="reduced"/> or not, playing it again unless the same choice is already playing.</summary>
    public void Choose(ReplaceAnimation animation, TypedLineBreak lineBreak, bool reduced)
    {
        // All three choices have to match and the stage has to be running before this returns; a
        // stopped clock or a missing stage still restarts the animation, so choosing again after
        // unloading plays it afresh.
        if (animation == Chosen && lineBreak == LineBreak && reduced == Reduced && _stage is not null && _clock.IsRunning)
            return;

        Chosen = animation;
        LineBreak = lineBreak;
        Reduced = reduced;
        // Rebuild reads Chosen, LineBreak and Reduced through Playing and MakeScene, so they are
        // assigned before it runs.
        Rebuild();
        Play();
    }

    /// <summary>Freezes the picture at <paramref name="seconds"/> of its clock (tests), without starting it.</summary>
    internal void Hold(double seconds)
    {
        // Reset stops the clock as well as zeroing it, so the render handler, which draws only
        // while the clock runs, leaves the held frame in place.
        _clock.Reset();
        ShowAt(seconds);
    }

    /// <summary>Plays the animation again from the start.</summary>
    public void Play()
    {
        _clock.Restart();
        // Clearing the last key makes the first frame draw even when the moment at zero equals
        // what was shown before the restart.
        _shown = null;
        ShowAt(0);
    }

    /// <summary>Starts drawing on every render frame while the picture is visible, and starts the clock if it was stopped.</summary>
    private void Start()
    {
        // Loaded can fire more than once without Unloaded in between; this guard keeps a second
        // handler off the render event.
        if (_frame is not null)
            return;

        // The handler skips frames while the picture is hidden or held, so a resting chooser adds
        // nothing to Frames.
        _frame = (_, _) => { if (IsVisible && _clock.IsRunning) ShowAt(_clock.Elapsed.TotalSeconds); };
        CompositionTarget.Rendering += _frame;
        // A clock stopped by Unloaded resumes from its elapsed time rather than from zero; only
        // Play starts it over.
        if (!_clock.IsRunning)
            _clock.Start();
    }

    private void Stop()
    {
        // The same delegate instance is needed to unsubscribe, which is why it is kept in a field.
        if (_frame is not null)
            CompositionTarget.Rendering -= _frame;
        _frame = null;
        _clock.Stop();
    }

    /// <summary>Whether the mail and the signature are the dark pair of colours.</summary>
    private bool IsDark()
        => Dark ?? ((TryFindResource("SolidBackgroundFillColorBaseBrush") as SolidColorBrush) is { } background
            ? StageColors.Luminance(background.Color) < 0.3
            : Palette.Dark);

    /// <summary>The chooser's one signature, spelled with the preference's prefix -- this is the one thing here that is the user's.</summary>
    private ReplaceScene MakeScene()
    {
        // The prefix is read again on every rebuild, so a changed preference shows up the next
        // time a choice is made or the colours change.
        _abbreviation = Preferences.Shared.Prefix + "sig";
        SceneLine[] lines = Signature().Select((text, i) => new SceneLine(text, X0, Line0 + i * LineHeight, _measure(text))).ToArray();
        return new ReplaceScene(_abbreviation, X0, lines, LineHeight, FontSize, _measure)
        {
            LineBreak = LineBreak,
        };
    }

    /// <summary>The chooser's one signature, in four lines: the starter's line, a name, a role and a contact.</summary>
    internal static string[] Signature() =>
    [
        Strings.Starter_SignatureText.Split('\n', StringSplitOptions.None)[0],
        "Daniel Fischer",
        Strings.AnimationSample_Role,
        "+41 44 555 01 23  ·  daniel@example.com",
    ];

    /// <summary>(Re)draws whatever the layers hold: the mail when its colours have changed, the scene and its stage when an animation is playing.</summary>
    private void Rebuild()
    {
        bool dark = IsDark();
        // _dark starts unset, so the first call always draws the mail; after that the mail layer
        // is redrawn only when the scheme flips.
        if (_dark != dark)
        {
            _dark = dark;
            _colors = MailColors.For(dark);
            _mail.Draw(dc => DrawMail(dc, _colors));
        }

        // The scene is built again even when only the animation changed, because it carries the
        // current LineBreak.
        _sceneData = MakeScene();
        if (_stage is not null)
            _scene.Children.Remove(_stage);
        // The old stage is taken out of the grid before a new one is added, so at most one stage
        // sits above the layers.
        _stage = null;

        ReplaceAnimation animation = Playing;
        // With no animation, or with the reduced choice yielding none, there is no stage and the
        // text layer alone shows the result.
        if (animation != ReplaceAnimation.Off)
        {
            _stage = new ReplaceStage(animation, _sceneData, StageColors.For(_colors.Ink, _colors.Window)) { ShowCaret = true };
            // The stage draws in scene coordinates, so it is given the crop's corner to shift by,
            // as the layers do with their transforms.
            _stage.Origin = new Point(Crop.X, Crop.Y);
            _stage.Width = Crop.Width;
            _stage.Height = Crop.Height;
            _scene.Children.Add(_stage);
        }

        // The new scene may lay out the text differently, so the next ShowAt must redraw the text
        // layer.
        _shown = null;
    }

    /// <summary>Draws the picture for <paramref name="seconds"/> of the animation's clock: the typed text, and the stage while the effect plays or fades.</summary>
    /// <remarks>
    /// The text layer is redrawn only when what it shows has changed; the effect's progress and the fade are
    /// the stage's, so they are left out of that comparison.
    /// </remarks>
    public void ShowAt(double seconds)
    {
        // Follows a theme switch while playing; Rebuild also replaces the stage and the scene.
        if (_dark != IsDark())
            Rebuild();

        ReplaceAnimation animation = Playing;
        ReplacePreview.Moment moment = ReplacePreview.At(seconds, animation, _abbreviation.Length);
        // Only whether the effect is running matters to the text layer, so its progress is
        // flattened to zero and fade is dropped; otherwise the text would be redrawn on every
        // frame of the effect.
        ReplacePreview.Moment key = moment with { Effect = moment.Effect.HasValue ? 0 : null, Fade = 0 };

        if (_shown != key)
        {
            _shown = key;
            _text.Draw(dc => DrawText(dc, moment));
        }

        if (_stage is not null)
        {
            if (moment.Effect is { } effect)
            {
                _stage.Visibility = Visibility.Visible;
                _stage.Opacity = 1;
                _stage.Show(effect);
            }
            else if (moment.Done && moment.Fade < 1)
            {
                // The stage keeps its last frame and fades out over the text.
                _stage.Visibility = Visibility.Visible;
                // Shows the effect's final frame while only the opacity changes, from 1 at fade 0
                // towards 0 as fade nears 1.
                _stage.Show(1);
                _stage.Opacity = 1 - moment.Fade;
            }
            else
                _stage.Visibility = Visibility.Collapsed;
        }

        // Counted on every call, whether or not the text layer changed.
        Frames++;
    }

    /// <summary>Draws the typed part of the abbreviation and its caret while it is being typed, and the whole signature once the effect has started.</summary>
    private void DrawText(DrawingContext dc, ReplacePreview.Moment moment)
    {
        // Shifts scene coordinates into the crop: the first line at 160,330 lands at 60,286 in the
        // layer.
        dc.PushTransform(new TranslateTransform(-Crop.X, -Crop.Y));
        Brush ink = Frozen(_colors.Ink);

        if (moment.Effect is null && !moment.Done)
        {
            // Clamped so a moment that reports more characters than the abbreviation has cannot
            // slice past its end.
            string cut = _abbreviation[..Math.Min(moment.Characters, _abbreviation.Length)];
            // An empty cut is skipped, but the caret is still drawn at X0 so it blinks before the
            // first letter.
            if (cut.Length > 0)
                dc.DrawText(Text(cut, FontSize, ink), new Point(X0, Line0));
            if (moment.Caret)
                Caret(dc, X0 + _measure(cut), Line0);
        }
        else
        {
            var lines = _sceneData.Lines;
            foreach (SceneLine line in lines)
                if (line.Text.Length > 0)
                    dc.DrawText(Text(line.Text, FontSize, ink), new Point(line.X, line.Y));
            if (moment.Done)
                Caret(dc, lines[^1].X + lines[^1].Width, lines[^1].Y);
        }

        dc.Pop();
    }

    /// <summary>Draws the caret -- a thin bar, in the colour the animations call blue.</summary>
    private static void Caret(DrawingContext dc, double x, double y)
    {
        (byte red, byte green, byte blue) = CaretBlue;
        dc.DrawRectangle(Frozen(Color.FromRgb(red, green, blue)), null, new Rect(x, y + 2, 2, FontSize + 3));
    }

    /// <summary>Draws the mail behind the signature -- backdrop, window, title bar, header fields and greeting -- so the animation reads as a <i>signature</i> replacement rather than as anonymous text.</summary>
    private static void DrawMail(DrawingContext dc, MailColors c)
    {
        // The crop does not start at the scene's own left and top edges.
        dc.PushTransform(new TranslateTransform(-Crop.X, -Crop.Y));
        // The backdrop covers 960 by 600 scene units, more than the crop's 860 by 572 corner, so
        // no edge shows.
        dc.DrawRectangle(new LinearGradientBrush(c.Top, c.Bottom, 90), null, new Rect(0, 0, 960, 600));
        const double width = 720;
        var window = new Rect(120, 60, width, ShownWidth);
        // Eight faint rings, each 1.5 larger and 14 lower than the window, pile up into a soft
        // shadow below it.
        for (int n = 1; n <= 8; n++)
            dc.DrawRoundedRectangle(Frozen(Color.FromArgb(6, 0, 0, 0)), null,
                new Rect(window.X - n * 1.5, window.Y + 14 - n * 1.5, width + n * 3, ShownWidth + n * 3), 12 + n, 12 + n);
        dc.DrawRoundedRectangle(Frozen(c.Window), new Pen(Frozen(c.Border), 1), window, 12, 12);

        // The union rounds only the title bar's top corners: the square rectangle from 30 to 44
        // covers the rounded bottom.
        var title = new CombinedGeometry(
            GeometryCombineMode.Union,
            new RectangleGeometry(new Rect(window.X + .5, window.Y + .5, width - 1, 43.5), 11.5, 11.5),
            new RectangleGeometry(new Rect(window.X + .5, window.Y + LineHeight, width - 1, 14)));
        dc.DrawGeometry(Frozen(c.TitleBar), null, title);
        dc.DrawText(Text(Strings.AnimationSample_Title, 14, Frozen(c.Title)), new Point(window.X + 18, window.Y + 13));

        var controls = new Pen(Frozen(c.Title), 1.2);
        double middle = window.Y + 22;
        dc.DrawLine(controls, new Point(window.Right - 112, middle), new Point(window.Right - 102, middle));
        dc.DrawRectangle(null, controls, new Rect(window.Right - 72, middle - 5, 10, 10));
        dc.DrawLine(controls, new Point(window.Right - 32, middle - 5), new Point(window.Right - 22, middle + 5));
        dc.DrawLine(controls, new Point(window.Right - 22, middle - 5), new Point(window.Right - 32, middle + 5));

        (string label, string value)[] header =
        [
            (Strings.AnimationSample_To, "mara.lenz@example.com"),
            (Strings.AnimationSample_Subject, Strings.AnimationSample_SubjectText),
        ];
        for (int i = 0; i < header.Length; i++)
        {
            double y = window.Y + 58 + i * 34;
            var label = Text(header[i].label, 13, Frozen(c.Label));
            dc.DrawText(label, new Point(X0, y));
            // The value starts at least 70 past the label, or 12 past a longer translated label.
            dc.DrawText(Text(header[i].value, 15, Frozen(c.Value)), new Point(X0 + Math.Max(70, label.WidthIncludingTrailingWhitespace + 12), y - 1));
            dc.DrawLine(new Pen(Frozen(c.Rule), 1), new Point(X0, y + 26.5), new Point(window.Right - 40, y + 26.5));
        }

        // Empty entries are spacing lines that keep the greeting and the body on the line pitch.
        string[] body = [Strings.AnimationSample_Greeting, "", Strings.AnimationSample_Body, ""];
        for (int i = 0; i < body.Length; i++)
            if (body[i].Length > 0)
                dc.DrawText(Text(body[i], FontSize, Frozen(c.Ink)), new Point(X0, 210 + i * LineHeight));

        dc.Pop();
    }

    /// <summary>A left-to-right run of <paramref name="text"/> in the stage's font, semibold at the title's size.</summary>
    private static FormattedText Text(string text, double size, Brush brush) => new(
        text,
        System.Globalization.CultureInfo.CurrentUICulture,
        FlowDirection.LeftToRight,
        new Typeface(ReplaceStage.TextFont, FontStyles.Normal, size == 14 ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
        size,
        brush,
        1);

    /// <summary>An immutable, shareable brush of the given colour.</summary>
    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        // A frozen brush can be shared by the retained drawings without change tracking.
        brush.Freeze();
        return brush;
    }

    /// <summary>The mail's colours, one set for each scheme.</summary>
    private readonly record struct MailColors(
        Color Top, Color Bottom,
        Color Window, Color Border, Color TitleBar,
        Color Title, Color Label, Color Value, Color Rule,
        Color Ink)
    {
        /// <summary>The mail for the named scheme.</summary>
        public static MailColors For(bool dark) => dark
            ? new MailColors(Color.FromRgb(36, 40, 56), Color.FromRgb(22, 25, 38),
                Color.FromRgb(39, 39, 41), Color.FromRgb(70, 70, 76), Color.FromRgb(46, 46, 49),
                Color.FromRgb(220, 220, 225), Color.FromRgb(150, 150, 160), Color.FromRgb(225, 225, 230),
                Color.FromRgb(62, 62, 66), Color.FromRgb(232, 232, 236))
            : new MailColors(Color.FromRgb(226, 232, 248), Color.FromRgb(196, 212, 248),
                Colors.White, Color.FromRgb(210, 212, 220), Color.FromRgb(246, 246, 248),
                Color.FromRgb(60, 60, 67), Color.FromRgb(140, 140, 150), Color.FromRgb(40, 40, 45),
                Color.FromRgb(232, 232, 236), Color.FromRgb(30, 30, 35));
    }

    /// <summary>An element that renders one retained drawing, which can be redrawn in place.</summary>
    private sealed class DrawingLayer : FrameworkElement
    {
        private readonly DrawingGroup _drawing = new();

        public DrawingLayer() => IsHitTestVisible = false;

        public void Draw(Action<DrawingContext> draw)
        {
            using DrawingContext dc = _drawing.Open();
            draw(dc);
        }

        protected override void OnRender(DrawingContext dc) => dc.DrawDrawing(_drawing);
    }
}
