using Avalonia;
using Rallavik.Windows.Services;
using System;
using System.IO;
using System.Text;

namespace Rallavik.Windows;

class Program
{
    public static string LogPath { get; private set; } = "";
    public static string[] Args { get; private set; } = Array.Empty<string>();

    [STAThread]
    public static void Main(string[] args)
    {
        Args = args;

        // Single-instance guard first — before the log file is touched, so a
        // second instance never truncates the running instance's log.
        if (SingleInstanceService.IsAnotherInstanceRunning() ||
            !SingleInstanceService.TryAcquire(out _))
        {
            SingleInstanceService.SignalExistingInstance();
            return;
        }

        LogPath = Path.Combine(AppContext.BaseDirectory, "rallavik.log");

        // Truncates the previous run's log. This must come before the redirect, because those
        // writers only append.
        File.WriteAllText(LogPath, $"[{DateTime.Now:HH:mm:ss}] Rallavik starting...\n");

        // Redirect console to log file (since WinExe has no console)
        Console.SetOut(new LogWriter(LogPath));
        // Both writers open, append to and close the file on each call, so stdout and stderr
        // interleave in one file without holding it open.
        Console.SetError(new LogWriter(LogPath));

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // Normal exit. A leaked mutex would make every relaunch exit
            // silently thinking another instance is running.
            SingleInstanceService.Release();
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}

class LogWriter : TextWriter
{
    private readonly string _path;
    public LogWriter(string path) { _path = path; }
    public override Encoding Encoding => Encoding.UTF8;
    public override void WriteLine(string? value)
    {
        // Errors are swallowed so a locked or unwritable log never throws into the caller. Only
        // WriteLine stamps the time.
        try { File.AppendAllText(_path, $"[{DateTime.Now:HH:mm:ss}] {value}\n"); } catch { }
    }
    public override void Write(string? value)
    {
        try { File.AppendAllText(_path, value); } catch { }
    }
}
