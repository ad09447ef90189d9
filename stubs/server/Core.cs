// The core endpoints of the cloud stand-in; the full list is in the comment of Core.Map.
namespace Rallavik.StubServer;

public static class Core
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/health", () => Results.Ok(new { ok = true }));
    }
}
