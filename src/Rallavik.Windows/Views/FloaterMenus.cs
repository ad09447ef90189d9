/*
 * Builds the pop-up menus shown above a button for choosing a transcription language or a
 * microphone, plus helpers that format elapsed time. Every menu comes from CreateMenu, so AppState
 * hears when any of them opens or closes. Menu items only pass the choice on, either to AppState
 * or to the shared audio input selection. Each Show method displays its menu at the anchor as soon
 * as it is built and then returns it. Labels are fixed at build time, so a menu must be rebuilt to
 * show new progress or a new current choice.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Rallavik.Windows.Services;
using Rallavik.Windows.ViewModels;

namespace Rallavik.Windows.Views;

public static class FloaterMenus
{
    public static MenuFlyout CreateMenu(AppState appState)
    {
        var menu = new MenuFlyout
        {
            Placement = PlacementMode.Top
        };
        // Reports true when the menu opens and false when it closes, so AppState can tell whether
        // one of these menus is on screen.
        menu.Opened += (_, _) => appState.NotifySuggestionMenuOpen(true);
        menu.Closed += (_, _) => appState.NotifySuggestionMenuOpen(false);
        return menu;
    }

    public static MenuFlyout ShowLanguageMenu(Button anchor, AppState appState)
    {
        var menu = CreateMenu(appState);

        // Without the local engine, all languages appear in one flat list after an Auto entry that
        // requests a null code. Auto is marked current when PreferredLanguageCode is null.
        if (!appState.IsUsingLocalEngine)
        {
            var autoItem = new MenuItem
            {
                Header = appState.PreferredLanguageCode is null ? "Auto · Current" : "Auto"
            };
            autoItem.Click += (_, _) => appState.RequestLanguage(new LanguageOption(null, "Auto"));
            menu.Items.Add(autoItem);
            menu.Items.Add(new Separator());

            foreach (var language in AppState.TranscriptionLanguages)
            {
                var item = new MenuItem
                {
                    Header = appState.PreferredLanguageCode == language.Code ? language.Name + " · Current" : language.Name
                };
                item.Click += (_, _) => appState.RequestLanguage(language);
                menu.Items.Add(item);
            }

            menu.ShowAt(anchor);
            return menu;
        }

        // Local engine: group languages by whether their model is ready.
        var manager = ModelManager.Shared;
        // Languages for which ModelForLanguage returns null are left out of the local-engine menu
        // entirely. The second Select carries each remaining model forward as non-null.
        var mapped = AppState.TranscriptionLanguages
            .Select(language => new { language, model = manager.ModelForLanguage(language.Code) })
            .Where(item => item.model is not null)
            .Select(item => new { item.language, model = item.model! })
            .ToList();
        var ready = mapped.Where(item => manager.IsInstalled(item.model.Id)).ToList();
        var download = mapped.Where(item => !manager.IsInstalled(item.model.Id)).ToList();
        // With no preferred code, "eng" is the one marked as current.
        var current = appState.PreferredLanguageCode ?? "eng";

        if (ready.Count > 0)
        {
            var header = new MenuItem { Header = "Ready on this PC", IsEnabled = false };
            menu.Items.Add(header);
            foreach (var item in ready)
            {
                var language = item.language;
                var menuItem = new MenuItem
                {
                    Header = current == language.Code ? language.Name + " · Current" : language.Name
                };
                menuItem.Click += (_, _) => appState.RequestLanguage(language);
                menu.Items.Add(menuItem);
            }
        }

        // The separator appears only when both groups have entries.
        if (ready.Count > 0 && download.Count > 0)
        {
            menu.Items.Add(new Separator());
        }

        if (download.Count > 0)
        {
            var header = new MenuItem { Header = "Download a model", IsEnabled = false };
            menu.Items.Add(header);
            foreach (var item in download)
            {
                var language = item.language;
                var model = item.model;
                // An item whose model is still downloading is disabled and shows its progress,
                // scaled by 100 and truncated, so 0.437 becomes 43%. Other items show the model
                // size. Clicking one still goes through RequestLanguage, which leaves starting the
                // download to AppState.
                var downloading = manager.IsDownloading(model.Id);
                var label = downloading
                    ? $"{language.Name} · Downloading {(int)(manager.Progress(model.Id) * 100)}%"
                    : $"{language.Name} · Download {model.SizeLabel}";
                var menuItem = new MenuItem
                {
                    Header = label,
                    IsEnabled = !downloading
                };
                menuItem.Click += (_, _) => appState.RequestLanguage(language);
                menu.Items.Add(menuItem);
            }
        }

        menu.ShowAt(anchor);
        return menu;
    }

    public static MenuFlyout ShowMicrophoneMenu(Button anchor, AppState appState)
    {
        var menu = CreateMenu(appState);
        var selection = AudioInputSelection.Shared;

        var systemDefault = new MenuItem { Header = "System default" };
        systemDefault.Click += (_, _) =>
        {
            // A null name means the system default input. RefreshMicrophoneName then updates the
            // shown name.
            selection.PreferredName = null;
            appState.RefreshMicrophoneName();
        };
        menu.Items.Add(systemDefault);

        var devices = AudioDevices.InputDevices();
        if (devices.Count > 0)
        {
            menu.Items.Add(new Separator());
        }

        foreach (var device in devices)
        {
            var item = new MenuItem { Header = device.Name };
            var name = device.Name;
            item.Click += (_, _) =>
            {
                selection.PreferredName = name;
                appState.RefreshMicrophoneName();
            };
            menu.Items.Add(item);
        }

        menu.ShowAt(anchor);
        return menu;
    }

    // MARK: - Formatting

    public static string Elapsed(DateTime? start, int? limit = null)
    {
        // Counts whole seconds since start, measured against UtcNow, so start should be a UTC
        // time. A missing start gives 0, and a start in the future is clamped to 0.
        var elapsed = start is null ? 0 : Math.Max(0, (int)(DateTime.UtcNow - start.Value).TotalSeconds);
        if (limit is not int max)
        {
            return Clock(elapsed);
        }

        // Elapsed time is capped at the limit: a start 200 seconds ago with a limit of 180 gives
        // "3:00 / 3:00".
        return $"{Clock(Math.Min(elapsed, max))} / {Clock(max)}";
    }

    /// <summary>
    /// Minutes are unpadded and may exceed 59, while seconds always have two digits: 125 gives
    /// "2:05" and 3725 gives "62:05".
    /// </summary>
    public static string Clock(int seconds) =>
        $"{seconds / 60}:{seconds % 60:D2}";
}
