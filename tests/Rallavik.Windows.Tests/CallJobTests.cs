using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Rallavik.Windows.Tests;

/// <summary>
/// Calls as a person meets them: the built program is started signed in with a verified phone (with
/// folders of its own, against the cloud stand-in) and its floater is clicked and typed into with
/// xdotool. Needs a display (the README runs the tests under Xvfb) and does nothing without one; runs
/// apart from other tests, as the pointer and the keys it sends are the display's own.
/// </summary>
[CollectionDefinition(nameof(CallJobTests), DisableParallelization = true)]
[Collection(nameof(CallJobTests))]
public sealed class CallJobTests(StubServerFixture server) : IClassFixture<StubServerFixture>, IDisposable
{
    private const string Email = "ringing@calls.test";
    private const string Caller = "calling@calls.test";
    private Process? _program;
    private string _log = "";
    private string? _folder;

    [Fact]
    public async Task A_call_from_the_picker_goes_live_takes_in_and_lets_go_a_number_and_hangs_up()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) || !OnPath("xdotool")) return;
        var token = await server.TokenForAsync(Caller);
        await server.PostAsync($"/test/accounts/{Caller}/phone?verified=true");
        await server.PostAsync($"/test/accounts/{Caller}/tier?value=pro");
        await server.PostAsync($"/test/accounts/{Caller}/contacts?number=%2B447700900111&name=Ann%20Lee");
        // The preview flag opens the picker the way the tray's Call does, once the phone status is in.
        Start(token, "--floater-preview picking");
        await Until(() => Log().Contains("Showing CallPicker"), 45);
        // A contact found by name: the pill's layout below is measured with her name on it.
        await TypeUntil(160, 43, "Ann", () => Calls(Caller).Count > 0);
        await Until(() => Calls(Caller).Any(c => c.Status == "in-progress") && Log().Contains("Showing CallPill"));
        var sid = Calls(Caller).Single().Sid;

        Click(150, 17);
        await TypeUntil(210, 92, "+447700900333", () => Participants(token, sid).Contains("+447700900333"));
        await Until(() => Participants(token, sid).Contains("+447700900333 in-progress"));
        Click(405, 80);
        await Until(() => Participants(token, sid).Contains("+447700900333 completed"));

        Click(348, 17);
        await Until(() => Calls(Caller).Single().Status == "completed");
        await Until(() => Log().LastIndexOf("Showing CallResultCard") > Log().LastIndexOf("Showing CallPill"));
    }

    [Fact]
    public async Task A_number_the_line_refuses_is_not_called_and_the_card_says_why()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) || !OnPath("xdotool")) return;
        const string refuser = "refused@calls.test";
        var token = await server.TokenForAsync(refuser);
        await server.PostAsync($"/test/accounts/{refuser}/phone?verified=true");
        await server.PostAsync("/test/refuse?number=%2B447700900999");
        // Found by name: a name still matches if the first keys are lost, a number would not.
        await server.PostAsync($"/test/accounts/{refuser}/contacts?number=%2B447700900999&name=Rita");
        Start(token, "--floater-preview picking");
        await Until(() => Log().Contains("Showing CallPicker"), 45);
        await TypeUntil(160, 43, "Rita", () => Calls(refuser).Count > 0);
        await Until(() => Log().Contains("error: 13225 Calls to +447700900999 are not allowed"));
        Assert.Equal("failed", Calls(refuser).Single().Status);
        Assert.DoesNotContain("Showing CallPill", Log());
        Assert.EndsWith("Showing CallResultCard", Log().Trim().Split('\n').Last(l => l.Contains("[FloatingWindow] Showing")));
    }

    [Fact]
    public async Task The_meetings_phone_line_opens_and_takes_in_and_lets_go_a_number()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) || !OnPath("xdotool")) return;
        const string host = "line@calls.test";
        var token = await server.TokenForAsync(host);
        await server.PostAsync($"/test/accounts/{host}/phone?verified=true");
        await server.PostAsync($"/test/accounts/{host}/tier?value=pro");
        Start(token, "--meeting-test 60 --meeting-bridge");
        await Until(() => Log().Contains("[VoiceClient] live:"), 45);
        var room = Regex.Match(Log(), @"Meeting bridge opened in (\S+)").Groups[1].Value;
        var api = new Rallavik.Windows.Services.ApiService();
        api.SetAuthToken(token);
        string Line() => string.Join("\n", api.MeetingParticipantsAsync(room).GetAwaiter().GetResult().Select(p => p.PhoneNumber + " " + p.Status));

        // The line's button on the recording pill opens the add field.
        await Task.Delay(1500);
        Click(187, 18);
        await TypeUntil(240, 91, "+447700900444", () => Line().Contains("+447700900444"));
        await Until(() => Line().Contains("+447700900444 in-progress"));
        Click(443, 80);
        await Until(() => Line().Contains("+447700900444 completed"));
    }

    [Fact]
    public async Task A_call_rung_in_rings_here_Answer_goes_live_and_Decline_turns_it_away()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) || !OnPath("xdotool")) return;
        var token = await server.TokenForAsync(Email);
        await server.PostAsync($"/test/accounts/{Email}/phone?verified=true");
        await server.PostAsync($"/test/accounts/{Email}/contacts?number=%2B447700900222&name=Bob%20Roy");
        Start(token);
        await Until(() => Log().Contains("registered for incoming calls"), 45);

        var answered = await Ring();
        Assert.Contains("[Ringer] Ringing with Rallavik", Log());
        await ClickUntil("Answer", () => Status(answered) == "in-progress");
        await Until(() => Log().Contains("Showing CallPill"));
        await server.PostAsync($"/test/calls/{answered}/hangup");
        await Until(() => Log().LastIndexOf("Showing CallResultCard") > Log().LastIndexOf("Showing CallPill"));

        var declined = await Ring();
        await ClickUntil("Decline", () => Status(declined) == "busy");
    }

    private async Task<string> Ring()
    {
        var cards = Regex.Matches(Log(), "Showing IncomingCallCard").Count;
        var sid = (await server.PostAsync($"/test/accounts/{Email}/ring?from=%2B447700900222")).GetProperty("sid").GetString()!;
        await Until(() => Regex.Matches(Log(), "Showing IncomingCallCard").Count > cards);
        return sid;
    }

    // The incoming card's buttons, from the floater's top-left corner (the card has a fixed layout).
    private async Task ClickUntil(string button, Func<bool> done)
    {
        for (var tries = 0; tries < 3 && !done(); tries++)
        {
            // The window may still be settling on the screen: click again only while nothing happened.
            Click(button == "Answer" ? 392 : 311, 25);
            await Until(done, 4, assert: false);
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
            await Until(done, 5, assert: false);
        }
        Assert.True(done(), $"Typing {text} did nothing; log:\n" + Log());
    }

    /// <summary>Clicks a point of the floater, from its top-left corner where it was last placed.</summary>
    private void Click(int x, int y)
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

    private void Start(string token, string arguments = "")
    {
        var folder = _folder = Path.Combine(Path.GetTempPath(), "rallavik-calljob-" + Guid.NewGuid().ToString("N"));
        var data = Path.Combine(folder, "data");
        Directory.CreateDirectory(Path.Combine(data, "Rallavik"));
        Directory.CreateDirectory(Path.Combine(folder, "tmp"));
        // The program starts signed in with the token it keeps among its secrets.
        File.WriteAllText(Path.Combine(data, "Rallavik", "secrets.json"),
            JsonSerializer.Serialize(new Dictionary<string, string> { ["Rallavik.AuthToken"] = token }));
        _log = Path.Combine(AppContext.BaseDirectory, "rallavik.log");
        File.Delete(_log);
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Rallavik.Windows.dll")}\" {arguments}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["XDG_DATA_HOME"] = data;
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(folder, "config");
        start.Environment["TMPDIR"] = Path.Combine(folder, "tmp");
        _program = Process.Start(start)!;
        _program.OutputDataReceived += (_, _) => { };
        _program.ErrorDataReceived += (_, _) => { };
        _program.BeginOutputReadLine();
        _program.BeginErrorReadLine();
    }

    private string Log()
    {
        try
        {
            using var stream = new FileStream(_log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(stream).ReadToEnd();
        }
        catch (IOException)
        {
            return "";
        }
    }

    private async Task Until(Func<bool> condition, int seconds = 15, bool assert = true)
    {
        var waited = Stopwatch.StartNew();
        while (waited.Elapsed.TotalSeconds < seconds && !condition()) await Task.Delay(100);
        if (assert) Assert.True(condition(), "Timed out; log:\n" + Log());
    }

    private static bool OnPath(string tool) => (Environment.GetEnvironmentVariable("PATH") ?? "")
        .Split(Path.PathSeparator).Any(dir => File.Exists(Path.Combine(dir, tool)));

    public void Dispose()
    {
        if (_program is { HasExited: false })
        {
            _program.Kill(entireProcessTree: true);
            _program.WaitForExit();
        }
        _program?.Dispose();
        if (_folder != null) Directory.Delete(_folder, recursive: true);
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
