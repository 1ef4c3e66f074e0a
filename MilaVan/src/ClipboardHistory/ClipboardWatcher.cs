using System.Windows.Interop;
using System.Windows.Threading;
using MilaVan.Core;
using MilaVan.Foundation;

namespace MilaVan.ClipboardHistory;

/// <summary>
/// Hears the clipboard change, on a thread of its own with a message-only window, and after a
/// short wait hands the clipboard to the recorder; which formats to take and what to make of them
/// is the recorder's. While another program still holds the clipboard, the read is tried again a
/// few times.
/// </summary>
internal sealed class ClipboardWatcher : IDisposable
{
    /// <summary>The thread the window and its dispatcher live on.</summary>
    private readonly Thread _thread;

    /// <summary>Records what is on the clipboard, and says whether it was busy.</summary>
    private readonly Func<IClipboard, ClipRecordResult> _record;

    /// <summary>
    /// Told true when the clipboard cannot be listened to, and false once listening is stopped.
    /// </summary>
    private readonly Action<bool> _cannotWatch;

    /// <summary>Set from the thread once its window and dispatcher are up, which nothing may reach before.</summary>
    private readonly ManualResetEventSlim _ready = new();

    /// <summary>The thread's dispatcher, which everything after start is posted to.</summary>
    private Dispatcher _dispatcher;

    /// <summary>A message-only window: nothing appears on screen.</summary>
    private Win32Clipboard _clipboard;

    /// <summary>Waits a moment after a change before reading, for content that is written in more than once.</summary>
    private DispatcherTimer _soon;

    /// <summary>Whether the clipboard is being listened to; only ever read or written on the dispatcher's thread.</summary>
    private bool _listening;

    /// <summary>How many times a busy clipboard has been tried again since the last change.</summary>
    private int _tries;

    public ClipboardWatcher(Func<IClipboard, ClipRecordResult> record, Action<bool> cannotWatch)
    {
        _record = record;
        _cannotWatch = cannotWatch;
        // A background thread, so it does not keep the process running.
        _thread = new Thread(Run) { IsBackground = true, Name = "MilaVan clipboard history" };
        // The HwndSource and the dispatcher need a single-threaded apartment.
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // Waited for so nothing is posted before the dispatcher exists.
        _ready.Wait(TimeSpan.FromSeconds(5));
    }

    private void Run()
    {
        _dispatcher = Dispatcher.CurrentDispatcher;
        _clipboard = new Win32Clipboard();
        // The hook is where WM_CLIPBOARDUPDATE arrives.
        _clipboard.Source.AddHook(WndProc);
        // At Background priority a tick runs after input and other pending work.
        _soon = new DispatcherTimer(DispatcherPriority.Background, _dispatcher) { Interval = TimeSpan.FromMilliseconds(150) };
        _soon.Tick += (_, _) => Read();
        // Set only once the window, the hook and the timer all exist.
        _ready.Set();
        // This blocks until the dispatcher is shut down.
        Dispatcher.Run();
        // The listener is removed before the window goes.
        if (_listening) ClipboardNative.RemoveClipboardFormatListener(_clipboard.Handle);
        _clipboard.Dispose();
    }

    /// <summary>Starts or stops listening on the watcher's thread; a failed start is reported, and stopping clears the report.</summary>
    public bool Listening
    {
        // Before the dispatcher exists, a set does nothing. The comparison with the current state
        // is made on the dispatcher's thread.
        set => _dispatcher?.BeginInvoke(() =>
        {
            if (_clipboard is null || value == _listening) return;
            if (value)
            {
                _listening = ClipboardNative.AddClipboardFormatListener(_clipboard.Handle);
                // Reports true when the listener could not be added.
                _cannotWatch(!_listening);
            }
            else
            {
                ClipboardNative.RemoveClipboardFormatListener(_clipboard.Handle);
                _listening = false;
                _soon?.Stop();
                _cannotWatch(false);
            }
        });
    }

    private IntPtr WndProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // A message that arrives while not listening is ignored.
        if (message == ClipboardNative.WM_CLIPBOARDUPDATE && _listening)
        {
            // A new change starts the retry count again from zero.
            _tries = 0;
            // Restarted, not merely started: a copy written in as its content arrives would
            // otherwise be read before all of it is there.
            _soon.Interval = TimeSpan.FromMilliseconds(150);
            _soon.Stop();
            _soon.Start();
            handled = true;
        }
        return 0;
    }

    private void Read()
    {
        // Stopped so each change gives one read; a retry starts the timer again.
        _soon.Stop();
        if (!_listening || _clipboard is null)
            // Listening was stopped after the change was heard.
            return;
        ClipRecordResult recorded;
        try
        {
            recorded = _record(_clipboard);
        }
        catch
        {
            // A failed read is left for the next change rather than ending the watcher.
            return;
        }
        // Tries 0, 1 and 2 pass, so a busy clipboard is tried three more times, 300 ms apart.
        if (recorded.Outcome == ClipRecorded.Locked && _tries++ < 3)
        {
            // Another program still holds the clipboard: try again a little later, a few times at most.
            _soon.Interval = TimeSpan.FromMilliseconds(300);
            _soon.Start();
        }
    }

    public void Dispose()
    {
        // Shutting the dispatcher down makes Dispatcher.Run return, so Run removes the listener
        // and disposes the window on its own thread.
        _dispatcher?.BeginInvokeShutdown(DispatcherPriority.Normal);
        // The wait is capped at 2 seconds; the thread is a background one in any case.
        _thread.Join(TimeSpan.FromSeconds(2));
        _ready.Dispose();
    }
}
