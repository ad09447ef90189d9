using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace Rallavik.Windows.Tests;

/// <summary>
/// A call rung in to the user's number, as a person meets it: the built program is started signed in
/// (with folders of its own, against the cloud stand-in), registers this PC, and a call rung in from
/// the stand-in shows the incoming card and rings; Answer and Decline are clicked on the card with
/// xdotool. Needs a display (the README runs the tests under Xvfb) and does nothing without one.
/// </summary>
public sealed class CallJobTests(StubServerFixture server) : IClassFixture<StubServerFixture>, IDisposable
{
    private const string Email = "ringing@calls.test";
    private Process? _program;
    private string _log = "";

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
        var at = Regex.Matches(Log(), @"Placed at (-?\d+),(-?\d+)").Last();
        var (x, y) = (int.Parse(at.Groups[1].Value) + (button == "Answer" ? 392 : 311), int.Parse(at.Groups[2].Value) + 25);
        for (var tries = 0; tries < 3 && !done(); tries++)
        {
            // The window may still be settling on the screen: click again only while nothing happened.
            using (var click = Process.Start("xdotool", $"mousemove {x} {y} click 1")) click.WaitForExit();
            await Until(done, 4, assert: false);
        }
        Assert.True(done(), button + " did nothing; log:\n" + Log());
    }

    private string? Status(string sid)
    {
        var calls = server.GetAsync($"/test/accounts/{Email}/calls").GetAwaiter().GetResult();
        return calls.EnumerateArray().FirstOrDefault(c => c.GetProperty("sid").GetString() == sid)
            is { ValueKind: JsonValueKind.Object } call ? call.GetProperty("status").GetString() : null;
    }

    private void Start(string token)
    {
        var folder = Path.Combine(Path.GetTempPath(), "rallavik-calljob-" + Guid.NewGuid().ToString("N"));
        var data = Path.Combine(folder, "data");
        Directory.CreateDirectory(Path.Combine(data, "Rallavik"));
        Directory.CreateDirectory(Path.Combine(folder, "tmp"));
        // The program starts signed in with the token it keeps among its secrets.
        File.WriteAllText(Path.Combine(data, "Rallavik", "secrets.json"),
            JsonSerializer.Serialize(new Dictionary<string, string> { ["Rallavik.AuthToken"] = token }));
        _log = Path.Combine(AppContext.BaseDirectory, "rallavik.log");
        File.Delete(_log);
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Rallavik.Windows.dll")}\"")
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
        if (_program is { HasExited: false }) _program.Kill(entireProcessTree: true);
        _program?.Dispose();
    }
}
