namespace Rallavik.Windows;

/// <summary>
/// Compile-time identity for the build. A Lite variant can be produced from
/// this codebase; runtime behavior follows from <see cref="IsLite"/>.
/// </summary>
public static class Build
{
    /// <summary>True in the Lite build. Set via <c>-p:LiteBuild=true</c>.</summary>
    public const bool IsLite =
#if LITE_BUILD
        true;
#else
        false;
#endif

    /// <summary>
    /// Display name shown to the user. Lite is distinguished by a suffix.
    /// </summary>
    public static string ProductName => IsLite ? "Rallavik Lite" : "Rallavik";
}
