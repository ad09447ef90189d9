using System.IO.Pipes;

namespace Rallavik.Windows.Services;

/// <summary>
/// Keeps Rallavik to one running copy per user. A second start finds the first one's named mutex,
/// tells it through a named pipe to come forward, and exits.
/// </summary>
public static class SingleInstanceService
{
    private static readonly string Name = "Rallavik.Windows." + Environment.UserName;
    // On Windows a plain mutex name holds for the user's logon session. .NET elsewhere keeps it to the
    // Unix session, which every terminal starts anew, so there the name is global and carries the
    // desktop (the X display) instead, the nearest thing to a logon session.
    private static readonly string MutexName = OperatingSystem.IsWindows()
        ? Name
        : "Global\\" + Name + Environment.GetEnvironmentVariable("DISPLAY");
    private static Mutex? _mutex;

    public static bool IsAnotherInstanceRunning()
    {
        if (_mutex != null || !Mutex.TryOpenExisting(MutexName, out var existing))
        {
            return false;
        }
        // The mutex of an instance that crashed can still be there: it only counts when it is held.
        using (existing)
        {
            try
            {
                if (!existing.WaitOne(0))
                {
                    return true;
                }
                existing.ReleaseMutex();
                return false;
            }
            catch (AbandonedMutexException)
            {
                existing.ReleaseMutex();
                return false;
            }
        }
    }

    public static bool TryAcquire(out object? handle)
    {
        var mutex = new Mutex(false, MutexName);
        bool acquired;
        try
        {
            acquired = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            acquired = true;
        }
        if (!acquired)
        {
            mutex.Dispose();
            handle = null;
            return false;
        }
        _mutex = mutex;
        handle = mutex;
        return true;
    }

    public static void Release()
    {
        if (_mutex == null)
        {
            return;
        }
        _mutex.ReleaseMutex();
        _mutex.Dispose();
        _mutex = null;
    }

    public static void SignalExistingInstance()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", Name, PipeDirection.Out);
            pipe.Connect(2000);
            pipe.WriteByte(1);
            Console.WriteLine("[SingleInstanceService] Asked the running instance to come forward");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[SingleInstanceService] The running instance did not answer: " + ex.Message);
        }
    }

    public static void ListenForActivation(Action onActivated)
    {
        var thread = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var pipe = new NamedPipeServerStream(Name, PipeDirection.In, 1);
                    pipe.WaitForConnection();
                    if (pipe.ReadByte() >= 0)
                    {
                        onActivated();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[SingleInstanceService] Activation listener: " + ex.Message);
                    Thread.Sleep(1000);
                }
            }
        })
        { IsBackground = true, Name = "SingleInstanceListener" };
        thread.Start();
    }
}
