using System.ComponentModel;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Threading;
using MilaVan.Core;
using MilaVan.Foundation;
using MilaVan.Library;
using MilaVan.Resources;
using MilaVan.Settings;
using MilaVan.Shell;
using static MilaVan.Foundation.Native;
using ExpansionDesktopOutput = MilaVan.Expansion.DesktopOutput;

namespace MilaVan.ClipboardHistory;

/// <summary>The running history of what the clipboard held. Owns the watcher, the on-disk store, and the one
/// question the rest of the shell asks: which of these can go back onto the clipboard. Pasting writes the
/// item's own formats rather than the text, so nothing it was copied with, such as its formatting or a picture,
/// is lost. While the history is turned off, <see cref="Items"/> is empty.</summary>
internal sealed class ClipboardHistoryService : IDisposable
{
	private readonly Preferences _preferences;
	private readonly Dispatcher _ui;
	private readonly IClipboard _clipboard;
	private readonly IPasteTarget _target;
	private readonly IClipPictures _pictures;
	private readonly ClipboardHistoryStore _store;
	private readonly ClipboardRecorder _recorder;
	private readonly ClipboardWatcher? _watcher;
	private readonly DispatcherTimer _expire;
	private Task _loading = Task.CompletedTask;

	public ClipboardHistoryService(
		Preferences preferences,
		Dispatcher ui,
		IClipboard clipboard,
		IPasteTarget target,
		IClipPictures pictures,
		IHistoryProtection protection,
		string folder,
		bool watch,
		ClipLimits? limits = null)
	{
		_preferences = preferences;
		_ui = ui;
		_clipboard = clipboard;
		_target = target;
		_pictures = pictures;
		_store = new ClipboardHistoryStore(folder, preferences.ClipboardHistoryLimit, protection);
		// The store can raise Changed from a worker thread, so the event is marshalled onto the UI
		// dispatcher before listeners see it.
		_store.Changed += () => _ui.BeginInvoke(() => Changed?.Invoke());
		// The recorder checks Active at every capture through this callback, so pausing or
		// disabling takes effect without rebuilding it.
		_recorder = new ClipboardRecorder(_store, pictures, () => Active, limits);
		if (watch)
		{
			_watcher = new ClipboardWatcher(
				_recorder.Record,
				cannot => _ui.BeginInvoke(() => SetCannotWatch(cannot)));
		}
		// Trims expired items every ten minutes, but only while history is enabled; Apply starts
		// and stops the timer.
		_expire = new DispatcherTimer(TimeSpan.FromMinutes(10), DispatcherPriority.Background, (_, _) => _store.Trim(), ui);
		preferences.PropertyChanged += OnPreferenceChanged;
		Apply();
	}

	/// <summary>The one the app holds.</summary>
	public static ClipboardHistoryService Start(Dispatcher ui) =>
		new(
			Preferences.Shared,
			ui,
			new Win32Clipboard(),
			new DesktopPasteTarget(),
			new ClipboardPictures(),
			new UserProtection(),
			ClipboardHistoryStore.FolderIn(AppInfo.LocalDataFolder),
			watch: true);

	public string Folder => _store.Folder;
	public bool Enabled => _preferences.ClipboardHistoryEnabled;
	public bool Paused => _preferences.ClipboardHistoryPaused;
	public bool Active => Enabled && !Paused;

	/// <summary>How long to wait after sending the paste before the previous clipboard is put back, so the
	/// target has read the item first.</summary>
	public TimeSpan PasteTime { get; init; } = ExpansionDesktopOutput.PasteTime;

	/// <summary>Sounds when a paste could not happen.</summary>
	public Action Beep { get; init; } = System.Media.SystemSounds.Beep.Play;

	private bool Fail()
	{
		Beep();
		return false;
	}

	/// <summary>The list changed. Raised on the UI dispatcher.</summary>
	public event Action? Changed;

	/// <summary>An item was left on the clipboard instead of pasted, because it could not be pasted into the
	/// target window.</summary>
	public Action<ClipItem>? CopiedInstead { get; set; }

	/// <summary>
	/// While history is turned off this is always empty, even when the store still holds items.
	/// HasItems does not apply that check.
	/// </summary>
	public IReadOnlyList<ClipItem> Items => Enabled ? _store.Items : [];
	public bool HasItems => _store.HasItems;
	public bool CannotWatch { get; private set; }

	internal void SetCannotWatch(bool cannot)
	{
		// Changed is raised only when the value actually changes, so repeated reports do not
		// refresh listeners.
		if (CannotWatch == cannot)
		{
			return;
		}
		CannotWatch = cannot;
		Changed?.Invoke();
	}

	internal ClipboardHistoryStore Store => _store;

	internal void Flush()
	{
		// Pending loads and clears finish before flushing, so the flush does not run while queued
		// work is still using the store. A failed step is ignored, as in After, so it cannot stop
		// every later save.
		try { _loading.Wait(); } catch { }
		_store.Flush();
	}

	private void OnPreferenceChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName is nameof(Preferences.ClipboardHistoryEnabled)
						   or nameof(Preferences.ClipboardHistoryPaused)
						   or nameof(Preferences.ClipboardHistoryLimit))
		{
			Apply();
		}
	}

	private void Apply()
	{
		// The limit is set before any load is queued, so the load already trims to the current
		// setting.
		_store.Limit = _preferences.ClipboardHistoryLimit;
		if (Enabled)
		{
			if (!_store.IsLoaded)
			{
				After(_store.EnsureLoaded);
			}
			_expire.Start();
		}
		else
		{
			_expire.Stop();
		}
		if (_watcher is not null)
		{
			// The watcher listens only while history is enabled and not paused.
			_watcher.Listening = Active;
		}
		Changed?.Invoke();
	}

	/// <summary>Run once whatever already queued has. Each step waits on the one before so every task owns the
	/// store alone.</summary>
	private void After(Action work)
	{
		var before = _loading;
		// Each task waits on the previous one before running, so loads and clears touch the store
		// one at a time, in the order they were queued. Swallowing the earlier failure keeps one
		// bad step from stopping every later one.
		_loading = Task.Run(() =>
		{
			// Wait rethrows a faulted task's exception wrapped in an AggregateException. It is
			// ignored here because that failure belongs to the earlier step.
			try { before.Wait(); } catch { }
			work();
		});
	}

	internal ClipRecordResult Record() => _recorder.Record(_clipboard);

	public void Pin(ClipItem item, bool pinned) =>
		_store.Pin(item.Id, pinned);

	public void Delete(ClipItem item) =>
		_store.Delete(item.Id);

	public void Clear()
	{
		// When the store is not loaded yet, the clear is queued behind the load. Clearing first
		// would let the load bring the old items back.
		if (_store.IsLoaded) { _store.Clear(); }
		else After(_store.Clear);
	}

	/// <summary>Put the item back on the clipboard and press paste.</summary>
	///
	/// <remarks>
	/// The item's formats are rebuilt first, so its text, rich text and picture all go back on together, not just
	/// its text; a picture is read again from the file it was stored as. When the target window cannot be reached,
	/// the item is only left on the clipboard.
	///
	/// Otherwise the current clipboard is saved, the target is activated, and the paste is sent once the target is
	/// in the foreground and no modifier key is held down any more, so keys still pressed by the user do not join
	/// the paste. After the paste the saved clipboard is restored.
	/// </remarks>
	public async Task<bool> Paste(ClipItem item, nint window)
	{
		// Rebuilding the formats reads stored pictures from disk, so it runs off the UI thread. A
		// null result means the item cannot go back on the clipboard at all.
		var formats = await Task.Run(() => ClipboardCapture.PasteFormats(item, _store.Picture, _pictures));
		if (formats is null)
		{
			return Fail();
		}
		// An unreachable window is not a failure. The item is still put on the clipboard, the beep
		// signals that no paste happened, and the method returns true.
		if (!_target.Reachable(window))
		{
			if (_clipboard.Put(formats) is null)
			{
				return Fail();
			}
			Beep();
			CopiedInstead?.Invoke(item);
			return true;
		}
		// The clipboard is saved before the item is put on it. Put replaces the contents, so
		// saving afterwards would only capture the item itself.
		var saved = _clipboard.Save();
		var put = _clipboard.Put(formats);
		if (put is not { } sequence)
		{
			return Fail();
		}
		_target.Activate(window);
		var pasteTime = PasteTime;
		// Runs off the UI thread because it sleeps and polls: up to one second for the target to
		// become the foreground window, then up to one more second for modifier keys to be
		// released. After that, PasteTime passes before the saved clipboard goes back.
		if (!await Task.Run(() =>
		{
			var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(1);
			while (_target.Foreground() != window && DateTime.UtcNow < deadline) { Thread.Sleep(15); }
			// If focus never arrives, the paste is not sent. The item stays on the clipboard and
			// the saved contents are not restored, so the user can still paste by hand.
			if (_target.Foreground() != window)
			{
				return false;
			}
			deadline = DateTime.UtcNow + TimeSpan.FromSeconds(1);
			// Once the second deadline passes, the paste is sent even with a modifier still held,
			// so a stuck key cannot block the paste forever.
			while (_target.ModifiersDown() && DateTime.UtcNow < deadline) { Thread.Sleep(10); }
			_target.SendPaste();
			Thread.Sleep(pasteTime);
			return true;
		}))
		{
			Beep();
			CopiedInstead?.Invoke(item);
			return true;
		}
		// The sequence from Put is passed along, so Restore can tell whether anything else wrote
		// to the clipboard in the meantime.
		_clipboard.Restore(saved, sequence);
		return true;
	}

	/// <summary>Promotes one past item into a snippet, rich text carried through rather than written away, adds
	/// it to the library and returns it; null when the item holds nothing a snippet could be.</summary>
	/// <remarks>
	/// Carried through <see cref="RichImport.FromClipItem"/> rather than written back as text, so the
	/// clipboard's formatting is kept in the snippet.
	/// </remarks>
	public Snippet? MakeSnippet(ClipItem item, SnippetStore snippets)
	{
		var snippet = ClipHistoryRules.MakeSnippet(item, Strings.Library_NewSnippetName, null, DateTimeOffset.UtcNow);
		if (snippet is null)
		{
			return null;
		}
		var document = RichImport.FromClipItem(item);
		if (document is not null)
		{
			var (plainText, rich) = RichText.Body(document);
			if (rich is not null)
			{
				// The rich body is used only when the import produced one. Otherwise the text from
				// the rules stays unchanged.
				snippet = snippet with { Text = plainText, Rich = rich };
			}
		}
		snippets.Change(library => LibraryEdits.Add(library, snippet));
		return snippet;
	}

	/// <summary>The bytes a picture item was stored as, for showing it.</summary>
	public byte[]? Picture(ClipItem item) => _store.Picture(item);

	public void Dispose()
	{
		_preferences.PropertyChanged -= OnPreferenceChanged;
		_expire.Stop();
		_watcher?.Dispose();
		// Give queued work a moment to finish so items recorded just before quitting are saved.
		try
		{
			// The wait is bounded so quitting cannot hang on a stuck load. A timeout or a faulted
			// task still reaches the flush, unless the flush itself throws.
			try { _loading.Wait(TimeSpan.FromSeconds(5)); } catch { }
			_store.Flush();
		}
		catch
		{
		}
		(_clipboard as IDisposable)?.Dispose();
	}
}

internal static class ClipboardHistorySettings
{
	public static string Title(ClipLimit limit) => limit.ByDays
		? string.Format(CultureInfo.CurrentCulture, limit.Days == 1 ? Strings.Clipboard_KeepDaysOne : Strings.Clipboard_KeepDays, limit.Days)
		: string.Format(CultureInfo.CurrentCulture, Strings.Clipboard_KeepItems, limit.Items);

	public static System.Windows.FrameworkElement Page(System.Windows.Window window, ClipboardHistoryService? history)
	{
		var preferences = Preferences.Shared;
		var keep = new ComboBox { MinWidth = 220 };
		foreach (var choice in ClipLimit.Choices)
		{
			_ = keep.Items.Add(new ComboBoxItem { Content = Title(choice), Tag = choice });
		}
		void SelectLimit() => keep.SelectedItem = keep.Items.Cast<ComboBoxItem>()
			.FirstOrDefault(i => (ClipLimit)i.Tag == preferences.ClipboardHistoryLimit);
		SelectLimit();
		keep.SelectionChanged += (_, _) =>
		{
			// Comparing with the current limit means the programmatic reselect in Refresh does not
			// write the preferences back.
			if (keep.SelectedItem is ComboBoxItem { Tag: ClipLimit limit } && limit != preferences.ClipboardHistoryLimit)
			{
				if (limit.ByDays) { preferences.ClipboardHistoryKeepDays = limit.Days; }
				else { preferences.ClipboardHistoryKeepItems = limit.Items; }
				// The mode is written last, after the days or item count, so whatever reacts to
				// the mode sees the matching value.
				preferences.ClipboardHistoryKeepMode = limit.Mode;
			}
		};
		var keepRow = SettingsKit.Row(Strings.Clipboard_KeepLabel, null, keep);
		var shortcutRow = SettingsKit.Row(Strings.Clipboard_Shortcut,
			null, new ShortcutBox(optional: true) { MinWidth = 180 });
		// Shown while recording is paused; the button resumes it.
		var paused = SettingsKit.Row(
			Strings.Clipboard_Paused,
			null,
			SettingsKit.Button(Strings.Clipboard_Resume, () => preferences.ClipboardHistoryPaused = false));
		var conflict = SettingsKit.Footer(Strings.Settings_ShortcutConflict);
		conflict.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "SystemFillColorCautionBrush");
		var cannotWatch = SettingsKit.Footer(Strings.Clipboard_CannotWatch);
		cannotWatch.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "SystemFillColorCautionBrush");
		var clear = SettingsKit.Button(Strings.Clipboard_Clear, () => history?.Clear());

		void Refresh()
		{
			var enabled = preferences.ClipboardHistoryEnabled;
			keepRow.IsEnabled = shortcutRow.IsEnabled = enabled;
			paused.Visibility = enabled && preferences.ClipboardHistoryPaused
				? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			conflict.Visibility = enabled && HotKeyManager.Shared.ClipboardHistoryHasConflict
				? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			cannotWatch.Visibility = enabled && (history?.CannotWatch ?? false)
				? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
			clear.IsEnabled = history?.HasItems ?? false;
			SelectLimit();
		}
		void OnPreference(object? sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName is nameof(Preferences.ClipboardHistoryEnabled)
							   or nameof(Preferences.ClipboardHistoryPaused)
							   or nameof(Preferences.ClipboardHistoryLimit))
			{
				Refresh();
			}
		}
		Refresh();
		preferences.PropertyChanged += OnPreference;
		HotKeyManager.Shared.ConflictChanged += Refresh;
		if (history is not null)
		{
			history.Changed += Refresh;
		}
		// These are shared, long-lived sources, so the page unhooks from them when its window
		// closes. Otherwise they would keep the page alive and refresh it after it is gone.
		window.Closed += (_, _) =>
		{
			preferences.PropertyChanged -= OnPreference;
			HotKeyManager.Shared.ConflictChanged -= Refresh;
			if (history is not null)
			{
				history.Changed -= Refresh;
			}
		};

		return SettingsKit.Page(Strings.Clipboard_Title,
			SettingsKit.Card(
				SettingsKit.SwitchRow(Strings.Clipboard_Keep, nameof(Preferences.ClipboardHistoryEnabled)),
				keepRow,
				shortcutRow,
				paused),
			cannotWatch,
			conflict,
			SettingsKit.Footer(Strings.Clipboard_Note),
			SettingsKit.RightAligned(clear));
	}
}
