using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MilaVan.Core;
using MilaVan.Resources;

namespace MilaVan.Settings;

/// Display/animation settings. The expansion animation plays when a matched snippet is
/// replaced; a preview shows the selected motion. The choice is a ComboBox presenting
/// ReplaceMotion.Choices with their ids as values, bound two-way to the settings.
internal static class AnimationSettings
{
    /// <summary>
    /// Stored in the page's Tag so the page's controls can be reached after it is built.
    /// </summary>
    internal sealed record Parts(
        System.Windows.Controls.ComboBox Choice,
        System.Windows.Controls.ComboBox LineBreaks,
        AnimationPreview Preview,
        System.Windows.Controls.Button Play,
        TextBlock Reduced,
        Grid LineBreakRow);

    /// Whether the system plays client-area animations.
    internal static Func<bool> AnimationEffects { get; set; } = () => SystemParameters.ClientAreaAnimation;

    /// <summary>
    /// Any value without its own case, including None, is shown with the off title.
    /// </summary>
    public static string Title(ReplaceAnimation animation) => animation switch
    {
        ReplaceAnimation.Glide => Strings.Animation_Glide,
        ReplaceAnimation.Typewriter => Strings.Animation_Typewriter,
        ReplaceAnimation.Pill => Strings.Animation_Pill,
        ReplaceAnimation.Sweep => Strings.Animation_Sweep,
        ReplaceAnimation.Pop => Strings.Animation_Pop,
        ReplaceAnimation.Unfold => Strings.Animation_Unfold,
        ReplaceAnimation.Decode => Strings.Animation_Decode,
        ReplaceAnimation.Focus => Strings.Animation_Focus,
        ReplaceAnimation.SlideIn => Strings.Animation_SlideIn,
        ReplaceAnimation.Bubble => Strings.Animation_Bubble,
        _ => Strings.Animation_Off
    };

    /// Human-readable name for the typed-text line break — an Enter key combination, so
    /// both names are localized.
    public static string Title(TypedLineBreak lineBreak)
        => lineBreak == TypedLineBreak.Enter ? Strings.Key_Enter : $"{Strings.Key_Shift}+{Strings.Key_Enter}";

    /// The motion picker widget. Choices carry their id as ComboBoxItem.Tag; the
    /// selection is bound two-way to ExpansionAnimation.
    public static ComboBox Dropdown()
    {
        var combo = new ComboBox { MinWidth = 200 };
        // SelectedValue reads the item's Tag, so the bound setting holds the motion id, not the
        // display title.
        combo.SelectedValuePath = "Tag";
        combo.Items.Add(new ComboBoxItem
            { Content = Title(ReplaceAnimation.Off), Tag = ReplaceMotion.Id(ReplaceAnimation.Off) });
        // Disabled separator between the off choice and the motion list.
        combo.Items.Add(new ComboBoxItem
        {
            Content = new System.Windows.Controls.Separator { Margin = new Thickness(0), HorizontalAlignment = HorizontalAlignment.Stretch },
            IsEnabled = false,
            Focusable = false,
            IsTabStop = false,
            MinHeight = 0,
            Padding = new Thickness(8, 4, 8, 4),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        });
        // The off choice comes first, then a disabled separator, then each motion in the order of
        // ReplaceMotion.Choices.
        foreach (var candidate in ReplaceMotion.Choices)
        {
            combo.Items.Add(new ComboBoxItem { Content = Title(candidate), Tag = ReplaceMotion.Id(candidate) });
        }
        // Bound after the items are added, so the stored id can select its matching item when the
        // binding first resolves.
        combo.SetBinding(Selector.SelectedValueProperty,
            new System.Windows.Data.Binding("ExpansionAnimation") { Mode = System.Windows.Data.BindingMode.TwoWay });
        AutomationProperties.SetName(combo, Strings.Animation_WhenReplaced);
        return combo;
    }

    /// The typed-text line break key, in the same combo form as the motion picker.
    public static ComboBox LineBreaks()
    {
        var combo = SettingsKit.Choice("TypedLineBreakId",
            new[] { (Title(TypedLineBreak.ShiftEnter), ReplaceMotion.Id(TypedLineBreak.ShiftEnter)),
                    (Title(TypedLineBreak.Enter), ReplaceMotion.Id(TypedLineBreak.Enter)) });
        AutomationProperties.SetName(combo, Strings.Animation_TypedLineBreak);
        return combo;
    }

    /// Builds the animation page; the reduced-motion footer and the line break row
    /// follow the selection.
    public static FrameworkElement Page()
    {
        var choice = Dropdown();
        var lineBreaks = LineBreaks();
        var preview = new AnimationPreview
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(16, 16, 16, 0)
        };
        var play = SettingsKit.Button(Strings.Animation_Play, preview.Play);
        play.HorizontalAlignment = HorizontalAlignment.Center;
        play.Margin = new Thickness(0, 12, 0, 16);
        var card = new StackPanel();
        card.Children.Add(preview);
        card.Children.Add(play);
        var reduced = SettingsKit.Footer(Strings.Animation_ReducedMotion);
        reduced.Visibility = Visibility.Collapsed;
        var lineBreakRow = SettingsKit.Row(Strings.Animation_TypedLineBreak,
            Strings.Animation_TypedLineBreakHint, lineBreaks);
        void refreshVisibility()
        {
            // The line break key only applies to the Typewriter motion, so the row is shown for
            // that choice alone.
            lineBreakRow.Visibility = ReplaceMotion.Parse(choice.SelectedValue as string) == ReplaceAnimation.Typewriter
                ? Visibility.Visible : Visibility.Collapsed;
        }
        // Overlay animations announce that they do not play while system animations are off.
        void reflect()
        {
            refreshVisibility();
            var animation = ReplaceMotion.Parse(choice.SelectedValue as string);
            var effects = AnimationEffects();
            // The footer shows only when system animations are off and the chosen motion uses an
            // overlay; with animations on, or an inline motion, it stays hidden.
            reduced.Visibility = !effects && ReplaceMotion.UsesOverlay(animation)
                ? Visibility.Visible : Visibility.Collapsed;
            // Passes the line break choice and whether system animations are off, so the preview
            // plays what the user will actually see.
            preview.Choose(animation, ReplaceMotion.ParseLineBreak(lineBreaks.SelectedValue as string), !effects);
        }
        choice.SelectionChanged += (_, _) => reflect();
        lineBreaks.SelectionChanged += (_, _) => reflect();
        // First display applies the live state.
        preview.Loaded += (_, _) => reflect();
        // The system animation setting can change while the form is open.
        PropertyChangedEventHandler system = (_, e) =>
        {
            // Only the client-area animation flag matters; other system parameter changes are
            // ignored.
            if (e.PropertyName != nameof(SystemParameters.ClientAreaAnimation)) return;
            // StaticPropertyChanged can be raised off the UI thread, so the refresh is queued on
            // the preview's dispatcher.
            preview.Dispatcher.InvokeAsync(reflect);
        };
        // Subscribes on Loaded and unsubscribes on Unloaded so the static event holds no reference
        // to the page while it is off screen; a page loaded again subscribes again.
        preview.Loaded += (_, _) => SystemParameters.StaticPropertyChanged += system;
        preview.Unloaded += (_, _) => SystemParameters.StaticPropertyChanged -= system;
        var page = SettingsKit.Page(SettingsWindow.SectionTitle(SettingsSection.Animation),
            SettingsKit.Card(SettingsKit.Row(Strings.Animation_WhenReplaced, null, choice), lineBreakRow),
            SettingsKit.Header(Strings.Animation_Preview),
            SettingsKit.Card(card),
            SettingsKit.Footer(Strings.Animation_Note),
            reduced);
        // Sets the line break row once at build time so it starts correct before the first Loaded
        // event runs reflect.
        refreshVisibility();
        // Exposes the built controls through the page's Tag.
        page.Tag = new Parts(choice, lineBreaks, preview, play, reduced, lineBreakRow);
        return page;
    }
}
