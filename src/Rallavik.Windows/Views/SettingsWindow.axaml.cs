/*
 * Builds the settings window's five tab pages in code after the XAML loads, and wires each control
 * straight to shared singletons: app state, the shortcut and custom-word stores, the model manager
 * and the cleanup settings. Controls write user changes directly into those stores. Store and
 * state events come back through handlers that post to the UI thread and refresh only the affected
 * section. The Models tab keeps its rows in a dictionary keyed by model id, so install and
 * progress events reach the right row, while a catalogue change rebuilds the whole tab. Every
 * subscription made in the constructor is removed when the window closes, which also stops any
 * ringtone preview and pending shortcut capture.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Rallavik.Windows.Services;
using Rallavik.Windows.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Rallavik.Windows.Views;

/// <summary>
/// Settings in tabs: General, Words, Models, Cleanup, About. Uses a TabControl
/// now that there are enough controls to need one.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Optional hotkey manager. When it is null, clicking a shortcut button does nothing, because
    /// capture needs it.
    /// </summary>
    private readonly HotkeyManager? _hotkeys;
    /// <summary>
    /// Read once at construction. Its PropertyChanged subscription is dropped in the Closed
    /// handler.
    /// </summary>
    private readonly AppState _appState = App.AppState;

    /// <summary>
    /// The fields below hold controls built in code, so event handlers can update them later. Each
    /// stays null until its Build method has run, which is why the handlers null-check them.
    /// </summary>
    private TabControl? _tabs;
    private StackPanel? _modelsPanel;
    private Button? _languageButton;
    private TextBox? _wordField;
    private TextBlock? _wordsIntro;
    private TextBlock? _wordsSyncError;
    private StackPanel? _wordsList;
    private StackPanel? _callsSection;
    private CheckBox? _ringCheck;
    private CheckBox? _syncCheck;
    private Control? _ringtoneRow;
    private Button? _ringtonePlay;
    /// <summary>
    /// Model rows keyed by model id. BuildModels clears and refills this dictionary, and the
    /// install and progress handlers look rows up here.
    /// </summary>
    private readonly Dictionary<string, ModelRow> _modelRows = new();
    /// <summary>
    /// One preview player per window. Its Changed event flips the Play/Stop label, and it is
    /// stopped when the window closes.
    /// </summary>
    private readonly RingtonePreview _preview = new();

    /// <summary>
    /// Chains to the main constructor with no hotkey manager, so shortcut capture is unavailable in
    /// a window made this way.
    /// </summary>
    public SettingsWindow() : this(null) { }

    public SettingsWindow(HotkeyManager? hotkeys)
    {
        _hotkeys = hotkeys;
        // Must run before any FindControl call. The Build calls use the null-forgiving operator,
        // so a missing named panel would throw here.
        AvaloniaXamlLoader.Load(this);

        _tabs = this.FindControl<TabControl>("Tabs");
        BuildGeneral(this.FindControl<StackPanel>("GeneralPanel")!);
        BuildWords(this.FindControl<StackPanel>("WordsPanel")!);
        // Stored in a field before BuildModels runs, because BuildModels takes no argument and
        // reads this field, and a catalogue change rebuilds the panel later.
        _modelsPanel = this.FindControl<StackPanel>("ModelsPanel");
        BuildModels();
        BuildCleanup(this.FindControl<StackPanel>("CleanupPanel")!);
        BuildAbout(this.FindControl<StackPanel>("AboutPanel")!);

        // Subscribed after building, so later events update controls that already exist. Every
        // handler posts to the UI thread, so these sources may raise their events from any thread.
        ModelManager.Shared.CatalogChanged += OnCatalogChanged;
        ModelManager.Shared.InstalledChanged += OnInstalledChanged;
        ModelManager.Shared.ProgressChanged += OnProgressChanged;
        _appState.PropertyChanged += OnAppStatePropertyChanged;
        CustomWordsStore.Shared.Changed += OnWordsChanged;

        if (_tabs != null)
        {
            _tabs.SelectionChanged += (_, e) =>
            {
                // SelectionChanged bubbles up through the window, so act only on
                // the TabControl's own selection, not a bubbled one.
                if (e.Source == _tabs && _tabs.SelectedIndex == (int)SettingsTab.Words) FocusWordField();
            };
        }

        // The singletons outlive the window, so without unhooking they would keep calling handlers
        // that touch this window's detached controls.
        Closed += (_, _) =>
        {
            CustomWordsStore.Shared.Changed -= OnWordsChanged;
            ModelManager.Shared.CatalogChanged -= OnCatalogChanged;
            ModelManager.Shared.InstalledChanged -= OnInstalledChanged;
            ModelManager.Shared.ProgressChanged -= OnProgressChanged;
            _appState.PropertyChanged -= OnAppStatePropertyChanged;
            _preview.Changed -= OnPreviewChanged;
            _preview.Stop();
            // Ends a capture started from a shortcut row, so a key press after closing is not
            // taken as a new shortcut.
            _hotkeys?.CancelCapture();
        };
    }

    /// <summary>
    /// Opens on a given tab. On the Words tab it also focuses the word field.
    /// </summary>
    public void SelectTab(SettingsTab tab)
    {
        // The cast relies on the SettingsTab values matching the order of the tabs in the
        // TabControl.
        if (_tabs != null) _tabs.SelectedIndex = (int)tab;
        // Focus is also requested here because selecting the tab that is already current raises no
        // SelectionChanged. When the tab does change, focus is posted twice, which is harmless.
        if (tab == SettingsTab.Words) FocusWordField();
    }

    private void BuildGeneral(StackPanel panel)
    {
        panel.Children.Add(Heading("Recognition"));
        // Both radio buttons share the group "engine". Each handler writes only when its own
        // button becomes checked, so the partner's uncheck event does nothing and each switch
        // writes once.
        var engineCloud = new RadioButton { Content = "Rallavik cloud (account, templates, sync)", GroupName = "engine", IsChecked = !_appState.IsUsingLocalEngine };
        var engineLocal = new RadioButton { Content = "On this PC (free, works offline, needs a downloaded model)", GroupName = "engine", IsChecked = _appState.IsUsingLocalEngine };
        engineCloud.IsCheckedChanged += (_, _) => { if (engineCloud.IsChecked == true) _appState.Engine = EngineSelection.Cloud; };
        engineLocal.IsCheckedChanged += (_, _) => { if (engineLocal.IsChecked == true) _appState.Engine = EngineSelection.Local; };
        panel.Children.Add(engineCloud);
        panel.Children.Add(engineLocal);

        panel.Children.Add(Heading("Spoken language"));
        var languageButton = new Button
        {
            Content = _appState.LanguageSelectionLabel,
            MinWidth = 220,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        // Kept so OnAppStatePropertyChanged can refresh the label when the language or engine
        // changes, including changes made from the menu.
        _languageButton = languageButton;
        languageButton.Click += (_, _) => FloaterMenus.ShowLanguageMenu(languageButton, _appState);
        panel.Children.Add(languageButton);
        panel.Children.Add(Note("Cloud offers Auto and every listed language. On this PC, the menu shows ready models and explicit downloads only."));

        panel.Children.Add(Heading("Microphone"));
        var mics = new ComboBox { MinWidth = 260 };
        // Index 0 is always "System default", which is stored as a null preference. Real devices
        // follow from index 1.
        var devices = new List<string> { "System default" };
        devices.AddRange(AudioDevices.InputDevices().Select(d => d.Name));
        mics.ItemsSource = devices;
        var preferred = AudioInputSelection.Shared.PreferredName;
        // Example: with a preference of "Headset" and the list ["System default", "Mic A",
        // "Headset"], index 2 is chosen. If that device is gone, IndexOf returns -1 and the check
        // falls back to 0.
        mics.SelectedIndex = preferred != null && devices.IndexOf(preferred) > 0 ? devices.IndexOf(preferred) : 0;
        // An index of 0 (default) or -1 (nothing selected) both store null. Any other index stores
        // that device's name.
        mics.SelectionChanged += (_, _) => AudioInputSelection.Shared.PreferredName = mics.SelectedIndex <= 0 ? null : devices[mics.SelectedIndex];
        panel.Children.Add(mics);

        panel.Children.Add(Heading("Shortcuts"));
        // One row for each ShortcutAction value, in enum order.
        foreach (var action in Enum.GetValues<ShortcutAction>()) panel.Children.Add(ShortcutRow(action));
        panel.Children.Add(Note("Hold the key to dictate while it is down, tap it to keep going hands-free (five minutes at most). Esc cancels. While the result card shows, 1 to 5 pick a refine option."));

        {
            panel.Children.Add(Heading("Your account"));
            // Disabled while signed out. OnAppStatePropertyChanged re-enables it when
            // IsAuthenticated changes.
            var sync = _syncCheck = new CheckBox { Content = "Also send on-device dictations to my Rallavik account", IsChecked = _appState.CloudSyncLocal, IsEnabled = _appState.IsAuthenticated };
            sync.IsCheckedChanged += (_, _) => _appState.CloudSyncLocal = sync.IsChecked == true;
            panel.Children.Add(sync);
        }
        // The note text is picked from the sign-in state at the moment the tab is built.
        panel.Children.Add(Note(_appState.IsAuthenticated
            ? "Text and audio of dictations recognised on this PC go to your account after each one, for history, search and time tracking. Off, they never leave this PC."
            : "Sign in to sync on-device dictations to your account. Off, they never leave this PC."));

        BuildCalls(panel);

        panel.Children.Add(Heading("Startup"));
        var launch = new CheckBox { Content = "Open Rallavik when you sign in to Windows", IsChecked = LaunchAtLogin.IsEnabled };
        launch.IsCheckedChanged += (_, _) => LaunchAtLogin.Set(launch.IsChecked == true);
        panel.Children.Add(launch);

        var welcome = new CheckBox { Content = "Show the welcome guide when Rallavik starts", IsChecked = Settings.ShowWelcomeOnStartup };
        welcome.IsCheckedChanged += (_, _) => Settings.ShowWelcomeOnStartup = welcome.IsChecked == true;
        panel.Children.Add(welcome);

        panel.Children.Add(Heading("Account"));
        var web = new Button { Content = "Account, templates and filler words (web)" };
        web.Click += (_, _) => App.OpenWebSettings();
        panel.Children.Add(web);
    }

    /// <summary>
    /// Matches property names as strings, so renaming a property on the app state silently stops
    /// that refresh. Each branch posts because the event may arrive off the UI thread.
    /// </summary>
    private void OnAppStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is "PreferredLanguageCode" or "PendingLanguageCode" or "Engine")
        {
            Dispatcher.UIThread.Post(() =>
            {
                if (_languageButton != null) _languageButton.Content = _appState.LanguageSelectionLabel;
            });
        }
        else if (e.PropertyName is "IsAuthenticated")
        {
            // Three separate posts run in order on the UI thread: the word intro, the calls
            // section, then the sync checkbox.
            Dispatcher.UIThread.Post(RefreshWords);
            Dispatcher.UIThread.Post(RefreshCalls);
            Dispatcher.UIThread.Post(() => { if (_syncCheck != null) _syncCheck.IsEnabled = _appState.IsAuthenticated; });
        }
        else if (e.PropertyName is "CanAddParticipants" or "RingForIncomingCalls")
        {
            Dispatcher.UIThread.Post(RefreshCalls);
        }
    }

    private void BuildCalls(StackPanel panel)
    {
        // A wrapper panel, so RefreshCalls can hide the whole Calls block with one IsVisible.
        var section = new StackPanel { Spacing = 16 };
        _callsSection = section;
        section.Children.Add(Heading("Calls"));

        var ring = new CheckBox { Content = "Ring this PC for incoming calls", IsChecked = _appState.RingForIncomingCalls };
        _ringCheck = ring;
        ring.IsCheckedChanged += (_, _) => _appState.RingForIncomingCalls = ring.IsChecked == true;
        section.Children.Add(ring);

        List<ComboBoxItem> items = [];
        // Adds a disabled header followed by indented items for one group. Each item's Tag holds
        // the ringtone id. An empty group adds nothing, not even its header.
        void AddGroup(string title, IReadOnlyList<Ringtone> tones)
        {
            if (tones.Count == 0) return;
            // A header the user can read but not select, since actually choosing
            // one would ring nothing at all.
            items.Add(new ComboBoxItem { Content = title, IsEnabled = false, FontWeight = FontWeight.SemiBold });
            items.AddRange(tones.Select(t => new ComboBoxItem { Content = t.Name, Tag = t.Id, Padding = new Avalonia.Thickness(20, 4, 12, 4) }));
        }
        AddGroup("Rallavik", Ringtones.App);
        AddGroup("Windows", Ringtones.System);

        var picker = new ComboBox { ItemsSource = items, MinWidth = 220 };
        // Headers have no Tag, so they never match. If no id matches, nothing is selected. The
        // handler is attached after this line, so the initial selection does not start a preview.
        picker.SelectedItem = items.FirstOrDefault(i => (i.Tag as string) == _appState.RingtoneId);
        picker.SelectionChanged += (_, _) =>
        {
            // Skips a null selection, untagged headers, and a re-pick of the current ringtone, so
            // only a real change writes state and plays a preview.
            if (picker.SelectedItem is not ComboBoxItem item || item.Tag is not string id || id == _appState.RingtoneId) return;
            _appState.RingtoneId = id;
            _preview.Play(id);
        };

        var play = new Button { Content = "Play", MinWidth = 64, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _ringtonePlay = play;
        play.Click += (_, _) =>
        {
            // Acts as a toggle. If the selected ringtone is already previewing, it stops it;
            // otherwise it plays the selected ringtone.
            if (_preview.PlayingId == _appState.RingtoneId) { _preview.Stop(); return; }
            _preview.Play(_appState.RingtoneId);
        };
        // Unsubscribed in the Closed handler along with the other events.
        _preview.Changed += OnPreviewChanged;

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(new TextBlock { Text = "Ringtone", VerticalAlignment = VerticalAlignment.Center, MinWidth = 72 });
        row.Children.Add(picker);
        row.Children.Add(play);
        _ringtoneRow = row;
        section.Children.Add(row);

        section.Children.Add(Note("Calls to your business number ring here as well as on your phone; whichever answers takes the call."));
        panel.Children.Add(section);
        // Sets initial visibility and enabled state from app state before any event arrives.
        RefreshCalls();
    }

    private void RefreshCalls()
    {
        if (_callsSection == null) return;
        // Shown only when signed in and CanAddParticipants is exactly true, so a false or null
        // value hides it.
        _callsSection.IsVisible = _appState.IsAuthenticated && _appState.CanAddParticipants == true;
        if (_ringCheck != null) _ringCheck.IsChecked = _appState.RingForIncomingCalls;
        // The ringtone row follows the ring setting. Ticking the checkbox writes
        // RingForIncomingCalls, and that property change runs RefreshCalls again to enable the
        // row.
        if (_ringtoneRow != null) _ringtoneRow.IsEnabled = _appState.RingForIncomingCalls;
    }

    private void OnPreviewChanged(object? sender, EventArgs e)
    {
        // Reads "Stop" only when the ringtone previewing is the one selected. Any other preview,
        // or none, reads "Play".
        if (_ringtonePlay != null) _ringtonePlay.Content = _preview.PlayingId == _appState.RingtoneId ? "Stop" : "Play";
    }

    private Control ShortcutRow(ShortcutAction action)
    {
        // Columns: label taking the spare width, then the shortcut button, then Reset.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(0, 2),
        };
        var label = new TextBlock { Text = ShortcutActions.Title(action), VerticalAlignment = VerticalAlignment.Center };
        var button = new Button { MinWidth = 120, HorizontalContentAlignment = HorizontalAlignment.Center };
        var reset = new Button { Content = "Reset", Margin = new Thickness(6, 0, 0, 0) };

        // Shows the stored shortcut on the button and offers Reset only when the action is not at
        // its default.
        void Refresh()
        {
            button.Content = ShortcutStore.Shared.Get(action).Display;
            reset.IsVisible = !ShortcutStore.Shared.IsDefault(action);
        }
        Refresh();

        button.Click += (_, _) =>
        {
            // With no hotkey manager there is nothing to capture with, so the click is ignored and
            // the label stays unchanged.
            if (_hotkeys == null) return;
            button.Content = "Press keys…";
            // The callback receives null when nothing was captured. In that case the store is
            // unchanged and Refresh restores the current label.
            _hotkeys.BeginCapture(captured =>
            {
                if (captured is { } shortcut)
                {
                    // Refuse a shortcut another action already takes, so the same
                    // combination cannot start two things at once.
                    if (ShortcutStore.Shared.Conflict(shortcut, action) is { } taken)
                    {
                        button.Content = "Used by " + ShortcutActions.ShortTitle(taken);
                        // Shows the conflict for 1.5 seconds, then Refresh puts back the unchanged
                        // stored shortcut.
                        DispatcherTimer.RunOnce(Refresh, System.TimeSpan.FromSeconds(1.5));
                        return;
                    }
                    ShortcutStore.Shared.Set(shortcut, action);
                }
                Refresh();
            });
        };
        // Resets the store to the default, then Refresh hides Reset again.
        reset.Click += (_, _) => { ShortcutStore.Shared.Reset(action); Refresh(); };

        Grid.SetColumn(label, 0);
        Grid.SetColumn(button, 1);
        Grid.SetColumn(reset, 2);
        grid.Children.Add(label);
        grid.Children.Add(button);
        grid.Children.Add(reset);
        return grid;
    }

    private void BuildWords(StackPanel panel)
    {
        // Left empty here. RefreshWords fills it, because the wording depends on the sign-in state
        // and changes with it.
        _wordsIntro = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.8,
        };
        panel.Children.Add(_wordsIntro);

        var addRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,Auto"), Margin = new Thickness(0, 6, 0, 0) };
        var word = new TextBox { Watermark = "e.g. PrintBest" };
        var heardAs = new TextBox { Watermark = "e.g. print pass, bring best" };
        // Disabled until the spelling field has non-whitespace text, as kept by the TextChanged
        // handler below.
        var add = new Button { Content = "Add", IsEnabled = false, VerticalAlignment = VerticalAlignment.Bottom, MinWidth = 64, HorizontalContentAlignment = HorizontalAlignment.Center };
        add.Classes.Add("accent");
        _wordField = word;

        // A blank spelling only puts focus back. Otherwise the entry is added with a Heard-as text
        // of "" when that field is null, both fields are cleared, and focus returns to spelling
        // for the next entry.
        var commit = () =>
        {
            if (string.IsNullOrWhiteSpace(word.Text)) { word.Focus(); return; }
            // The list is not rebuilt here. RefreshWords runs when the store raises Changed,
            // through OnWordsChanged.
            CustomWordsStore.Shared.Add(word.Text, heardAs.Text ?? "");
            word.Text = "";
            heardAs.Text = "";
            word.Focus();
        };
        word.TextChanged += (_, _) => add.IsEnabled = !string.IsNullOrWhiteSpace(word.Text);
        // Tunnel routing lets this handler see Enter before the TextBox does. Enter in Spelling
        // moves focus to Heard as, and Enter there commits.
        word.AddHandler(KeyDownEvent, (_, e) => { if (e.Key != Avalonia.Input.Key.Enter) return; e.Handled = true; heardAs.Focus(); }, RoutingStrategies.Tunnel);
        heardAs.AddHandler(KeyDownEvent, (_, e) => { if (e.Key != Avalonia.Input.Key.Enter) return; e.Handled = true; commit(); }, RoutingStrategies.Tunnel);
        add.Click += (_, _) => commit();

        var leftField = LabelledField("Spelling", word, new Thickness(0, 0, 8, 0));
        var rightField = LabelledField("Heard as (optional)", heardAs, new Thickness(0, 0, 8, 0));
        Grid.SetColumn(leftField, 0); Grid.SetColumn(rightField, 1); Grid.SetColumn(add, 2);
        addRow.Children.Add(leftField);
        addRow.Children.Add(rightField);
        addRow.Children.Add(add);
        panel.Children.Add(addRow);

        panel.Children.Add(Note("Separate several with commas. Spaces do not matter: \"print pass\" also fixes \"PrintPass\". Without Heard as, cloud dictation only listens out for the word, which helps less."));

        // Hidden until the store reports a sync error. RefreshWords sets both the text and the
        // visibility.
        _wordsSyncError = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#E8912D")), TextWrapping = TextWrapping.Wrap, IsVisible = false };
        panel.Children.Add(_wordsSyncError);

        var suggest = new CheckBox
        {
            Content = "Suggest words from my fixes",
            IsChecked = _appState.LearnWordsFromFixes,
            Margin = new Thickness(0, 8, 0, 0),
        };
        suggest.IsCheckedChanged += (_, _) => _appState.LearnWordsFromFixes = suggest.IsChecked == true;
        panel.Children.Add(suggest);
        panel.Children.Add(Note("When you fix a name in text Rallavik just typed, it asks to add the name here. It reads only that text, and keeps nothing unless you click Add."));

        panel.Children.Add(Heading("Your words"));
        _wordsList = new StackPanel { Spacing = 6 };
        panel.Children.Add(_wordsList);
        RefreshWords();
    }

    private static StackPanel LabelledField(string label, TextBox field, Thickness margin)
    {
        var column = new StackPanel { Spacing = 4, Margin = margin };
        column.Children.Add(new TextBlock { Text = label, FontWeight = FontWeight.Medium });
        column.Children.Add(field);
        return column;
    }

    /// <summary>
    /// Puts the caret in the word field so you start typing at once, asynchronously
    /// because the tab's content has to be laid out first.
    /// </summary>
    private void FocusWordField()
    {
        // Background priority runs after layout, which the newly shown tab content needs before it
        // can take focus.
        Dispatcher.UIThread.Post(() => _wordField?.Focus(), DispatcherPriority.Background);
    }

    /// <summary>
    /// Posts because the store may raise Changed from any thread.
    /// </summary>
    private void OnWordsChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(RefreshWords);

    /// <summary>
    /// Rebuilds the whole list from the store on each call, with no row reuse. It also refreshes
    /// the intro text and the sync error, so a sign-in change alone is reason to call it.
    /// </summary>
    private void RefreshWords()
    {
        var store = CustomWordsStore.Shared;
        if (_wordsIntro != null)
        {
            _wordsIntro.Text = _appState.IsAuthenticated
                ? "Names and terms dictation gets wrong. Add your spelling and what it comes out as. Dictation on every device signed in to your account writes your spelling, and so do the notes of your calls and meetings."
                : "Names and terms dictation gets wrong. Add your spelling and what it comes out as, and the on-device engine writes your spelling. Signed in, cloud dictation uses the list kept in your account.";
        }
        if (_wordsSyncError != null)
        {
            _wordsSyncError.Text = store.SyncError ?? "";
            // Visible only while SyncError is non-null. An empty error string still shows, just
            // with no text.
            _wordsSyncError.IsVisible = store.SyncError != null;
        }
        if (_wordsList == null) return;
        _wordsList.Children.Clear();
        // An empty store shows a "None yet" placeholder instead of rows.
        if (store.Words.Count == 0)
        {
            _wordsList.Children.Add(new TextBlock { Text = "None yet", Opacity = 0.6 });
            return;
        }
        foreach (var entry in store.Words)
        {
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = entry.Word, FontWeight = FontWeight.Medium });
            // The "instead of" line appears only when the entry has at least one Heard-as form,
            // joined with commas.
            if (entry.HeardAs.Count > 0)
            {
                text.Children.Add(new TextBlock { Text = "instead of " + string.Join(", ", entry.HeardAs), FontSize = 12, Opacity = 0.7, TextWrapping = TextWrapping.Wrap });
            }
            var remove = new Button
            {
                Content = new PathIcon { Width = 14, Height = 14, Data = Avalonia.Media.StreamGeometry.Parse("M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z") },
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            ToolTip.SetTip(remove, "Remove");
            // The accessible name includes the word, so screen-reader users can tell the Remove
            // buttons apart.
            AutomationProperties.SetName(remove, "Remove " + entry.Word);
            // The lambda captures this row's entry. Removing it triggers a store change, and the
            // list is then rebuilt.
            remove.Click += (_, _) => CustomWordsStore.Shared.Remove(entry);
            Grid.SetColumn(text, 0);
            Grid.SetColumn(remove, 1);
            row.Children.Add(text);
            row.Children.Add(remove);
            _wordsList.Children.Add(new Border
            {
                Child = row,
                Padding = new Thickness(10, 6),
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128)),
            });
        }
    }

    /// <summary>
    /// Rebuilds the Models tab from scratch. Clearing _modelRows drops rows for models no longer in
    /// the catalogue.
    /// </summary>
    private void BuildModels()
    {
        if (_modelsPanel == null) return;
        _modelsPanel.Children.Clear();
        _modelRows.Clear();

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var text = new TextBlock { Text = "Speech models for recognition on this PC. Downloads come from rallavik.example; nothing is bundled.", TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        var refresh = new Button { Content = "Refresh" };
        // Disabled during the fetch so it cannot be started twice. A changed catalogue comes back
        // through CatalogChanged, which rebuilds this tab.
        refresh.Click += async (_, _) =>
        {
            refresh.IsEnabled = false;
            await ModelManager.Shared.RefreshManifestAsync();
            refresh.IsEnabled = true;
        };
        Grid.SetColumn(text, 0); Grid.SetColumn(refresh, 1);
        header.Children.Add(text);
        header.Children.Add(refresh);
        _modelsPanel.Children.Add(header);

        foreach (var model in ModelManager.Shared.Catalog)
        {
            var row = new ModelRow(model);
            // The indexer assignment means a repeated id keeps only the last row in the dictionary
            // for later updates.
            _modelRows[model.Id] = row;
            _modelsPanel.Children.Add(row.Root);
        }

        // Languages no on-device model covers yet: read off the catalogue's own
        // language coverage instead of a list here that could drift from it.
        var covered = ModelManager.Shared.Catalog.SelectMany(m => m.Languages).ToHashSet();
        // Example: if the catalogue covers codes en and de and LanguageNames.All lists en, de and
        // fr, only fr's name ends up in the note. With full coverage, no note is added.
        var missing = LanguageNames.All.Where(l => !covered.Contains(l.Code)).Select(l => l.Name).ToList();
        if (missing.Count > 0) _modelsPanel.Children.Add(Note("No on-device model yet for " + string.Join(", ", missing) + ": those use the Rallavik cloud."));

        _modelsPanel.Children.Add(Note("Stored in " + ModelManager.Shared.Root));
    }

    private void OnCatalogChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(BuildModels);
    /// <summary>
    /// A change in installed models refreshes every row, because the event does not say which model
    /// changed.
    /// </summary>
    private void OnInstalledChanged(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(() => { foreach (var row in _modelRows.Values) row.Refresh(); });
    /// <summary>
    /// Progress for an id with no row is ignored.
    /// </summary>
    private void OnProgressChanged(object? sender, (string Id, double Progress) e)
        => Dispatcher.UIThread.Post(() => { if (_modelRows.TryGetValue(e.Id, out var row)) row.SetProgress(e.Progress); });

    /// <summary>
    /// One model: name, languages, size and licence, with an action to download
    /// or remove it.
    /// </summary>
    private sealed class ModelRow
    {
        /// <summary>
        /// Fields hold the controls that Refresh and SetProgress update after construction.
        /// </summary>
        private readonly ModelDescriptor _model;
        private readonly TextBlock _status;
        private readonly Button _action;
        private readonly ProgressBar _progress;
        // Why the last download failed, kept until the next one: the refresh that follows a
        // download's end would otherwise put the plain status over it.
        private string? _failure;
        /// <summary>
        /// The outer element added to the models panel. ConfirmThirdPartyAsync also uses it to find
        /// the owning window.
        /// </summary>
        public Border Root { get; }

        public ModelRow(ModelDescriptor model)
        {
            _model = model;
            // Two columns: details on the left, the action button on the right spanning all three
            // rows.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            };

            var name = new TextBlock { Text = model.Name, FontWeight = FontWeight.SemiBold };
            var detail = new TextBlock { Text = model.LanguagesLabel + " · " + model.SizeLabel + " · " + model.License, Opacity = 0.7, FontSize = 12, TextWrapping = TextWrapping.Wrap };
            var publisher = new TextBlock
            {
                Text = "Not published by Rallavik: downloads from " + model.DownloadHost + " under the publisher's terms.",
                Opacity = 0.7, FontSize = 11, TextWrapping = TextWrapping.Wrap,
                IsVisible = model.IsThirdParty,
            };
            _status = new TextBlock { Opacity = 0.7, FontSize = 12 };
            // The range is 0 to 1, so SetProgress takes a fraction, not a percentage.
            _progress = new ProgressBar { Minimum = 0, Maximum = 1, IsVisible = false, Margin = new Thickness(0, 4, 0, 0) };

            _action = new Button { MinWidth = 96, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
            _action.Click += OnAction;

            Grid.SetRow(name, 0); Grid.SetRow(detail, 1); Grid.SetRow(_progress, 2);
            Grid.SetColumn(_action, 1); Grid.SetRowSpan(_action, 3);

            var left = new StackPanel { Spacing = 2 };
            left.Children.Add(name);
            left.Children.Add(detail);
            left.Children.Add(publisher);
            left.Children.Add(_status);
            left.Children.Add(_progress);
            Grid.SetRowSpan(left, 3);

            grid.Children.Add(left);
            grid.Children.Add(_action);
            Root = new Border
            {
                Child = grid,
                Padding = new Thickness(10),
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.FromArgb(18, 128, 128, 128)),
            };
            // Sets the initial button and status from the manager's current state.
            Refresh();
        }

        /// <summary>
        /// State precedence: downloading, then installed, then not downloaded. A stored failure
        /// message replaces "Not downloaded" until the next attempt clears it.
        /// </summary>
        public void Refresh()
        {
            var manager = ModelManager.Shared;
            if (manager.IsDownloading(_model.Id))
            {
                _action.Content = "Downloading";
                _action.IsEnabled = false;
                _progress.IsVisible = true;
                _status.Text = "";
                return;
            }
            if (manager.IsInstalled(_model.Id))
            {
                _action.Content = "Remove";
                _action.IsEnabled = true;
                _progress.IsVisible = false;
                _status.Text = "Downloaded";
            }
            else
            {
                _action.Content = "Download";
                _action.IsEnabled = true;
                _progress.IsVisible = false;
                _status.Text = _failure ?? "Not downloaded";
            }
        }

        /// <summary>
        /// Example: 0.42 only moves the bar. 1.0, or any value once the manager no longer reports a
        /// download, calls Refresh to leave the downloading state.
        /// </summary>
        public void SetProgress(double fraction)
        {
            _progress.Value = fraction;
            if (fraction >= 1 || !ModelManager.Shared.IsDownloading(_model.Id)) Refresh();
        }

        /// <summary>
        /// Asks before downloading a model Rallavik does not publish, saying
        /// exactly what gets downloaded, from where, under which licence, and
        /// that its publisher is separate. Returns true to go ahead.
        /// </summary>
        private async Task<bool> ConfirmThirdPartyAsync()
        {
            // Null when the row is not attached to a window.
            var owner = TopLevel.GetTopLevel(Root) as Window;
            var body = $"This model is not published by Rallavik. It downloads from {_model.DownloadHost} ({_model.SizeLabel}) and runs on this PC like the others. License: {_model.License}. By downloading you accept the publisher's terms.\n\n{_model.Attribution}";
            Action? openSource = null;
            // Only absolute http or https addresses get the "Open source page" button. Anything
            // else means no button and no process start.
            if (Uri.TryCreate(_model.Source, UriKind.Absolute, out var source)
                && (source.Scheme == Uri.UriSchemeHttps || source.Scheme == Uri.UriSchemeHttp))
            {
                // Show the page the facts come from rather than asking somebody to
                // take "an open model from another source" on trust.
                openSource = () => Process.Start(new ProcessStartInfo(source.ToString()) { UseShellExecute = true });
            }
            var dialog = new ConfirmWindow($"Download {_model.Name} from {_model.DownloadHost}?", body, "Download", openSource == null ? null : "Open source page", openSource);
            // Without an owner window, the dialog shows modeless and the method returns false, so
            // this click downloads nothing.
            if (owner == null) { dialog.Show(); return false; }
            return await dialog.ShowDialog<bool>(owner);
        }

        /// <summary>
        /// Removes an installed model at once with no prompt. Otherwise it asks for confirmation on
        /// third-party models, then downloads.
        /// </summary>
        private async void OnAction(object? sender, RoutedEventArgs e)
        {
            var manager = ModelManager.Shared;
            if (manager.IsInstalled(_model.Id)) { manager.Remove(_model.Id); Refresh(); return; }
            if (_model.IsThirdParty && !await ConfirmThirdPartyAsync()) return;
            // Clears the previous failure so Refresh and the final status reflect only this
            // attempt.
            _failure = null;
            Refresh();
            // Sets the busy state directly instead of waiting for the manager to report
            // IsDownloading.
            _action.IsEnabled = false;
            _progress.IsVisible = true;
            try
            {
                await manager.DownloadAsync(_model);
            }
            catch (Exception ex)
            {
                // Kept in _failure because the Refresh below, or one triggered by an event, would
                // otherwise show plain "Not downloaded".
                _failure = "Download failed: " + ex.Message;
            }
            Refresh();
        }
    }

    /// <summary>
    /// Builds the cleanup controls. Local functions and lambdas share the settings object and the
    /// controls, and read the current provider each time.
    /// </summary>
    private void BuildCleanup(StackPanel panel)
    {
        var settings = CleanupSettings.Shared;

        panel.Children.Add(new TextBlock
        {
            Text = "Lite and free accounts using local recognition need your own API key for cleanup and corrections: Anthropic, OpenAI, xAI or Google. A paid Rallavik account uses Rallavik for either recognition mode. Turn Auto clean on or off in the tray menu. Only the final text is sent for cleanup.",
            TextWrapping = TextWrapping.Wrap,
        });

        var enabled = new CheckBox { Content = "Enable cleanup with my own API key", IsChecked = settings.IsEnabled };
        enabled.IsCheckedChanged += (_, _) => settings.IsEnabled = enabled.IsChecked == true;
        panel.Children.Add(enabled);

        panel.Children.Add(Heading("Provider"));
        var provider = new ComboBox
        {
            ItemsSource = Enum.GetValues<CleanupProvider>().Select(p => CleanupProviders.Title(p)).ToList(),
            SelectedIndex = (int)settings.Provider,
            MinWidth = 220,
        };
        panel.Children.Add(provider);

        panel.Children.Add(Heading("Model"));
        var flavours = new ComboBox { MinWidth = 300 };
        var model = new TextBox { Text = settings.Model, Watermark = CleanupProviders.DefaultModel(settings.Provider), MinWidth = 300, IsVisible = false };

        // Lists the provider's models plus a final "Custom…" entry at index models.Count. Example:
        // with 3 models and a stored model not among them, FindIndex returns -1, index 3 is
        // selected, and the text box shows.
        void RefreshFlavours()
        {
            var models = CleanupProviders.Models(settings.Provider);
            flavours.ItemsSource = models.Select(m => m.Name + " (" + m.Tier + ")").Concat(new[] { "Custom…" }).ToList();
            var index = models.ToList().FindIndex(m => m.Id == settings.Model);
            flavours.SelectedIndex = index >= 0 ? index : models.Count;
            model.IsVisible = index < 0;
            model.Text = settings.Model;
            model.Watermark = CleanupProviders.DefaultModel(settings.Provider);
        }
        // Picking a listed model stores its id and hides the text box. Picking "Custom…" only
        // shows the box, and the value is saved when the box loses focus.
        flavours.SelectionChanged += (_, _) =>
        {
            var models = CleanupProviders.Models(settings.Provider);
            if (flavours.SelectedIndex >= 0 && flavours.SelectedIndex < models.Count)
            {
                settings.Model = models[flavours.SelectedIndex].Id;
                model.Text = settings.Model;
                model.IsVisible = false;
            }
            else model.IsVisible = true;
        };
        // A blank entry falls back to the provider's default model. Otherwise the trimmed text is
        // stored.
        model.LostFocus += (_, _) => settings.Model = string.IsNullOrWhiteSpace(model.Text) ? CleanupProviders.DefaultModel(settings.Provider) : model.Text.Trim();
        provider.SelectionChanged += (_, _) =>
        {
            // Math.Max turns an index of -1 into the first provider.
            settings.Provider = (CleanupProvider)Math.Max(0, provider.SelectedIndex);
            // The model is reset to the new provider's default before the list is rebuilt, so the
            // old provider's model id is never kept.
            settings.Model = CleanupProviders.DefaultModel(settings.Provider);
            RefreshFlavours();
        };
        RefreshFlavours();
        panel.Children.Add(flavours);
        panel.Children.Add(model);

        panel.Children.Add(Heading("API key"));
        var keyStatus = new TextBlock { Opacity = 0.7, FontSize = 12 };
        void RefreshKeyStatus()
        {
            keyStatus.Text = settings.HasApiKey
                ? "A key is stored for this provider (encrypted for your Windows account)."
                : CleanupProviders.KeyHint(settings.Provider);
        }
        RefreshKeyStatus();
        // Runs after the first provider handler, since handlers run in subscription order, so the
        // key status reads the newly set provider.
        provider.SelectionChanged += (_, _) => RefreshKeyStatus();

        var keyRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var key = new TextBox { PasswordChar = '•', Watermark = "Paste the key", MinWidth = 300 };
        var save = new Button { Content = "Save" };
        var forget = new Button { Content = "Forget" };
        // Saving an empty field passes "", the same call Forget uses.
        save.Click += (_, _) => { settings.SetApiKey(key.Text ?? ""); key.Text = ""; RefreshKeyStatus(); };
        forget.Click += (_, _) => { settings.SetApiKey(""); RefreshKeyStatus(); };
        keyRow.Children.Add(key);
        keyRow.Children.Add(save);
        keyRow.Children.Add(forget);
        panel.Children.Add(keyRow);
        panel.Children.Add(keyStatus);

        var testRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var test = new Button { Content = "Test" };
        var testResult = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 380 };
        test.Click += async (_, _) =>
        {
            // A typed key takes precedence over the stored one, so a key can be tested before
            // saving. Otherwise the stored key is used.
            var apiKey = string.IsNullOrWhiteSpace(key.Text) ? settings.ApiKey : key.Text.Trim();
            if (string.IsNullOrEmpty(apiKey)) { testResult.Text = "No key to test."; return; }
            test.IsEnabled = false;
            testResult.Text = "Testing…";
            try
            {
                // The model comes from the text box, which RefreshFlavours and the picker keep in
                // sync with settings.Model, falling back to the provider default when blank.
                var sample = await CleanupService.Shared.TestAsync(
                    settings.Provider,
                    string.IsNullOrWhiteSpace(model.Text) ? CleanupProviders.DefaultModel(settings.Provider) : model.Text.Trim(),
                    apiKey);
                testResult.Text = "Works: \"" + sample + "\"";
            }
            catch (Exception ex)
            {
                // Shows the exception message in place of the sample.
                testResult.Text = ex.Message;
            }
            // Re-enabled after either outcome, since both paths reach this line.
            test.IsEnabled = true;
        };
        testRow.Children.Add(test);
        testRow.Children.Add(testResult);
        panel.Children.Add(testRow);
    }

    private void BuildAbout(StackPanel panel)
    {
        panel.Children.Add(new TextBlock { Text = Build.ProductName + " " + Config.Version, FontWeight = FontWeight.SemiBold, FontSize = 16 });
        panel.Children.Add(new TextBlock { Text = "Dictation for any app. Recognition runs on this PC with sherpa-onnx, or in the Rallavik cloud with your account.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(Heading("Speech models"));
        // One licence and attribution line for each catalogue model, read once when the tab is
        // built.
        foreach (var model in ModelManager.Shared.Catalog)
        {
            panel.Children.Add(new TextBlock { Text = $"{model.Name}: {model.License}. {model.Attribution}", TextWrapping = TextWrapping.Wrap, Opacity = 0.8, FontSize = 12 });
        }
        panel.Children.Add(Heading("Open source"));
        panel.Children.Add(new TextBlock { Text = "sherpa-onnx (Apache 2.0), Avalonia (MIT), NAudio (MIT), SharpHook (MIT), FlaUI (MIT).", TextWrapping = TextWrapping.Wrap, Opacity = 0.8, FontSize = 12 });
    }

    /// <summary>
    /// Section heading with top spacing, used for every section title.
    /// </summary>
    private static TextBlock Heading(string text) => new() { Text = text, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Smaller, dimmed wrapping text for explanations under controls.
    /// </summary>
    private static TextBlock Note(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.7 };
}
