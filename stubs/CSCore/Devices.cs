// Stand-in for CSCore and the Windows audio devices. The folder named by AUDIO_DEVICES holds
// capture/*.wav (microphones) and render/*.wav (speakers), one active device a file: a capture
// delivers a device file's samples paced at real time, and playing to a render
// device writes into its file.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CSCore.Codecs.WAV;
using CSCore.CoreAudioAPI;

namespace CSCore
{
    /// <summary>
    /// The real-time pace at which a device takes or gives its samples.
    /// </summary>
    internal static class Pace
    {
        /// <summary>
        /// Milliseconds from the start until a device has handled the first bytes of a stream.
        /// </summary>
        internal static long Due(long bytes, WaveFormat format)
        {
            return bytes * 1000 / format.BytesPerSecond;
        }

        /// <summary>
        /// Bytes in a piece of about 100 ms.
        /// </summary>
        internal static int Piece(WaveFormat format)
        {
            return Math.Max(1, format.BytesPerSecond / 10 / format.BlockAlign) * format.BlockAlign;
        }
    }
}

namespace CSCore.CoreAudioAPI
{
    public enum DataFlow
    {
        Render,
        Capture
    }

    public enum DeviceState
    {
        Active = 1
    }

    public class MMDevice
    {
        internal MMDevice(string fileName, DataFlow dataFlow)
        {
            FileName = fileName;
            DataFlow = dataFlow;
        }

        internal string FileName { get; }
        internal DataFlow DataFlow { get; }
        public string FriendlyName => Path.GetFileNameWithoutExtension(FileName);
        /// <summary>
        /// Always Active in this stub; CSCore reports the endpoint's actual state.
        /// </summary>
        public DeviceState DeviceState => DeviceState.Active;
    }

    public class MMDeviceCollection : List<MMDevice>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class MMDeviceEnumerator : IDisposable
    {
        /// <summary>
        /// stateMask is ignored here and every wav file in the folder is returned, whereas CSCore
        /// returns only endpoints whose state matches the mask.
        /// </summary>
        public MMDeviceCollection EnumAudioEndpoints(DataFlow dataFlow, DeviceState stateMask)
        {
            MMDeviceCollection devices = new MMDeviceCollection();
            string root = Environment.GetEnvironmentVariable("AUDIO_DEVICES");
            string folder = string.IsNullOrEmpty(root) ? "" : Path.Combine(root, dataFlow == DataFlow.Capture ? "capture" : "render");
            if (folder != "" && Directory.Exists(folder))
                devices.AddRange(Directory.GetFiles(folder, "*.wav").OrderBy(f => f, StringComparer.Ordinal).Select(f => new MMDevice(f, dataFlow)));
            return devices;
        }

        internal static MMDevice First(DataFlow dataFlow)
        {
            MMDevice device = new MMDeviceEnumerator().EnumAudioEndpoints(dataFlow, DeviceState.Active).FirstOrDefault();
            if (device == null)
                throw new InvalidOperationException("No " + dataFlow + " audio device.");
            return device;
        }

        public void Dispose()
        {
        }
    }
}

namespace CSCore.SoundIn
{
    public class DataAvailableEventArgs : EventArgs
    {
        public DataAvailableEventArgs(byte[] data, int offset, int byteCount)
        {
            Data = data;
            Offset = offset;
            ByteCount = byteCount;
        }

        public byte[] Data { get; }
        public int Offset { get; }
        public int ByteCount { get; }
    }

    /// <summary>
    /// Records a capture device: its file's samples, raised in pieces of about 100 ms.
    /// </summary>
    public class WasapiCapture : IDisposable
    {
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private byte[] _data;
        private Thread _thread;

        public MMDevice Device { get; set; }
        public WaveFormat WaveFormat { get; private set; }
        public event EventHandler<DataAvailableEventArgs> DataAvailable;

        protected virtual DataFlow Flow => DataFlow.Capture;

        public void Initialize()
        {
            if (Device == null)
                Device = MMDeviceEnumerator.First(Flow);
            using (WaveFileReader reader = new WaveFileReader(Device.FileName))
            using (MemoryStream data = new MemoryStream())
            {
                WaveFormat = reader.WaveFormat;
                byte[] buffer = new byte[65536];
                int read;
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                    data.Write(buffer, 0, read);
                _data = data.ToArray();
            }
        }

        public void Start()
        {
            _thread = new Thread(Run) { IsBackground = true };
            _thread.Start();
        }

        private void Run()
        {
            int piece = Pace.Piece(WaveFormat);
            Stopwatch clock = Stopwatch.StartNew();
            // Capture stops on its own once the file's samples run out; a real capture keeps
            // raising DataAvailable until Stop.
            for (int offset = 0; offset < _data.Length; offset += piece)
            {
                int count = Math.Min(piece, _data.Length - offset);
                long wait = Pace.Due(offset + count, WaveFormat) - clock.ElapsedMilliseconds;
                if (_stop.WaitOne((int)Math.Max(0, wait)))
                    return;
                DataAvailable?.Invoke(this, new DataAvailableEventArgs(_data, offset, count));
            }
        }

        public void Stop()
        {
            _stop.Set();
            _thread?.Join();
        }

        public void Dispose()
        {
            Stop();
        }
    }

    /// <summary>
    /// Records what plays on a render device.
    /// </summary>
    public class WasapiLoopbackCapture : WasapiCapture
    {
        protected override DataFlow Flow => DataFlow.Render;
    }
}

namespace CSCore.SoundOut
{
    public enum PlaybackState
    {
        Stopped,
        Playing
    }

    /// <summary>
    /// Plays a wave source to a device: writes its data, paced at real time, into the device's file.
    /// </summary>
    public class WasapiOut : IDisposable
    {
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private IWaveSource _source;
        private Thread _thread;

        public MMDevice Device { get; set; }
        public PlaybackState PlaybackState { get; private set; }

        public void Initialize(IWaveSource source)
        {
            if (Device == null)
                Device = MMDeviceEnumerator.First(DataFlow.Render);
            if (Device.DataFlow != DataFlow.Render)
                throw new InvalidOperationException(Device.FriendlyName + " is no render device.");
            _source = source;
        }

        public void Play()
        {
            PlaybackState = PlaybackState.Playing;
            _thread = new Thread(Run) { IsBackground = true };
            _thread.Start();
        }

        private void Run()
        {
            byte[] buffer = new byte[Pace.Piece(_source.WaveFormat)];
            // Playing recreates the device's file with the source's format; a real device sends
            // the samples to the speakers instead.
            using (WaveWriter writer = new WaveWriter(Device.FileName, _source.WaveFormat))
            {
                Stopwatch clock = Stopwatch.StartNew();
                long written = 0;
                int read;
                while ((read = _source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    writer.Write(buffer, 0, read);
                    written += read;
                    long wait = Pace.Due(written, _source.WaveFormat) - clock.ElapsedMilliseconds;
                    if (_stop.WaitOne((int)Math.Max(0, wait)))
                        break;
                }
            }
            PlaybackState = PlaybackState.Stopped;
        }

        public void Dispose()
        {
            _stop.Set();
            _thread?.Join();
        }
    }
}
