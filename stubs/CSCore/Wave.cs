// Stand-in for CSCore and the Windows audio devices: PCM wav files and the wave source that
// the devices below read and write.
using System;
using System.IO;
using System.Text;

namespace CSCore
{
    public interface IWaveSource : IDisposable
    {
        WaveFormat WaveFormat { get; }

        int Read(byte[] buffer, int offset, int count);
    }

    public class WaveFormat
    {
        public WaveFormat(int sampleRate, int bits, int channels)
        {
            SampleRate = sampleRate;
            BitsPerSample = bits;
            Channels = channels;
        }

        public int SampleRate { get; }
        public int BitsPerSample { get; }
        public int Channels { get; }
        public int BlockAlign => Channels * BitsPerSample / 8;
        public int BytesPerSecond => SampleRate * BlockAlign;
    }
}

namespace CSCore.Codecs.WAV
{
    /// <summary>
    /// Writes a PCM RIFF/WAVE file; the sizes in its header are set on Dispose.
    /// </summary>
    public class WaveWriter : IDisposable
    {
        private readonly FileStream _stream;
        private readonly WaveFormat _format;
        private int _dataLength;
        private bool _disposed;

        public WaveWriter(string fileName, WaveFormat waveFormat)
        {
            _format = waveFormat;
            _stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.Read);
            WriteHeader();
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            _stream.Write(buffer, offset, count);
            _dataLength += count;
        }

        private void WriteHeader()
        {
            _stream.Position = 0;
            BinaryWriter w = new BinaryWriter(_stream, Encoding.ASCII, true);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            w.Write(36 + _dataLength);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16);
            w.Write((short)1);
            w.Write((short)_format.Channels);
            w.Write(_format.SampleRate);
            w.Write(_format.BytesPerSecond);
            w.Write((short)_format.BlockAlign);
            w.Write((short)_format.BitsPerSample);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(_dataLength);
            w.Flush();
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            WriteHeader();
            _stream.Dispose();
        }
    }

    /// <summary>
    /// Reads the samples of a PCM RIFF/WAVE file.
    /// </summary>
    public class WaveFileReader : IWaveSource
    {
        private readonly FileStream _stream;
        private readonly long _dataEnd;

        public WaveFileReader(string fileName)
        {
            _stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            BinaryReader r = new BinaryReader(_stream);
            if (Encoding.ASCII.GetString(r.ReadBytes(12), 8, 4) != "WAVE")
                throw new InvalidDataException(fileName + " is not a wav file");
            while (true)
            {
                string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                int size = r.ReadInt32();
                if (id == "data")
                {
                    _dataEnd = Math.Min(_stream.Position + (uint)size, _stream.Length);
                    break;
                }
                long next = _stream.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    // The format tag is read and dropped, so every file is taken as integer PCM;
                    // CSCore keeps the encoding in the WaveFormat it returns.
                    r.ReadInt16();
                    int channels = r.ReadInt16();
                    int sampleRate = r.ReadInt32();
                    r.ReadInt32();
                    r.ReadInt16();
                    WaveFormat = new WaveFormat(sampleRate, r.ReadInt16(), channels);
                }
                _stream.Position = next;
            }
        }

        public WaveFormat WaveFormat { get; }

        public int Read(byte[] buffer, int offset, int count)
        {
            return _stream.Read(buffer, offset, (int)Math.Min(count, _dataEnd - _stream.Position));
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }
}
