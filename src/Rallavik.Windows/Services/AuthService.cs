using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Rallavik.Windows.Services;

/// <summary>What a sign-in came to: a token and the account's email, or why there is none.</summary>
public sealed class AuthResult
{
    public bool Success { get; private init; }
    public string? Token { get; private init; }
    public string? Email { get; private init; }
    public string? Error { get; private init; }

    public static AuthResult Succeeded(string token, string? email) => new() { Success = true, Token = token, Email = email };

    public static AuthResult Failed(string error) => new() { Error = error };
}

/// <summary>
/// Signs in through the browser: the website's sign-in page for the provider is opened with a
/// loopback address of this program as the place to come back to, and the page hands the token
/// and email to that address. A fresh random port and state are used for every attempt, so a
/// stale or foreign callback cannot sign the program in.
/// </summary>
public sealed class AuthService : IDisposable
{
    // Long enough to pick an account and confirm in the browser, short enough not to leave a
    // listener open for good when the user walks away.
    private static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(3);

    private readonly CancellationTokenSource _cts = new();
    private HttpListener? _listener;

    public async Task<AuthResult> SignInAsync(string provider)
    {
        try
        {
            var redirectUri = $"http://127.0.0.1:{FreePort()}/callback/";
            _listener = new HttpListener();
            _listener.Prefixes.Add(redirectUri);
            _listener.Start();

            var state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            var url = $"{Config.WebUrl}/auth/desktop?provider={Uri.EscapeDataString(provider)}" +
                      $"&redirect_uri={Uri.EscapeDataString(redirectUri)}&state={state}";
            Console.WriteLine($"[AuthService] Opening the browser to sign in with {provider}");
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

            var contextTask = _listener.GetContextAsync();
            var finished = await Task.WhenAny(contextTask, Task.Delay(SignInTimeout, _cts.Token));
            if (finished != contextTask)
            {
                return AuthResult.Failed(_cts.IsCancellationRequested ? "Sign-in was cancelled" : "Sign-in timed out");
            }

            var context = await contextTask;
            var query = context.Request.QueryString;
            var result = query["state"] != state ? AuthResult.Failed("The sign-in answer did not match this attempt")
                : !string.IsNullOrEmpty(query["error"]) ? AuthResult.Failed(query["error"]!)
                : string.IsNullOrEmpty(query["token"]) ? AuthResult.Failed("The sign-in answer held no token")
                : AuthResult.Succeeded(query["token"]!, query["email"]);
            await RespondAsync(context.Response, result.Success
                ? "You are signed in to Rallavik. You can close this tab."
                : "Signing in to Rallavik failed: " + result.Error);
            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[AuthService] Sign-in failed: " + ex.Message);
            return AuthResult.Failed(ex.Message);
        }
        finally
        {
            StopListener();
        }
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static async Task RespondAsync(HttpListenerResponse response, string message)
    {
        var body = Encoding.UTF8.GetBytes($"<!DOCTYPE html><html><body><p>{WebUtility.HtmlEncode(message)}</p></body></html>");
        response.ContentType = "text/html; charset=utf-8";
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
        response.Close();
    }

    private void StopListener()
    {
        if (_listener == null) return;
        try { _listener.Close(); } catch (ObjectDisposedException) { }
        _listener = null;
    }

    public void Dispose()
    {
        _cts.Cancel();
        StopListener();
        _cts.Dispose();
    }
}
