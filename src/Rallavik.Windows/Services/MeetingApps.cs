using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Rallavik.Windows.Services;

/// <summary>
/// The call-app catalogue and recognition rules, separated so the matching rules can be
/// tested against window titles and process names without a live system.
/// </summary>
public static class MeetingApps
{
    /// <summary>Process names of call apps. A trailing '*' matches by prefix.</summary>
    public static readonly IReadOnlyList<(string Id, string Name)> CallApps = new (string Id, string Name)[]
    {
        ("zoom", "Zoom"), ("ms-teams*", "Microsoft Teams"), ("teams", "Microsoft Teams"), ("slack", "Slack"),
        // Webex runs its call session in more than one host process.
        ("ciscocollabhost", "Webex"), ("webexhost", "Webex"), ("webex", "Webex"),
        ("atmgr", "Webex"),
        ("discord*", "Discord"), ("g2m*", "GoTo Meeting"), ("gotomeeting", "GoTo Meeting"), ("ringcentral*", "RingCentral"), ("jitsi meet", "Jitsi Meet"),
    };

    /// <summary>Process names of messengers. A trailing '*' matches by prefix.</summary>
    public static readonly IReadOnlyList<(string Id, string Name)> Messengers = new (string Id, string Name)[]
    {
        ("whatsapp*", "WhatsApp"), ("telegram", "Telegram"), ("signal", "Signal"),
        ("viber", "Viber"),
    };

    public static bool IsCall(string? appId) => Messenger(appId) is not null;

    /// <summary>
    /// Ordinal, so matching is case-sensitive: "Zoom.exe"-style casing must already be lowercased
    /// to hit these entries. In the lookups the first entry wins, and a miss yields the default
    /// tuple, whose Name is null.
    /// </summary>
    private static bool Matches(string appId, string pattern) =>
        pattern.EndsWith('*')
            ? appId.StartsWith(pattern[..^1], StringComparison.Ordinal)
            : appId == pattern;

    /// <summary>The product behind a recognised call app's process name.</summary>
    public static string? CallApp(string appId) =>
        CallApps.FirstOrDefault(app => Matches(appId, app.Id)).Name;

    /// <summary>The product behind a recognised messenger's process name.</summary>
    public static string? Messenger(string appId) =>
        Messengers.FirstOrDefault(app => Matches(appId, app.Id)).Name;

    /// <summary>Whether the process name is one of the known browsers.</summary>
    public static bool IsBrowser(string appId) => Browsers.Contains(appId);

    /// <summary>
    /// Exact, case-sensitive membership only; the trailing '*' prefix rule does not apply here.
    /// </summary>
    public static readonly IReadOnlyList<string> Browsers =
    [
        "chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "arc",
    ];

    /// <summary>The meeting service a browser tab shows, recognised by its title, or null.</summary>
    public static string? Site(string title)
    {
        // Every check below compares against lowercase literals; the invariant culture keeps
        // casing independent of the user's locale.
        title = title.ToLowerInvariant();
        // Prefix markers ("Meet - ", "Meet – ") as well as "google meet" anywhere in the title.
        if (title.StartsWith("meet - ", StringComparison.Ordinal) ||
            title.StartsWith("meet – ", StringComparison.Ordinal) ||
            title.Contains("google meet")) return "Google Meet";
        // Order matters: the first match wins, so a title naming both Google Meet and Zoom counts
        // as Google Meet.
        if (title.Contains("microsoft teams")) return "Microsoft Teams";
        if (ZoomWord.IsMatch(title)) return "Zoom";
        if (title.Contains("webex")) return "Webex";
        if (title.Contains("whereby")) return "Whereby";
        if (title.Contains("jitsi")) return "Jitsi Meet";
        // "huddle" alone is not enough; both words must appear.
        if (title.Contains("huddle") && title.Contains("slack")) return "Slack";
        if (title.Contains("discord")) return "Discord";
        if (title.Contains("goto meeting") || title.Contains("gotomeeting")) return "GoTo Meeting";
        if (title.Contains("ringcentral")) return "RingCentral";
        if (title.Contains("zoho meeting")) return "Zoho Meeting";
        if (title.Contains("bigbluebutton")) return "BigBlueButton";
        // Checked last, so any named service earlier in the list takes precedence.
        if (XCalls.IsMatch(title)) return "X Calls";
        return null;
    }

    // A word rather than a substring: "bazoom" and "zooming" are none of the
    // watcher's business
    private static readonly Regex ZoomWord = new(@"\bzoom\b", RegexOptions.Compiled);

    // "X Calls" or "Calls / X"; "call" alone is far too common in tab titles
    private static readonly Regex XCalls = new(@"\bx calls\b|\bcalls / x\b", RegexOptions.Compiled);
}
