/*
 * Finds the application that is in a call by listing the processes that hold an active session on
 * any active capture device, following each one to its owning application through a single process
 * snapshot, and checking that application against MeetingApps: call apps count outright,
 * messengers only while they are also playing audio, and browsers by their visible window titles.
 * A two-second timer drives Look. Under the lock, Look looks for a candidate only while
 * MeetingWatch has no current meeting, passes it to Observe along with every capturing app id,
 * logs any change, and then raises Looked.
 */
using System.Runtime.InteropServices;
using System.Text;
using NAudio.CoreAudioApi;

namespace Rallavik.Windows.Services;

/// <summary>
/// Polls for a meeting every two seconds — the call&apos;s own process when
/// it has one, the browser tab title when it doesn&apos;t — and reports the
/// meeting only once it looks real (see <see cref="MeetingWatch"/>).
/// </summary>
public sealed class MeetingDetector : IDisposable
{
    /// <summary>
    /// Raised on a timer thread, outside the lock, after every pass that neither throws nor finds
    /// the detector stopped. The argument is the watch's result, which can be null.
    /// </summary>
    public event EventHandler<DetectedMeeting?>? Looked;

    public void Start()
    {
        lock (_lock)
        {
            // A second Start keeps the running timer. The first pass comes two seconds after
            // Start, not straight away.
            if (_timer is not null) return;

            _timer = new Timer(_ => Look(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            _timer?.Dispose();
            _timer = null;
            // Replacing the watch means a later Start does not carry on a meeting that was current
            // before Stop.
            _watch = new MeetingWatch();
        }
    }

    public void Dispose() => Stop();

    private void Look()
    {
        // A pass can outlast the timer on a window that stalls; a second one
        // would only queue up behind the first.
        if (Interlocked.Exchange(ref _looking, 1) == 1) return;

        try
        {
            // The audio and process queries run before the lock is taken, so Stop and Start never
            // wait on them.
            var holders = AudioHolders(out var processes);

            DetectedMeeting? observed;

            // Only when nothing else already answered: the open-a-window half
            // of a browser lookup is the one that takes time.
            lock (_lock)
            {
                // A pass that began before Stop ends here. It does not touch the new watch or
                // raise Looked, and the finally block still clears _looking.
                if (_timer is null) return;

                // FirstOrDefault over the lazy Select stops at the first holder that yields a
                // meeting, so the windows of later browsers are never enumerated.
                var candidate = _watch.Current is not null
                    ? null
                    : holders.Select(holder => MeetingFor(holder, processes)).FirstOrDefault(m => m is not null);

                var previous = _watch.Current;
                // Observe gets the app id of every capturing holder, not only the candidate's,
                // together with the current UTC time.
                observed = _watch.Observe(candidate, holders.Select(h => h.AppId).ToHashSet(), DateTime.UtcNow);
                // When one meeting replaces another in a single pass, both lines are logged, with
                // the start line first.
                if (observed != previous)
                {
                    if (observed is not null) Console.WriteLine($"[MeetingDetector] {observed.Name} started ({observed.AppId})");
                    if (previous is not null) Console.WriteLine($"[MeetingDetector] {previous.Name} ended ({previous.AppId})");
                }
            }

            Looked?.Invoke(this, observed);
        }
        catch (Exception error)
        {
            Console.WriteLine($"[MeetingDetector] Look failed: {error.Message}");
        }
        finally
        {
            // Volatile.Write makes the reset visible to the next timer callback, which may run on
            // another thread.
            Volatile.Write(ref _looking, 0);
        }
    }

    private static DetectedMeeting? MeetingFor(Holder holder, Dictionary<int, ProcessEntry> processes)
    {
        // Checks run in this order: call apps, then messengers, then browsers. A messenger that
        // holds the mic but has no playback session gives null, and so does any app that is none
        // of these.
        if (MeetingApps.CallApp(holder.AppId) is { } known) return new DetectedMeeting(known, holder.AppId);
        if (MeetingApps.Messenger(holder.AppId) is { } messenger)
            return holder.Playing ? new DetectedMeeting(messenger, holder.AppId) : null;

        if (!MeetingApps.IsBrowser(holder.AppId)) return null;

        // The first visible window title, from any process with the browser's name, that
        // MeetingApps.Site recognises decides the meeting.
        foreach (var title in WindowTitles(holder.AppId, processes))
            if (MeetingApps.Site(title) is { } site)
                return new DetectedMeeting(site, holder.AppId);

        return null;
    }

    /// <summary>
    /// Applications that hold an active session on a capture device — each
    /// once, with helper processes looked past to the application that owns
    /// them, and marked as playing when they also hold a playback session.
    /// </summary>
    private List<Holder> AudioHolders(out Dictionary<int, ProcessEntry> processes)
    {
        // The out parameter has to be assigned before the early return below, which hands back an
        // empty table.
        processes = [];

        var capture = ActiveSessionPids(DataFlow.Capture);
        // With nothing capturing there can be no meeting, so the playback query and the snapshot
        // are skipped.
        if (capture.Count == 0) return [];

        var playback = ActiveSessionPids(DataFlow.Render);
        processes = ProcessTable();

        // A meeting does two things: it plays the others out and it asks for
        // the microphone. The mic half is what rules out owners still playing a
        // tab the call was left in — YouTube keeps a playback session, and
        // nothing of its own.
        var playingApps = new HashSet<string>();
        foreach (var pid in playback)
            if (Owner(pid, processes) is { } owner) playingApps.Add(owner.AppId);

        var holders = new List<Holder>();
        foreach (var pid in capture)
        {
            if (Owner(pid, processes) is not { } owner) continue;
            // Several capturing processes of the same application collapse into the first one
            // found, whose pid is kept.
            if (holders.Any(h => h.AppId == owner.AppId)) continue;

            // The with expression copies the owner and changes only Playing.
            holders.Add(owner with { Playing = playingApps.Contains(owner.AppId) });
        }

        return holders;
    }

    private Holder? Owner(int pid, Dictionary<int, ProcessEntry> processes)
    {
        // Walks up at most eight parents. Anything deeper, or a loop in the parent chain, gives
        // null.
        for (var depth = 0; depth < 8; depth++)
        {
            // Excludes this process and the lowest pids, which Windows gives to the idle and
            // System processes.
            if (pid == _ownPid || pid <= 4) return null;
            if (!processes.TryGetValue(pid, out var process)) return null;
            // The first ancestor that is not a helper is the owner. Its lowercase file name
            // becomes the AppId, and Playing stays false until AudioHolders sets it.
            if (!Helpers.Contains(process.Name)) return new Holder(process.Name, pid, false);
            pid = process.ParentPid;
        }
        return null;
    }

    private const uint TH32CS_SNAPPROCESS = 0x00000002;
    private static readonly IntPtr InvalidHandle = new(-1);
    /// <summary>
    /// Entries are lowercase because ProcessTable lowercases every name it stores.
    /// </summary>
    private static readonly HashSet<string> Helpers = ["msedgewebview2"];

    private readonly object _lock = new();
    private readonly int _ownPid = Environment.ProcessId;
    private Timer? _timer;
    /// <summary>
    /// Holds 0 or 1 and is only changed through Interlocked.Exchange and Volatile.Write.
    /// </summary>
    private int _looking;
    private MeetingWatch _watch = new();

    private static HashSet<int> ActiveSessionPids(DataFlow flow)
    {
        var pids = new HashSet<int>();
        using var enumerator = new MMDeviceEnumerator();

        foreach (var device in enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active))
        {
            // Disposes each device at the end of its iteration.
            using var device_ = device;
            try
            {
                var sessions = device.AudioSessionManager.Sessions;
                for (var index = 0; index < sessions.Count; index++)
                {
                    using var session = sessions[index];
                    // Inactive sessions and the system sounds session are skipped, so neither one
                    // makes a process look like a holder.
                    if (session.State != NAudio.CoreAudioApi.Interfaces.AudioSessionState.AudioSessionStateActive) continue;
                    if (session.IsSystemSoundsSession) continue;
                    pids.Add((int)session.GetProcessID);
                }
            }
            catch (Exception error)
            {
                // A device that fails is logged and skipped, and the pids already gathered from
                // other devices are kept.
                Console.WriteLine($"[MeetingDetector] Sessions of {device.FriendlyName}: {error.Message}");
            }
        }

        return pids;
    }

    // A single snapshot rather than a process lookup per session and per
    // window.
    private static Dictionary<int, ProcessEntry> ProcessTable()
    {
        var processes = new Dictionary<int, ProcessEntry>();
        var snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        // If the snapshot fails, the table is empty, so Owner returns null for every pid and no
        // holders are reported.
        if (snapshot == InvalidHandle) return processes;

        try
        {
            // The Toolhelp API requires dwSize to be set before Process32FirstW is called.
            var entry = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
            if (!Process32FirstW(snapshot, ref entry)) return processes;

            do
            {
                // Lowercased and stripped of its extension so it can be compared with Helpers and
                // with the AppId match in WindowTitles.
                var name = Path.GetFileNameWithoutExtension(entry.szExeFile).ToLowerInvariant();
                processes[(int)entry.th32ProcessID] = new ProcessEntry((int)entry.th32ParentProcessID, name);
            } while (Process32NextW(snapshot, ref entry));
        }
        finally
        {
            CloseHandle(snapshot);
        }

        return processes;
    }

    private static List<string> WindowTitles(string appId, Dictionary<int, ProcessEntry> processes)
    {
        // Includes every process with the application's name, not only the one holding the
        // microphone.
        var pids = processes.Where(p => p.Value.Name == appId).Select(p => p.Key).ToHashSet();
        var titles = new List<string>();

        EnumWindows((window, _) =>
        {
            if (!IsWindowVisible(window)) return true;

            GetWindowThreadProcessId(window, out var pid);
            if (!pids.Contains((int)pid)) return true;

            var length = GetWindowTextLength(window);
            // Windows with no title are passed over. Returning true keeps EnumWindows going
            // through every top-level window.
            if (length <= 0) return true;

            // The extra character leaves room for the terminating null, and Capacity is passed as
            // the maximum count.
            var builder = new StringBuilder(length + 1);
            GetWindowText(window, builder, builder.Capacity);
            titles.Add(builder.ToString());
            return true;
        }, IntPtr.Zero);

        return titles;
    }

    /// <summary>
    /// Playing is true only when the same application also holds an active playback session.
    /// </summary>
    private sealed record Holder(string AppId, int Pid, bool Playing);
    private readonly record struct ProcessEntry(int ParentPid, string Name);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32W
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;
        /// <summary>
        /// 260 characters is the fixed MAX_PATH buffer that the native structure uses for the file
        /// name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    private delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32FirstW(IntPtr snapshot, ref PROCESSENTRY32W entry);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool Process32NextW(IntPtr snapshot, ref PROCESSENTRY32W entry);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr window);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowTextLength(IntPtr window);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr window, StringBuilder text, int maxCount);
}
