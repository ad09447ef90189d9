// Stands in for the Rallavik cloud: one in-memory ASP.NET Core app the program is pointed at with
// RALLAVIK_API_URL / RALLAVIK_WEB_URL / RALLAVIK_WS_URL / RALLAVIK_PROVIDER_URL.
// Start: dotnet Rallavik.StubServer.dll --urls http://127.0.0.1:5199 [--state FILE] [--exit-with PID]
// The core (GraphQL, sign-in, account, update feed, transcription socket) is mapped first; then
// every static class whose name ends in "Area" gets its Map(WebApplication) called, so an area is
// one file and needs no edit here.
using System.Reflection;
using Rallavik.StubServer;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

// The optional state file keeps accounts and demo usage across restarts of the stand-in.
var statePath = app.Configuration["state"];
if (!string.IsNullOrEmpty(statePath))
{
    Store.Load(statePath);
    app.Lifetime.ApplicationStopping.Register(() => Store.Save(statePath));
}

// A test run passes its own process id with --exit-with, so the server cannot outlive it.
if (int.TryParse(app.Configuration["exit-with"], out var parentId))
{
    _ = Task.Run(async () =>
    {
        try
        {
            using var parent = System.Diagnostics.Process.GetProcessById(parentId);
            await parent.WaitForExitAsync();
        }
        catch (ArgumentException) { }
        app.Lifetime.StopApplication();
    });
}

Gql.Map(app);
Core.Map(app);
Transcription.Map(app);

foreach (var type in typeof(Store).Assembly.GetTypes()
             .Where(t => t.IsAbstract && t.IsSealed && t.Name.EndsWith("Area", StringComparison.Ordinal))
             .OrderBy(t => t.Name, StringComparer.Ordinal))
{
    var map = type.GetMethod("Map", BindingFlags.Public | BindingFlags.Static, [typeof(WebApplication)]);
    if (map == null) continue;
    Console.WriteLine($"[StubServer] Mapping {type.Name}");
    map.Invoke(null, [app]);
}

app.Run();
