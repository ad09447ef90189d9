// Stands in for NAudio.Wasapi's device enumerator (NAudio.CoreAudioApi): the microphones named by
// RALLAVIK_INPUT_DEVICES, the speakers named by RALLAVIK_OUTPUT_DEVICE, and on the default device of
// each, the audio sessions RALLAVIK_AUDIO_SESSIONS lists (see StandIn.cs).
using NAudio.CoreAudioApi.Interfaces;

namespace NAudio.CoreAudioApi.Interfaces
{
    public enum AudioSessionState
    {
        AudioSessionStateActive = 1,
    }
}

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture }

    public enum Role { Multimedia = 1, Communications = 2 }

    [Flags]
    public enum DeviceState { Active = 1 }

    public class MMDeviceEnumerator : IDisposable
    {
        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask)
        {
            var devices = new List<MMDevice>();
            // Every stand-in device is active.
            if (!stateMask.HasFlag(DeviceState.Active)) return new MMDeviceCollection(devices);
            if (dataFlow == DataFlow.Render)
                devices.Add(new MMDevice(StandIn.OutputDevice(), DataFlow.Render, isDefault: true));
            else
            {
                var names = StandIn.InputDevices();
                for (var i = 0; i < names.Length; i++)
                    devices.Add(new MMDevice(names[i], DataFlow.Capture, isDefault: i == 0));
            }
            return new MMDeviceCollection(devices);
        }

        /// <summary>The stand-in has one default device for every role but a microphone's for calls.</summary>
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            if (dataFlow == DataFlow.Render) return new MMDevice(StandIn.OutputDevice(), DataFlow.Render, isDefault: true);
            var systemDefault = StandIn.InputDevices()[0];
            var microphone = role == Role.Communications ? StandIn.CommunicationsInput() : systemDefault;
            return new MMDevice(microphone, DataFlow.Capture, isDefault: microphone == systemDefault);
        }

        public void Dispose() => GC.SuppressFinalize(this);
    }

    public class MMDeviceCollection : IEnumerable<MMDevice>
    {
        private readonly List<MMDevice> _devices;

        internal MMDeviceCollection(List<MMDevice> devices) => _devices = devices;

        public IEnumerator<MMDevice> GetEnumerator() => _devices.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MMDevice : IDisposable
    {
        private readonly bool _isDefault;

        internal MMDevice(string friendlyName, DataFlow dataFlow, bool isDefault)
        {
            FriendlyName = friendlyName;
            DataFlow = dataFlow;
            _isDefault = isDefault;
        }

        public string FriendlyName { get; }
        public DataFlow DataFlow { get; }
        public AudioSessionManager AudioSessionManager => new(DataFlow, _isDefault);

        public void Dispose() => GC.SuppressFinalize(this);
    }

    public class AudioSessionManager
    {
        private readonly DataFlow _flow;
        private readonly bool _isDefault;

        internal AudioSessionManager(DataFlow flow, bool isDefault)
        {
            _flow = flow;
            _isDefault = isDefault;
        }

        /// <summary>The sessions the variable lists for this flow; applications open them on the default device.</summary>
        public SessionCollection Sessions
        {
            get
            {
                var sessions = new List<AudioSessionControl>();
                if (!_isDefault) return new SessionCollection(sessions);
                var wanted = _flow == DataFlow.Render ? "render" : "capture";
                var entries = Environment.GetEnvironmentVariable("RALLAVIK_AUDIO_SESSIONS")?
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) ?? [];
                foreach (var entry in entries)
                {
                    var parts = entry.Split(':', 2);
                    if (!uint.TryParse(parts[0], out var pid)) continue;
                    if (parts.Length == 2 && !parts[1].Equals(wanted, StringComparison.OrdinalIgnoreCase)) continue;
                    sessions.Add(new AudioSessionControl(pid));
                }
                return new SessionCollection(sessions);
            }
        }
    }

    public class SessionCollection
    {
        private readonly List<AudioSessionControl> _sessions;

        internal SessionCollection(List<AudioSessionControl> sessions) => _sessions = sessions;

        public int Count => _sessions.Count;
        public AudioSessionControl this[int index] => _sessions[index];
    }

    public class AudioSessionControl : IDisposable
    {
        internal AudioSessionControl(uint processId) => GetProcessID = processId;

        public uint GetProcessID { get; }
        public AudioSessionState State => AudioSessionState.AudioSessionStateActive;
        /// <summary>Windows' own sounds run in process 0; listed sessions are applications'.</summary>
        public bool IsSystemSoundsSession => GetProcessID == 0;

        public void Dispose() => GC.SuppressFinalize(this);
    }
}
