/*
 * Builds a frameless, topmost snippet picker in code and keeps at most one instance alive through
 * a static field. Show closes any earlier panel, has CaretPanel position the new one once its
 * window handle exists, and focuses the query box; Toggle closes an open panel instead of showing
 * one. Each edit to the query re-runs SnippetSearch over the caller's snippet list and rebuilds up
 * to 50 rows, highlighting the first. Enter or a double-click closes the panel and then passes the
 * highlighted snippet to the caller's insert callback; Escape or losing activation closes it
 * without inserting.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MilaVan.Core;
using MilaVan.Foundation;
using MilaVan.Resources;
using static MilaVan.Foundation.Native;

namespace MilaVan.Search;

/// <summary>
/// Palette for the search-panel shortcut: a frameless searchable overlay near the caret
/// listing all snippets (name + abbreviation);
/// arrows move the highlight, Enter inserts the highlighted snippet.
/// </summary>
public sealed class SearchPanel : Window
{
    /// <summary>
    /// The one live panel. The Closed handler clears it only while it still points at the closing
    /// window, so an older panel that closes after being replaced leaves the newer reference
    /// intact.
    /// </summary>
    static SearchPanel? s_shared;

    /// <summary>Shows a new shared panel, closing any previous one.</summary>
    public static SearchPanel Show(
        Func<IReadOnlyList<Snippet>> snippets, System.Drawing.Point at,
        Action<Snippet> insert, bool offscreen = false)
    {
        s_shared?.CloseSafely();
        var panel = new SearchPanel(snippets, insert);
        s_shared = panel;
        // Offscreen mode uses -30000,-30000; CaretPanel.Place skips work-area clamping when X is
        // not above -20000, so the window really stays off every monitor.
        var point = offscreen ? new System.Drawing.Point(-30000, -30000) : at;
        // Placement waits for SourceInitialized because it moves the native window through its
        // handle, which exists only once the window source has been created.
        panel.SourceInitialized += (_, _) => panel.Place(point);
        panel.ShowActivated = !offscreen;
        panel.Show();
        if (!offscreen)
        {
            panel.Activate();
            // Besides WPF activation, this asks Win32 to make the panel's handle the foreground
            // window, so keystrokes reach the query box.
            SetForegroundWindow(WindowHelpers.Handle(panel));
        }

        // Focus goes to the query box even offscreen, so text set or typed there drives Refresh in
        // both modes.
        panel._query.Focus();
        return panel;
    }

    /// <summary>The shortcut shows the panel, or closes it when already open.</summary>
    public static SearchPanel? Toggle(
        Func<IReadOnlyList<Snippet>> snippets, System.Drawing.Point at,
        Action<Snippet> insert, bool offscreen = false)
    {
        // Only a panel that is visible and not already closing counts as open; a panel mid-close
        // falls through to Show, which replaces it.
        if (s_shared is { IsVisible: true } open && !WindowClosing.IsClosingOrClosed(open))
        {
            open.CloseSafely();
            return null;
        }

        return Show(snippets, at, insert, offscreen);
    }

    internal static SearchPanel? Current => s_shared;

    readonly TextBox _query = new()
    {
        FontSize = 16, BorderThickness = new Thickness(0), Background = Brushes.Transparent,
        Padding = new Thickness(4, 6, 4, 6)
    };
    readonly ListBox _results = new()
    {
        BorderThickness = new Thickness(0), Background = Brushes.Transparent, MaxHeight = 360
    };
    readonly TextBlock _empty = new()
    {
        Margin = new Thickness(16, 10, 16, 14), Opacity = 0.7, TextWrapping = TextWrapping.Wrap
    };
    readonly Func<IReadOnlyList<Snippet>> _snippets;
    readonly Action<Snippet> _insert;

    SearchPanel(Func<IReadOnlyList<Snippet>> snippets, Action<Snippet> insert)
    {
        _snippets = snippets;
        _insert = insert;
        Title = Strings.Search_Title;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Width = 460;
        SizeToContent = SizeToContent.Height;
        SetResourceReference(BackgroundProperty, "SolidBackgroundFillColorBaseBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");

        var input = new DockPanel { Margin = new Thickness(12, 8, 12, 4) };
        var searchIcon = new TextBlock
        {
            Text = "\uE721", Style = Ui.IconStyle, FontSize = 16, Opacity = 0.6,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 6, 0)
        };
        DockPanel.SetDock(searchIcon, Dock.Left);
        input.Children.Add(searchIcon);
        AutomationProperties.SetName(_query, Strings.Search_Placeholder);
        // Placeholder hint (TextBox has none), hidden while there is text.
        var hint = new TextBlock
        {
            Text = Strings.Search_Placeholder, FontSize = 16, Opacity = 0.45,
            IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 0, 0)
        };
        // The hint is shown again whenever the query becomes empty, for example after select-all
        // and delete.
        _query.TextChanged += (_, _) => hint.Visibility = _query.Text.Length == 0
            ? Visibility.Visible : Visibility.Collapsed;
        // Both children share the grid's single cell, so the hint overlays the TextBox; its
        // disabled hit testing lets clicks reach the TextBox underneath.
        input.Children.Add(new Grid { Children = { _query, hint } });

        var separator = new Border { Height = 1, Margin = new Thickness(0, 4, 0, 0) };
        separator.SetResourceReference(Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");

        ScrollViewer.SetHorizontalScrollBarVisibility(_results, ScrollBarVisibility.Disabled);
        _results.MouseDoubleClick += (_, _) => InsertSelected();
        // Covers Enter while the list itself has keyboard focus; OnQueryKey covers Enter while
        // focus is in the query box.
        _results.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Return)
            {
                InsertSelected();
                e.Handled = true;
            }
        };

        var footer = new TextBlock
        {
            Text = Strings.Search_Footer, FontSize = 11, Opacity = 0.55,
            Margin = new Thickness(16, 6, 16, 8)
        };

        var stack = new StackPanel();
        stack.Children.Add(input);
        stack.Children.Add(separator);
        stack.Children.Add(_results);
        stack.Children.Add(_empty);
        stack.Children.Add(footer);
        var border = new Border { Child = stack, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8) };
        border.SetResourceReference(Border.BorderBrushProperty, "SurfaceStrokeColorDefaultBrush");
        Content = border;

        _query.TextChanged += (_, _) => Refresh();
        // Preview handling sees Up and Down before the TextBox acts on them, so the arrows move
        // the list highlight rather than the text caret.
        _query.PreviewKeyDown += OnQueryKey;
        PreviewKeyDown += (_, e) =>
        {
            // Handled at window level in the preview phase, so Escape closes the panel whichever
            // child has focus.
            if (e.Key == Key.Escape) { e.Handled = true; this.CloseSafely(); }
        };
        // Clicking another window deactivates the panel and closes it. The IsVisible check skips
        // deactivation that happens while the panel is already hidden.
        Deactivated += (_, _) => { if (IsVisible) this.CloseSafely(); };
        Closed += (_, _) => { if (ReferenceEquals(s_shared, this)) s_shared = null; };
        SourceInitialized += (_, _) => Round();
        // Fills the list for the empty query before the window is first shown.
        Refresh();
    }

    /// <summary>Current query text.</summary>
    internal string Query { get => _query.Text; set => _query.Text = value; }
    /// <summary>Matching snippets in result order.</summary>
    internal IReadOnlyList<Snippet> Results =>
        _results.Items.Cast<ListBoxItem>().Select(i => (Snippet)i.Tag!).ToList();
    internal int SelectedIndex => _results.SelectedIndex;

    void Refresh()
    {
        // The supplier is called on every refresh, so edits to the snippet collection show up on
        // the next keystroke; at most 50 rows are built.
        var matches = SnippetSearch.Find(_query.Text, _snippets()).Take(50).ToList();
        _results.Items.Clear();
        foreach (var snippet in matches) _results.Items.Add(Row(snippet));
        // Highlights the first match so Enter works without touching the arrows; -1 means nothing
        // is highlighted and InsertSelected returns early.
        _results.SelectedIndex = matches.Count > 0 ? 0 : -1;
        _results.Visibility = matches.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        _empty.Visibility = matches.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
        // Tells "no snippets exist at all" apart from "none match this query" by asking the
        // supplier for the full list again.
        _empty.Text = _snippets().Count == 0 ? Strings.Search_NoSnippets : Strings.Search_NoResults;
    }

    static ListBoxItem Row(Snippet snippet)
    {
        var grid = new Grid { Margin = new Thickness(4, 2, 4, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel();
        // Unnamed snippets are labelled with the first line of their text.
        text.Children.Add(new TextBlock
        {
            Text = snippet.Name.Length > 0 ? snippet.Name : CsvImport.FirstLine(snippet.Text),
            FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis
        });
        text.Children.Add(new TextBlock
        {
            Text = Preview(snippet.Text), FontSize = 12, Opacity = 0.7,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        grid.Children.Add(text);
        if (snippet.Abbreviation.Length > 0)
        {
            var tag = new Border
            {
                CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1, 6, 2),
                Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromArgb(28, 128, 128, 128)),
                Child = new TextBlock
                {
                    Text = snippet.Abbreviation,
                    FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 12
                }
            };
            Grid.SetColumn(tag, 1);
            grid.Children.Add(tag);
        }

        var item = new ListBoxItem
        {
            Content = grid, Tag = snippet, Padding = new Thickness(10, 6, 10, 6),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        // Screen readers announce the name followed by the abbreviation, for example "Greeting
        // hi".
        AutomationProperties.SetName(item, snippet.Name + " " + snippet.Abbreviation);
        return item;
    }

    /// <summary>First non-empty lines, whitespace-collapsed, 120 chars max.</summary>
    internal static string Preview(string text)
    {
        // Splits on newlines, drops empty lines and trims each one, which also strips a trailing
        // carriage return. Example: "  Hi\r\n\r\n there" gives "Hi there".
        var collapsed = string.Join(" ", text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim()));
        // Longer text keeps its first 120 characters and gets an ellipsis, for 121 characters in
        // all.
        return collapsed.Length > 120 ? collapsed[..120] + "…" : collapsed;
    }

    void OnQueryKey(object sender, KeyEventArgs e)
    {
        var count = _results.Items.Count;
        switch (e.Key)
        {
            case Key.Up when count > 0:
                // Clamped at the top: Up on row 0 stays on row 0. Down from -1 (no highlight)
                // lands on row 0.
                _results.SelectedIndex = Math.Max(_results.SelectedIndex - 1, 0);
                _results.ScrollIntoView(_results.SelectedItem);
                e.Handled = true;
                break;
            case Key.Down when count > 0:
                _results.SelectedIndex = Math.Min(_results.SelectedIndex + 1, count - 1);
                _results.ScrollIntoView(_results.SelectedItem);
                e.Handled = true;
                break;
            case Key.Return:
                InsertSelected();
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Shared by Enter in either control and by double-click; it does nothing when no row is
    /// highlighted, leaving the panel open.
    /// </summary>
    internal void InsertSelected()
    {
        if (_results.SelectedItem is not ListBoxItem { Tag: Snippet snippet }) return;
        // Close first: the target window takes the caret when insertion starts.
        this.CloseSafely();
        // Runs only after the close request, so the insertion targets the window that regains the
        // caret rather than this panel.
        _insert(snippet);
    }

    /// <summary>
    /// Invoked from the SourceInitialized handler that Show registers, so the handle already
    /// exists.
    /// </summary>
    void Place(System.Drawing.Point at) => CaretPanel.Place(this, at);

    void Round() => CaretPanel.Round(this);
}
