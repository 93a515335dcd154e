// Stand-in for the CUETools.Codecs library (not served by NuGet): only the members FlacService.cs calls.
// PCM format, sample buffer and a RIFF/WAVE reader (integer PCM, plain or extensible format).
using System;
using System.IO;
using System.Text;

namespace CUETools.Codecs
{
    /// <summary>
    /// PCM format of a source.
    /// </summary>
    public class AudioPCMConfig
    {
        internal AudioPCMConfig(int bitsPerSample, int channelCount, int sampleRate)
        {
            BitsPerSample = bitsPerSample;
            ChannelCount = channelCount;
            SampleRate = sampleRate;
        }

        internal int BitsPerSample { get; }
        internal int ChannelCount { get; }
        internal int SampleRate { get; }
    }

    public interface IAudioSource
    {
        AudioPCMConfig PCM { get; }
    }

    /// <summary>
    /// Holds up to Size samples per channel, as right-justified integers.
    /// </summary>
    public class AudioBuffer
    {
        internal readonly int[,] Samples;
        internal int Length;

        public AudioBuffer(IAudioSource source, int size)
        {
            Samples = new int[size, source.PCM.ChannelCount];
        }

        internal int Size => Samples.GetLength(0);
    }

    /// <summary>
    /// Reads the samples of a WAV file's data chunk.
    /// </summary>
    public class WAVReader : IAudioSource, IDisposable
    {
        private readonly Stream stream;
        private readonly int blockAlign, container;
        private long remaining; // sample frames left in the data chunk
        private byte[] bytes = Array.Empty<byte>();

        /// <summary>
        /// Reads from IO, or opens path when IO is null.
        /// </summary>
        public WAVReader(string path, Stream IO)
        {
            stream = IO ?? File.OpenRead(path);
            var reader = new BinaryReader(stream, Encoding.ASCII, true);
            try
            {
                if (new string(reader.ReadChars(4)) != "RIFF") throw new InvalidDataException("Not a RIFF file");
                reader.ReadUInt32();
                if (new string(reader.ReadChars(4)) != "WAVE") throw new InvalidDataException("Not a WAVE file");
                while (true)
                {
                    string id = new string(reader.ReadChars(4));
                    long size = reader.ReadUInt32();
                    if (id == "fmt ")
                    {
                        int tag = reader.ReadUInt16(), channels = reader.ReadUInt16(), rate = reader.ReadInt32();
                        reader.ReadInt32();
                        blockAlign = reader.ReadUInt16();
                        int bits = reader.ReadUInt16();
                        size -= 16;
                        if (tag == 0xFFFE && size >= 24) // WAVE_FORMAT_EXTENSIBLE: valid bits and the real tag
                        {
                            reader.ReadUInt16();
                            int valid = reader.ReadUInt16();
                            if (valid > 0) bits = valid;
                            reader.ReadUInt32();
                            tag = reader.ReadUInt16();
                            size -= 10;
                        }
                        if (tag != 1 || channels == 0) throw new NotSupportedException("WAV file is not integer PCM");
                        container = blockAlign / channels;
                        PCM = new AudioPCMConfig(bits, channels, rate);
                    }
                    else if (id == "data" && PCM != null)
                    {
                        // A zero or oversized length (unfinished or streamed file) means up to the end.
                        if (stream.CanSeek && (size == 0 || size > stream.Length - stream.Position)) size = stream.Length - stream.Position;
                        remaining = size / blockAlign;
                        break;
                    }
                    reader.ReadBytes((int)(size + (size & 1)));
                }
            }
            catch
            {
                if (IO == null) stream.Dispose();
                throw;
            }
        }

        public AudioPCMConfig PCM { get; }

        /// <summary>
        /// Fills buff with up to maxLength samples per channel (-1: as many as fit); returns the
        /// count, 0 at the end.
        /// </summary>
        public int Read(AudioBuffer buff, int maxLength)
        {
            int want = (int)Math.Min(remaining, maxLength < 0 ? buff.Size : Math.Min(maxLength, buff.Size));
            if (bytes.Length < want * blockAlign) bytes = new byte[want * blockAlign];
            int n = stream.ReadAtLeast(bytes.AsSpan(0, want * blockAlign), want * blockAlign, false) / blockAlign;
            int shift = 32 - PCM.BitsPerSample, channels = PCM.ChannelCount;
            for (int i = 0, p = 0; i < n; i++)
            {
                for (int ch = 0; ch < channels; ch++, p += container)
                {
                    int v = 0;
                    for (int b = 0; b < container; b++) v |= bytes[p + b] << (32 - 8 * container + 8 * b);
                    if (container == 1) v ^= int.MinValue;
                    buff.Samples[i, ch] = v >> shift;
                }
            }
            remaining = n < want ? 0 : remaining - n;
            buff.Length = n;
            return n;
        }

        public void Dispose() => stream.Dispose();
    }
}
