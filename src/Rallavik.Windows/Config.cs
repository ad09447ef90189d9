using System;
using System.Reflection;

namespace Rallavik.Windows;

/// <summary>
/// Each property rereads its environment variable on every access. An unset variable falls back to
/// the default.
/// </summary>
public static class Config
{
    /// <summary>
    /// REST API base. Overridable with the RALLAVIK_API_URL
    /// environment variable.
    /// </summary>
    public static string ApiUrl => Environment.GetEnvironmentVariable("RALLAVIK_API_URL") ?? "https://service.example";

    /// <summary>
    /// Website base. Overridable with RALLAVIK_WEB_URL.
    /// </summary>
    public static string WebUrl => Environment.GetEnvironmentVariable("RALLAVIK_WEB_URL") ?? "https://service.example";

    /// <summary>
    /// Realtime transcription WebSocket. Overridable with RALLAVIK_WS_URL.
    /// </summary>
    public static string TranscriptionWebSocketUrl => Environment.GetEnvironmentVariable("RALLAVIK_WS_URL") ?? "wss://service.example/transcription";

    /// <summary>
    /// Current application version, derived from the assembly version rather
    /// than a hardcoded string, so it can't silently drift from the built exe.
    /// </summary>
    public static string Version => FormatVersion(Assembly.GetExecutingAssembly().GetName().Version);

    internal static string FormatVersion(System.Version? version)
        => version?.ToString(version.Revision > 0 ? 4 : 3) ?? "0.0.1";
}
