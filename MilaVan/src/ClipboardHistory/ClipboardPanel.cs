using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MilaVan.Core;
using MilaVan.Foundation;
using MilaVan.Resources;
using MilaVan.Search;
using static MilaVan.Foundation.Native;

namespace MilaVan.ClipboardHistory;

/// <summary>
/// The clipboard-history panel (Win+V): a searchable list of what was copied,
/// pinned copies on top, and the actions that can be taken on each copy.
/// </summary>
sealed class ClipboardPanel : Window
{
    public const int MostShown = 200;

    static ClipboardPanel? s_shared;

    public static ClipboardPanel Show(ClipboardHistoryService history, System.Drawing.Point at,
        Action<ClipItem> paste, Action<ClipItem> makeSnippet, bool offscreen = false)
    {
        // Only one panel exists at a time: opening a new one closes whichever was up, and its
        // Closed handler leaves s_shared alone because it no longer points at it.
        s_shared?.CloseSafely();

        ClipboardPanel panel = new(history, paste, makeSnippet);
        s_shared = panel;

        // An offscreen request moves the panel to (-30000, -30000) unless the point is already
        // below -20000, so an already-offscreen point is kept as given.
        System.Drawing.Point spot = offscreen && at.X > -20000 ? new System.Drawing.Point(-30000, -30000) : at;
        // Placement waits for SourceInitialized, when the window handle exists; before that there
        // is no native window to move.
        panel.SourceInitialized += (_, _) => CaretPanel.Place(panel, spot);
        // An offscreen panel is shown without taking activation, so focus stays where it was.
        panel.ShowActivated = !offscreen;
        panel.Show();
        if (!offscreen)
        {
            panel.Activate();
            // Activate alone may not bring the window forward when another process owns the
            // foreground; the native call asks for it explicitly.
            SetForegroundWindow(WindowHelpers.Handle(panel));
        }
        panel._query.Focus();
        return panel;
    }

    /// <summary>
    /// Win+V is a real toggle: pressing it while the panel is up closes it.
    /// </summary>
    public static ClipboardPanel? Toggle(ClipboardHistoryService history, System.Drawing.Point at,
        Action<ClipItem> paste, Action<ClipItem> makeSnippet, bool offscreen = false)
    {
        // A panel that is hidden or already closing does not count as shown, so Win+V opens a
        // fresh one instead of closing a dying one.
        if (s_shared is { IsVisible: true } shown && !shown.IsClosingOrClosed())
        {
            shown.CloseSafely();
            return null;
        }
        return Show(history, at, paste, makeSnippet, offscreen);
    }

    /// <summary>The panel on screen, or null.</summary>
    internal static ClipboardPanel? Current => s_shared;

    readonly ClipboardHistoryService _history;
    readonly Action<ClipItem> _paste, _makeSnippet;
    readonly TextBox _query = new()
    {
        FontSize = 16,
        BorderThickness = new Thickness(0),
        Background = Brushes.Transparent,
        Padding = new Thickness(4, 6, 4, 6),
    };
    readonly ListBox _results = new()
    {
        BorderThickness = new Thickness(0),
        Background = Brushes.Transparent,
        MaxHeight = 360,
    };
    readonly TextBlock _banner = new()
    {
        Text = Strings.Clipboard_Paused,
        FontSize = 12,
        Margin = new Thickness(16, 6, 16, 2),
        TextWrapping = TextWrapping.Wrap,
    }, _empty = new()
    {
        Margin = new Thickness(16, 10, 16, 14),
        Opacity = 0.7,
        TextWrapping = TextWrapping.Wrap,
    };
    readonly Button _clear = new()
    {
        Content = Strings.Clipboard_Clear,
        FontSize = 12,
        Padding = new Thickness(10, 3, 10, 4),
        Margin = new Thickness(8, 4, 12, 6),
        Focusable = false,
    };
    readonly Dictionary<string, ImageSource?> _thumbnails = [];
    string? _selectAfterDelete;

    private ClipboardPanel(ClipboardHistoryService history, Action<ClipItem> paste, Action<ClipItem> makeSnippet)
    {
        _history = history;
        _paste = paste;
        _makeSnippet = makeSnippet;
        Title = Strings.Clipboard_Title;

        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Width = 460;
        SizeToContent = SizeToContent.Height;
        SetResourceReference(BackgroundProperty, "SolidBackgroundFillColorBaseBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");

        DockPanel search = new() { Margin = new Thickness(12, 8, 12, 4) };
        TextBlock searchIcon = new()
        {
            Style = Ui.IconStyle,
            Text = "\uE721",
            FontSize = 16,
            Opacity = 0.6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 6, 0),
        };
        DockPanel.SetDock(searchIcon, Dock.Left);
        search.Children.Add(searchIcon);
        AutomationProperties.SetName(_query, Strings.Clipboard_SearchPlaceholder);
        // The placeholder shows only while the search box is empty.
        TextBlock hint = new()
        {
            Text = Strings.Clipboard_SearchPlaceholder,
            FontSize = 16,
            Opacity = 0.45,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0),
        };
        _query.TextChanged += (_, _) => hint.Visibility = _query.Text.Length == 0
            ? Visibility.Visible : Visibility.Collapsed;
        search.Children.Add(new Grid { Children = { _query, hint } });

        Border divider = new() { Height = 1, Margin = new Thickness(0, 4, 0, 0) };
        divider.SetResourceReference(Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");

        _banner.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCautionBrush");

        ScrollViewer.SetHorizontalScrollBarVisibility(_results, ScrollBarVisibility.Disabled);
        // A double-click on a row pastes it.
        _results.MouseDoubleClick += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject source && RowOf(source)?.Tag is ClipItem)
                PasteSelected();
        };
        _results.SelectionChanged += (_, _) => SkipHeaders();
        AutomationProperties.SetName(_results, Strings.Clipboard_Title);

        _clear.Click += (_, _) => _history.Clear();
        DockPanel bottom = new() { Children = { _clear } };
        DockPanel.SetDock(_clear, Dock.Right);
        bottom.Children.Add(new TextBlock
        {
            Text = Strings.Clipboard_Footer,
            FontSize = 11,
            Opacity = 0.55,
            Margin = new Thickness(16, 6, 8, 8),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        });

        StackPanel panel = new();
        panel.Children.Add(search);
        panel.Children.Add(divider);
        panel.Children.Add(_banner);
        panel.Children.Add(_results);
        panel.Children.Add(_empty);
        panel.Children.Add(bottom);

        Border card = new() { Child = panel, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) };
        card.SetResourceReference(Border.BorderBrushProperty, "SurfaceStrokeColorDefaultBrush");
        Content = card;

        _query.TextChanged += (_, _) => Refresh();
        PreviewKeyDown += OnKey;
        // Losing activation closes the panel, which is what makes clicking elsewhere dismiss it.
        Deactivated += (_, _) =>
        {
            // An open context menu takes the foreground; that must not close
            // the panel underneath it.
            if (IsVisible && !MenuOpen) this.CloseSafely();
        };
        // The panel subscribes to the long-lived history service; the Closed handler unsubscribes
        // so a closed panel is not kept alive or refreshed.
        history.Changed += Refresh;
        Closed += (_, _) =>
        {
            history.Changed -= Refresh;
            // Cleared only when this panel is still the shared one; a newer panel opened by Show
            // must not be forgotten.
            if (ReferenceEquals(s_shared, this)) s_shared = null;
        };

        SourceInitialized += (_, _) => CaretPanel.Round(this);

        Refresh();
    }

    /// <summary>What the search box holds right now.</summary>
    internal string Query { get => _query.Text; set => _query.Text = value; }

    /// <summary>The entries on screen, in order.</summary>
    internal IReadOnlyList<ClipItem> Listed =>
        _results.Items.Cast<ListBoxItem>().Select(i => i.Tag).OfType<ClipItem>().ToList();

    /// <summary>The section titles shown in the list.</summary>
    internal IReadOnlyList<string> Headers =>
        _results.Items.Cast<ListBoxItem>().Where(i => i.Tag is null)
            .Select(i => ((TextBlock)i.Content).Text).ToList();

    /// <summary>The entry the keyboard and Enter act on — never a section title.</summary>
    internal ClipItem? Selected =>
        (_results.SelectedItem as ListBoxItem)?.Tag as ClipItem;

    /// <summary>What the panel says when there is nothing to show, or null.</summary>
    internal string? EmptyText =>
        _empty.Visibility == Visibility.Visible ? _empty.Text : null;

    internal bool ShowsPaused => _banner.Visibility == Visibility.Visible;
    internal bool ShowsClear => _clear.Visibility == Visibility.Visible;

    internal void ClickClear() =>
        _clear.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Select an entry the way a click would.</summary>
    internal void Select(string id) =>
        _results.SelectedItem = _results.Items.Cast<ListBoxItem>().First(i =>
            (i.Tag as ClipItem)?.Id == id);

    internal ListBoxItem? RowFor(string id) =>
        _results.Items.Cast<ListBoxItem>().FirstOrDefault(i =>
            (i.Tag as ClipItem)?.Id == id);

    internal void Press(Key key, ModifierKeys modifiers = ModifierKeys.None) =>
        Handle(key, modifiers);

    /// <summary>
    /// Rebuild the list from the history, keeping the selection on the same
    /// copy — or, after a delete, on its neighbour.
    /// </summary>
    private void Refresh()
    {
        // A pending post-delete target wins over the current selection, because the deleted copy
        // will not be in the rebuilt list. It is consumed once so a later refresh keeps the
        // ordinary selection.
        string? keep = _selectAfterDelete ?? Selected?.Id;
        _selectAfterDelete = null;
        _results.Items.Clear();

        bool enabled = _history.Enabled;
        _banner.Visibility = enabled && _history.Paused ? Visibility.Visible : Visibility.Collapsed;
        // With history turned off the list is built from nothing, which also hides Clear and shows
        // the off message.
        IReadOnlyList<ClipItem> all = enabled ? _history.Items : [];
        // At most MostShown (200) matches are turned into rows; the rest are not built.
        List<ClipItem> shown = [.. ClipHistoryRules.Search(_query.Text, all).Take(MostShown)];

        bool hasPinned = shown.Any(i => i.Pinned);
        // Section titles appear only when something is pinned; with no pins the list is a plain
        // run of rows. The Recent title is added before the first unpinned row, which relies on
        // Search returning pinned copies first.
        if (hasPinned) _results.Items.Add(Header(Strings.Clipboard_Pinned));
        bool recentAdded = false;
        foreach (ClipItem item in shown)
        {
            if (hasPinned && !item.Pinned && !recentAdded)
            {
                _results.Items.Add(Header(Strings.Clipboard_Recent));
                recentAdded = true;
            }
            _results.Items.Add(Row(item));
        }

        List<ListBoxItem> rows = [.. _results.Items.Cast<ListBoxItem>()
            .Where(i => i.Tag is ClipItem)];
        // Falls back to the first copy when the kept one is gone or nothing was selected; with no
        // rows the selection becomes null.
        _results.SelectedItem = rows.FirstOrDefault(i => ((ClipItem)i.Tag).Id == keep)
            ?? rows.FirstOrDefault();

        _results.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _empty.Visibility = rows.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        // The off message wins over the empty message, which wins over "no results"; the last one
        // shows the trimmed query.
        _empty.Text = !enabled ? Strings.Clipboard_Off
            : all.Count == 0 ? Strings.Clipboard_Empty
            : string.Format(CultureInfo.CurrentCulture, Strings.Clipboard_NoResults, _query.Text.Trim());
        // Clear is only offered when there are unpinned copies.
        _clear.Visibility = all.Any(i => !i.Pinned) ? Visibility.Visible : Visibility.Collapsed;
    }

    private static ListBoxItem Header(string title)
    {
        ListBoxItem item = new()
        {
            Content = new TextBlock
            {
                Text = title,
                FontSize = 12,
                Opacity = 0.7,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(4, 6, 0, 0),
            },
            Focusable = false,
            IsHitTestVisible = false,
            Padding = new Thickness(10, 2, 10, 2),
        };
        AutomationProperties.SetName(item, title);
        return item;
    }

    /// <summary>The name of what kind of copy this is.</summary>
    internal static string KindName(ClipItem item) => item.Kind switch
    {
        ClipKind.Text => Strings.Clipboard_KindText,
        ClipKind.RichText => Strings.Clipboard_KindRichText,
        ClipKind.Picture => Strings.Clipboard_KindPicture,
        _ => string.Format(CultureInfo.CurrentCulture,
            (item.Files?.Count ?? 0) == 1 ? Strings.Clipboard_FilesOne : Strings.Clipboard_Files,
            item.Files?.Count ?? 0),
    };

    /// <summary>
    /// The quiet line under a row: what the copy is, and how long ago it was
    /// made.
    /// </summary>
    internal static string Detail(ClipItem item, DateTimeOffset now)
    {
        // A picture whose width is unknown (0 or less) falls back to its kind name instead of "0 ×
        // 0".
        string what = item.Kind == ClipKind.Picture && item.Width > 0
            ? $"{item.Width} × {item.Height}"
            : KindName(item);
        string? when = RelativeTime.Ago(item.Copied, now, CultureInfo.CurrentUICulture);
        return when is null ? what : $"{what} · {when}";
    }

    internal static string ItemTitle(ClipItem item) => item.Kind switch
    {
        ClipKind.Picture => Strings.Clipboard_KindPicture,
        ClipKind.Files => string.Join(", ", (item.Files ?? [])
            .Select(f => Path.GetFileName(f.TrimEnd('\\')) is { Length: > 0 } name ? name : f)),
        _ => ClipHistoryRules.Preview(item.Text),
    };

    /// <summary>
    /// One copy. The left edge says what it is, the middle what was copied,
    /// the right the three things you can do with it — and they only appear on
    /// the hovered or selected row (a pinned copy keeps its pin showing).
    /// </summary>
    private ListBoxItem Row(ClipItem item)
    {
        Grid row = new() { Margin = new Thickness(0, 2, 0, 2) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        FrameworkElement leading;
        if (item.Kind == ClipKind.Picture)
        {
            Image preview = new()
            {
                Width = 36,
                Height = 36,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            Thumbnail(item, preview);
            leading = preview;
        }
        else
        {
            string glyph = item.Kind switch
            {
                ClipKind.RichText => "\uE8D2",
                ClipKind.Files => "\uE7C3",
                _ => "\uE8A5",
            };
            leading = new TextBlock
            {
                Style = Ui.IconStyle,
                Text = glyph,
                FontSize = 18,
                Opacity = 0.7,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(6, 0, 0, 0),
            };
        }
        row.Children.Add(leading);

        StackPanel text = new() { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = ItemTitle(item), TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock
        {
            Text = Detail(item, DateTimeOffset.UtcNow),
            FontSize = 12,
            Opacity = 0.65,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        Button pin = Action(item.Pinned ? "\uE77A" : "\uE718",
            item.Pinned ? Strings.Clipboard_Unpin : Strings.Clipboard_Pin,
            () => _history.Pin(item, !item.Pinned));
        Button snippet = Action("\uE710", Strings.Clipboard_MakeSnippet, () => MakeSnippet(item));
        // A copy with no snippet text cannot become a snippet, so its button is disabled; the menu
        // and Ctrl+N check the same rule.
        snippet.IsEnabled = ClipHistoryRules.SnippetText(item) is not null;
        Button delete = Action("\uE74D", Strings.Library_Delete, () => Delete(item));

        // Hovering or selecting a row brings its actions out. Hiding them with
        // Visibility.Hidden rather than Collapsed keeps the row the same height.
        StackPanel actions = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        actions.Children.Add(pin);
        actions.Children.Add(snippet);
        actions.Children.Add(delete);
        Grid.SetColumn(actions, 2);
        row.Children.Add(actions);

        ListBoxItem entry = new()
        {
            Content = row,
            Tag = item,
            Padding = new Thickness(10, 4, 10, 4),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };

        void ShowActions()
        {
            bool reveal = entry.IsSelected || entry.IsMouseOver;
            pin.Visibility = reveal || item.Pinned ? Visibility.Visible : Visibility.Hidden;
            snippet.Visibility = delete.Visibility = reveal ? Visibility.Visible : Visibility.Hidden;
        }
        entry.Selected += (_, _) => ShowActions();
        entry.Unselected += (_, _) => ShowActions();
        entry.MouseEnter += (_, _) => ShowActions();
        entry.MouseLeave += (_, _) => ShowActions();
        ShowActions();

        // The row's name for screen readers: what was copied, and its kind.
        AutomationProperties.SetName(entry, ItemTitle(item) + ", " + KindName(item));
        entry.ContextMenu = Menu(item);
        return entry;
    }

    private static Button Action(string glyph, string name, Action click)
    {
        Button button = new()
        {
            Content = glyph,
            Focusable = false,
            ToolTip = name,
            Width = 30,
            Height = 28,
        };
        button.SetResourceReference(StyleProperty, "GlyphButton");
        AutomationProperties.SetName(button, name);
        // Marking the click handled keeps it from bubbling to the row, so pressing an action
        // button does not also act as a row click.
        button.Click += (_, e) => { e.Handled = true; click(); };
        return button;
    }

    /// <summary>What one copy can be done with — the same verbs every other way to use it has.</summary>
    internal ContextMenu Menu(ClipItem item)
    {
        MenuItem snippet = MenuItem(Strings.Clipboard_MakeSnippet, Strings.Key_Ctrl + "+N",
            () => MakeSnippet(item));
        snippet.IsEnabled = ClipHistoryRules.SnippetText(item) is not null;
        ContextMenu menu = new()
        {
            Items =
            {
                MenuItem(Strings.Clipboard_Paste, Strings.Key_Enter, () => Paste(item)),
                MenuItem(item.Pinned ? Strings.Clipboard_Unpin : Strings.Clipboard_Pin, Strings.Key_Ctrl + "+P",
                    () => _history.Pin(item, !item.Pinned)),
                snippet,
                new Separator(),
                MenuItem(Strings.Library_Delete, Strings.Key_Ctrl + "+" + Strings.Key_Delete, () => Delete(item)),
            },
        };
        // Opened and Closed keep the count balanced per menu; while it is above zero the
        // Deactivated handler leaves the panel open.
        menu.Opened += (_, _) => _menus++;
        menu.Closed += (_, _) => _menus--;
        return menu;
    }

    /// <remarks>
    /// Counted, not flagged: every row carries its own ContextMenu, and one
    /// can open while another is still closing.
    /// </remarks>
    private int _menus;

    private bool MenuOpen => _menus > 0;

    private static MenuItem MenuItem(string title, string keys, Action click)
    {
        MenuItem item = new() { Header = title, InputGestureText = keys };
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>The preview, which is made off the UI thread — a full-HD screenshot is too much to decode while it is scrolled past.</summary>
    private void Thumbnail(ClipItem item, Image image)
    {
        // The cache holds only finished thumbnails and lives as long as the panel, so rows rebuilt
        // by Refresh reuse them without decoding again.
        if (_thumbnails.TryGetValue(item.Id, out ImageSource? ready))
        {
            image.Source = ready;
            return;
        }
        // Thirty-six logical pixels, sized to where the image will be put — not
        // to the full resolution.
        int pixels = (int)Math.Ceiling(36 * VisualTreeHelper.GetDpi(this).DpiScaleY);
        // The dispatcher and the service are copied into locals so the background work does not
        // touch the window object off the UI thread.
        System.Windows.Threading.Dispatcher ui = Dispatcher;
        ClipboardHistoryService history = _history;
        System.Threading.Tasks.Task.Run(() =>
        {
            byte[]? bytes = history.Picture(item);
            return bytes is null ? null : ClipboardPictures.Thumbnail(bytes, pixels);
        }).ContinueWith(task =>
        {
            // A failed decode or a missing picture leaves the row without a preview and caches
            // nothing, so a later row build will try again.
            if (task.IsFaulted || task.Result is not { } source) return;
            // The result is handed back to the UI thread; the cache and the Image may only be
            // touched there.
            ui.BeginInvoke(() =>
            {
                _thumbnails[item.Id] = source;
                image.Source = source;
            });
        }, System.Threading.Tasks.TaskScheduler.Default);
    }

    /// <summary>The row a click landed on — the click usually lands on a nested element, not the ListBoxItem itself.</summary>
    private static ListBoxItem? RowOf(DependencyObject? element)
    {
        // Content such as Run elements is not a Visual, so it has no visual parent; for those the
        // walk goes up the logical tree instead.
        while (element is not null and not ListBoxItem)
            element = element is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        return element as ListBoxItem;
    }

    /// <summary>Keep the selection on a copy; a section title cannot be pasted.</summary>
    private void SkipHeaders()
    {
        // Headers are not focusable or hit-testable, but a selection change can still land on one;
        // this moves it to a copy.
        if (_results.SelectedItem is ListBoxItem { Tag: null } header)
        {
            // The next entry below, else the nearest one above.
            int at = _results.Items.IndexOf(header);
            ListBoxItem? next = _results.Items.Cast<ListBoxItem>().Skip(at + 1)
                .FirstOrDefault(i => i.Tag is ClipItem)
                ?? _results.Items.Cast<ListBoxItem>().Take(at)
                    .LastOrDefault(i => i.Tag is ClipItem);
            // With no copies at all this sets the selection to null.
            _results.SelectedItem = next;
        }
    }

    private void Move(int step)
    {
        List<ListBoxItem> rows = [.. _results.Items.Cast<ListBoxItem>().Where(i => i.Tag is ClipItem)];
        if (rows.Count == 0) return;
        // With nothing selected the first key press selects the first copy instead of moving.
        int at = _results.SelectedItem is ListBoxItem cur ? rows.IndexOf(cur) : -1;
        // Clamped so Up on the first row and Down on the last row stay put.
        ListBoxItem next = rows[Math.Clamp(at < 0 ? 0 : at + step, 0, rows.Count - 1)];
        _results.SelectedItem = next;
        _results.ScrollIntoView(next);
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // With Alt held, the key arrives as SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (Handle(key, Keyboard.Modifiers)) e.Handled = true;
    }

    private bool Handle(Key key, ModifierKeys modifiers)
    {
        switch (key)
        {
            case Key.Escape: this.CloseSafely(); return true;
            case Key.Down: Move(1); return true;
            case Key.Up: Move(-1); return true;
            case Key.Enter when modifiers == ModifierKeys.None: PasteSelected(); return true;
            // Ctrl+P, Ctrl+N and Ctrl+Delete require exactly Control and a selected copy;
            // otherwise they fall through and are not marked handled.
            case Key.P when modifiers == ModifierKeys.Control && Selected is { } pinned:
                _history.Pin(pinned, !pinned.Pinned); return true;
            case Key.N when modifiers == ModifierKeys.Control && Selected is { } made
                && ClipHistoryRules.SnippetText(made) is not null:
                MakeSnippet(made); return true;
            case Key.Delete when modifiers == ModifierKeys.Control && Selected is { } gone:
                Delete(gone); return true;
            // The Apps key opens the menu with any modifiers; F10 only with Shift alone.
            case Key.F10 or Key.Apps when key == Key.Apps || modifiers == ModifierKeys.Shift:
                // The same menu a right-click on the row opens — what the menu key and Shift+F10 mean.
                if (_results.SelectedItem is ListBoxItem row && row.Tag is ClipItem
                    && row.ContextMenu is { } menu)
                {
                    menu.PlacementTarget = row;
                    menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                    menu.IsOpen = true;
                    return true;
                }
                break;
        }
        return false;
    }

    /// <summary>Paste the selected copy where the caret is, or beep when nothing is selected.</summary>
    internal void PasteSelected()
    {
        if (Selected is { } item) Paste(item);
        else _history.Beep();
    }

    /// <summary>
    /// Remove a copy and keep the selection on the copy that came after it,
    /// else the one before it.
    /// </summary>
    private void Delete(ClipItem item)
    {
        IReadOnlyList<ClipItem> shown = Listed;
        // Positions are taken from the rows on screen, not the whole history, so the neighbour is
        // the one the user sees next to it.
        int at = shown.ToList().FindIndex(i => i.Id == item.Id);
        _selectAfterDelete = at < 0 ? null
            : at + 1 < shown.Count ? shown[at + 1].Id
            : at > 0 ? shown[at - 1].Id
            : null;
        // The history raises Changed, and the Refresh it triggers picks up _selectAfterDelete, so
        // it must be set before this call.
        _history.Delete(item);
    }

    private void Paste(ClipItem item)
    {
        // The panel is closed before the paste so it is not the foreground window the paste goes
        // to.
        this.CloseSafely();
        _paste(item);
    }

    private void MakeSnippet(ClipItem item)
    {
        this.CloseSafely();
        _makeSnippet(item);
    }
}
