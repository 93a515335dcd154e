// Stand-in for the CSCore library (not served by NuGet): only the members FlacService.cs calls.
// PCM format, byte and sample sources, and the conversions between them.
using System;

namespace CSCore
{
    /// <summary>
    /// PCM format. Samples take (BitsPerSample + 7) / 8 little-endian bytes, left-justified, and
    /// 8-bit samples are unsigned, as in WAV files.
    /// </summary>
    public class WaveFormat
    {
        public WaveFormat(int sampleRate, int bitsPerSample, int channels)
        {
            SampleRate = sampleRate;
            BitsPerSample = bitsPerSample;
            Channels = channels;
        }

        public int SampleRate { get; }
        public int BitsPerSample { get; }
        public int Channels { get; }
        internal int BytesPerSample => (BitsPerSample + 7) / 8;
    }

    /// <summary>
    /// A source of PCM bytes in its WaveFormat.
    /// </summary>
    public interface IWaveSource : IDisposable
    {
        WaveFormat WaveFormat { get; }
        int Read(byte[] buffer, int offset, int count);
    }

    /// <summary>
    /// A source of interleaved samples, each scaled to the full 32-bit integer range.
    /// </summary>
    public interface ISampleSource : IDisposable
    {
        WaveFormat WaveFormat { get; }
        int Read(int[] buffer, int offset, int count);
    }

    public static class WaveSourceExtensions
    {
        public static ISampleSource ToSampleSource(this IWaveSource source) => new WaveToSample(source);

        /// <summary>
        /// PCM bytes of the given depth; the low bits are dropped when it is below the source's.
        /// </summary>
        public static IWaveSource ToWaveSource(this ISampleSource source, int bits) => new SampleToWave(source, bits);

        private sealed class WaveToSample : ISampleSource
        {
            private readonly IWaveSource source;
            private byte[] bytes = Array.Empty<byte>();

            public WaveToSample(IWaveSource source) { this.source = source; }

            public WaveFormat WaveFormat => source.WaveFormat;

            public int Read(int[] buffer, int offset, int count)
            {
                int size = WaveFormat.BytesPerSample, want = count * size, got = 0, read;
                if (bytes.Length < want) bytes = new byte[want];
                while (got < want && (read = source.Read(bytes, got, want - got)) > 0) got += read;
                int n = got / size;
                for (int i = 0, p = 0; i < n; i++)
                {
                    int v = 0;
                    for (int b = 0; b < size; b++) v |= bytes[p++] << (32 - 8 * size + 8 * b);
                    buffer[offset + i] = size == 1 ? v ^ int.MinValue : v;
                }
                return n;
            }

            public void Dispose() => source.Dispose();
        }

        private sealed class SampleToWave : IWaveSource
        {
            private readonly ISampleSource source;
            private int[] samples = Array.Empty<int>();

            public SampleToWave(ISampleSource source, int bits)
            {
                this.source = source;
                WaveFormat = new WaveFormat(source.WaveFormat.SampleRate, bits, source.WaveFormat.Channels);
            }

            public WaveFormat WaveFormat { get; }

            public int Read(byte[] buffer, int offset, int count)
            {
                int size = WaveFormat.BytesPerSample, want = count / size;
                uint keep = uint.MaxValue << (32 - WaveFormat.BitsPerSample);
                if (samples.Length < want) samples = new int[want];
                int n = source.Read(samples, 0, want);
                for (int i = 0, p = offset; i < n; i++)
                {
                    uint v = (uint)samples[i] & keep;
                    if (size == 1) v ^= 0x80000000;
                    for (int b = 0; b < size; b++) buffer[p++] = (byte)(v >> (32 - 8 * size + 8 * b));
                }
                return n * size;
            }

            public void Dispose() => source.Dispose();
        }
    }
}
