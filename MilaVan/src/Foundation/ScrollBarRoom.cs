namespace MilaVan.Foundation;

using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>A scroll viewer's content is inset by the space its visible scroll bars
/// take, so nothing scrolls beneath a bar.</summary>
internal static class ScrollBarRoom
{
    /// <summary>
    /// The room, in device-independent units, left around a ListBox's items and around an element
    /// brought into view.
    /// </summary>
    internal const double Edge = 6;

    /// <summary>The presenter's margin as the template set it, kept so each inset is
    /// added to it rather than to an earlier inset.</summary>
    private static readonly DependencyProperty TemplateMarginProperty = DependencyProperty.RegisterAttached(
        "TemplateMargin", typeof(Thickness?), typeof(ScrollBarRoom));

    /// <summary>Hooks every ScrollViewer so its insets follow its bars, and gives an
    /// element that asks to be brought into view <see cref="Edge"/> to spare on
    /// every side.</summary>
    [ModuleInitializer]
    internal static void Register()
    {
        // Handlers are registered once per process, even if Register is called again after the
        // module initializer.
        if (Interlocked.Exchange(ref s_registered, 1) == 1)
        {
            return;
        }

        EventManager.RegisterClassHandler(
            typeof(ScrollViewer),
            ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler((sender, e) =>
            {
                // ScrollChanged bubbles, so without this check a nested viewer's scrolling would
                // re-inset every viewer above it.
                if (sender is ScrollViewer viewer && ReferenceEquals(e.OriginalSource, viewer))
                {
                    Update(viewer);
                }
            }));

        // Only a request for the whole element, raised by the element itself, is
        // widened; the widened request is raised again, so the guard lets it pass.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.RequestBringIntoViewEvent,
            new RequestBringIntoViewEventHandler((sender, e) =>
            {
                // Skips requests for a sub-rectangle, requests forwarded from a descendant,
                // elements not yet laid out, and the widened request this handler raises itself.
                if (t_bringing || sender is not FrameworkElement source
                    || !ReferenceEquals(e.OriginalSource, source)
                    || !ReferenceEquals(e.TargetObject, source)
                    || !e.TargetRect.IsEmpty || source.ActualWidth <= 0 || source.ActualHeight <= 0)
                    return;

                // The original request is swallowed because the widened one raised below replaces
                // it.
                e.Handled = true;

                t_bringing = true;
                // For a 100×20 element this asks for (-6, -6, 112, 32), so scrolling leaves 6
                // units visible on every side.
                try { source.BringIntoView(new(-Edge, -Edge, source.ActualWidth + Edge * 2, source.ActualHeight + Edge * 2)); }
                finally { t_bringing = false; }
            }));
    }

    // Reentrancy guard for the RequestBringIntoView rewrite above.
    [ThreadStatic] private static bool t_bringing;
    private static int s_registered;

    internal static void Update(ScrollViewer viewer)
    {
        // A bar's thickness is its actual size once it has one, and its desired
        // size before that.
        double Thickness(double actual, double desired) => actual > 0 ? actual : desired;

        // Before the template is applied there is nothing to inset; a later ScrollChanged tries
        // again.
        if (viewer.Template?.FindName("PART_ScrollContentPresenter", viewer) is not FrameworkElement presenter)
        {
            return;
        }

        // A ListBox's items get Edge of room around them unless they already
        // have a margin of their own.
        if (viewer.TemplatedParent is ListBox &&
            VisualTreeHelper.GetChildrenCount(presenter) > 0 &&
            VisualTreeHelper.GetChild(presenter, 0) is ItemsPresenter items &&
            items.Margin == default)
        {
            // A margin equal to default is all zeros, so any margin already set, even on one side
            // only, is left alone.
            items.Margin = new(Edge);
        }

        static FrameworkElement? Named(Control o, string part) =>
            o.Template?.FindName(part, o) as FrameworkElement;

        var vertical = Named(viewer, "PART_VerticalScrollBar");
        var horizontal = Named(viewer, "PART_HorizontalScrollBar");

        // Only a shown bar whose track lies within the content's own cells takes
        // room from it.
        var fillsVertical = viewer.ComputedVerticalScrollBarVisibility == Visibility.Visible &&
            vertical is not null && Covers(vertical, presenter, columns: true);
        var fillsHorizontal = viewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible &&
            horizontal is not null && Covers(horizontal, presenter, columns: false);

        var vInset = fillsVertical ? Thickness(vertical!.ActualWidth, vertical.DesiredSize.Width) : 0;
        var hInset = fillsHorizontal ? Thickness(horizontal!.ActualHeight, horizontal.DesiredSize.Height) : 0;

        // The attached value is absent until the first time an inset is applied.
        if (presenter.GetValue(TemplateMarginProperty) as Thickness? is not { } original)
        {
            if (vInset == 0 && hInset == 0)
            {
                // A viewer that has never needed an inset keeps its template margin without
                // recording it.
                return;
            }

            // Captured once, before the first inset, so later passes add to the
            // template's margin rather than to their own.
            original = presenter.Margin;
            presenter.SetValue(TemplateMarginProperty, original);
        }

        var inset = new Thickness(
            original.Left, original.Top, original.Right + vInset, original.Bottom + hInset);
        // Assigning only on a real difference avoids a layout pass, which would raise
        // ScrollChanged again.
        if (presenter.Margin != inset)
        {
            presenter.Margin = inset;
        }
    }

    /// <summary>Whether the bar's column (or row) in its grid falls within the
    /// columns (or rows) the presenter spans there.</summary>
    private static bool Covers(FrameworkElement bar, FrameworkElement presenter, bool columns)
    {
        if (VisualTreeHelper.GetParent(bar) is not Grid grid)
        {
            return false;
        }

        // Walk up to the child that is a direct child of the bar's grid, so a
        // presenter that is itself wrapped still resolves.
        DependencyObject node = presenter;
        // If the bar's grid is never reached, node ends as null and the bar is treated as not
        // covering the content.
        while (node is not null && VisualTreeHelper.GetParent(node) != grid)
        {
            node = VisualTreeHelper.GetParent(node);
        }

        if (node is not UIElement content)
        {
            return false;
        }

        var trackIndex = columns ? Grid.GetColumn(bar) : Grid.GetRow(bar);
        var contentStart = columns ? Grid.GetColumn(content) : Grid.GetRow(content);
        // contentEnd is exclusive: column 1 with span 2 covers columns 1 and 2.
        var contentEnd = contentStart + (columns ? Grid.GetColumnSpan(content) : Grid.GetRowSpan(content));

        return trackIndex >= contentStart && trackIndex < contentEnd;
    }
}
