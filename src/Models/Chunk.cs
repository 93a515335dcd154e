using System;
using System.IO;
using System.Text;

namespace PelreRel.Models
{
    /// <summary>
    /// Represents the serializable form of a block of data written to a Microsoft RIFF file.
    /// </summary>
    /// <remarks>
    /// <para>In widely-used multiplexed RIFF file formats, the file is built up by a collection of chunks.
    /// Each chunk consists of an ASCII signature, a length, and the data that has been encoded. Using this class,
    /// the Chunk is this serializable form. It has three components - </para>
    /// <para>Four bytes of ASCII format chunk signature.</para>
    /// <para>A 4-byte unsigned long integer containing the size of the chunk.</para>
    /// <para>A stream of bytes containing data.</para>
    /// </remarks>
    public class Chunk : IDisposable
    {
        /// <summary>
        /// Gets or sets the chunk signature.
        /// </summary>
        /// <value>The chunk signature - by definition, a four character ASCII string.</value>
        public string signature;
        /// <summary>
        /// Gets or sets the length of the chunk.
        /// </summary>
        /// <value>The chunk length, an integer.</value>
        public int len;
        /// <summary>
        /// Gets or sets the chunk data.
        /// </summary>
        /// <value>The raw data in the RIFF file.</value>
        public byte[] data;
        /// <summary>
        /// The position in the file that the chunk was unserialized.
        /// </summary>
        public long position;

        /// <summary>
        /// The number of bytes to align to
        /// </summary>
        public int alignment;

        public Chunk()
        {
            signature = "";
            len = 0;
            data = null;
            position = 0;
            alignment = 0;
        }

        /// <summary>
        /// Shares the data array with the source rather than copying it, and leaves alignment at
        /// zero.
        /// </summary>
        public Chunk(Chunk source)
        {
            this.signature = source.signature;
            this.len = source.len;
            this.data = source.data;
            this.position = source.position;
        }

        /// <summary>
        /// Length always comes from the byte array, so a null array throws here.
        /// </summary>
        public Chunk(long pos, string sign, byte[] bytes)
        {
            signature = sign;
            len = bytes.Length;
            data = bytes;
            position = pos;
        }

        /// <summary>
        /// Pads data with zero bytes up to a multiple of the alignment. An argument of zero keeps
        /// the stored alignment. Alignments 3 and 6 are treated as 2, so a 7-byte chunk with
        /// alignment 6 becomes 8 bytes; with alignment 4 it becomes 8 as well, and an 8-byte chunk
        /// is left alone.
        /// </summary>
        public virtual void Align(int newAlignment = 0)
        {
            alignment = newAlignment > 0 ? newAlignment : alignment;
            int align = alignment;
            // Any other value is used as the divisor as is; zero or less means no padding.
            if (alignment == 3 || alignment == 6)
            {
                align = 2;
            }

            if (align > 0 && (len % align) > 0)
            {
                int add_size = (align - (len % align));

                // A new array is built, so a chunk sharing data through the copy constructor keeps
                // its unpadded bytes.
                byte[] tmp = new byte[len + add_size];

                for (int i = 0; i < len; i++)
                {
                    tmp[i] = data[i];
                }
                for (int i = 0; i < add_size; i++)
                {
                    tmp[len + i] = 0;
                }
                data = tmp;
                // len is updated to include the padding, so Save writes the padded size as the
                // chunk length.
                len = data.Length;
            }
        }

        /// <summary>
        /// If the chunk is a text chunk, get the inner text.
        /// </summary>
        /// <value>The text.</value>
        public string InnerText
        {
            get
            {
                // Reads bytes as single characters up to the first zero byte or len, whichever
                // comes first.
                if (len == 0) return "";
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < len; i++)
                {
                    if (data[i] == 0) break;
                    sb.Append(Convert.ToChar(data[i]).ToString());
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// This procedure Writes the chunk and it data to the provided BinaryWriter.
        /// </summary>
        /// <param name="writer">The BinaryWriter to which the derived chunk class should write data.</param>
        public virtual bool Save(BinaryWriter writer)
        {
            // Returns false only when writing throws. A signature that is not exactly four
            // characters is logged, nothing is written, and the method still returns true.
            try
            {
                //write the chunk signature
                if (signature.Length == 4)
                {
                    StringBuilder sb = new StringBuilder(signature);
                    for (int i = 0; i < 4; i++)
                    {
                        // Convert.ToByte throws for characters above 255, which lands in the catch
                        // below.
                        writer.Write(Convert.ToByte(sb[i]));
                    }

                    //write the length
                    writer.Write(len);

                    //now write the raw data
                    writer.Write(data);
                }
                else
                {
                    Assistant.Log(String.Format("*** Error: Chunk.Save:\tChunk length={0} error.",signature.Length));
                }
            }
            catch (Exception ex)
            {
                Assistant.Log("*** Error: Chunk.Save:\tCouldn't save chunk " + signature + " - " + ex.Message);
                return false;
            }
            return true;
        }

        public void Dispose()
        {
        }
    }
}
