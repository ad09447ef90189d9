using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace Rallavik.Windows.Tests;

/// <summary>
/// Calls as a person meets them: the built program is started signed in with a verified phone (with
/// folders of its own, against the cloud stand-in), picked from its tray menu, and its floater is
/// clicked and typed into with xdotool. Runs apart from other tests, as the pointer and the keys it
/// sends are the display's own.
/// </summary>
[CollectionDefinition(nameof(CallJobTests), DisableParallelization = true)]
[Collection(nameof(CallJobTests))]
public sealed class CallJobTests(StubServerFixture server, CallJobTests.Panel panel)
    : IClassFixture<StubServerFixture>, IClassFixture<CallJobTests.Panel>, IDisposable
{
    private const string Email = "ringing@calls.test";
    private const string Caller = "calling@calls.test";
    private ProgramRun? _run;
    private Process? _program;

    [Fact]
    public async Task A_call_from_the_picker_goes_live_takes_in_and_lets_go_a_number_and_hangs_up()
    {
        var token = await server.TokenForAsync(Caller);
        await server.PostAsync($"/test/accounts/{Caller}/phone?verified=true");
        await server.PostAsync($"/test/accounts/{Caller}/tier?value=pro");
        await server.PostAsync($"/test/accounts/{Caller}/contacts?number=%2B447700900111&name=Ann%20Lee");
        await OpenThePickerFromTheTray(token);
        // A contact found by name: the pill's layout below is measured with her name on it.
        await TypeUntil(160, 43, "Ann", () => Calls(Caller).Count > 0);
        await Wait.Until(() => Calls(Caller).Any(c => c.Status == "in-progress") && Log().Contains("Showing CallPill"));
        var sid = Calls(Caller).Single().Sid;

        // The pill's add button opens the add field once the pill is on the screen.
        await Task.Delay(1500);
        Click(150, 17);
        await TypeUntil(210, 92, "+447700900333", () => Participants(token, sid).Contains("+447700900333"));
        await Wait.Until(() => Participants(token, sid).Contains("+447700900333 in-progress"));
        Click(405, 80);
        await Wait.Until(() => Participants(token, sid).Contains("+447700900333 completed"));

        Click(348, 17);
        await Wait.Until(() => Calls(Caller).Single().Status == "completed");
        await Wait.Until(() => Log().LastIndexOf("Showing CallResultCard") > Log().LastIndexOf("Showing CallPill"));
    }

    [Fact]
    public async Task A_number_the_line_refuses_is_not_called_and_the_card_says_why()
    {
        const string refuser = "refused@calls.test";
        var token = await server.TokenForAsync(refuser);
        await server.PostAsync($"/test/accounts/{refuser}/phone?verified=true");
        await server.PostAsync("/test/refuse?number=%2B447700900999");
        // Found by name: a name still matches if the first keys are lost, a number would not.
        await server.PostAsync($"/test/accounts/{refuser}/contacts?number=%2B447700900999&name=Rita");
        await OpenThePickerFromTheTray(token);
        await TypeUntil(160, 43, "Rita", () => Calls(refuser).Count > 0);
        await Wait.Until(() => Log().Contains("error: 13225 Calls to +447700900999 are not allowed"));
        Assert.Equal("failed", Calls(refuser).Single().Status);
        Assert.DoesNotContain("Showing CallPill", Log());
        Assert.EndsWith("Showing CallResultCard", Log().Trim().Split('\n').Last(l => l.Contains("[FloatingWindow] Showing")));
    }

    [Fact]
    public async Task The_meetings_phone_line_opens_and_takes_in_and_lets_go_a_number()
    {
        const string host = "line@calls.test";
        var token = await server.TokenForAsync(host);
        await server.PostAsync($"/test/accounts/{host}/phone?verified=true");
        await server.PostAsync($"/test/accounts/{host}/tier?value=pro");
        Start(token, "--meeting-test", "60", "--meeting-bridge");
        await Wait.Until(() => Log().Contains("[VoiceClient] live:"), 45);
        var room = Regex.Match(Log(), @"Meeting bridge opened in (\S+)").Groups[1].Value;
        var api = new Rallavik.Windows.Services.ApiService();
        api.SetAuthToken(token);
        string Line() => string.Join("\n", api.MeetingParticipantsAsync(room).GetAwaiter().GetResult().Select(p => p.PhoneNumber + " " + p.Status));

        // The line's button on the recording pill opens the add field.
        await Task.Delay(1500);
        Click(187, 18);
        await TypeUntil(240, 91, "+447700900444", () => Line().Contains("+447700900444"));
        await Wait.Until(() => Line().Contains("+447700900444 in-progress"));
        Click(443, 80);
        await Wait.Until(() => Line().Contains("+447700900444 completed"));
    }

    [Fact]
    public async Task A_call_rung_in_rings_here_Answer_goes_live_and_Decline_turns_it_away()
    {
        var token = await server.TokenForAsync(Email);
        await server.PostAsync($"/test/accounts/{Email}/phone?verified=true");
        await server.PostAsync($"/test/accounts/{Email}/contacts?number=%2B447700900222&name=Bob%20Roy");
        Start(token);
        await Wait.Until(() => Log().Contains("registered for incoming calls"), 45);

        var answered = await Ring();
        Assert.Contains("[Ringer] Ringing with Rallavik", Log());
        await ClickUntil("Answer", () => Status(answered) == "in-progress");
        await Wait.Until(() => Log().Contains("Showing CallPill"));
        await server.PostAsync($"/test/calls/{answered}/hangup");
        await Wait.Until(() => Log().LastIndexOf("Showing CallResultCard") > Log().LastIndexOf("Showing CallPill"));

        var declined = await Ring();
        await ClickUntil("Decline", () => Status(declined) == "busy");
    }

    /// <summary>Starts the program signed in and picks Call in its tray menu once the account's phone status is in.</summary>
    private async Task OpenThePickerFromTheTray(string token)
    {
        Start(token);
        await Wait.Until(() => Log().Contains("registered for incoming calls") && panel.HasIcon(_program!.Id), 45);
        panel.Click(_program!.Id, "Call");
        await Wait.Until(() => Log().Contains("Showing CallPicker"));
    }

    private async Task<string> Ring()
    {
        var cards = Regex.Matches(Log(), "Showing IncomingCallCard").Count;
        var sid = (await server.PostAsync($"/test/accounts/{Email}/ring?from=%2B447700900222")).GetProperty("sid").GetString()!;
        await Wait.Until(() => Regex.Matches(Log(), "Showing IncomingCallCard").Count > cards);
        return sid;
    }

    // The incoming card's buttons, from the floater's top-left corner (the card has a fixed layout).
    private async Task ClickUntil(string button, Func<bool> done)
    {
        for (var tries = 0; tries < 3 && !done(); tries++)
        {
            // The window may still be settling on the screen: click again only while nothing happened.
            Click(button == "Answer" ? 392 : 311, 25);
            await Wait.For(done, 4);
        }
        Assert.True(done(), button + " did nothing; log:\n" + Log());
    }

    /// <summary>Types into the floater's field and presses Enter until it took: keys sent while the
    /// floater is still coming onto the screen are lost.</summary>
    private async Task TypeUntil(int x, int y, string text, Func<bool> done)
    {
        for (var tries = 0; tries < 3 && !done(); tries++)
        {
            await Task.Delay(1000);
            Click(x, y);
            // The first keys after the click can arrive before the field has the focus.
            await Task.Delay(500);
            Xdotool($"type --delay 30 {text}");
            await Task.Delay(300);
            Xdotool("key Return");
            await Wait.For(done, 5);
        }
        Assert.True(done(), $"Typing {text} did nothing; log:\n" + Log());
    }

    /// <summary>Clicks a point of the floater, from its top-left corner where it was last placed.</summary>
    private static void Click(int x, int y)
    {
        var at = Regex.Matches(Log(), @"Placed at (-?\d+),(-?\d+)").Last();
        Xdotool($"mousemove {int.Parse(at.Groups[1].Value) + x} {int.Parse(at.Groups[2].Value) + y} click 1");
    }

    private static void Xdotool(string arguments)
    {
        using var xdotool = Process.Start("xdotool", arguments);
        xdotool.WaitForExit();
    }

    private string? Status(string sid) => Calls(Email).FirstOrDefault(c => c.Sid == sid).Status;

    private List<(string Sid, string Status)> Calls(string email) =>
        server.GetAsync($"/test/accounts/{email}/calls").GetAwaiter().GetResult().EnumerateArray()
            .Select(c => (c.GetProperty("sid").GetString()!, c.GetProperty("status").GetString()!)).ToList();

    private static string Participants(string token, string sid)
    {
        var api = new Rallavik.Windows.Services.ApiService();
        api.SetAuthToken(token);
        return string.Join("\n", api.CallParticipantsAsync(sid).GetAwaiter().GetResult().Select(p => p.PhoneNumber + " " + p.Status));
    }

    private void Start(string token, params string[] args)
    {
        _run = new ProgramRun(token);
        _run.Environment["DBUS_SESSION_BUS_ADDRESS"] = panel.Bus;
        _program = _run.Start(args);
    }

    private static string Log() => ProgramRun.Log();

    public void Dispose() => _run?.Dispose();

    /// <summary>
    /// A session bus and xfce4-panel on the tests' display, as on a desktop: the panel's tray holds the
    /// program's icon and, when a menu item is clicked, sends the program dbusmenu's "clicked" event
    /// for it over the bus, which is how the tests click an item too.
    /// </summary>
    public sealed class Panel : IDisposable
    {
        private readonly int _busProcess;
        private readonly Process _panel;
        private readonly string _config = Directory.CreateTempSubdirectory("rallavik-panel-").FullName;

        public Panel()
        {
            using var launch = Process.Start(new ProcessStartInfo("dbus-launch", "--sh-syntax") { RedirectStandardOutput = true })!;
            var output = launch.StandardOutput.ReadToEnd();
            launch.WaitForExit();
            Bus = Regex.Match(output, "DBUS_SESSION_BUS_ADDRESS='([^']*)'").Groups[1].Value;
            _busProcess = int.Parse(Regex.Match(output, @"DBUS_SESSION_BUS_PID=(\d+)").Groups[1].Value);
            var start = new ProcessStartInfo("xfce4-panel") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["DBUS_SESSION_BUS_ADDRESS"] = Bus;
            start.Environment["XDG_CONFIG_HOME"] = _config;
            _panel = Process.Start(start)!;
            _panel.BeginOutputReadLine();
            _panel.BeginErrorReadLine();
        }

        public string Bus { get; }

        /// <summary>Whether the program of that process has put its icon in the tray.</summary>
        public bool HasIcon(int program) => Item(program).Length > 0;

        /// <summary>The bus name of the program's tray icon; empty while it has none.</summary>
        private string Item(int program) => Regex.Match(Send("org.freedesktop.DBus", "/", "org.freedesktop.DBus.ListNames"),
            $@"org\.kde\.StatusNotifierItem-{program}-\d+").Value;

        public void Click(int program, string label)
        {
            var item = Item(program);
            var menu = Regex.Match(Send(item, "/StatusNotifierItem", "org.freedesktop.DBus.Properties.Get",
                "string:org.kde.StatusNotifierItem", "string:Menu"), "\"(/[^\"]*)\"").Groups[1].Value;
            var layout = Send(item, menu, "com.canonical.dbusmenu.GetLayout", "int32:0", "int32:-1", "array:string:label");
            var id = Regex.Match(layout, $@"int32 (\d+)\s+array \[\s+dict entry\(\s+string ""label""\s+variant\s+string ""{Regex.Escape(label)}""").Groups[1].Value;
            Send(item, menu, "com.canonical.dbusmenu.Event", "int32:" + id, "string:clicked", "variant:int32:0", "uint32:0");
        }

        private string Send(string destination, string path, string method, params string[] args)
        {
            var start = new ProcessStartInfo("dbus-send", ["--session", "--print-reply", "--dest=" + destination, path, method, .. args])
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.Environment["DBUS_SESSION_BUS_ADDRESS"] = Bus;
            using var send = Process.Start(start)!;
            var reply = send.StandardOutput.ReadToEnd();
            send.WaitForExit();
            return reply;
        }

        public void Dispose()
        {
            _panel.Kill(entireProcessTree: true);
            Process.GetProcessById(_busProcess).Kill();
            Directory.Delete(_config, recursive: true);
        }
    }
}

public class RingtonePreviewTests
{
    [Fact]
    public async Task The_settings_preview_plays_one_tone_at_a_time_stops_on_Stop_and_at_its_end()
    {
        var preview = new Rallavik.Windows.Services.RingtonePreview();
        preview.Play("rallavik");
        Assert.Equal("rallavik", preview.PlayingId);
        preview.Stop();
        Assert.Null(preview.PlayingId);

        var ended = new TaskCompletionSource();
        preview.Play("classic");
        preview.Play("trill");
        preview.Changed += (_, _) => ended.TrySetResult();
        Assert.Equal("trill", preview.PlayingId);
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Null(preview.PlayingId);
    }
}
