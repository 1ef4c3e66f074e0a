using MilaVan.Core;
using MilaVan.Foundation;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

using static MilaVan.Foundation.Native;
using Brushes = System.Windows.Media.Brushes;
using FontFamily = System.Windows.Media.FontFamily;

namespace MilaVan.Expansion;

/// <summary>What we know about the text at the caret, at a size.</summary>
/// <param name="Typeface">The face, weight, and white space to lay a line out in.</param>
/// <param name="Size">The em size, in the WPF units <see cref="Typeface"/> measures in.</param>
/// <param name="FromApp">The size and face came from the app, measured.</param>
internal sealed record TextStyle(Typeface Typeface, double Size, bool FromApp)
{
  /// <summary>One line down here, at the size the caret is.</summary>
  public double TextHeight => Typeface.FontFamily.LineSpacing * Size;

  /// <summary>What we know about the text at <paramref name="spot"/>.</summary>
  public static TextStyle For(CaretSpot spot)
  {
    TextStyle guess = new(
        new Typeface(ReplaceStage.TextFont, System.Windows.FontStyles.Normal, System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal),
        spot.Caret.Height / ReplaceStage.LineSpacing, false);
    if (spot.Font is not { } font)
      return guess;
    // Weight is clamped to 1..999, the range OpenType weights take.
    Typeface typeface = new(new FontFamily(font.Name), System.Windows.FontStyles.Normal, System.Windows.FontWeight.FromOpenTypeWeight(Math.Clamp(font.Weight, 1, 999)), System.Windows.FontStretches.Normal);
    // A family WPF resolves to a substitute would lay out with the wrong widths, so the face must
    // list the requested name among its names.
    if (!Installed(typeface, font.Name))
      return guess;
    // Points are 1/72 inch, so 12 pt at 144 DPI gives a size of 24.
    double size = font.Points * DpiAt(spot.Caret) / 72;
    double line = typeface.FontFamily.LineSpacing * size;

    //A line far off the caret's height means the size was misread.
    return line < spot.Caret.Height * 0.6 || line > spot.Caret.Height * 1.6 ? guess : new(typeface, size, true);
  }

  static bool Installed(Typeface typeface, string name)
  {
    if (!typeface.TryGetGlyphTypeface(out GlyphTypeface? glyphs))
      return false;
    return glyphs.FamilyNames.Values.Concat(glyphs.Win32FamilyNames.Values).Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>The DPI of the monitor under the caret, or 96.</summary>
  internal static double DpiAt(CaretBox caret)
  {
    POINT point = new() { X = (int)caret.X, Y = (int)caret.Y };
    // Only the X DPI is used; a failed call or a zero gives 96.
    return GetDpiForMonitor(MonitorFromPoint(point, MONITOR_DEFAULTTONEAREST), 0, out uint x, out _) == 0 && x > 0 ? x : 96;
  }
}

/// <summary>
/// The clone, in its own topmost window, above the app's own caret.
/// </summary>
/// <remarks>
/// It is not painting into the app's window at all, so it has one clock: the Rendering clock.
/// </remarks>
internal sealed class ReplaceOverlay : Window
{
  static ReplaceOverlay? s_current;

  readonly EffectRequest _request;
  readonly ReplaceStage _stage;
  readonly TextStyle _style;
  readonly Rectangle _screen;
  readonly System.Threading.ManualResetEventSlim _ready;
  readonly Stopwatch _clock = new();
  readonly Stopwatch _waiting = new();
  Func<string, double> _measure;
  Rectangle _bounds;
  EventHandler? _frame;
  CaretBox? _settled, _seen;
  double _handOver = double.NaN;
  int _steady, _composing;
  bool _closed, _placed;

  /// <summary>The show that is running, if one is.</summary>
  internal static ReplaceOverlay? Current => s_current;

  /// <summary>True once a frame has been put on screen.</summary>
  internal bool Composed { get; private set; }

  /// <summary>True once the text the app put down has been found and fitted.</summary>
  internal bool Matched { get; private set; }

  /// <summary>Frames rendered.</summary>
  internal int Frames { get; private set; }

  /// <summary>The frames the run animates.</summary>
  internal ReplaceStage Stage => _stage;

  /// <summary>Where the window is.</summary>
  internal Rectangle Bounds => _bounds;

  ReplaceOverlay(EffectRequest request, ReplaceScene scene, StageColors colors, TextStyle style, Func<string, double> measure, Rectangle screen, System.Threading.ManualResetEventSlim ready)
  {
    WindowFit.Skip(this);
    _ready = ready;
    _request = request;
    _style = style;
    _measure = measure;
    _screen = screen;
    _bounds = BoundsFor(scene);

    Title = "MilaVan animation";
    WindowStyle = WindowStyle.None;
    AllowsTransparency = true;
    Background = Brushes.Transparent;
    ResizeMode = ResizeMode.NoResize;
    ShowInTaskbar = false;
    ShowActivated = false;
    Topmost = true;
    Focusable = false;
    IsHitTestVisible = false;
    WindowStartupLocation = WindowStartupLocation.Manual;
    // The window starts far off screen at 1x1 and is only placed on its bounds once its handle
    // exists.
    Left = Top = -30000;
    Width = Height = 1;

    _stage = new ReplaceStage(request.Animation, scene, colors)
    {
      SnapText = true,
      TextTypeface = style.Typeface,
      Opacity = 0
    };
    Content = _stage;

    //The handle, then the first show behind it: a window's DPI is the monitor its handle is on.
    SourceInitialized += (_, _) =>
    {
      WindowHelpers.MakeClickThrough(this);
      WindowHelpers.PlaceAt(this, _bounds);
      ApplyScale();
      _stage.Show(0);
      _frame = (_, _) => Tick();
      CompositionTarget.Rendering += _frame;
    };
    DpiChanged += (_, _) => ApplyScale();
    Closed += (_, _) =>
    {
      // The flag stops Tick and the polling task, which may still run after close.
      _closed = true;
      if (_frame is not null)
        CompositionTarget.Rendering -= _frame;
      _frame = null;
      // Only clears the current show if it is still this one, so a newer show is not forgotten.
      if (ReferenceEquals(s_current, this))
        s_current = null;
      // Releases a Prepare still waiting, so a closed window never leaves it waiting out the full
      // timeout.
      _ready?.Set();
    };
  }

  /// <summary>
  /// Lays the clone down, and returns once a frame of it is on screen, or it has given up.
  /// </summary>
  public static bool Prepare(EffectRequest request, System.Windows.Threading.Dispatcher ui)
  {
    //The automation lookup is a blocking COM call it can still be inside from the warm-up: until
    //it is done, every call behind it waits, and starts its clock from the back of the queue.
    CaretFinder.Automation(TimeSpan.FromMilliseconds(250));

    //The trigger ended at its end, on the keyboard thread. By now the app has drawn (or has not)
    //the text it put down, and nothing has moved its caret: screen and caret are one instant.
    if (CaretFinder.System(request.Window) is not { } current)
      return false;
    // The held caret keeps where the trigger was, but takes the font read just now, since the held
    // spot may carry none.
    CaretSpot before = request.Before is { } held ? held with { Font = current.Font } : current;
    using System.Threading.ManualResetEventSlim ready = new();
    ReplaceOverlay? overlay = null;

    //The previous show is put away before this one opens.
    ui.BeginInvoke(() =>
    {
      s_current?.Finish();
      overlay = Open(request, before, ready);
      if (overlay is null)
        ready.Set();
    });

    // The wait is half a second, and a false return finishes the overlay on the dispatcher,
    // because the window may still open after the wait gives up; overlay is read here without a
    // lock, set only inside the dispatcher call.
    bool composed = ready.Wait(TimeSpan.FromMilliseconds(500)) && overlay is not null && overlay.Composed;
    if (!composed)
      ui.BeginInvoke(() => overlay?.Finish());
    return composed;
  }

  static bool s_warm;

  /// <summary>
  /// Brings up a throwaway window and the caret watch behind it, once, so the first real show
  /// does not pay for both.
  /// </summary>
  /// <remarks>
  /// On the dispatcher: WPF's static setup is not thread-safe.
  /// </remarks>
  public static void WarmUp(System.Windows.Threading.Dispatcher ui)
  {
    // Only the first call warms up; the flag is not locked, so calls are expected from a single
    // thread.
    if (s_warm)
      return;
    s_warm = true;

    //Automation is a blocking COM call, and until it is done every call behind it waits.
    //On its own thread, so the time it may take is not this one's.
    _ = Task.Run(() => CaretFinder.Automation(TimeSpan.FromSeconds(2)));

    //Once the app is idle.
    ui.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () =>
    {
      Window warm = new()
      {
        Title = "MilaVan animation (warming up)",
        WindowStyle = WindowStyle.None,
        AllowsTransparency = true,
        Background = Brushes.Transparent,
        ShowInTaskbar = false,
        ShowActivated = false,
        Focusable = false,
        IsHitTestVisible = false,
        WindowStartupLocation = WindowStartupLocation.Manual,
        Left = -30000,
        Top = -30000,
        Width = 4,
        Height = 4,
        Content = new ReplaceStage(ReplaceAnimation.Glide, new ReplaceScene("", 0, [new SceneLine(" ", 0, 0, 1)], 1, 1, _ => 1, -1, 0), StageColors.For(System.Windows.Media.Colors.Black, System.Windows.Media.Colors.White))
      };
      warm.SourceInitialized += (_, _) => WindowHelpers.MakeClickThrough(warm);
      // The throwaway window closes as soon as it has rendered once.
      warm.ContentRendered += (_, _) => WindowClosing.CloseSafely(warm);
      warm.Show();
    });
  }

  /// <summary>Begins a show the pre-pass composed: the clock starts here, with the app's frame.</summary>
  public static void Start(EffectRequest request, System.Windows.Threading.Dispatcher ui)
  {
    ui.BeginInvoke(() =>
    {
      ReplaceOverlay? overlay = s_current;
      // A Start for a show that is no longer current is ignored.
      if (overlay is null || overlay._request != request)
        return;
      overlay._clock.Start();
      if (overlay._style.FromApp)
        overlay.AskWhereTheLinesAre(ui);
    });
  }

  /// <summary>Opens the window for a show, or returns null.</summary>
  /// <remarks>A failure here is a missed show, not a crash.</remarks>
  static ReplaceOverlay? Open(EffectRequest request, CaretSpot before, System.Threading.ManualResetEventSlim ready)
  {
    ReplaceOverlay? overlay = null;
    try
    {
      //Nothing held any longer: back off.
      if (GetForegroundWindow() != request.Window || request.Interrupted())
        return null;

      //Measured in Ideal mode, WPF's default.
      TextStyle style = TextStyle.For(before);
      Func<string, double> measure = ReplaceStage.Measurer(style.Typeface, style.Size, TextFormattingMode.Ideal, 1);
      ReplaceScene? scene = ReplaceLayout.Place(request.Abbreviation, request.Text, measure, style.Size, before.Caret, null, lineStart: before.LineStart);
      if (scene is null)
        return null;
      // The top before moving to the baseline is kept for sampling colours where the text sits.
      double sampleTop = scene.Top;

      //Drawn on the app's own baseline.
      scene = ReplaceLayout.OnBaseline(scene, style.TextHeight);

      //When the field is known, it is the thing that says where the text is not.
      if (before.FieldRight is { } right && scene.Right > right + 2)
        return null;

      //The colours are read from the screen where the text is.
      Rectangle screen = Screen(before.Caret);
      // The sample starts 4 units left of the text, is at least 160 wide plus 40, and is clipped
      // to the monitor.
      StageColors colors = ScreenColors.Sample(Rectangle.Intersect(screen, new Rectangle((int)Math.Floor(scene.Left) - 4, (int)Math.Floor(sampleTop), (int)Math.Ceiling(Math.Max(scene.Width, 160)) + 40, (int)Math.Ceiling(scene.LineHeight))));
      overlay = new(request, scene, colors, style, measure, screen, ready);
      // Bounds under 2 pixels either way mean the scene is off the monitor, so there is no show.
      if (overlay._bounds.Width < 2 || overlay._bounds.Height < 2)
        return null;

      s_current = overlay;
      overlay.Show();
      return overlay;
    }
    catch
    {
      // Closing the half-built window may throw too; that is swallowed so a failed show stays a
      // missed show.
      try
      {
        if (overlay is not null)
          WindowClosing.CloseSafely(overlay);
      }
      catch
      {
      }
      return null;
    }
  }

  /// <summary>Which monitor the caret is on, in virtual-screen coordinates.</summary>
  static Rectangle Screen(CaretBox caret)
  {
    POINT point = new() { X = (int)caret.X, Y = (int)caret.Y };
    MONITORINFO info = new() { cbSize = Marshal.SizeOf<MONITORINFO>() };
    return !GetMonitorInfo(MonitorFromPoint(point, MONITOR_DEFAULTTONEAREST), ref info)
        ? new(point.X - 2000, point.Y - 2000, 4000, 4000)
        : Rectangle.FromLTRB(info.rcMonitor.Left, info.rcMonitor.Top, info.rcMonitor.Right, info.rcMonitor.Bottom);
  }

  Rectangle BoundsFor(ReplaceScene scene)
  {
    (double left, double top, double right, double bottom) = ReplaceMotion.Extent(_request.Animation, scene);
    // Two pixels of margin all round the motion's extent, clipped to the monitor.
    return Rectangle.Intersect(Rectangle.FromLTRB((int)Math.Floor(left) - 2, (int)Math.Floor(top) - 2, (int)Math.Ceiling(right) + 2, (int)Math.Ceiling(bottom) + 2), _screen);
  }

  void ApplyScale()
  {
    uint dpi = GetDpiForWindow(WindowHelpers.Handle(this));
    // A zero from GetDpiForWindow means the call failed, and WPF's own scale is used.
    double scale = dpi == 0 ? WindowHelpers.Scale(this) : dpi / 96.0;
    _stage.DipsPerUnit = 1 / scale;
    _stage.PixelsPerDip = 1;
    _stage.Origin = new(_bounds.X, _bounds.Y);
  }

  void Tick()
  {
    if (_closed)
      return;
    Frames++;

    //The stage is shown on the second frame, and the show is composed once the third is flushed.
    if (!Composed)
    {
      // Opacity is raised on the second frame, not the first, so the window is composed once while
      // empty before the text shows; a show counts as composed only after the third frame and a
      // DWM flush.
      if (++_composing == 2)
        _stage.Opacity = 1;
      if (_composing < 3)
        return;
      DwmFlush();
      Composed = true;

      //From here, a show that is never started is put away after a second and a half.
      _waiting.Start();
      _ready?.Set();
      return;
    }

    // Composed but never started: after 1.5 seconds of waiting the window closes itself, so a lost
    // Start cannot leave it on screen.
    if (!_clock.IsRunning)
    {
      if (_waiting.Elapsed.TotalSeconds > 1.5)
        WindowClosing.CloseSafely(this);
      return;
    }

    double seconds = _clock.Elapsed.TotalSeconds;
    double duration = ReplaceMotion.Duration(_request.Animation);

    //Put away once the foreground window changes, or well past the run's length.
    if (GetForegroundWindow() != _request.Window || seconds > duration + 1.5)
    {
      WindowClosing.CloseSafely(this);
      return;
    }

    // Until the hand-over, each frame either hands over (on interruption, at the fraction reached,
    // or at the end with t = 1) or follows the caret and draws frame seconds / duration.
    if (double.IsNaN(_handOver))
    {
      if (_request.Interrupted())
        HandOver(seconds, seconds / duration);
      else if (seconds >= duration)
        HandOver(seconds, 1);
      else
      {
        Follow(seconds);
        _stage.Show(seconds / duration);
      }
      // HandOver can close the window when the hand-off frame is empty, so the fade step is
      // skipped then.
      if (_closed)
        return;
    }

    if (!double.IsNaN(_handOver))
    {
      // The fade runs 0.15 seconds from the hand-over: at 0.075 seconds past it, opacity is 0.5,
      // and the window closes once fade reaches 1.
      double fade = (seconds - _handOver) / 0.15;
      _stage.Opacity = Math.Max(0, 1 - fade);
      if (fade >= 1)
        WindowClosing.CloseSafely(this);
    }
  }

  /// <summary>Draws the hand-off frame and starts fading the overlay out.</summary>
  void HandOver(double seconds, double t)
  {
    ReplaceFrame frame = ReplaceMotion.HandOff(ReplaceMotion.Frame(_request.Animation, _stage.Scene, Math.Clamp(t, 0, 1)));
    // An empty hand-off frame has nothing to fade, so the window closes at once.
    if (frame.Sprites.Count == 0)
    {
      WindowClosing.CloseSafely(this);
      return;
    }
    _stage.Draw(frame);
    _handOver = seconds;
  }

  /// <summary>
  /// Puts the clone exactly on the lines the app drew them on, when the app says where that is.
  /// </summary>
  /// <remarks>
  /// The run does not wait on the answer — it goes on, and moves when the answer comes.
  /// </remarks>
  void AskWhereTheLinesAre(System.Windows.Threading.Dispatcher ui)
  {
    MilaVan.Core.Expansion text = _request.Text;

    //Polled for a little over half a second: the editor has to draw the text before there is
    //anything to read.
    _ = Task.Run(async () =>
    {
      Stopwatch clock = Stopwatch.StartNew();
      // Polling stops after 0.6 seconds or once the window closes, with 40 ms between tries of up
      // to 200 ms each.
      while (clock.Elapsed.TotalSeconds < 0.6 && !_closed)
      {
        IReadOnlyList<System.Windows.Rect>? boxes = CaretFinder.InsertedLines(text, TimeSpan.FromMilliseconds(200));
        if (boxes is not null)
        {
          // Settle touches the window, so it runs on the dispatcher.
          ui.InvokeAsync(() => Settle(boxes));
          return;
        }
        await Task.Delay(40);
      }
    });
  }

  void Settle(IReadOnlyList<System.Windows.Rect> boxes)
  {
    // An answer arriving after the hand-over is dropped, so the fading frame is not redrawn on a
    // new layout.
    if (_closed || !double.IsNaN(_handOver))
      return;

    //The caret now, to line the boxes up with, when there was one before.
    CaretBox? caret = _request.Before is null ? null : CaretFinder.System(_request.Window)?.Caret;
    if (Fit(_request.Abbreviation, _stage.Scene.AbbreviationX, _request.Text, _style, _measure, boxes, caret) is not (var scene, var mode, var matched))
      return;
    _measure = scene.Measure;
    _stage.Mode = mode;
    Matched = matched;
    Use(scene);
  }

  /// <summary>Fits the scene to the line boxes the app reports.</summary>
  /// <remarks>
  /// The measure is WPF's in the mode whose widths agree with the boxes, and the one given
  /// when none does.
  /// </remarks>
  internal static (ReplaceScene Scene, TextFormattingMode Mode, bool Matched)? Fit(string abbreviation, double abbreviationX, MilaVan.Core.Expansion text, TextStyle style, Func<string, double> measure, IReadOnlyList<System.Windows.Rect> boxes, CaretBox? caret = null)
  {
    (string[] intended, int cursorLine, int _) = ReplaceLayout.Split(text);
    // A box count that differs from the intended line count means the boxes are not this text, so
    // no fit is made.
    if (boxes.Count != intended.Length)
      return null;

    //One vertical shift, not one per line: the app drew every inserted line from a single
    //baseline, so any band offset moves all of them alike.
    System.Windows.Rect cursorBox = boxes[cursorLine < 0 ? intended.Length - 1 : cursorLine];
    double dy = 0, dh = 0;
    if (caret is { } spot && spot.Height > 1)
    {
      dy = spot.Y - cursorBox.Top;
      dh = spot.Height - cursorBox.Height;
    }
    List<(double Left, double Top, double Height)> placed = boxes
        .Select(b => (b.Left, b.Top + dy, Math.Max(1, b.Height + dh)))
        .ToList();

    if (style.FromApp)
    {
      //Both of WPF's modes are tried, and the first whose line widths agree with the app's is used.
      foreach (TextFormattingMode mode in new[] { TextFormattingMode.Ideal, TextFormattingMode.Display })
      {
        Func<string, double> laidOut = ReplaceStage.Measurer(style.Typeface, style.Size, mode, 1);
        // Empty lines always agree; any other line must be within one unit of the app's box width,
        // or this mode is skipped.
        if (!intended.Select((line, i) => line.Length == 0 || Math.Abs(laidOut(line) - boxes[i].Width) <= 1).All(same => same))
          continue;
        if (ReplaceLayout.Boxed(abbreviation, abbreviationX, text, laidOut, style.Size, placed, style.TextHeight) is { } scene)
          return (scene, mode, true);
      }
    }

    // With no mode agreeing, the given measure is used and the result is marked unmatched, in
    // Ideal mode.
    return ReplaceLayout.Boxed(abbreviation, abbreviationX, text, measure, style.Size, placed, style.TextHeight) is not { } picked
        ? null
        : (picked, TextFormattingMode.Ideal, false);
  }

  /// <summary>Uses the app's layout for the frames still to come.</summary>
  /// <remarks>
  /// The window grows to hold it, within the screen.
  /// </remarks>
  void Use(ReplaceScene scene)
  {
    _placed = true;
    _stage.Scene = scene;
    Rectangle wanted = BoundsFor(scene);
    // The window only grows, and only within the monitor; a scene inside it needs no move.
    if (_bounds.Contains(wanted))
      return;
    _bounds = Rectangle.Intersect(Rectangle.Union(_bounds, wanted), _screen);
    WindowHelpers.PlaceAt(this, _bounds);
    ApplyScale();
  }

  /// <summary>Where the caret is now, if it is the app's own text we have a box for.</summary>
  void Follow(double seconds)
  {
    //Only in the first half second, and only until the app's own lines are known.
    if (_placed || seconds > 0.5 || _request.Before is not { } before)
      return;

    //The app's caret, if it has moved.
    if (CaretFinder.System(_request.Window)?.Caret is not { } now || Same(now, before.Caret))
      return;

    //Wait for the caret to stay in the same place three frames running.
    if (_seen is { } previous && Same(previous, now))
      _steady++;
    else
      (_seen, _steady) = (now, 1);
    // A caret must hold still for three frames, and one already settled on is not laid out twice.
    if (_steady < 3 || _settled is { } settled && Same(settled, now))
      return;
    _settled = now;

    if (ReplaceLayout.Place(_request.Abbreviation, _request.Text, _measure, _style.Size, before.Caret, now) is not { } scene)
      return;

    _stage.Scene = ReplaceLayout.OnBaseline(scene, _style.TextHeight);
    Rectangle wanted = BoundsFor(_stage.Scene);
    if (_bounds.Contains(wanted))
      return;
    _bounds = Rectangle.Intersect(Rectangle.Union(_bounds, wanted), _screen);
    WindowHelpers.PlaceAt(this, _bounds);
    ApplyScale();
  }

  /// <summary>
  /// Carets within half a unit on both axes count as the same; height is not compared.
  /// </summary>
  static bool Same(CaretBox a, CaretBox b) => Math.Abs(a.X - b.X) < 0.5 && Math.Abs(a.Y - b.Y) < 0.5;

  /// <summary>Puts the overlay away now.</summary>
  public void Finish() => WindowClosing.CloseSafely(this);
}
