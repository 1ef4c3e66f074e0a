using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using MilaVan.Core;
using MilaVan.Direct;
using MilaVan.Foundation;
using MilaVan.Resources;
using MilaVan.Settings;
using Microsoft.Win32;
using Wpf = System.Windows.Controls;

namespace MilaVan.Library;

/// <summary>
/// The snippet library: the window that reads like a mail client. Groups on the left, the snippets in
/// the chosen group in the middle, and the one you are editing on the right. It lives inside the
/// settings window as one of its pages.
/// </summary>
public sealed class LibraryView : Grid
{
    const string DragFormat = "MilaVan.SnippetIds";

    readonly SnippetStore _store;

    readonly ListBox _groups;
    readonly ListBox _list;
    readonly TextBlock _listEmpty;
    readonly TextBox _search;
    readonly FrameworkElement _tools;
    Wpf.Button? _more;

    readonly TextBox _name;
    readonly TextBox _abbreviation;
    readonly TextBlock _abbreviationNote;
    readonly ComboBox _group;
    readonly SnippetBodyEditor _text;
    readonly FrameworkElement _editor;
    readonly TextBlock _editorEmpty;
    readonly DispatcherTimer _saveSoon;

    /// <summary>
    /// Null stands for the "All snippets" row; any other value is a group id, dropped back to null
    /// by FillGroups when that group no longer exists.
    /// </summary>
    string? _shownGroup;                        // null is "All snippets"
    Snippet? _editing;
    /// <summary>
    /// Set while the view itself refills the list, the group box or the editor, so the selection
    /// and text events it raises are not taken as user edits or as a change of snippet.
    /// </summary>
    bool _filling;
    /// <summary>
    /// Where the left button went down on the list, in window coordinates, so a later move can be
    /// measured against the system drag distance.
    /// </summary>
    Point _dragStart;

    /// <summary>Opens the settings window on the library page, or brings it forward.</summary>
    public static void ShowSingle() => SettingsWindow.ShowSingle(SettingsSection.Library);

    /// <summary>The library the settings window is showing right now.</summary>
    internal static LibraryView? Current
    {
        // Null once the settings window is closing, so callers never act on a library whose window
        // is on its way out.
        get
        {
            SettingsWindow? settings = SettingsWindow.Current;
            return settings == null || settings.IsClosingOrClosed() ? null : settings.Library;
        }
    }

    internal LibraryView(SnippetStore store)
    {
        _store = store;
        // The timer is created stopped below; Edited restarts it on each keystroke, so a save runs
        // 400 ms after the last one rather than on every key.
        _saveSoon = new DispatcherTimer(TimeSpan.FromMilliseconds(400), DispatcherPriority.Background,
            (_, _) => Save(), Dispatcher);
        // The DispatcherTimer constructor that takes a callback starts the timer, so it is stopped
        // here to keep a save from running before anything was edited.
        _saveSoon.Stop();

        _groups = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        _list = new ListBox { BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            SelectionMode = SelectionMode.Extended };
        _listEmpty = new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            Opacity = 0.6, Margin = new Thickness(24), VerticalAlignment = VerticalAlignment.Center };
        _search = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };

        _name = new TextBox();
        _abbreviation = new TextBox { FontFamily = new FontFamily("Cascadia Mono, Consolas, Segoe UI") };
        _abbreviationNote = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 4, 0, 0) };
        _group = new ComboBox { MinWidth = 200, HorizontalAlignment = HorizontalAlignment.Left };
        _text = new SnippetBodyEditor(() => _store.Pictures);
        _editorEmpty = new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            Opacity = 0.6, Margin = new Thickness(24), VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center };

        _editor = Editor();

        // The list and the editor each sit on a card; the groups sit on the page itself.
        var panes = new Grid();
        panes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
        panes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        panes.ColumnDefinitions.Add(new ColumnDefinition());
        panes.Children.Add(Sidebar());
        var middle = new Grid();
        middle.Children.Add(_list);
        middle.Children.Add(_listEmpty);
        Wpf.Border middlePane = Pane(middle);
        Grid.SetColumn(middlePane, 1);
        panes.Children.Add(middlePane);
        var right = new Grid();
        right.Children.Add(_editor);
        right.Children.Add(_editorEmpty);
        Wpf.Border rightPane = Pane(right);
        rightPane.Margin = new Thickness(8, 0, 0, 0);
        Grid.SetColumn(rightPane, 2);
        panes.Children.Add(rightPane);
        Children.Add(panes);

        _tools = Toolbar();

        // The list fires SelectionChanged for every row FillList adds to the selection; acting on
        // those would reload the editor once per row in the middle of the rebuild.
        _list.SelectionChanged += (_, _) => { if (!_filling) ShowEditor(); };
        _list.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Delete) { DeleteSelected(); e.Handled = true; }
        };
        // Recorded on the preview pass so the position is known even when the ListBoxItem handles
        // the press for selection.
        _list.PreviewMouseLeftButtonDown += (_, e) => _dragStart = e.GetPosition(null);
        _list.PreviewMouseMove += StartDrag;
        // Snippets read along, and wrapping a list of plain names buys nothing but a second scrollbar.
        ScrollViewer.SetHorizontalScrollBarVisibility(_list, ScrollBarVisibility.Disabled);

        _groups.SelectionChanged += (_, _) =>
        {
            // Only a change the user makes counts; FillGroups sets SelectedItem itself while it
            // rebuilds, and that must not reset the list.
            if (_filling || _groups.SelectedItem is not ListBoxItem item) return;
            _shownGroup = item.Tag as string;
            FillList(keepSelection: false);
        };
        // Keeps the selection while typing, so narrowing the search does not jump the editor to
        // another snippet while the chosen one still matches.
        _search.TextChanged += (_, _) => FillList(keepSelection: true);

        InputBindings.Add(new KeyBinding(new Command(NewSnippet), Key.N, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Command(NewGroup), Key.N, ModifierKeys.Control | ModifierKeys.Shift));
        InputBindings.Add(new KeyBinding(new Command(() => _search.Focus()), Key.F, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Command(() => Browser.Open(Website.Page.Help)), Key.F1, ModifierKeys.None));

        // Every change goes through the store and comes back here, so the groups and the list are
        // rebuilt from the library rather than patched in place. Detach removes this handler.
        _store.Changed += OnStoreChanged;
        FillGroups();
        FillList(keepSelection: false);
    }

    /// <summary>
    /// Called when the settings window swaps this view out. Settles the edit that is waiting on its 400
    /// ms timer and stops reacting to store changes.
    /// </summary>
    internal void Detach()
    {
        // Saves before unsubscribing; the reverse order would send the last edit to the store
        // while this view no longer hears about it.
        Flush();
        _store.Changed -= OnStoreChanged;
    }

    /// <summary>The toolbar, for the settings window to put above the page where it belongs.</summary>
    internal FrameworkElement Tools => _tools;

    /// <summary>
    /// Null while the view is not in a window; the dialogs below are then shown without an owner.
    /// </summary>
    Window? Owner => Window.GetWindow(this);

    static Wpf.Border Pane(UIElement content)
    {
        var border = new Wpf.Border
        {
            Child = content,
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4)
        };
        // Fluent fills rather than a custom tone: the library reads like the rest of the settings window.
        border.SetResourceReference(Wpf.Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        border.SetResourceReference(Wpf.Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        return border;
    }

    FrameworkElement Toolbar()
    {
        FrameworkElement search = SearchBox();
        search.Width = 220;
        search.Margin = new Thickness(0, 0, 8, 0);
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(search);

        Wpf.Button newGroup = GlyphButton("\uE8F4", Strings.Library_NewGroup, NewGroup);
        newGroup.Margin = new Thickness(0, 0, 8, 0);
        panel.Children.Add(newGroup);

        var add = new Wpf.Button { Content = new TextBlock { Text = "\uE710", Style = Ui.IconStyle, FontSize = 14 },
            ToolTip = Strings.Library_NewSnippet, Margin = new Thickness(0, 0, 8, 0) };
        AutomationProperties.SetName(add, Strings.Library_NewSnippet);
        add.Click += (_, _) => NewSnippet();
        panel.Children.Add(add);

        var more = new Wpf.Button { Content = new TextBlock { Text = "\uE712", Style = Ui.IconStyle, FontSize = 14 },
            ToolTip = Strings.TitleBar_More };
        AutomationProperties.SetName(more, Strings.TitleBar_More);
        more.Click += (_, _) =>
        {
            ContextMenu menu = MoreMenu();
            menu.PlacementTarget = more;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        };
        _more = more;
        panel.Children.Add(more);
        return panel;
    }

    /// <summary>The file menu: import, export, help, updates and feedback.</summary>
    internal ContextMenu MoreMenu()
    {
        var menu = new ContextMenu();
        ItemCollection items = menu.Items;
        items.Add(MenuItem(Strings.Library_ImportSnippets, Import));
        items.Add(MenuItem(Strings.Library_ExportSnippets, () => Export(null)));
        items.Add(new Separator());
        items.Add(MenuItem(Strings.Settings_AppHelp, () => Browser.Open(Website.Page.Help), "F1"));
        items.Add(MenuItem(Strings.About_WelcomeGuide, () => WelcomeWindow.ShowSingle()));
        items.Add(new Separator());
        UpdateNotifier? updates = Direct.DirectApp.Updates;
        // The entry for an available update appears only when the notifier reports one; the check
        // entry is always there and does nothing without a notifier.
        if (updates?.Available != null)
            items.Add(MenuItem(Strings.Tray_UpdateAvailable, () => updates.Show()));
        items.Add(MenuItem(Strings.Tray_CheckForUpdates, () => updates?.CheckFromMenu()));
        Wpf.MenuItem review = MenuItem(
            Preferences.Shared.ReviewSent ? Strings.Review_Sent : Strings.Review_Write,
            ReviewWindow.ShowSingle);
        // Once a review has been sent, the entry stays as a label that can no longer be clicked.
        review.IsEnabled = !Preferences.Shared.ReviewSent;
        items.Add(review);
        items.Add(MenuItem(Strings.Idea_Suggest, InstallationIdSettings.SuggestFeature));
        items.Add(MenuItem(Strings.Library_ContactSupport, () => Browser.Open("mailto:support@snippetapp.example?subject=BelsaRel%20Snippets")));
        return menu;
    }

    static Wpf.MenuItem MenuItem(string title, Action action, string? gesture = null)
    {
        var item = new Wpf.MenuItem { Header = title, InputGestureText = gesture ?? "" };
        item.Click += (_, _) => action();
        return item;
    }

    FrameworkElement SearchBox()
    {
        AutomationProperties.SetName(_search, Strings.Library_SearchPlaceholder);
        var hint = new TextBlock { Text = Strings.Library_SearchPlaceholder, Opacity = 0.5, IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        // The hint is a separate text block drawn over the box, so it has to be hidden by hand as
        // soon as the box holds any text.
        _search.TextChanged += (_, _) => hint.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Escape clears the search, rather than reaching the window.
        _search.KeyDown += (_, e) =>
        {
            // With an empty box the key is left unhandled, so Escape still reaches the window.
            if (e.Key == Key.Escape && _search.Text.Length > 0) { _search.Clear(); e.Handled = true; }
        };
        var grid = new Grid();
        grid.Children.Add(_search);
        grid.Children.Add(hint);
        return grid;
    }

    static Wpf.Button GlyphButton(string glyph, string title, Action action)
    {
        // Glyph first, title on the right.
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock { Text = glyph, Style = Ui.IconStyle, FontSize = 14,
            Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center });
        var button = new Wpf.Button { Content = content };
        AutomationProperties.SetName(button, title);
        button.Click += (_, _) => action();
        return button;
    }

    FrameworkElement Sidebar()
    {
        var dock = new DockPanel { Margin = new Thickness(0, 0, 8, 0) };
        ScrollViewer.SetHorizontalScrollBarVisibility(_groups, ScrollBarVisibility.Disabled);
        dock.Children.Add(_groups);
        return dock;
    }

    FrameworkElement Editor()
    {
        var dock = new DockPanel { Margin = new Thickness(16, 12, 16, 12) };

        var form = new StackPanel();
        form.Children.Add(Label(Strings.Editor_Name));
        form.Children.Add(_name);
        form.Children.Add(Label(Strings.Editor_Abbreviation));
        form.Children.Add(_abbreviation);
        form.Children.Add(_abbreviationNote);
        form.Children.Add(Label(Strings.Editor_Group));
        form.Children.Add(_group);

        // Insert and Format sit beside the label of the text they are for, each with a chevron to show
        // that it opens a menu.
        var textHeader = new DockPanel { Margin = new Thickness(0, 14, 0, 6) };
        var insertButton = new Wpf.Button { Content = Strings.Editor_Insert + "  \uE70D", Padding = new Thickness(10, 3, 10, 4) };
        // Without the icon face the glyph behind the chevron stays a missing-character box in some
        // renderings, even with the font inherited from the window.
        insertButton.FontFamily = new FontFamily("Segoe UI, Segoe Fluent Icons");
        insertButton.Click += (_, _) => InsertMenu(insertButton);
        AutomationProperties.SetName(insertButton, Strings.Editor_Insert);
        DockPanel.SetDock(insertButton, Dock.Right);
        textHeader.Children.Add(insertButton);
        var formatButton = new Wpf.Button { Content = Strings.Editor_Format + "  \uE70D", Padding = new Thickness(10, 3, 10, 4),
            Margin = new Thickness(0, 0, 8, 0) };
        formatButton.FontFamily = new FontFamily("Segoe UI, Segoe Fluent Icons");
        formatButton.Click += (_, _) => FormatMenu(formatButton);
        AutomationProperties.SetName(formatButton, Strings.Editor_Format);
        DockPanel.SetDock(formatButton, Dock.Right);
        textHeader.Children.Add(formatButton);
        textHeader.Children.Add(new TextBlock { Text = Strings.Editor_Text, FontSize = 12, Opacity = 0.75,
            VerticalAlignment = VerticalAlignment.Bottom });
        form.Children.Add(textHeader);
        DockPanel.SetDock(form, Dock.Top);
        dock.Children.Add(form);

        var actions = new DockPanel { Margin = new Thickness(0, 12, 0, 0), LastChildFill = false };
        var delete = new Wpf.Button { Content = Strings.Library_DeleteSnippet };
        delete.Click += (_, _) => DeleteSelected();
        DockPanel.SetDock(delete, Dock.Right);
        actions.Children.Add(delete);
        DockPanel.SetDock(actions, Dock.Bottom);
        dock.Children.Add(actions);

        dock.Children.Add(_text);

        // The labels are separate text blocks, so each box also gets its own accessible name.
        AutomationProperties.SetName(_name, Strings.Editor_Name);
        AutomationProperties.SetName(_abbreviation, Strings.Editor_Abbreviation);
        AutomationProperties.SetName(_group, Strings.Editor_Group);

        _name.TextChanged += (_, _) => Edited();
        _abbreviation.TextChanged += (_, _) => { ShowAbbreviationNote(); Edited(); };
        _text.Changed += Edited;
        _text.NewGroupRequested += NewGroup;
        _group.SelectionChanged += (_, _) => { if (!_filling) Save(); };
        return dock;

        TextBlock Label(string text) => new()
            { Text = text, FontSize = 12, Opacity = 0.75, Margin = new Thickness(0, 10, 0, 4) };
    }

    void OnStoreChanged()
    {
        FillGroups();
        FillList(keepSelection: true);
    }

    void FillGroups()
    {
        SnippetLibrary library = _store.Library;
        _filling = true;
        try
        {
            _groups.Items.Clear();
            // The "All snippets" row has a null tag and counts every snippet, whether it has a
            // group or not.
            _groups.Items.Add(GroupItem(null, Strings.Library_AllSnippets, library.Snippets.Count, "\uE8FD"));
            foreach (SnippetGroup group in library.Groups.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase))
                _groups.Items.Add(GroupItem(group.Id, group.Name,
                    library.Snippets.Count(s => SnippetLibrary.Ids.Equals(s.Group, group.Id)), "\uE8B7"));

            // Keep the group you were looking at across an edit, so renaming or finding a snippet does not
            // throw you back to the top.
            if (_shownGroup != null && library.Group(_shownGroup) == null) _shownGroup = null;
            // First never throws here: the line above turns a group that has gone into null, and
            // the null row is always added first.
            _groups.SelectedItem = _groups.Items.Cast<ListBoxItem>().First(i => SnippetLibrary.Ids.Equals(i.Tag as string, _shownGroup));

            _group.Items.Clear();
            // The empty tag stands for no group; Save turns an empty value back into null.
            _group.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = Strings.Editor_NoGroup, Tag = "" });
            foreach (SnippetGroup group in library.Groups.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase))
                _group.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = group.Name, Tag = group.Id });
            _group.SelectedValuePath = "Tag";
            // A group id on the snippet that names no group shows as no group, the same way Fill
            // and Shows read it.
            _group.SelectedValue = _editing?.Group is string id && library.Group(id) != null ? library.Group(id)!.Id : "";
        }
        finally { _filling = false; }
    }

    ListBoxItem GroupItem(string? id, string name, int count, string glyph)
    {
        var content = new DockPanel();
        var number = new TextBlock { Text = count.ToString(System.Globalization.CultureInfo.CurrentCulture),
            Opacity = 0.55, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(number, Dock.Right);
        content.Children.Add(number);
        content.Children.Add(new TextBlock { Text = glyph, Style = Ui.IconStyle, FontSize = 16,
            Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center });
        var title = new TextBlock { Text = name, FontSize = 14, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis };

        // Groups you made can be renamed and deleted. The name turns into a box while you type it,
        // and Enter or focus leaving it is what counts. Escape puts the old name back.
        var rename = new TextBox { Text = name, Visibility = Visibility.Collapsed, FontSize = 14 };
        var stack = new Grid();
        stack.Children.Add(title);
        stack.Children.Add(rename);
        content.Children.Add(stack);

        // Only the tag tells the rows apart: null for "All snippets", otherwise the group id. A
        // drop with a null id moves the snippets out of every group.
        var item = new ListBoxItem { Content = content, Tag = id, AllowDrop = true,
            HorizontalContentAlignment = HorizontalAlignment.Stretch };
        item.SetResourceReference(StyleProperty, "NavItem");
        AutomationProperties.SetName(item, name);
        // Only drags carrying snippet ids are accepted; files or text dragged from elsewhere show
        // no drop.
        item.DragOver += (_, e) => { e.Effects = e.Data.GetDataPresent(DragFormat) ? DragDropEffects.Move : DragDropEffects.None; e.Handled = true; };
        item.Drop += (_, e) =>
        {
            if (e.Data.GetData(DragFormat) is string[] ids)
                _store.Change(l => LibraryEdits.Move(l, ids, id, DateTimeOffset.UtcNow));
            e.Handled = true;
        };

        // "All snippets" is not a real group, so it gets neither the rename and delete menu nor a
        // rename box.
        if (id != null)
        {
            var menu = new ContextMenu();
            menu.Items.Add(MenuItem(Strings.Library_RenameGroup, () => StartRename(item)));
            menu.Items.Add(MenuItem(Strings.Library_DeleteGroup, () => DeleteGroup(id)));
            item.ContextMenu = menu;
            item.KeyDown += (_, e) => { if (e.Key == Key.F2) StartRename(item); };

            rename.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) { FinishRename(id, rename.Text); e.Handled = true; }
                else if (e.Key == Key.Escape) { rename.Visibility = Visibility.Collapsed; title.Visibility = Visibility.Visible; e.Handled = true; }
            };
            // Escape collapses the box before focus leaves it, so the visibility check keeps a
            // cancelled rename from being saved anyway.
            rename.LostKeyboardFocus += (_, _) => { if (rename.Visibility == Visibility.Visible) FinishRename(id, rename.Text); };
        }
        return item;
    }

    static void StartRename(ListBoxItem item)
    {
        var content = (DockPanel)item.Content;
        // Index 2 relies on the order GroupItem adds children: the count, then the glyph, then
        // this grid holding the title and then the rename box.
        var stack = (Grid)content.Children[2];
        var title = (TextBlock)stack.Children[0];
        var box = (TextBox)stack.Children[1];
        title.Visibility = Visibility.Collapsed;
        box.Visibility = Visibility.Visible;
        box.Focus();
        box.SelectAll();
    }

    void FinishRename(string id, string name)
    {
        name = name.Trim();
        // An empty name or an unchanged one is not sent to the store. FillGroups then rebuilds the
        // rows, which closes the rename box and brings back the old title.
        if (name.Length > 0 && _store.Library.Group(id) is { } group && group.Name != name)
        {
            _store.Change(l => LibraryEdits.RenameGroup(l, id, name, DateTimeOffset.UtcNow));
            // The store change raises Changed, and that rebuilds the groups, so there is no
            // FillGroups call on this path.
            return;
        }
        FillGroups();
    }

    /// <summary>The snippets in the group you are looking at, narrowed by what you typed.</summary>
    IReadOnlyList<Snippet> Shown()
    {
        SnippetLibrary library = _store.Library;
        IEnumerable<Snippet> candidates = _shownGroup == null
            ? library.Snippets
            : library.Snippets.Where(s => SnippetLibrary.Ids.Equals(s.Group, _shownGroup));
        // An empty search still goes through Find, so both cases return the list in the order Find
        // gives it.
        return _search.Text.Trim().Length > 0
            ? SnippetSearch.Find(_search.Text, candidates)
            // No search: the whole of the group in its own order, without a relevancy that would mean nothing.
            : SnippetSearch.Find("", candidates);
    }

    void FillList(bool keepSelection, string? select = null)
    {
        // Keep whatever rows are selected across the rebuild: ListBoxItems are recreated, so the
        // old ones cannot simply be remembered.
        var keep = keepSelection ? _list.SelectedItems.Cast<ListBoxItem>().Select(i => ((Snippet)i.Tag).Id).ToHashSet(SnippetLibrary.Ids) : new HashSet<string>();
        // An explicit id replaces the kept selection, so only that snippet ends up selected.
        if (select != null) keep = new HashSet<string>(SnippetLibrary.Ids) { select };

        IReadOnlyList<Snippet> shown = Shown();
        _filling = true;
        try
        {
            _list.Items.Clear();
            foreach (Snippet snippet in shown)
            {
                ListBoxItem item = SnippetItem(snippet);
                _list.Items.Add(item);
                if (keep.Contains(snippet.Id)) _list.SelectedItems.Add(item);
            }
            // Always have something selected when there is something to show, so the editor is never blank.
            if (_list.SelectedItems.Count == 0 && _list.Items.Count > 0) _list.SelectedIndex = 0;
        }
        finally { _filling = false; }

        // The message tells apart three cases: an empty library, a search with no matches, and an
        // empty group.
        _listEmpty.Text = _store.Library.Snippets.Count == 0 ? Strings.Library_EmptyLibrary
            : _search.Text.Trim().Length > 0 ? Strings.Library_NoResults : Strings.Library_EmptyGroup;
        _listEmpty.Visibility = _list.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Runs after _filling is cleared, so the editor follows the selection that was just
        // rebuilt.
        ShowEditor();
    }

    ListBoxItem SnippetItem(Snippet snippet)
    {
        // The name on the first line; the abbreviation and a preview of the text share the second.
        var content = new StackPanel { Margin = new Thickness(6, 4, 6, 4) };
        content.Children.Add(new TextBlock { Text = DisplayName(snippet), FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis });

        var second = new DockPanel { Margin = new Thickness(0, 2, 0, 0) };
        if (snippet.Abbreviation.Length > 0)
        {
            var abbreviation = new TextBlock { Text = snippet.Abbreviation,
                FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 12, Margin = new Thickness(0, 0, 8, 0) };
            abbreviation.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
            DockPanel.SetDock(abbreviation, Dock.Left);
            second.Children.Add(abbreviation);
        }
        second.Children.Add(new TextBlock { Text = Search.SearchPanel.Preview(snippet.Text), FontSize = 12,
            Opacity = 0.65, TextTrimming = TextTrimming.CharacterEllipsis });
        content.Children.Add(second);

        var item = new ListBoxItem { Content = content, Tag = snippet,
            HorizontalContentAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(item, DisplayName(snippet) + " " + snippet.Abbreviation);

        // Move to group, duplicate, export and delete act on the rows selected.
        var menu = new ContextMenu();
        // The move submenu is built when the row is made. Groups added or renamed later reach it
        // because every store change rebuilds all the rows.
        var move = new Wpf.MenuItem { Header = Strings.Library_MoveToGroup };
        move.Items.Add(MenuItem(Strings.Editor_NoGroup, () => MoveSelected(null)));
        foreach (SnippetGroup group in _store.Library.Groups.OrderBy(g => g.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // Copied into a local so each menu item's closure keeps its own group id.
            string id = group.Id;
            move.Items.Add(MenuItem(group.Name, () => MoveSelected(id)));
        }
        menu.Items.Add(move);
        menu.Items.Add(MenuItem(Strings.Library_Duplicate, DuplicateSelected));
        menu.Items.Add(MenuItem(Strings.Library_ExportSelected, () => Export(SelectedIds())));
        menu.Items.Add(new Separator());
        menu.Items.Add(MenuItem(Strings.Library_DeleteEllipsis, DeleteSelected, Strings.Key_Delete));
        item.ContextMenu = menu;
        return item;
    }

    /// <summary>
    /// The name is used when it has any visible characters, otherwise the first line of the text,
    /// and for a snippet that is blank in both, the word for untitled.
    /// </summary>
    internal static string DisplayName(Snippet snippet) =>
        snippet.Name.Trim().Length > 0 ? snippet.Name
        : snippet.Text.Trim().Length > 0 ? CsvImport.FirstLine(snippet.Text)
        : Strings.Library_Untitled;

    List<string> SelectedIds() => _list.SelectedItems.Cast<ListBoxItem>().Select(i => ((Snippet)i.Tag).Id).ToList();

    void ShowEditor()
    {
        // Leaving one snippet for another is when an earlier edit has to be saved before the editor reloads.
        Flush();

        // The editor is shown for exactly one selected row; with none or several, the placeholder
        // shows instead and _editing is cleared.
        Snippet? snippet = _list.SelectedItems.Count == 1 ? (Snippet)((ListBoxItem)_list.SelectedItem).Tag : null;
        _editorEmpty.Text = _list.SelectedItems.Count > 1
            ? string.Format(Strings.Library_SnippetsSelected, _list.SelectedItems.Count) : Strings.Library_NoneSelected;
        _editorEmpty.Visibility = snippet == null ? Visibility.Visible : Visibility.Collapsed;
        _editor.Visibility = snippet == null ? Visibility.Collapsed : Visibility.Visible;

        if (snippet == null) { _editing = null; return; }
        // For the same snippet coming back after a store change, the boxes are left alone so the
        // caret and the typing are kept, and only the snapshot is replaced.
        if (_editing != null && SnippetLibrary.Ids.Equals(_editing.Id, snippet.Id) && Shows(snippet))
        {
            _editing = snippet;
            return;
        }
        Fill(snippet);
    }

    /// <summary>
    /// Whether the editor already shows this snippet. An abbreviation that is just the prefix, or one
    /// that would not be saved, counts as matching, so a refill does not throw away what is being typed.
    /// </summary>
    bool Shows(Snippet snippet)
    {
        // Compared after trimming, like Save, so spaces around what was typed do not count as a
        // difference.
        string shown = _abbreviation.Text.Trim();
        return _name.Text == snippet.Name
            && (shown == snippet.Abbreviation
                || (snippet.Abbreviation.Length == 0 && IsJustPrefix(shown))
                || Abbreviations.Check(shown, _store.Library.Snippets, snippet.Id) != AbbreviationProblem.None)
            && _text.Shows(snippet)
            && (_group.SelectedValue as string ?? "") == (snippet.Group is string g && _store.Library.Group(g) is { } group ? group.Id : "");
    }

    void Fill(Snippet snippet)
    {
        _editing = snippet;
        _filling = true;
        try
        {
            _name.Text = snippet.Name;
            _abbreviation.Text = snippet.Abbreviation;
            _text.Load(snippet);
            _group.SelectedValue = snippet.Group is string g && _store.Library.Group(g) is { } group ? group.Id : "";
        }
        finally { _filling = false; }
        // Runs after _filling is cleared, and is the only place the note is refreshed for a
        // snippet that has just been loaded.
        ShowAbbreviationNote();
    }

    void Edited()
    {
        if (_filling || _editing == null) return;
        // Stopping the timer before starting it again resets the 400 ms wait, so it counts from
        // the last keystroke.
        _saveSoon.Stop();
        _saveSoon.Start();
    }

    void ShowAbbreviationNote()
    {
        string shown = _abbreviation.Text.Trim();
        // The prefix alone, or no snippet being edited, is never reported as a problem.
        AbbreviationProblem problem = _editing == null || IsJustPrefix(shown) ? AbbreviationProblem.None
            : Abbreviations.Check(shown, _store.Library.Snippets, _editing.Id);
        _abbreviationNote.Text = problem switch
        {
            AbbreviationProblem.TooShort => string.Format(Strings.Editor_AbbreviationTooShort, Abbreviations.MinimumLength),
            AbbreviationProblem.TooLong => string.Format(Strings.Editor_AbbreviationTooLong, Abbreviations.MaximumLength),
            AbbreviationProblem.HasSpace => Strings.Editor_AbbreviationSpace,
            AbbreviationProblem.Duplicate => Strings.Editor_AbbreviationTaken,
            _ => shown.Length == 0 || IsJustPrefix(shown) ? Strings.Editor_AbbreviationNone
                : string.Format(Strings.Editor_AbbreviationHint, shown)
        };
        _abbreviationNote.SetResourceReference(TextBlock.ForegroundProperty,
            problem == AbbreviationProblem.None ? "TextFillColorSecondaryBrush" : "SystemFillColorCriticalBrush");
    }

    /// <summary>The prefix by itself, which stands for "no abbreviation".</summary>
    static bool IsJustPrefix(string abbreviation) => abbreviation.Length > 0 && abbreviation == Preferences.Shared.Prefix;

    /// <summary>
    /// Settles an edit that is waiting on the timer. Called before anything that replaces what the
    /// editor holds, so the edit is not dropped.
    /// </summary>
    internal void Flush()
    {
        // IsEnabled is true only while an edit is waiting, so this does nothing when there is
        // nothing to save.
        if (_saveSoon.IsEnabled) Save();
    }

    void Save()
    {
        _saveSoon.Stop();
        // The snippet may have been deleted, or moved away by an import, since the edit began; in
        // that case there is nothing to save into.
        if (_editing == null || _store.Library.Snippet(_editing.Id) is not { } current) return;

        string typed = _abbreviation.Text.Trim();
        // An abbreviation that is just the prefix means none. One the checks refuse keeps the snippet's
        // old abbreviation, while the box goes on showing what was typed.
        string abbreviation = IsJustPrefix(typed) ? "" : typed;
        abbreviation = Abbreviations.Check(abbreviation, _store.Library.Snippets, current.Id) == AbbreviationProblem.None
            ? abbreviation : current.Abbreviation;
        // An empty value from the no-group entry becomes null.
        string? group = _group.SelectedValue as string is { Length: > 0 } g ? g : null;
        // Ids that are equal under the library's comparer keep the stored spelling, so a
        // difference only in case does not count as a change.
        group = SnippetLibrary.Ids.Equals(group, current.Group) ? current.Group : group;
        (string text, RichDocument? rich) = _text.Body();
        Snippet changed = current with
        {
            Name = _name.Text,
            Abbreviation = abbreviation,
            Text = text,
            Rich = rich,
            Group = group
        };
        // Record equality: an edit that leaves every field the same writes nothing and leaves the
        // modified time as it was.
        if (changed == current) return;

        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Set before the store call because Change raises Changed in turn, and ShowEditor then has
        // to see the new values, or it would reload the editor from the old ones.
        _editing = changed with { Modified = SnippetLibrary.Stamp(now) };
        _store.Change(l => LibraryEdits.Update(l, changed, now));
        // Then taken again from the store, so _editing holds exactly what the edit produced.
        _editing = _store.Library.Snippet(current.Id);
    }

    /// <summary>The placeholders that can be placed in a body, each named, with a preview where it has one.</summary>
    internal void InsertMenu(Wpf.Button anchor)
    {
        DateTime now = DateTime.Now;
        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentUICulture;
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
        foreach (string token in Placeholders.Offered)
        {
            string preview, label;
            switch (token)
            {
                case "{date}":
                    // Date and time follow the formatting culture, while Expand below is also
                    // handed the UI culture.
                    preview = now.ToString("d", System.Globalization.CultureInfo.CurrentCulture);
                    break;
                case "{time}":
                    preview = now.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
                    break;
                case "{clipboard}":
                case "{cursor}":
                    // The clipboard and the cursor have nothing to show until the snippet is used.
                    preview = "";
                    break;
                default:
                    preview = Placeholders.Expand(token, now, System.Globalization.CultureInfo.CurrentCulture,
                        culture, () => "").Text;
                    break;
            }
            // A placeholder can stand as anything, so it names what it stands for. One left named
            // "{date}" read as a literal snippet to whoever heard it.
            label = token switch
            {
                "{date}" => Strings.Placeholder_Date,
                "{time}" => Strings.Placeholder_Time,
                "{clipboard}" => Strings.Placeholder_Clipboard,
                "{cursor}" => Strings.Placeholder_Cursor,
                _ when token.StartsWith("{date", StringComparison.Ordinal) => string.Format(Strings.Placeholder_DateAs, preview),
                _ => string.Format(Strings.Placeholder_TimeAs, preview)
            };
            var item = new Wpf.MenuItem { Header = label,
                InputGestureText = token is "{date}" or "{time}" ? preview : "" };
            item.ToolTip = token;
            item.Click += (_, _) => InsertToken(token);
            menu.Items.Add(item);
            // These two tokens close the date and time blocks, so they are followed by separators.
            if (token is "{date:d MMMM yyyy}" or "{time:HH:mm}") menu.Items.Add(new Separator());
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Places a token in the body where the cursor is. A token is expanded when the snippet is used.
    /// </summary>
    internal void InsertToken(string token) => _text.InsertToken(token);

    /// <summary>Opens the body's formatting menu under the button.</summary>
    internal void FormatMenu(Wpf.Button anchor) => _text.FormatMenu(anchor).IsOpen = true;

    internal void NewSnippet()
    {
        Flush();
        Snippet snippet = LibraryEdits.NewSnippet(Strings.Library_NewSnippetName, _shownGroup, DateTimeOffset.UtcNow);
        // Clearing the search first keeps the new snippet from being filtered out before it can be
        // selected.
        _search.Clear();
        _store.Change(l => LibraryEdits.Add(l, snippet));
        FillList(keepSelection: false, select: snippet.Id);

        // Name it now and fill in the rest, rather than leaving a pile of identical defaults behind.
        _filling = true;
        _abbreviation.Text = Preferences.Shared.Prefix;
        _filling = false;
        ShowAbbreviationNote();
        _name.Focus();
        _name.SelectAll();
    }

    internal void NewGroup()
    {
        Flush();
        var group = new SnippetGroup(SnippetLibrary.NewId(), Strings.Library_NewGroupName,
            SnippetLibrary.Stamp(DateTimeOffset.UtcNow), null);
        _store.Change(l => LibraryEdits.AddGroup(l, group));
        _shownGroup = group.Id;
        FillGroups();
        FillList(keepSelection: false);

        // The new group is renamed straight away. Waiting until the layout has settled means the item
        // exists to rename.
        if (_groups.SelectedItem is ListBoxItem item)
            Dispatcher.BeginInvoke(() => StartRename(item), DispatcherPriority.Loaded);
    }

    void MoveSelected(string? group)
    {
        var ids = SelectedIds();
        if (ids.Count > 0) _store.Change(l => LibraryEdits.Move(l, ids, group, DateTimeOffset.UtcNow));
    }

    internal void DuplicateSelected()
    {
        // The copies are made from the saved text, so any edit still waiting has to reach the
        // store first.
        Flush();
        var ids = SelectedIds();
        if (ids.Count == 0) return;

        // Filled inside the lambda passed to Change, and read after Change returns.
        IReadOnlyList<string> copies = [];
        _store.Change(l =>
        {
            (SnippetLibrary result, copies) = LibraryEdits.Duplicate(l, ids,
                name => string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Library_CopyName, name), DateTimeOffset.UtcNow);
            return result;
        });

        // The copies are what is selected afterwards, and the first of them is scrolled into view.
        var wanted = copies.ToHashSet(SnippetLibrary.Ids);
        // The store change has already rebuilt the list; the copies are selected quietly and the
        // editor is refreshed once, after the selection is complete.
        _filling = true;
        try
        {
            _list.SelectedItems.Clear();
            foreach (ListBoxItem item in _list.Items.Cast<ListBoxItem>().Where(i => wanted.Contains(((Snippet)i.Tag).Id)))
                _list.SelectedItems.Add(item);
        }
        finally { _filling = false; }
        ShowEditor();
        if (_list.SelectedItem is { } first) _list.ScrollIntoView(first);
    }

    internal void DeleteSelected()
    {
        Flush();
        List<Snippet> chosen = _list.SelectedItems.Cast<ListBoxItem>().Select(i => (Snippet)i.Tag).ToList();
        if (chosen.Count == 0) return;

        string title = chosen.Count == 1 ? string.Format(Strings.Library_DeleteOne, DisplayName(chosen[0]))
            : string.Format(Strings.Library_DeleteMany, chosen.Count);
        if (MessageDialog.Ask(Owner, title, Strings.Library_DeleteNote, MessageBoxImage.Warning,
                MessageBoxResult.OK, (Strings.Library_Delete, MessageBoxResult.OK),
                (Strings.Common_Cancel, MessageBoxResult.Cancel)) != MessageBoxResult.OK) return;

        // Cleared before the change, so the Changed handler does not try to keep or save a snippet
        // that is being removed.
        _editing = null;
        _store.Change(l => LibraryEdits.Delete(l, chosen.Select(s => s.Id), DateTimeOffset.UtcNow));
    }

    void DeleteGroup(string id)
    {
        if (_store.Library.Group(id) is not { } group) return;
        int count = _store.Library.Snippets.Count(s => SnippetLibrary.Ids.Equals(s.Group, id));
        string title = count == 0 ? string.Format(Strings.Library_DeleteGroupEmpty, group.Name)
            : string.Format(count == 1 ? Strings.Library_DeleteGroupOne : Strings.Library_DeleteGroupMany, group.Name, count);
        if (MessageDialog.Ask(Owner, title, Strings.Library_DeleteNote, MessageBoxImage.Warning,
                MessageBoxResult.OK, (Strings.Library_Delete, MessageBoxResult.OK),
                (Strings.Common_Cancel, MessageBoxResult.Cancel)) != MessageBoxResult.OK) return;

        _editing = null;
        // If the group being shown is deleted, the view falls back to "All snippets".
        if (SnippetLibrary.Ids.Equals(_shownGroup, id)) _shownGroup = null;
        _store.Change(l => LibraryEdits.DeleteGroup(l, id, DateTimeOffset.UtcNow));
    }

    internal void Import()
    {
        Flush();
        var dialog = new OpenFileDialog
        {
            Title = Strings.File_ImportTitle,
            Filter = $"{Strings.File_SnippetFiles}|*.json;*.csv|{Strings.File_JsonFiles}|*.json|{Strings.File_CsvFiles}|*.csv"
        };
        if (dialog.ShowDialog(Owner) != true) return;
        ImportFile(dialog.FileName, report: true);
    }

    /// <summary>
    /// Imports a file in the library's own format or as CSV. A .json file, or one whose text starts
    /// with a brace, is read as a library; anything else as CSV.
    /// </summary>
    /// <returns>The result, or null when the file could not be read or opened.</returns>
    internal ImportResult? ImportFile(string path, bool report)
    {
        string text;
        try { text = ReadText(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            if (report) MessageDialog.Show(Owner, e.Message, Strings.File_ImportFailed, MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        ImportResult? result = null;
        // A .json extension always means the library format, whatever the file holds; any other
        // file is read as a library only if its text begins with a brace.
        bool asLibrary = path.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                         || text.TrimStart().StartsWith('{');
        try
        {
            if (asLibrary)
            {
                SnippetLibrary imported = LibraryFile.Parse(text);
                // The result is captured inside the lambda, since Change passes back only the new
                // library.
                _store.Change(l => (result = LibraryEdits.Import(l, imported, DateTimeOffset.UtcNow)).Library);
            }
            else
            {
                IReadOnlyList<CsvSnippet> rows = CsvImport.Parse(text);
                // CSV rows go into a group named after the file.
                string group = Path.GetFileNameWithoutExtension(path);
                _store.Change(l => (result = LibraryEdits.ImportCsv(l, rows, group, DateTimeOffset.UtcNow)).Library);
            }
        }
        catch (FormatException)
        {
            if (report) MessageDialog.Show(Owner, Strings.File_NotSnippets, Strings.File_ImportFailed, MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }

        if (report && result != null)
        {
            string message = string.Format(result.Added == 1 ? Strings.File_ImportedOne : Strings.File_Imported, result.Added);
            // Rows that were left out are counted, so the user knows about them.
            if (result.Skipped > 0)
                message += "\n\n" + string.Format(result.Skipped == 1 ? Strings.File_SkippedOne : Strings.File_Skipped, result.Skipped);
            MessageDialog.Show(Owner, message, Strings.File_ImportDone, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        return result;
    }

    /// <summary>
    /// UTF-8 with or without a byte-order mark, with a Latin-1 fallback for files that are not valid UTF-8.
    /// </summary>
    static string ReadText(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        // A byte-order mark is stripped after decoding. Invalid UTF-8 falls back to Latin-1, which
        // turns every byte into a character and so never fails.
        try { return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { return System.Text.Encoding.Latin1.GetString(bytes); }
    }

    /// <summary>
    /// Null exports the whole library; otherwise just the snippets with these ids.
    /// </summary>
    void Export(IReadOnlyCollection<string>? only)
    {
        Flush();
        var dialog = new SaveFileDialog
        {
            Title = Strings.File_ExportTitle,
            FileName = Strings.File_ExportName,
            DefaultExt = ".json",
            Filter = Strings.File_JsonFiles + "|*.json"
        };
        if (dialog.ShowDialog(Owner) != true) return;
        try
        {
            // The pictures go into the file with the snippets, so the export stands on its own.
            var snapshot = _store.Pictures.WithData(LibraryEdits.Export(_store.Library, only));
            // Written as UTF-8 with no byte-order mark.
            File.WriteAllText(dialog.FileName, LibraryFile.Write(snapshot, withDeleted: false, PictureStorage.Inline),
                new UTF8Encoding(false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            MessageDialog.Show(Owner, e.Message, Strings.File_ExportFailed, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // Drag rows into a group in the sidebar. Ctrl and click still select rows the usual way: the drag
    // only starts once the mouse has moved, and takes the rows that were selected, so the rest of the
    // list behaves as it did before.

    void StartDrag(object sender, MouseEventArgs e)
    {
        // Without a selection there is nothing to carry, and the mouse must still be down for this
        // to count as a drag.
        if (e.LeftButton != MouseButtonState.Pressed || _list.SelectedItems.Count == 0) return;
        Vector moved = e.GetPosition(null) - _dragStart;
        // The drag starts only once the mouse has gone past the system distance on either axis, so
        // an ordinary click stays a click.
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        // Only a drag over a row starts one; the scrollbar and empty space keep their usual behaviour.
        if (e.OriginalSource is DependencyObject source && FindParent<ListBoxItem>(source) == null) return;

        // The editor holds the last keystrokes for 400 ms. Moving the snippet without saving them first
        // would leave the editor's later save finding nothing under the old id, and the edit would vanish.
        Flush();
        // Blocks until the drop is made or cancelled. The ids are passed as a string array, the
        // type the group rows' Drop handler checks for.
        DragDrop.DoDragDrop(_list, new DataObject(DragFormat, SelectedIds().ToArray()), DragDropEffects.Move);
    }

    static T? FindParent<T>(DependencyObject element) where T : DependencyObject
    {
        // Elements that are not visuals, such as runs of text, have no visual parent, so their
        // logical parent is used instead.
        while (element != null && element is not T)
            element = element is Visual or Visual3D
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        return element as T;
    }

    // For the tests.

    internal IReadOnlyList<Snippet> ListedSnippets =>
        _list.Items.Cast<ListBoxItem>().Select(i => (Snippet)i.Tag).ToList();

    internal IReadOnlyList<string> GroupNames =>
        _groups.Items.Cast<ListBoxItem>().Select(AutomationProperties.GetName).ToList();

    internal void ShowGroup(string id) => _groups.SelectedItem = _groups.Items.Cast<ListBoxItem>()
        .First(i => SnippetLibrary.Ids.Equals(i.Tag as string, id));

    internal void Select(string id) => FillList(false, id);

    internal void SelectAll() => _list.SelectAll();

    internal IReadOnlyList<string> SelectedSnippetIds => SelectedIds();

    internal void SelectMany(IEnumerable<string> ids)
    {
        var wanted = ids.ToHashSet(SnippetLibrary.Ids);
        _list.SelectedItems.Clear();
        foreach (ListBoxItem item in _list.Items.Cast<ListBoxItem>().Where(i => wanted.Contains(((Snippet)i.Tag).Id)))
            _list.SelectedItems.Add(item);
    }

    internal string SearchText { get => _search.Text; set => _search.Text = value; }
    internal TextBox NameBox => _name;
    internal Wpf.Button? MoreButton => _more;
    internal ListBox SnippetList => _list;
    internal ListBox GroupList => _groups;
    internal TextBox SearchField => _search;
    internal UIElement? FirstGroupRow => _groups.ItemContainerGenerator.ContainerFromIndex(0) as UIElement;
    internal TextBox AbbreviationBox => _abbreviation;
    internal SnippetBodyEditor Body => _text;
    internal string AbbreviationNote => _abbreviationNote.Text;
    internal void ChooseGroup(string? id) => _group.SelectedValue = id ?? "";

    sealed class Command(Action action) : ICommand
    {
        /// <summary>
        /// CanExecute is always true, so the event is never raised, and its accessors do nothing.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => action();
    }
}
