using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Rallavik.Windows.Tests;

/// <summary>
/// The cloud stand-in (stubs/server) for tests: started once per test run on a free 127.0.0.1
/// port, with RALLAVIK_API_URL / RALLAVIK_WEB_URL / RALLAVIK_WS_URL / RALLAVIK_PROVIDER_URL pointing
/// the program's code at it and stubs/bin (the xdg-open stand-in) first on PATH. Use it as
/// IClassFixture&lt;StubServerFixture&gt; or through StubServerFixture.Shared; every instance talks to
/// the same server, so the environment variables never point anywhere else. The server is built
/// first if its output is missing, and killed when the test process exits.
/// </summary>
public sealed class StubServerFixture
{
    private static readonly Lazy<(string BaseUrl, string RepoRoot)> Server = new(Start);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static StubServerFixture Shared { get; } = new();

    // Each test class that takes the fixture points the environment at the shared server again,
    // in case another class pointed it elsewhere meanwhile.
    public StubServerFixture() => PointEnvironment(Server.Value.BaseUrl, Server.Value.RepoRoot, addPath: false);

    public string BaseUrl => Server.Value.BaseUrl;

    public string RepoRoot => Server.Value.RepoRoot;

    /// <summary>POSTs to a path of the server (a test hook such as /test/accounts/x/tier?value=pro).</summary>
    public async Task<JsonElement> PostAsync(string path)
    {
        using var response = await Http.PostAsync(BaseUrl + path, null);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync();
        return body.Length == 0 ? default : JsonDocument.Parse(body).RootElement.Clone();
    }

    public async Task<JsonElement> GetAsync(string path)
    {
        using var response = await Http.GetAsync(BaseUrl + path);
        response.EnsureSuccessStatusCode();
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();
    }

    /// <summary>Makes (or loads) an account and gives its bearer token.</summary>
    public async Task<string> TokenForAsync(string email)
        => (await PostAsync("/test/accounts/" + Uri.EscapeDataString(email))).GetProperty("token").GetString()!;

    private static (string, string) Start()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Rallavik.sln")))
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))
                   ?? throw new InvalidOperationException("Rallavik.sln not found above " + AppContext.BaseDirectory);

        // The tests' own configuration (…/bin/<Configuration>/net10.0/) picks the server build.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
        var project = Path.Combine(root, "stubs", "server");
        var dll = Path.Combine(project, "bin", configuration, "net10.0", "Rallavik.StubServer.dll");
        if (!File.Exists(dll))
            Run("dotnet", $"build \"{project}\" -c {configuration} -v q");

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var baseUrl = $"http://127.0.0.1:{port}";

        var server = new Process
        {
            StartInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {baseUrl} --exit-with {Environment.ProcessId}")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            },
        };
        server.OutputDataReceived += (_, _) => { };
        server.ErrorDataReceived += (_, _) => { };
        server.Start();
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { server.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        };

        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!Healthy(baseUrl))
        {
            if (server.HasExited || DateTime.UtcNow > deadline)
                throw new InvalidOperationException("The stub server did not come up at " + baseUrl);
            Thread.Sleep(200);
        }

        PointEnvironment(baseUrl, root, addPath: true);
        return (baseUrl, root);
    }

    private static void PointEnvironment(string baseUrl, string root, bool addPath)
    {
        Environment.SetEnvironmentVariable("RALLAVIK_API_URL", baseUrl);
        Environment.SetEnvironmentVariable("RALLAVIK_WEB_URL", baseUrl);
        Environment.SetEnvironmentVariable("RALLAVIK_WS_URL", baseUrl.Replace("http://", "ws://") + "/transcription");
        Environment.SetEnvironmentVariable("RALLAVIK_PROVIDER_URL", baseUrl + "/providers");
        if (addPath)
            Environment.SetEnvironmentVariable("PATH",
                Path.Combine(root, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    private static bool Healthy(string baseUrl)
    {
        try
        {
            return Http.GetAsync(baseUrl + "/health").GetAwaiter().GetResult().IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    private static void Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })!;
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"{file} {arguments} failed ({process.ExitCode})");
    }
}
