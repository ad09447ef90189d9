// Stands in for Microsoft.Web.WebView2.Core (the Edge WebView2 control), of which only the surface
// the voice client uses exists here. There is no browser: navigating reads the page from the folder
// mapped to its host name, and the page's JavaScript API (window.ss...) is answered by VoicePage,
// which talks to the cloud stand-in's Twilio side instead of running the page's script. Events are
// raised through the synchronization context the controller was made on, as WebView2 raises them on
// its UI thread.
using System.Drawing;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind
{
    Deny,
    Allow,
}

public enum CoreWebView2PermissionKind
{
    UnknownPermission,
    Microphone,
}

public enum CoreWebView2PermissionState
{
    Default,
    Allow,
    Deny,
}

public enum CoreWebView2WebErrorStatus
{
    Unknown,
    HostNameNotResolved = 8,
}

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment()
    {
    }

    public string BrowserVersionString => "stand-in (no browser)";

    public static Task<CoreWebView2Environment> CreateAsync(
        string? browserExecutableFolder = null, string? userDataFolder = null, object? options = null)
    {
        if (userDataFolder is not null)
        {
            Directory.CreateDirectory(userDataFolder);
        }

        return Task.FromResult(new CoreWebView2Environment());
    }

    /// <summary>Events come on the caller's synchronization context, or on a thread of their own
    /// when there is none, one at a time either way.</summary>
    public Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(nint parentWindow) =>
        Task.FromResult(new CoreWebView2Controller(new CoreWebView2(SynchronizationContext.Current ?? new SerialContext())));
}

public sealed class CoreWebView2Controller
{
    internal CoreWebView2Controller(CoreWebView2 web) => CoreWebView2 = web;

    public CoreWebView2 CoreWebView2 { get; }

    public Rectangle Bounds { get; set; }

    public bool IsVisible { get; set; }

    public void Close() => CoreWebView2.Close();
}

public sealed class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;

    public bool AreDevToolsEnabled { get; set; } = true;

    public bool IsStatusBarEnabled { get; set; } = true;

    public bool IsZoomControlEnabled { get; set; } = true;
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool success, CoreWebView2WebErrorStatus status)
    {
        IsSuccess = success;
        WebErrorStatus = status;
    }

    public bool IsSuccess { get; }

    public CoreWebView2WebErrorStatus WebErrorStatus { get; }
}

public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
{
    internal CoreWebView2PermissionRequestedEventArgs(CoreWebView2PermissionKind kind) => PermissionKind = kind;

    public CoreWebView2PermissionKind PermissionKind { get; }

    public CoreWebView2PermissionState State { get; set; }

    public bool Handled { get; set; }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;

    public string WebMessageAsJson { get; }
}

public sealed class CoreWebView2
{
    private readonly SynchronizationContext _context;
    private readonly Dictionary<string, string> _hosts = new(StringComparer.OrdinalIgnoreCase);
    private VoicePage? _page;
    private bool _closed;

    internal CoreWebView2(SynchronizationContext context) => _context = context;

    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
    {
        if (accessKind != CoreWebView2HostResourceAccessKind.Deny)
        {
            _hosts[hostName] = folderPath;
        }
    }

    /// <summary>Loads a page from a mapped folder. Any other address fails: there is no network browser.</summary>
    public void Navigate(string uri)
    {
        _page?.Close();
        _page = null;
        var address = new Uri(uri);
        string? file = _hosts.TryGetValue(address.Host, out var folder)
            ? Path.Combine(folder, address.AbsolutePath.TrimStart('/'))
            : null;
        Raise(() =>
        {
            if (_closed)
            {
                return;
            }

            if (file is null || !File.Exists(file))
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false,
                    file is null ? CoreWebView2WebErrorStatus.HostNameNotResolved : CoreWebView2WebErrorStatus.Unknown));
                return;
            }

            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true, CoreWebView2WebErrorStatus.Unknown));
            _page = new VoicePage(this, File.ReadAllText(file), Path.GetDirectoryName(file)!);
            _page.Load();
        });
    }

    /// <summary>
    /// Answers a call of the page's API (window.ssName(json arguments)); the result is always
    /// "null", as the voice client's scripts end in "; undefined".
    /// </summary>
    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        if (!_closed)
        {
            Raise(() => _page?.Run(javaScript));
        }

        return Task.FromResult("null");
    }

    /// <summary>What the page's window.chrome.webview.postMessage({event, detail}) delivers.</summary>
    internal void PostWebMessage(string kind, string detail)
    {
        string json = JsonSerializer.Serialize(new { @event = kind, detail });
        Raise(() =>
        {
            if (!_closed)
            {
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(json));
            }
        });
    }

    /// <summary>The page's getUserMedia: the host decides through PermissionRequested.</summary>
    internal bool AskMicrophone()
    {
        var args = new CoreWebView2PermissionRequestedEventArgs(CoreWebView2PermissionKind.Microphone);
        PermissionRequested?.Invoke(this, args);
        return args.State == CoreWebView2PermissionState.Allow;
    }

    internal void Close()
    {
        _closed = true;
        _page?.Close();
        _page = null;
    }

    private void Raise(Action action) => _context.Post(_ => action(), null);
}

/// <summary>One thread running posted work in order, standing in for a UI thread where there is none.</summary>
internal sealed class SerialContext : SynchronizationContext
{
    private readonly System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object?)> _work = new();

    public SerialContext()
    {
        var thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in _work.GetConsumingEnumerable())
            {
                try
                {
                    callback(state);
                }
                catch (Exception e)
                {
                    Console.WriteLine("[WebView2] " + e);
                }
            }
        }) { IsBackground = true, Name = "WebView2 stand-in" };
        thread.Start();
    }

    public override void Post(SendOrPostCallback d, object? state) => _work.Add((d, state));
}
