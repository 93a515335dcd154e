namespace PelreRel.Models
{
    /// <summary>
    /// The 16-byte body of a WAV "fmt " chunk for integer PCM, in the order it is written.
    /// </summary>
    public class WaveFormatModel
    {
        public ushort wFormatTag = 1;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;

        public WaveFormatModel(int sampleRate, int bitsPerSample, int channels)
        {
            nChannels = (ushort)channels;
            nSamplesPerSec = (uint)sampleRate;
            wBitsPerSample = (ushort)bitsPerSample;
            nBlockAlign = (ushort)(channels * ((bitsPerSample + 7) / 8));
            nAvgBytesPerSec = nSamplesPerSec * nBlockAlign;
        }
    }
}
