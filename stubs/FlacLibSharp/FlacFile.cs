// Stand-in for the FlacLibSharp library (not served by NuGet): only the members FlacService.cs calls.
// Reads a FLAC file's metadata blocks and saves them back, keeping the audio frames as they are.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace FlacLibSharp
{
    /// <summary>
    /// One metadata block; blocks other than Vorbis comments are kept as raw bytes.
    /// </summary>
    public class MetadataBlock
    {
        internal MetadataBlock(int type, byte[] data)
        {
            Type = type;
            Data = data;
        }

        internal int Type { get; }
        internal byte[] Data { get; }

        internal virtual byte[] GetData() => Data;
    }

    public class FlacFile : IDisposable
    {
        private readonly string path;
        private long audioStart; // offset of the first frame in the file

        public FlacFile(string path)
        {
            this.path = path;
            using var stream = File.OpenRead(path);
            var header = new byte[4];
            stream.ReadExactly(header);
            if (header[0] != 'f' || header[1] != 'L' || header[2] != 'a' || header[3] != 'C') throw new InvalidDataException("Not a FLAC file");
            bool last = false;
            while (!last)
            {
                stream.ReadExactly(header);
                last = (header[0] & 0x80) != 0;
                int type = header[0] & 0x7F;
                var data = new byte[(header[1] << 16) | (header[2] << 8) | header[3]];
                stream.ReadExactly(data);
                Metadata.Add(type == 4 ? new VorbisComment(data) : new MetadataBlock(type, data));
            }
            audioStart = stream.Position;
        }

        public List<MetadataBlock> Metadata { get; } = new List<MetadataBlock>();

        /// <summary>
        /// The first Vorbis comment block, or null.
        /// </summary>
        public VorbisComment VorbisComment => Metadata.OfType<VorbisComment>().FirstOrDefault();

        /// <summary>
        /// Rewrites the file with the current metadata blocks.
        /// </summary>
        public void Save()
        {
            string temp = path + ".saving";
            long start;
            using (var source = File.OpenRead(path))
            using (var target = File.Create(temp))
            {
                target.Write("fLaC"u8);
                for (int i = 0; i < Metadata.Count; i++)
                {
                    byte[] data = Metadata[i].GetData();
                    target.WriteByte((byte)((i == Metadata.Count - 1 ? 0x80 : 0) | Metadata[i].Type));
                    target.Write(new[] { (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length });
                    target.Write(data);
                }
                start = target.Position;
                source.Position = audioStart;
                source.CopyTo(target);
            }
            File.Move(temp, path, true);
            audioStart = start;
        }

        public void Dispose()
        {
        }
    }
}
