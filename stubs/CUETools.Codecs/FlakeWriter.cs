// Stand-in for the CUETools.Codecs.FLAKE library (not served by NuGet): only the members FlacService.cs calls.
// FLAC encoder: fixed predictors (orders 0-4) with partitioned Rice coding, constant and verbatim
// subframes, wasted bits and stereo decorrelation; STREAMINFO with sizes, sample count and MD5.
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;

namespace CUETools.Codecs.FLAKE
{
    public class FlakeWriter : IDisposable
    {
        private const int BlockSize = 4096;
        private static readonly int[] Rates = { 0, 88200, 176400, 192000, 8000, 16000, 22050, 24000, 32000, 44100, 48000, 96000 };
        private static readonly int[] BitsCodes = { 0, 8, 12, 0, 16, 20, 24, 32 };
        private static readonly ushort[] Crc16Table = Enumerable.Range(0, 256).Select(i =>
        {
            int c = i << 8;
            for (int k = 0; k < 8; k++) c = (c & 0x8000) != 0 ? (c << 1) ^ 0x8005 : c << 1;
            return (ushort)c;
        }).ToArray();

        private readonly Stream output;
        private readonly AudioPCMConfig pcm;
        private readonly int[][] block;
        private readonly IncrementalHash md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        private byte[] md5Bytes = Array.Empty<byte>();
        private int filled, minFrame, maxFrame;
        private long frames, totalSamples;
        private bool closed;

        /// <summary>
        /// Writes to IO, or creates path when IO is null.
        /// </summary>
        public FlakeWriter(string path, Stream IO, AudioPCMConfig pcm)
        {
            if (pcm.ChannelCount < 1 || pcm.ChannelCount > 8 || pcm.BitsPerSample < 4 || pcm.BitsPerSample > 32 || pcm.SampleRate < 1 || pcm.SampleRate >= 1 << 20)
            {
                throw new NotSupportedException("FLAC cannot hold this PCM format");
            }
            this.pcm = pcm;
            block = Enumerable.Range(0, pcm.ChannelCount).Select(_ => new int[BlockSize]).ToArray();
            output = IO ?? File.Create(path);
            output.Write("fLaC"u8);
            WriteStreamInfo();
        }

        /// <summary>
        /// 0-8; sets the largest Rice partition order tried.
        /// </summary>
        public int CompressionLevel { get; set; } = 5;

        public void Write(AudioBuffer buff)
        {
            int channels = pcm.ChannelCount, size = (pcm.BitsPerSample + 7) / 8;
            if (md5Bytes.Length < buff.Length * channels * size) md5Bytes = new byte[buff.Length * channels * size];
            for (int i = 0, p = 0; i < buff.Length; i++)
            {
                for (int ch = 0; ch < channels; ch++)
                {
                    int v = buff.Samples[i, ch];
                    block[ch][filled] = v;
                    for (int b = 0; b < size; b++, v >>= 8) md5Bytes[p++] = (byte)v;
                }
                if (++filled == BlockSize) WriteFrame();
            }
            md5.AppendData(md5Bytes, 0, buff.Length * channels * size);
        }

        /// <summary>
        /// Writes the last frame and completes STREAMINFO.
        /// </summary>
        public void Dispose()
        {
            if (closed) return;
            closed = true;
            try
            {
                if (filled > 0) WriteFrame();
                if (output.CanSeek)
                {
                    output.Seek(4, SeekOrigin.Begin);
                    WriteStreamInfo();
                }
            }
            finally
            {
                output.Dispose();
                md5.Dispose();
            }
        }

        private void WriteStreamInfo()
        {
            var w = new BitWriter();
            int blockSize = frames == 1 ? (int)totalSamples : BlockSize;
            w.Write(0x80, 8); // last metadata block, type STREAMINFO
            w.Write(34, 24);
            w.Write((ulong)blockSize, 16);
            w.Write((ulong)blockSize, 16);
            w.Write((ulong)minFrame, 24);
            w.Write((ulong)maxFrame, 24);
            w.Write((ulong)pcm.SampleRate, 20);
            w.Write((ulong)pcm.ChannelCount - 1, 3);
            w.Write((ulong)pcm.BitsPerSample - 1, 5);
            w.Write((ulong)totalSamples, 36);
            output.Write(w.Bytes);
            output.Write(closed ? md5.GetHashAndReset() : new byte[16]);
        }

        private void WriteFrame()
        {
            int n = filled, bits = pcm.BitsPerSample, assignment = pcm.ChannelCount - 1;
            BitWriter[] subframes;
            if (pcm.ChannelCount == 2 && bits < 32)
            {
                int[] left = block[0], right = block[1], mid = new int[n], side = new int[n];
                for (int i = 0; i < n; i++)
                {
                    mid[i] = (left[i] + right[i]) >> 1;
                    side[i] = left[i] - right[i];
                }
                BitWriter l = EncodeSubframe(left, n, bits), r = EncodeSubframe(right, n, bits);
                BitWriter m = EncodeSubframe(mid, n, bits), s = EncodeSubframe(side, n, bits + 1);
                long[] sizes = { l.Length + r.Length, l.Length + s.Length, s.Length + r.Length, m.Length + s.Length };
                int best = Array.IndexOf(sizes, sizes.Min());
                assignment = best == 0 ? 1 : 7 + best;
                subframes = best switch { 0 => new[] { l, r }, 1 => new[] { l, s }, 2 => new[] { s, r }, _ => new[] { m, s } };
            }
            else
            {
                subframes = block.Select(c => EncodeSubframe(c, n, bits)).ToArray();
            }

            var f = new BitWriter();
            int sizeCode = n == BlockSize ? 12 : n <= 256 ? 6 : 7;
            f.Write(0xFFF8, 16); // sync, fixed block size
            f.Write((ulong)sizeCode, 4);
            f.Write((ulong)Math.Max(0, Array.IndexOf(Rates, pcm.SampleRate)), 4);
            f.Write((ulong)assignment, 4);
            f.Write((ulong)Math.Max(0, Array.IndexOf(BitsCodes, bits)), 3);
            f.Write(0, 1);
            int extra = frames < 0x80 ? 0 : 1;
            while (extra > 0 && frames >= 1L << (5 * extra + 6)) extra++;
            f.Write(extra == 0 ? (ulong)frames : (0xFF00UL >> (extra + 1) & 0xFF) | (ulong)(frames >> (6 * extra)), 8);
            for (int i = extra - 1; i >= 0; i--) f.Write(0x80 | (ulong)(frames >> (6 * i)) & 0x3F, 8);
            if (sizeCode != 12) f.Write((ulong)n - 1, sizeCode == 6 ? 8 : 16);
            byte crc8 = 0;
            foreach (byte b in f.Bytes)
            {
                crc8 ^= b;
                for (int k = 0; k < 8; k++) crc8 = (byte)((crc8 & 0x80) != 0 ? (crc8 << 1) ^ 0x07 : crc8 << 1);
            }
            f.Write(crc8, 8);
            foreach (BitWriter s in subframes) f.Append(s);
            f.Write(0, (int)(-f.Length & 7));
            int crc16 = 0;
            foreach (byte b in f.Bytes) crc16 = ((crc16 << 8) ^ Crc16Table[(crc16 >> 8) ^ b]) & 0xFFFF;
            f.Write((ulong)crc16, 16);

            output.Write(f.Bytes);
            minFrame = frames == 0 ? f.Bytes.Length : Math.Min(minFrame, f.Bytes.Length);
            maxFrame = Math.Max(maxFrame, f.Bytes.Length);
            frames++;
            totalSamples += n;
            filled = 0;
        }

        /// <summary>
        /// Encodes n samples of the given width as the smallest of constant, fixed-predictor and
        /// verbatim subframes.
        /// </summary>
        private BitWriter EncodeSubframe(int[] x, int n, int bits)
        {
            var w = new BitWriter();
            int any = 0;
            bool constant = true;
            for (int i = 0; i < n; i++)
            {
                any |= x[i];
                constant &= x[i] == x[0];
            }
            if (constant)
            {
                w.Write(0, 8);
                w.Write((ulong)x[0], bits);
                return w;
            }

            int wasted = BitOperations.TrailingZeroCount(any);
            bits -= wasted;
            long[] y = new long[n], residual = new long[n], bestResidual = new long[n];
            for (int i = 0; i < n; i++) residual[i] = y[i] = x[i] >> wasted;

            long bestCost = (long)n * bits;
            int bestOrder = -1, bestPartitionOrder = 0;
            int[] bestParams = Array.Empty<int>();
            // Only the fixed predictors of order 0 to 4 are tried here, while the library's
            // encoder also searches LPC predictors, so the frames this stub writes can differ from
            // the library's for the same input.
            for (int order = 0; order <= 4 && order < n; order++)
            {
                // The fixed predictor of order k leaves the k-th difference of the samples, which
                // needs up to k more bits than they do; residuals must fit 32 bits.
                for (int i = n - 1; i >= order && order > 0; i--) residual[i] -= residual[i - 1];
                if (bits + order > 32 && residual.AsSpan(order, n - order).ContainsAnyExceptInRange(int.MinValue, int.MaxValue)) continue;
                long cost = order * bits + PlanRice(residual, n, order, out int partitionOrder, out int[] parameters);
                if (cost < bestCost)
                {
                    (bestCost, bestOrder, bestPartitionOrder, bestParams) = (cost, order, partitionOrder, parameters);
                    Array.Copy(residual, bestResidual, n);
                }
            }

            w.Write(0, 1);
            w.Write(bestOrder < 0 ? 1UL : 8UL + (ulong)bestOrder, 6);
            w.Write(wasted > 0 ? 1UL : 0UL, 1);
            if (wasted > 0) w.WriteUnary((ulong)wasted - 1);
            if (bestOrder < 0)
            {
                for (int i = 0; i < n; i++) w.Write((ulong)y[i], bits);
                return w;
            }
            for (int i = 0; i < bestOrder; i++) w.Write((ulong)y[i], bits);
            int method = bestParams.Max() > 14 ? 1 : 0;
            w.Write((ulong)method, 2);
            w.Write((ulong)bestPartitionOrder, 4);
            for (int p = 0, i = bestOrder; p < bestParams.Length; p++)
            {
                int k = bestParams[p], end = (p + 1) * (n >> bestPartitionOrder);
                w.Write((ulong)k, 4 + method);
                for (; i < end; i++)
                {
                    ulong u = (ulong)((bestResidual[i] << 1) ^ (bestResidual[i] >> 63)), q = u >> k;
                    if (q + (ulong)k < 56) w.Write((1UL << k) | (u & ((1UL << k) - 1)), (int)q + 1 + k);
                    else
                    {
                        w.WriteUnary(q);
                        w.Write(u, k);
                    }
                }
            }
            return w;
        }

        /// <summary>
        /// Picks the partition order (up to CompressionLevel) and per-partition Rice parameters
        /// that code residual[order..n) in the fewest bits; returns that bit count.
        /// </summary>
        private long PlanRice(long[] residual, int n, int order, out int partitionOrder, out int[] parameters)
        {
            int top = Math.Clamp(CompressionLevel, 0, 8);
            while (top > 0 && (n % (1 << top) != 0 || (n >> top) <= order)) top--;
            ulong[] sums = new ulong[1 << top];
            for (int p = 0, i = order; p < sums.Length; p++)
            {
                for (int end = (p + 1) * (n >> top); i < end; i++) sums[p] += (ulong)((residual[i] << 1) ^ (residual[i] >> 63));
            }

            long best = long.MaxValue;
            partitionOrder = 0;
            parameters = Array.Empty<int>();
            for (int po = top; po >= 0; po--)
            {
                int count = 1 << po;
                int[] ks = new int[count];
                long total = 6;
                for (int p = 0; p < count; p++)
                {
                    long samples = (n >> po) - (p == 0 ? order : 0), partBest = long.MaxValue;
                    int mean = sums[p] > (ulong)samples ? BitOperations.Log2(sums[p] / (ulong)samples) : 0;
                    for (int k = Math.Max(0, mean - 1); k <= Math.Min(30, mean + 1); k++)
                    {
                        long cost = samples * (k + 1) + (long)(sums[p] >> k);
                        if (cost < partBest) (partBest, ks[p]) = (cost, k);
                    }
                    total += partBest + 5;
                }
                if (total < best) (best, partitionOrder, parameters) = (total, po, ks);
                for (int p = 0; p < count / 2; p++) sums[p] = sums[2 * p] + sums[2 * p + 1];
            }
            return best;
        }

        /// <summary>
        /// Big-endian bit writer into a growing byte array.
        /// </summary>
        private sealed class BitWriter
        {
            private byte[] buf = new byte[256];
            private int count, bits;
            private ulong acc; // the low 'bits' bits are not yet stored

            public ReadOnlySpan<byte> Bytes => buf.AsSpan(0, count);
            public long Length => count * 8L + bits;

            /// <summary>Writes the low n (0 to 56) bits of v.</summary>
            public void Write(ulong v, int n)
            {
                if (n == 0) return;
                acc = (acc << n) | (v & (ulong.MaxValue >> (64 - n)));
                for (bits += n; bits >= 8; bits -= 8)
                {
                    if (count == buf.Length) Array.Resize(ref buf, count * 2);
                    buf[count++] = (byte)(acc >> (bits - 8));
                }
            }

            public void WriteUnary(ulong zeros)
            {
                for (; zeros >= 32; zeros -= 32) Write(0, 32);
                Write(1, (int)zeros + 1);
            }

            public void Append(BitWriter other)
            {
                for (int i = 0; i < other.count; i++) Write(other.buf[i], 8);
                Write(other.acc, other.bits);
            }
        }
    }
}
