// Stand-in for the CSCore library (not served by NuGet): only the members FlacService.cs calls.
// FLAC decoder: every subframe type, stereo mode, block size, sample rate and bit depth.
using System;
using System.IO;
using System.Numerics;

namespace CSCore.Codecs.FLAC
{
    /// <summary>
    /// Decodes a FLAC file frame by frame to PCM bytes in its WaveFormat.
    /// </summary>
    public class FlacFile : IWaveSource
    {
        private static readonly int[] BitsCodes = { 0, 8, 12, 0, 16, 20, 24, 32 };
        private static readonly long[][] FixedCoefs = { new long[0], new long[] { 1 }, new long[] { 2, -1 }, new long[] { 3, -3, 1 }, new long[] { 4, -6, 4, -1 } };

        private readonly BitReader br;
        private readonly long[][] channels = new long[8][];
        private byte[] pcm = Array.Empty<byte>();
        private int pcmPos, pcmLen;
        private bool ended;

        public FlacFile(string fileName)
        {
            br = new BitReader(File.OpenRead(fileName));
            try
            {
                ulong magic = br.Read(24);
                if (magic == 0x494433) // an ID3v2 tag before the stream
                {
                    ulong flags = br.Read(24) & 0xFF, size = 0;
                    for (int i = 0; i < 4; i++) size = (size << 7) | (br.Read(8) & 0x7F);
                    br.Skip((long)size + ((flags & 0x10) != 0 ? 10 : 0));
                    magic = br.Read(24);
                }
                if (magic != 0x664C61 || br.Read(8) != 0x43) throw new InvalidDataException("Not a FLAC file");

                int rate = 0, bits = 0, chans = 0;
                bool last = false;
                while (!last)
                {
                    last = br.Read(1) == 1;
                    int type = (int)br.Read(7), length = (int)br.Read(24);
                    if (type == 0)
                    {
                        br.Read(32); // block sizes
                        br.Read(48); // frame sizes
                        rate = (int)br.Read(20);
                        chans = (int)br.Read(3) + 1;
                        bits = (int)br.Read(5) + 1;
                        br.Read(36); // total samples
                        length -= 18;
                    }
                    br.Skip(length);
                }
                if (bits == 0) throw new InvalidDataException("FLAC file without STREAMINFO");
                WaveFormat = new WaveFormat(rate, bits, chans);
            }
            catch
            {
                br.Dispose();
                throw;
            }
        }

        public WaveFormat WaveFormat { get; }

        public int Read(byte[] buffer, int offset, int count)
        {
            int done = 0;
            while (done < count && (pcmPos < pcmLen || DecodeFrame()))
            {
                int n = Math.Min(count - done, pcmLen - pcmPos);
                Buffer.BlockCopy(pcm, pcmPos, buffer, offset + done, n);
                pcmPos += n;
                done += n;
            }
            return done;
        }

        public void Dispose() => br.Dispose();

        /// <summary>
        /// Decodes the next frame into pcm; false at the end of the stream or at anything that is
        /// not a frame (such as a trailing tag).
        /// </summary>
        private bool DecodeFrame()
        {
            if (ended || !br.HasMore()) return false;
            try
            {
                if (br.Read(15) != 0x7FFC)
                {
                    ended = true;
                    return false;
                }
                br.Read(1); // blocking strategy: the coded number below has the same form either way
                int sizeCode = (int)br.Read(4), rateCode = (int)br.Read(4), assignment = (int)br.Read(4), bitsCode = (int)br.Read(3);
                br.Read(1);
                uint first = (uint)br.Read(8); // frame or sample number, UTF-8 style
                for (int i = BitOperations.LeadingZeroCount(~first << 24); i > 1; i--) br.Read(8);
                int blockSize = sizeCode switch
                {
                    1 => 192,
                    >= 2 and <= 5 => 576 << (sizeCode - 2),
                    6 => (int)br.Read(8) + 1,
                    7 => (int)br.Read(16) + 1,
                    >= 8 => 256 << (sizeCode - 8),
                    _ => throw new InvalidDataException("Reserved FLAC block size"),
                };
                if (rateCode == 12) br.Read(8);
                else if (rateCode == 13 || rateCode == 14) br.Read(16);
                int bits = bitsCode == 0 ? WaveFormat.BitsPerSample : BitsCodes[bitsCode];
                br.Read(8); // CRC-8

                int count = assignment < 8 ? assignment + 1 : 2;
                for (int ch = 0; ch < count; ch++)
                {
                    if (channels[ch] == null || channels[ch].Length < blockSize) channels[ch] = new long[blockSize];
                    bool side = (assignment == 8 || assignment == 10) ? ch == 1 : assignment == 9 && ch == 0;
                    DecodeSubframe(channels[ch], blockSize, bits + (side ? 1 : 0));
                }
                br.AlignToByte();
                br.Read(16); // CRC-16

                long[] a = channels[0], b = channels[1];
                for (int i = 0; assignment >= 8 && i < blockSize; i++)
                {
                    if (assignment == 8) b[i] = a[i] - b[i];
                    else if (assignment == 9) a[i] += b[i];
                    else
                    {
                        long mid = (a[i] << 1) | (b[i] & 1);
                        a[i] = (mid + b[i]) >> 1;
                        b[i] = (mid - b[i]) >> 1;
                    }
                }

                int size = WaveFormat.BytesPerSample, shift = size * 8 - bits;
                pcmLen = blockSize * count * size;
                if (pcm.Length < pcmLen) pcm = new byte[pcmLen];
                for (int i = 0, p = 0; i < blockSize; i++)
                {
                    for (int ch = 0; ch < count; ch++)
                    {
                        long v = channels[ch][i] << shift;
                        if (size == 1) v += 0x80;
                        for (int k = 0; k < size; k++, v >>= 8) pcm[p++] = (byte)v;
                    }
                }
                pcmPos = 0;
                return true;
            }
            catch (EndOfStreamException)
            {
                ended = true;
                return false;
            }
        }

        private void DecodeSubframe(long[] s, int n, int bits)
        {
            br.Read(1);
            int type = (int)br.Read(6), wasted = 0;
            if (br.Read(1) == 1) wasted = br.ReadUnary() + 1;
            bits -= wasted;

            if (type == 0)
            {
                Array.Fill(s, br.ReadSigned(bits), 0, n);
            }
            else if (type == 1)
            {
                for (int i = 0; i < n; i++) s[i] = br.ReadSigned(bits);
            }
            else if (type >= 8 && type <= 12 || type >= 32)
            {
                int order = type >= 32 ? type - 31 : type - 8, shift = 0;
                for (int i = 0; i < order; i++) s[i] = br.ReadSigned(bits);
                long[] coefs = FixedCoefs[Math.Min(order, 4)];
                if (type >= 32)
                {
                    int precision = (int)br.Read(4) + 1;
                    shift = (int)br.ReadSigned(5);
                    coefs = new long[order];
                    for (int i = 0; i < order; i++) coefs[i] = br.ReadSigned(precision);
                }
                DecodeResidual(s, n, order);
                for (int i = order; i < n; i++)
                {
                    long sum = 0;
                    for (int j = 0; j < order; j++) sum += coefs[j] * s[i - 1 - j];
                    s[i] += sum >> shift;
                }
            }
            else
            {
                throw new InvalidDataException("Reserved FLAC subframe type " + type);
            }

            if (wasted > 0)
            {
                for (int i = 0; i < n; i++) s[i] <<= wasted;
            }
        }

        /// <summary>
        /// Reads the Rice-coded residual into s[order..n).
        /// </summary>
        private void DecodeResidual(long[] s, int n, int order)
        {
            int method = (int)br.Read(2);
            if (method > 1) throw new InvalidDataException("Reserved FLAC residual coding method");
            int paramBits = method == 0 ? 4 : 5, escape = (1 << paramBits) - 1, partitionOrder = (int)br.Read(4);
            for (int p = 0, i = order; p < 1 << partitionOrder; p++)
            {
                int end = i + (n >> partitionOrder) - (p == 0 ? order : 0), k = (int)br.Read(paramBits);
                if (k == escape)
                {
                    int raw = (int)br.Read(5);
                    while (i < end) s[i++] = br.ReadSigned(raw);
                }
                else
                {
                    while (i < end)
                    {
                        ulong u = ((ulong)br.ReadUnary() << k) | br.Read(k);
                        s[i++] = (long)(u >> 1) ^ -(long)(u & 1);
                    }
                }
            }
        }

        /// <summary>
        /// Big-endian bit reader over a buffered stream.
        /// </summary>
        private sealed class BitReader : IDisposable
        {
            private readonly Stream stream;
            private readonly byte[] buf = new byte[1 << 16];
            private int pos, len, bits;
            private ulong cache; // the low 'bits' bits are unread

            public BitReader(Stream stream) { this.stream = stream; }

            private bool Fill()
            {
                if (pos < len) return true;
                pos = 0;
                len = stream.Read(buf, 0, buf.Length);
                return len > 0;
            }

            private ulong NextByte() => Fill() ? buf[pos++] : throw new EndOfStreamException();

            /// <summary>Reads n (0 to 56) bits as an unsigned number.</summary>
            public ulong Read(int n)
            {
                while (bits < n)
                {
                    cache = (cache << 8) | NextByte();
                    bits += 8;
                }
                bits -= n;
                return n == 0 ? 0 : (cache >> bits) & (ulong.MaxValue >> (64 - n));
            }

            public long ReadSigned(int n) => n == 0 ? 0 : (long)(Read(n) << (64 - n)) >> (64 - n);

            /// <summary>Counts zero bits up to and past the next one bit.</summary>
            public int ReadUnary()
            {
                int count = 0;
                while (true)
                {
                    if (bits == 0)
                    {
                        cache = NextByte();
                        bits = 8;
                    }
                    ulong rest = cache & (ulong.MaxValue >> (64 - bits));
                    if (rest == 0)
                    {
                        count += bits;
                        bits = 0;
                        continue;
                    }
                    int zeros = BitOperations.LeadingZeroCount(rest) - (64 - bits);
                    bits -= zeros + 1;
                    return count + zeros;
                }
            }

            public void AlignToByte() => bits -= bits & 7;

            public bool HasMore() => bits > 0 || Fill();

            /// <summary>Skips n bytes; the reader must be byte-aligned.</summary>
            public void Skip(long n)
            {
                for (; n > 0 && bits >= 8; n--) bits -= 8;
                while (n > 0)
                {
                    if (!Fill()) throw new EndOfStreamException();
                    int k = (int)Math.Min(n, len - pos);
                    pos += k;
                    n -= k;
                }
            }

            public void Dispose() => stream.Dispose();
        }
    }
}
