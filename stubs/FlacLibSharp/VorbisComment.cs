// Stand-in for the FlacLibSharp library (not served by NuGet): only the members FlacService.cs calls.
// The VORBIS_COMMENT metadata block: vendor string and NAME=value fields (UTF-8, little-endian lengths).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FlacLibSharp
{
    /// <summary>
    /// Fields in file order; names match without regard to case.
    /// </summary>
    public class VorbisComment : MetadataBlock, IEnumerable<KeyValuePair<string, VorbisCommentValues>>
    {
        private readonly List<KeyValuePair<string, VorbisCommentValues>> fields = new List<KeyValuePair<string, VorbisCommentValues>>();
        private string vendor = "PelreRel";

        public VorbisComment() : base(4, Array.Empty<byte>())
        {
        }

        internal VorbisComment(byte[] data) : this()
        {
            var reader = new BinaryReader(new MemoryStream(data));
            vendor = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
            for (uint i = reader.ReadUInt32(); i > 0; i--)
            {
                string field = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
                int equals = field.IndexOf('=');
                if (equals > 0) Get(field.Substring(0, equals)).Items.Add(field.Substring(equals + 1));
            }
        }

        public VorbisCommentValues Album => Get("ALBUM");
        public VorbisCommentValues Artist => Get("ARTIST");
        public VorbisCommentValues Date => Get("DATE");
        public VorbisCommentValues Genre => Get("GENRE");
        public VorbisCommentValues Title => Get("TITLE");
        public VorbisCommentValues TrackNumber => Get("TRACKNUMBER");

        public bool ContainsField(string key) => Get(key).Items.Count > 0;

        /// <summary>
        /// Makes value the field's only value.
        /// </summary>
        public void Replace(string key, string value) => Get(key).Value = value;

        /// <summary>
        /// Adds value to the field's values.
        /// </summary>
        public void Add(string key, string value) => Get(key).Items.Add(value);

        public IEnumerator<KeyValuePair<string, VorbisCommentValues>> GetEnumerator() => fields.Where(f => f.Value.Items.Count > 0).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// The field's values; a field not yet present is created empty.
        /// </summary>
        private VorbisCommentValues Get(string key)
        {
            foreach (var field in fields)
            {
                if (string.Equals(field.Key, key, StringComparison.OrdinalIgnoreCase)) return field.Value;
            }
            var values = new VorbisCommentValues();
            fields.Add(new KeyValuePair<string, VorbisCommentValues>(key, values));
            return values;
        }

        internal override byte[] GetData()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            byte[] text = Encoding.UTF8.GetBytes(vendor);
            var entries = fields.SelectMany(f => f.Value.Items.Select(v => Encoding.UTF8.GetBytes(f.Key + "=" + v))).ToList();
            writer.Write(text.Length);
            writer.Write(text);
            writer.Write(entries.Count);
            foreach (byte[] entry in entries)
            {
                writer.Write(entry.Length);
                writer.Write(entry);
            }
            return stream.ToArray();
        }
    }

    /// <summary>
    /// The values of one field.
    /// </summary>
    public class VorbisCommentValues
    {
        internal readonly List<string> Items = new List<string>();

        /// <summary>
        /// The first value ("" when none); setting it makes it the only value.
        /// </summary>
        public string Value
        {
            get => Items.Count > 0 ? Items[0] : "";
            set
            {
                Items.Clear();
                Items.Add(value);
            }
        }

        public override string ToString() => Value;
    }
}
