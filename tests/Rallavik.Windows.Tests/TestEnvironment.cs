using System.Runtime.CompilerServices;

namespace Rallavik.Windows.Tests;

internal static class TestEnvironment
{
    /// <summary>The program keeps settings, secrets and words in the user's data folders; the tests get
    /// folders of their own so they neither read nor change the user's.</summary>
    [ModuleInitializer]
    internal static void UseOwnDataFolders()
    {
        var root = Path.Combine(Path.GetTempPath(), "rallavik-tests-" + Environment.ProcessId);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
    }
}
