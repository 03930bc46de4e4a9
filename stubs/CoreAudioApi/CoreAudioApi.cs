// A stand-in for CoreAudioApi, the .NET wrapper of the Windows Core Audio endpoint API, which is not
// on this machine. The machine's audio endpoints are the lines of the text file that the environment
// variable COREAUDIO_ENDPOINTS names, one endpoint a line: ID, data flow, state, volume scalar 0.0 to
// 1.0, mute; for example "speakers eRender DEVICE_STATE_ACTIVE 0.5 False".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace CoreAudioApi
{
    public enum EDataFlow { eRender, eAll }

    public enum ERole { eMultimedia }

    public enum EDeviceState { DEVICE_STATE_ACTIVE }

    public class AudioVolumeNotificationData { }

    public delegate void AudioEndpointVolumeNotificationDelegate(AudioVolumeNotificationData data);

    public class MMDeviceEnumerator
    {
        /// <summary>The endpoints of that flow (eAll: of every flow) in that state.</summary>
        public MMDeviceCollection EnumerateAudioEndPoints(EDataFlow dataFlow, EDeviceState state)
        {
            return new MMDeviceCollection(Endpoints.Read().Select(Endpoints.Fields)
                .Where(f => (dataFlow == EDataFlow.eAll || f[1] == dataFlow.ToString()) && f[2] == state.ToString())
                .Select(f => new MMDevice(f[0])).ToList());
        }

        /// <summary>The first active endpoint of that flow in the file.</summary>
        public MMDevice GetDefaultAudioEndpoint(EDataFlow dataFlow, ERole role)
        {
            return EnumerateAudioEndPoints(dataFlow, EDeviceState.DEVICE_STATE_ACTIVE)[0];
        }
    }

    public class MMDeviceCollection
    {
        readonly List<MMDevice> devices;

        internal MMDeviceCollection(List<MMDevice> devices) { this.devices = devices; }

        public int Count { get { return devices.Count; } }

        public MMDevice this[int index] { get { return devices[index]; } }
    }

    public class MMDevice
    {
        internal MMDevice(string id)
        {
            ID = id;
            AudioEndpointVolume = new AudioEndpointVolume(id);
        }

        public string ID { get; }

        public AudioEndpointVolume AudioEndpointVolume { get; }
    }

    public class AudioEndpointVolume
    {
        readonly string id;
        AudioEndpointVolumeNotificationDelegate handlers;
        Timer timer;
        string seen;

        internal AudioEndpointVolume(string id) { this.id = id; }

        public float MasterVolumeLevelScalar
        {
            get { return float.Parse(Endpoints.Fields(Endpoints.Line(id))[3], CultureInfo.InvariantCulture); }
            set { Endpoints.Write(id, 3, value.ToString("R", CultureInfo.InvariantCulture)); }
        }

        public bool Mute
        {
            get { return bool.Parse(Endpoints.Fields(Endpoints.Line(id))[4]); }
            set { Endpoints.Write(id, 4, value.ToString()); }
        }

        /// <summary>
        /// Raised on a thread of its own whenever this endpoint's line changes, whoever changed it:
        /// while there are handlers, a timer re-reads the file every 100 ms.
        /// </summary>
        public event AudioEndpointVolumeNotificationDelegate OnVolumeNotification
        {
            add
            {
                lock (this)
                {
                    if (handlers == null)
                    {
                        seen = Endpoints.Line(id);
                        timer = new Timer(Poll, null, 100, Timeout.Infinite);
                    }
                    handlers += value;
                }
            }
            remove { lock (this) handlers -= value; }
        }

        void Poll(object state)
        {
            try
            {
                string line = Endpoints.Line(id);
                // No such line: the file is being written, or no longer holds this endpoint; look again later.
                if (line != null && line != seen)
                {
                    seen = line;
                    AudioEndpointVolumeNotificationDelegate raise = handlers;
                    if (raise != null) raise(new AudioVolumeNotificationData());
                }
            }
            catch (IOException)
            {
                // The file is being replaced, by an editor for example: look again on the next tick.
            }
            lock (this)
            {
                if (handlers != null) timer.Change(100, Timeout.Infinite);
                else timer.Dispose();
            }
        }
    }

    /// <summary>The endpoints file.</summary>
    static class Endpoints
    {
        static readonly object gate = new object();

        static string Path { get { return Environment.GetEnvironmentVariable("COREAUDIO_ENDPOINTS"); } }

        public static string[] Read()
        {
            lock (gate) return File.ReadAllLines(Path).Where(l => l.Trim() != "").ToArray();
        }

        public static string[] Fields(string line)
        {
            return line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        public static string Line(string id)
        {
            return Read().FirstOrDefault(l => Fields(l)[0] == id);
        }

        /// <summary>Sets one field of the endpoint's line, and replaces the file in one step.</summary>
        public static void Write(string id, int field, string value)
        {
            lock (gate)
            {
                string[] lines = File.ReadAllLines(Path);
                int i = Array.FindIndex(lines, l => l.Trim() != "" && Fields(l)[0] == id);
                string[] fields = Fields(lines[i]);
                fields[field] = value;
                lines[i] = string.Join(" ", fields);
                File.WriteAllLines(Path + ".tmp", lines);
                File.Replace(Path + ".tmp", Path, null);
            }
        }
    }
}
