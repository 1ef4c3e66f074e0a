/*
 * Builds a single shared preferences window whose pages come from the SettingsSection enum, plus
 * helpers that move the snippet library's folder and change the abbreviation prefix. ShowSingle
 * passes WindowClosing.ShowSingle three delegates: one reads the current instance, one creates a
 * window and records it in s_shared, and one selects the requested page and presents the window.
 * Each page's content comes from Build through a delegate handed to the panel, and the Library
 * page keeps its LibraryView in _library so the window can flush it when leaving that page or
 * closing, and detach it once closed. Pages that mirror a preference or the hotkey state subscribe
 * to shared events and unsubscribe on Closed. SnippetsFolder.Move and PrefixChange.Apply both work
 * on App.Store and stop early when it is null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using MilaVan.Core;
using MilaVan.Foundation;
using MilaVan.Library;
using MilaVan.Shell;

using Res = MilaVan.Resources.Strings;


namespace MilaVan.Settings {

    // The application's preferences in one window, with the library as one
    // of its pages.
    public sealed class SettingsWindow : Window {

        /// <summary>
        /// The one window ShowSingle reuses; set by the factory and by ForTests, cleared by Closed.
        /// </summary>
        static SettingsWindow s_shared;
        readonly SettingsPanel _panel;
        /// <summary>
        /// Stays null until the Library page is built with a store, so every use is
        /// null-conditional.
        /// </summary>
        LibraryView _library;

        // `section` names the SettingsSection to show (case-insensitive).
        public static void ShowSingle(string section = null) {
            // Case-insensitive parse, so "library" selects SettingsSection.Library; null or an
            // unknown name passes null, which opens a new window at General and selects no page.
            ShowSingle(Enum.TryParse(section, true, out SettingsSection parsed) ? parsed : null);
        }

        public static void ShowSingle(SettingsSection? section) => WindowClosing.ShowSingle<SettingsWindow>(() => s_shared,
                                                                                                            () => (s_shared = new(section ?? SettingsSection.General)),
                                                                                                            settings => {
                                                                                                                // A page is selected only when a section was given;
                                                                                                                // with null the window keeps whatever page it shows.
                                                                                                                if (section.HasValue) settings.Select(section.Value);
                                                                                                                WindowHelpers.Present(settings);
                                                                                                                });
        internal static SettingsWindow Current => s_shared;
        /// <summary>
        /// Replaces s_shared directly, bypassing ShowSingle and its presenting step.
        /// </summary>
        internal static SettingsWindow ForTests(SettingsSection section = SettingsSection.General) => (s_shared = new(section));

        SettingsWindow(SettingsSection first) {
            // A subclass of Window does not pick up the implicit style keyed by typeof(Window) on
            // its own, so it is referenced explicitly.
            SetResourceReference(StyleProperty, typeof(Window));
            Title = "MilaVan";
            Width = 1180;
            Height = 740;
            MinWidth = 1060;
            MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Bindings inside the pages resolve against the shared preferences unless they set
            // their own source.
            DataContext = Preferences.Shared;
            // Runs once per window, before the panel and its pages exist; with no sync configured
            // nothing happens.
            App.SettingsSync?.Read();

            // Each page hands the panel its title, glyph and content; the
            // library page adds its tools and a monospaced font.
            var pages = Enum.GetValues<SettingsSection>().Select(section
                => new SettingsPage(section.ToString(), SectionTitle(section), Glyph(section), () => Build(section),
                                    section == SettingsSection.Library,
                                    section == SettingsSection.Library ? () => _library?.Tools : null,
                                    section == SettingsSection.Library ? new FontFamily("Cascadia Mono, Consolas") : null,
                                    null));

            _panel = new(pages.ToList(), Res.Common_Close, new CoffeeLink(), AppIcons.Logo, "MilaVan", AppInfo.Version);
            // Ctrl+W and this event both close through WindowClosing.CloseSafely.
            _panel.CloseRequested += () => WindowClosing.CloseSafely(this);
            // Switching to any page other than Library flushes the library view, if one exists.
            _panel.SectionChanged += id => { if (id != nameof(SettingsSection.Library)) _library?.Flush(); };
            Content = _panel;

            // Runs after Content is set, so the panel already holds every page when the first one
            // is selected.
            Select(first);
            // Ctrl+W closes the window.
            InputBindings.Add(new KeyBinding(new Command(() => WindowClosing.CloseSafely(this)), Key.W, ModifierKeys.Control));
            // Flush runs on Closing, before Closed detaches the view and releases s_shared.
            Closing += (_, _) => _library?.Flush();
            Closed += (_, _) => {
                _library?.Detach();
                // A later window or ForTests may have replaced s_shared, so a closing window
                // clears it only if it is still the recorded one.
                if (ReferenceEquals(s_shared, this)) s_shared = null;
                };
            }

        // Select a section; the panel knows it by name.
        internal void Select(SettingsSection section) => _panel.Select(section.ToString());
        /// <summary>
        /// A null panel id reads as General; ids come from section.ToString(), so they parse back,
        /// but any other id would make Enum.Parse throw.
        /// </summary>
        internal SettingsSection Selected => Enum.Parse<SettingsSection>(_panel.SelectedId ?? nameof(SettingsSection.General));
        internal LibraryView Library => _library;
        internal SettingsPanel Panel => _panel;


        /// <summary>
        /// Without a store the Library page is an empty TextBlock and _library stays null; the
        /// default arm builds the About page for any section not listed.
        /// </summary>
        FrameworkElement Build(SettingsSection section) => section switch {
            SettingsSection.Library => App.Store is { } store ? (_library = new(store)) : new TextBlock(),
            SettingsSection.General => GeneralPage(),
            SettingsSection.Expansion => ExpansionPage(),
            SettingsSection.Animation => AnimationSettings.Page(),
            SettingsSection.ClipboardHistory => ClipboardHistory.ClipboardHistorySettings.Page(this, App.ClipboardHistory),
            _ => AboutSection.Page(),
        };

        /// <summary>
        /// Any section not listed gets the About title, matching Build's default arm.
        /// </summary>
        public static string SectionTitle(SettingsSection section) => section switch {
            SettingsSection.Library => Res.Settings_TabSnippets,
            SettingsSection.General => Res.Settings_TabGeneral,
            SettingsSection.Expansion => Res.Settings_TabExpansion,
            SettingsSection.Animation => Res.Settings_TabAnimation,
            SettingsSection.ClipboardHistory => Res.Clipboard_Title,
            _ => Res.Settings_TabAbout,
            };

        /// <summary>
        /// The Library page uses literal text; the default arm again covers About and anything
        /// unlisted.
        /// </summary>
        static string Glyph(SettingsSection section) => section switch {
            SettingsSection.Library => "{ }",
            SettingsSection.General => "\uE713",
            SettingsSection.Expansion => "\uE765",
            SettingsSection.Animation => "\uE786",
            SettingsSection.ClipboardHistory => "\uE77F",
            _ => "\uE946",
            };

        // Repaint a page when a preference it shows changes somewhere else.
        void Follow(string property, Action update) {
            // Compares PropertyName exactly, so a notification with a null or empty name does not
            // trigger the update.
            PropertyChangedEventHandler changed = (_, e) => { if (e.PropertyName == property) update(); };
            Preferences.Shared.PropertyChanged += changed;
            // Unhooking on Closed keeps the shared preferences from holding on to a closed window.
            Closed += (_, _) => Preferences.Shared.PropertyChanged -= changed;
            }

        // --- General ------------------------------------------------------------

        FrameworkElement GeneralPage() {
            var preferences = Preferences.Shared;
            var startup = new CheckBox { IsChecked = Startup.IsEnabled };
            startup.SetResourceReference(StyleProperty, "ToggleSwitch");
            startup.Click += (_, _) => {
                Startup.Set(startup.IsChecked == true);
                // Reads the state back after Set, so the toggle shows what actually took effect
                // rather than what was clicked.
                startup.IsChecked = Startup.IsEnabled;
                };

            // The language group. None means "Windows decides".
            var startedWith = preferences.Language ?? "";
            // The empty code stands for the system language and is stored as null.
            var languages = new List<(string, string)> { (Res.Language_System, "") };
            languages.AddRange(AppLanguage.Languages.Select(l => (l.Name, l.Code)));
            ComboBox language = SettingsKit.Choice<string>("Language", languages, 180);
            // Any binding on SelectedValue is removed so the value is driven only by startedWith
            // and the handler below.
            BindingOperations.ClearBinding(language, Selector.SelectedValueProperty);
            language.SelectedValue = startedWith;
            var restart = SettingsKit.Row(Res.Language_RestartNote, null, SettingsKit.Button(Res.Language_RestartNow, App.Restart));
            restart.Visibility = Visibility.Collapsed;
            language.SelectionChanged += (_, _) => {
                string chosen = language.SelectedValue as string ?? "";
                preferences.Language = chosen.Length > 0 ? chosen : null;
                // The restart row shows only while the choice differs from the language the window
                // opened with; choosing another language and then the starting one again hides it.
                restart.Visibility = chosen == startedWith ? Visibility.Collapsed : Visibility.Visible;
                };

            // The folder the library occupies.
            var folder = SettingsKit.Secondary("");
            folder.TextTrimming = TextTrimming.CharacterEllipsis;
            folder.TextWrapping = TextWrapping.NoWrap;
            var useDefault = SettingsKit.Button(Res.Settings_UseDefaultFolder, () => SnippetsFolder.UseDefault(this));
            void ShowFolder() {
                folder.Text = SnippetsFolder.Current;
                folder.ToolTip = SnippetsFolder.Current;
                // The default-folder button hides when no custom folder is stored.
                useDefault.Visibility = preferences.SnippetsFolder is null ? Visibility.Collapsed : Visibility.Visible;
                }
            ShowFolder();
            // Choose and UseDefault change SnippetsFolder, and this refreshes the path text and
            // button.
            Follow(nameof(Preferences.SnippetsFolder), ShowFolder);

            var where = SettingsKit.Row(Res.Settings_SnippetsFolder, null,
                                        SettingsKit.Buttons(useDefault,
                                                            SettingsKit.Button(Res.Settings_ShowInExplorer, SnippetsFolder.Reveal),
                                                            SettingsKit.Button(Res.Settings_ChangeFolder, () => SnippetsFolder.Choose(this))));
            ((StackPanel)where.Children[0]).Children.Add(folder);

            // The app-wide summon shortcut, taken by another app leaves this
            // blank - the control says so instead of silently doing nothing.
            var conflict = SettingsKit.Footer(Res.Settings_ShortcutConflict);
            conflict.SetResourceReference(TextBlock.ForegroundProperty, "SystemFillColorCautionBrush");
            // Visible only while HotKeyManager reports a conflict; re-evaluated on each
            // ConflictChanged.
            void ShowConflict() => conflict.Visibility = HotKeyManager.Shared.HasConflict ? Visibility.Visible : Visibility.Collapsed;
            ShowConflict();
            HotKeyManager.Shared.ConflictChanged += ShowConflict;
            // Unhooked on Closed, because HotKeyManager.Shared outlives the window.
            Closed += (_, _) => HotKeyManager.Shared.ConflictChanged -= ShowConflict;

            // Optional groups are spread in: the sync section only when App.SettingsSync exists,
            // the update section only when Updates is not null.
            return SettingsKit.Page(SectionTitle(SettingsSection.General), [
                                    SettingsKit.Card(SettingsKit.Row(Res.Settings_StartAtSignIn, null, startup),
                                                     SettingsKit.Row(Res.Language_Label, null, language),
                                                     restart),
                                    .. (App.SettingsSync is { } sync ? SettingsSyncSection.Build(this, sync) : []),

                                    SettingsKit.Header(Res.Settings_SectionSnippets),
                                    SettingsKit.Card(where),
                                    SettingsKit.Footer(Res.Settings_SnippetsFolderNote),

                                    SettingsKit.Header(Res.Settings_SectionSearch),
                                    SettingsKit.Card(SettingsKit.Row(Res.Settings_SearchShortcut, Res.Settings_SearchShortcutNote, new ShortcutBox { MinWidth = 180 })),
                                    conflict,
                                    .. (Direct.DirectApp.Updates?.SettingsSection() ?? []),
                                    SettingsKit.Spacer(),
                                    SettingsKit.Card(SettingsKit.SwitchRow(Res.Settings_CountInstallation, nameof(Preferences.CountInstallation))),
                                    SettingsKit.Footer(Res.Settings_CountInstallationNote),
                                    .. Direct.InstallationIdSettings.Section(),
                                    SettingsKit.Spacer(),
                                    SettingsKit.Card(Direct.ReviewWindow.SettingsRow()),
                                    SettingsKit.Spacer(),
                                    SettingsKit.Card(SettingsParts.LinkLine(Res.Settings_AppHelp, () => Browser.Open(Website.Page.Help), null, true, null, true))]);
            }

        // --- Expansion ------------------------------------------------------------

        FrameworkElement ExpansionPage() {
            var preferences = Preferences.Shared;
            // SelectedValuePath is Tag, so SelectedValue is the raw prefix string while the empty
            // prefix displays as the None label.
            var prefix = new ComboBox { MinWidth = 120, SelectedValuePath = "Tag" };
            foreach (string value in Preferences.Prefixes) {
                prefix.Items.Add(new ComboBoxItem {
                    Content = value.Length == 0 ? Res.Settings_PrefixNone : value,
                    Tag = value,
                    FontFamily = new("Cascadia Mono, Consolas, Segoe UI"),
                    });
                }
            // Set before the handler is attached, so the initial selection does not call Apply.
            prefix.SelectedValue = preferences.Prefix;
            prefix.SelectionChanged += (_, _) => {
                // Skips when nothing is selected or the selection already equals the stored
                // prefix.
                if (prefix.SelectedValue is not string value || value == preferences.Prefix) return;
                PrefixChange.Apply(this, preferences.Prefix, value);
                };
            AutomationProperties.SetName(prefix, Res.Settings_Prefix);

            // The label starts empty; ShowPaused fills it in.
            var paused = SettingsKit.Row("", null, SettingsKit.Button(Res.Tray_ResumeExpansion, () => preferences.PausedUntil = null));
            void ShowPaused() {
                // Visibility follows IsPaused, while the label text below is rewritten only when
                // PausedUntil has a value.
                paused.Visibility = preferences.IsPaused ? Visibility.Visible : Visibility.Collapsed;
                // DateTimeOffset.MaxValue means paused until resumed; any other value shows as
                // local short time through the "t" format.
                if (preferences.PausedUntil is { } when) {
                    ((TextBlock)((StackPanel)paused.Children[0]).Children[0]).Text = when == DateTimeOffset.MaxValue
                        ? Res.Settings_PausedUntilResumed
                        : string.Format(Res.Settings_PausedUntil, when.ToLocalTime().ToString("t"));
                    }
                }
            ShowPaused();
            Follow(nameof(Preferences.PausedUntil), ShowPaused);

            var apps = new StackPanel();
            void ShowApps() {
                apps.Children.Clear();
                foreach (var app in preferences.ExcludedApps) {
                    // Dividers go between rows, never before the first.
                    if (apps.Children.Count > 0) apps.Children.Add(Divider());
                    apps.Children.Add(SettingsKit.Row(app.Name, app.File,
                                                     SettingsKit.Button(Res.Settings_RemoveApp,
                                                                        () => preferences.ExcludedApps = preferences.ExcludedApps.Where(a => a != app).ToList()),
                                                     "\uE737"));
                    }
                // The closing row adds a divider only when app rows precede it.
                if (apps.Children.Count > 0) apps.Children.Add(Divider());
                // Its label reads as the empty state when no app is excluded, otherwise as an
                // invitation to add another.
                apps.Children.Add(SettingsKit.Row(preferences.ExcludedApps.Count == 0 ? Res.Settings_NoExcludedApps : Res.Settings_ExcludeAnother, null,
                                                 SettingsKit.Button(Res.Settings_AddApp, () => ExcludedAppPicker.Pick(this))));
                }
            ShowApps();
            // ShowApps clears and rebuilds every row on each change of ExcludedApps.
            Follow(nameof(Preferences.ExcludedApps), ShowApps);

            var privacy = new TextBlock {
                Text = Res.Privacy_Text,
                TextWrapping = TextWrapping.Wrap,
                Margin = new(0, 12, 0, 12),
                };

            return SettingsKit.Page(SectionTitle(SettingsSection.Expansion),
                SettingsKit.Card(SettingsKit.SwitchRow(Res.Settings_ExpandAbbreviations, nameof(Preferences.ExpandAbbreviations), Res.Settings_ExpandAbbreviationsNote),
                    SettingsKit.Row(Res.Settings_Prefix, Res.Settings_PrefixNote, prefix),
                    SettingsKit.SwitchRow(Res.Settings_PlaySound, nameof(Preferences.PlaySound)),
                    paused),
                SettingsKit.Header(Res.Settings_SectionExcludedApps),
                SettingsKit.Card(apps),
                SettingsKit.Footer(Res.Settings_ExcludedAppsNote),
                SettingsKit.Footer(Res.Settings_AdministratorNote),

                SettingsKit.Header(Res.Settings_SectionPrivacy),
                SettingsKit.Card(privacy));
            }

        static Border Divider() {
            var divider = new Border { Height = 1 };
            // A resource reference rather than a fixed brush, so the line follows theme changes.
            divider.SetResourceReference(Border.BackgroundProperty, "DividerStrokeColorDefaultBrush");
            return divider;
            }

        /// <summary>
        /// Always executable; CanExecuteChanged stores no handlers since the state never changes.
        /// </summary>
        sealed class Command : ICommand {
            readonly Action _action;
            public Command(Action action) { _action = action; }
            public event EventHandler CanExecuteChanged { add { } remove { } }
            public bool CanExecute(object parameter) => true;
            public void Execute(object parameter) => _action();
            }
        }

    // Where the library lives. The chosen folder replaces the default as the
    // snippets' home.
    public static class SnippetsFolder {
        /// <summary>
        /// A stored folder wins; otherwise the library lives in AppInfo.SettingsFolder.
        /// </summary>
        public static string Current => Preferences.Shared.SnippetsFolder ?? AppInfo.SettingsFolder;

        // Open the library's file in Explorer; failing that, its folder.
        public static void Reveal() {
            // The file path is quoted for /select so folders with spaces work; if neither the file
            // nor the folder exists, nothing opens.
            string file = Path.Combine(Current, "snippets.json");
            if (File.Exists(file)) Process.Start("explorer.exe", $"/select,\"{file}\"");
            else if (Directory.Exists(Current)) Process.Start("explorer.exe", $"\"{Current}\"");
            }

        public static void Choose(System.Windows.Window owner) {
            var dialog = new OpenFolderDialog { Title = Res.Settings_ChooseFolderTitle, InitialDirectory = Current };
            // "is not true" treats both a cancelled dialog (false) and null as no choice.
            if (dialog.ShowDialog(owner) is not true) return;
            Move(dialog.FolderName);
            }

        /// <summary>
        /// Moving to null means moving back to the default folder.
        /// </summary>
        public static void UseDefault(System.Windows.Window owner) => Move(null);

        static void Move(string folder) {
            // Without a store neither the files nor the stored preference change.
            if (App.Store is not { } store) return;
            store.MoveTo(folder ?? AppInfo.SettingsFolder);
            // A chosen folder equal to the default, compared by full path ignoring case, is stored
            // as null, so choosing AppInfo.SettingsFolder itself behaves like UseDefault and keeps
            // that button hidden.
            Preferences.Shared.SnippetsFolder = folder is null || Path.GetFullPath(folder).Equals(Path.GetFullPath(AppInfo.SettingsFolder), StringComparison.OrdinalIgnoreCase) ? null : folder;
            }
        }

    // The abbreviation prefix is configurable, but a change where some
    // abbreviations already start with the old one is a change of meaning -
    // ask rather than leaving them misaligned.
    static class PrefixChange {
        public static void Apply(Window owner, string from, string to) {
            // The new prefix is stored first, whether or not a store exists or the user keeps the
            // abbreviations.
            Preferences.Shared.Prefix = to;
            if (App.Store is not { } store) return;
            // An empty prefix is shown with the same None label the combo box uses.
            string fromLabel = from.Length == 0 ? Res.Settings_PrefixNone : from;
            string toLabel = to.Length == 0 ? Res.Settings_PrefixNone : to;

            // Asks only if some abbreviation is longer than the old prefix and starts with it;
            // with old prefix ";", ";sig" counts but ";" alone does not, and with an empty old
            // prefix every non-empty abbreviation counts.
            if (!store.Library.Snippets.Any(s => s.Abbreviation.Length > from.Length && s.Abbreviation.StartsWith(from, StringComparison.Ordinal))) return;
            // The title variant depends on which side is empty; any answer other than Change
            // leaves the abbreviations as they are.
            if (MessageDialog.Ask(owner, string.Format(from.Length == 0 ? Res.Prefix_AskFromNoneTitle
                                                       : to.Length == 0 ? Res.Prefix_AskToNoneTitle
                                                       : Res.Prefix_AskTitle, fromLabel, toLabel),
                                  Res.Prefix_AskText, MessageBoxImage.Question, MessageBoxResult.OK,
                                  (Res.Prefix_Change, MessageBoxResult.OK), (Res.Prefix_Keep, MessageBoxResult.Cancel)) != MessageBoxResult.OK) return;

            int changed = 0, skipped = 0;
            // ChangePrefix's counts are copied out of its tuple into changed and skipped, and the
            // lambda returns the new library, or the unchanged one if the pattern does not match.
            store.Change(library => LibraryEdits.ChangePrefix(library, from, to, DateTimeOffset.UtcNow) is (var next, var c, var s) ? (changed = c, skipped = s, next).next : library);
            // The result is reported only when some abbreviations were skipped, with both the
            // skipped and changed counts.
            if (skipped > 0) MessageDialog.Show(owner, string.Format(Res.Prefix_Skipped, skipped, changed));
            }
        }
    }
