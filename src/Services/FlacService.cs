/*
 * Converts audio between FLAC and WAV and edits the Vorbis comment tags of FLAC files.
 * ConvertFlac2Wave decodes FLAC with CSCore and writes a RIFF/WAVE file by hand: header with
 * placeholder sizes, then PCM data, an iXML chunk, and finally the patched sizes. ConvertWave2Flac
 * encodes with the CUETools FLAKE encoder and then gives the new file to FLACVorbisCommentWriter.
 * That writer must be opened with Open or Create before tags are set or written; it keeps one
 * value per tag type, fills them from the file and from a Field/Value DataTable, and Write applies
 * them to a temporary copy that then replaces the file. Failures are logged through
 * Assistant.LogToFile and returned as false rather than thrown.
 */
using System;
using CSCore;
using System.IO;
using CUETools.Codecs;
using CUETools.Codecs.FLAKE;
using PelreRel.Models;
using System.Data;
using FlacLibSharp;
using System.Collections.Generic;

namespace PelreRel.Services
{
    /// <summary>
    /// FLAC/WAV conversion service
    /// </summary>
    public class FlacService
    {
        /// <summary>
        /// Shared instance; its only instance field is compressionLevel, so one object can serve
        /// every caller.
        /// </summary>
        public static FlacService Instance = new FlacService();
        /// <summary>
        /// Set only when writing tags after an encode fails; nothing in this class resets it, so a
        /// later successful call leaves an older message in place.
        /// </summary>
        public static string LastError = "";
        /// <summary>
        /// Copied into FlakeWriter.CompressionLevel on every encode; no member here changes it.
        /// </summary>
        private int compressionLevel = 8;

        public FlacService() { }

        /// <summary>
        /// Convert flac file to wav
        /// </summary>
        /// <param name="flacFileName"></param>
        /// <param name="ixml">IXML object</param>
        /// <param name="outputFileName"></param>
        /// <returns></returns>
        public bool ConvertFlac2Wave(string flacFileName, iXmlChunk ixml, string outputFileName = "")
        {
            bool result = false;
            string wavFileName = outputFileName;
            // An empty outputFileName puts the output beside the input: song.flac becomes song.wav
            // in the same folder.
            if(outputFileName == "")
            {
                wavFileName = Path.ChangeExtension(flacFileName, ".wav");
            }
            try
            {
                // CSCore's FLAC decoder supplies the sample rate, bit depth and channel count that
                // the WAV header is built from.
                using (var reader = new CSCore.Codecs.FLAC.FlacFile(flacFileName))
                {
                    // All header fields written below come from this model, so the WAV keeps the
                    // FLAC's sample rate, bit depth and channel count.
                    WaveFormatModel waveFormat = new WaveFormatModel(reader.WaveFormat.SampleRate, reader.WaveFormat.BitsPerSample, reader.WaveFormat.Channels);

                    // Any existing output is removed before writing; FileMode.Create below would
                    // also truncate it.
                    if (File.Exists(wavFileName))
                    {
                        File.Delete(wavFileName);
                    }

                    if (File.Exists(wavFileName))
                    {
                        File.Delete(wavFileName);
                    }

                    using (BinaryWriter writer = new BinaryWriter(File.Open(wavFileName, FileMode.Create)))
                    {
                        int read;
                        // Holds the fmt chunk body length (16) for the header, then is reused as
                        // the running count of audio bytes.
                        uint iDataSize = 16;
                        // 16 bytes: the RIFF tag, a zero placeholder for the RIFF size, the WAVE
                        // tag and the fmt chunk tag; the placeholder is patched once the final
                        // length is known.
                        byte[] bufStart = System.Text.Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVEfmt ");
                        // The data chunk tag followed by a zero size placeholder, overwritten
                        // after all audio has been copied.
                        byte[] bufData = System.Text.Encoding.ASCII.GetBytes("data\0\0\0\0");

                        // The header must be written in exactly this order, because the later
                        // seeks to offsets 4 and 40 depend on this layout.
                        writer.Write(bufStart);
                        writer.Write(iDataSize);
                        writer.Write(waveFormat.wFormatTag);
                        writer.Write(waveFormat.nChannels);
                        writer.Write(waveFormat.nSamplesPerSec);
                        writer.Write(waveFormat.nAvgBytesPerSec);
                        writer.Write(waveFormat.nBlockAlign);
                        writer.Write(waveFormat.wBitsPerSample);
                        writer.Write(bufData);

                        // From here on it counts only PCM bytes, and that total becomes the data
                        // chunk size.
                        iDataSize = 0;
                        byte[] buffer = new byte[4096];
                        // Decoding to samples and back to a wave source at the FLAC's own bit
                        // depth gives PCM bytes that match the header just written.
                        using (IWaveSource convertSource = reader.ToSampleSource().ToWaveSource(reader.WaveFormat.BitsPerSample))
                        {
                            // Copies in 4096-byte blocks until the source returns 0; the last
                            // block may be shorter, so only the bytes actually read are written
                            // and counted.
                            while ((read = convertSource.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // A uint matches the 32-bit size fields of the RIFF header.
                                iDataSize += (uint)read;
                                writer.Write(buffer, 0, read);
                            }
                        }
                        // RIFF chunks start on even offsets, so an odd data length gets one zero
                        // byte after it. For example, 24-bit mono (3 bytes per frame) with 1001
                        // frames gives 3003 bytes and one pad byte. The pad byte is not added to
                        // iDataSize.
                        if (iDataSize % 2 == 1)
                        {
                            //optional pad byte for alignment
                            byte bPad = 0;
                            writer.Write(bPad);
                        }

                        // Block align rounded up to an even number: 3 becomes 4, while 4 or 6 stay
                        // unchanged.
                        int alignmentPadding = (waveFormat.nBlockAlign % 2 != 0) ? waveFormat.nBlockAlign + 1 : waveFormat.nBlockAlign;

                        // ixml must not be null; a null here throws inside the try, and the method
                        // returns false.
                        ixml.alignment = alignmentPadding;
                        // iXML chunk may not be aligned and need correction
                        ixml.Align(0);
                        // The iXML chunk follows the audio data. It must be written before the
                        // sizes are patched so that the RIFF size includes it.
                        ixml.Save(writer);

                        // Pushes pending bytes to the file before seeking, so the end position
                        // reflects everything written.
                        writer.Flush();

                        //Write the file size to the header
                        uint iFileSize = (uint)writer.Seek(0, SeekOrigin.End);
                        //Filesize-8
                        writer.Seek(4, SeekOrigin.Begin);
                        // The RIFF size excludes the RIFF tag and the size field itself: a
                        // 100-byte file stores 92 here. Seeking to the end returns the stream
                        // length, which is the file size.
                        writer.Write(iFileSize - 8);

                        //DataSize
                        writer.Seek(40, SeekOrigin.Begin);
                        // Offset 40 is 12 bytes of RIFF header, 8 of fmt chunk header, the 16-byte
                        // fmt body declared above and the 4-byte data tag. The value written
                        // excludes the pad byte.
                        writer.Write(iDataSize);

                        result = true;
                    }
                }
            } catch(Exception e)
            {
                // Any exception (missing input, decode error, locked output, null ixml) is logged
                // and reported as false; output written before the failure is left on disk.
                result = false;
                Assistant.LogToFile(e.ToString());
            }

            return result;
        }

        /// <summary>
        /// Convert wave to flac
        /// </summary>
        /// <param name="wavFileName">Input wav file</param>
        /// <param name="details">File info table</param>
        /// <param name="outputFileName">Output fie name. Defaul - will change .wav to .flac</param>
        /// <returns></returns>
        public bool ConvertWave2Flac(string wavFileName, DataTable details, string outputFileName = "")
        {
            bool result = false;
            string flacFileName = outputFileName;

            // An empty outputFileName puts the FLAC beside the input: take.wav becomes take.flac.
            if (outputFileName == "")
            {
                flacFileName = Path.ChangeExtension(wavFileName, ".flac");
            }

            try
            {
                // The reader's PCM format is passed to the encoder, so the FLAC keeps the input's
                // sample rate, bit depth and channels. Both objects are disposed before tagging,
                // so the encoded file is closed when it is reopened below.
                using (var src = new CUETools.Codecs.WAVReader(wavFileName, null))
                    using (var dst = new CUETools.Codecs.FLAKE.FlakeWriter(flacFileName, null, src.PCM))
                    {
                        // Must be set before the first Write call on the encoder so every frame
                        // uses this level.
                        dst.CompressionLevel = compressionLevel;
                        // One buffer of 0x10000 is reused for every read; the loop ends when Read
                        // returns 0.
                        AudioBuffer buff = new CUETools.Codecs.AudioBuffer(src, 0x10000);
                        while (src.Read(buff, -1) != 0)
                            dst.Write(buff);
                    }

                // Now write files parameters
                using (FLACVorbisCommentWriter flacWriter = new FLACVorbisCommentWriter())
                {
                    // If the new file cannot be opened for tagging, tagging is skipped and the
                    // method still returns true.
                    if (flacWriter.Open(flacFileName))
                    {
                        // Maps the Field/Value rows onto tag types; Write then applies the
                        // non-empty ones to the file.
                        flacWriter.FillFromDetails(details);

                        if (flacWriter.Write() == false)
                        {
                            // Only this failure sets LastError; the other failures are only
                            // written to the log.
                            LastError = "Couldn't write FLAC Ogg Vorbis comments";
                            // Returning from inside the using block still disposes the tag writer.
                            return false;
                        }
                    }
                }


                result = true;
            }
            catch (Exception e)
            {
                // Encoder and tagging exceptions are logged and reported as false.
                result = false;
                Assistant.LogToFile(e.ToString());

            }
            return result;
        }
    }

    /// <summary>
    /// A class to handle FLAC Ogg Vorbis comments.
    /// </summary>
    public class FLACVorbisCommentWriter : IDisposable
    {
        private const int READ_SIZE = 0x30000;	// Read size from file.
        /// <summary>
        /// Set only by a successful Open or Create; Write uses it both as the source to copy and as
        /// the destination to replace.
        /// </summary>
        private string fileName;
        public string FileName { get { return fileName; } }
        /// <summary>
        /// Used only as the label in the FillFromDetails error message.
        /// </summary>
        private const string className = "FlacWriter";
        /// <summary>
        /// True when the opened file already had a Vorbis comment block.
        /// </summary>
        private bool exists = false;
        /// <summary>
        /// Guards GetFlacParameter, SetFlacParameter and Write. A successful Open or Create sets
        /// it, and Clear resets it.
        /// </summary>
        private bool open = false;
        /// <summary>
        /// A bit mask built by OR-ing the enum value of every tag read or set; Clear leaves it
        /// untouched.
        /// </summary>
        private ulong fields;
        public ulong Fields { get { return fields; } }
        /// <summary>
        /// Holds at most one value per tag type; a later read or set overwrites the earlier value.
        /// </summary>
        private Dictionary<FlacVorbisCommentParameterType, string> flacTags = new Dictionary<FlacVorbisCommentParameterType, string>(); // all FLAC tags read from file
        /// <summary>
        /// Keys are lower-case column names with underscores; GetFlacParameterType normalises its
        /// input to this form before the lookup. CheckFieldInList lists the same keys, so the two
        /// must be changed together.
        /// </summary>
        private static Dictionary<string, FlacVorbisCommentParameterType> db2flaccolumns = new Dictionary<string, FlacVorbisCommentParameterType>
        {
            { "cd_title", FlacVorbisCommentParameterType.ALBUM },
            { "artist", FlacVorbisCommentParameterType.ARTIST },
            { "description", FlacVorbisCommentParameterType.DESCRIPTION },
            { "original_date", FlacVorbisCommentParameterType.DATE },
            { "originator", FlacVorbisCommentParameterType.CONTACT },
            { "comments", FlacVorbisCommentParameterType.COMMENT },
            { "location", FlacVorbisCommentParameterType.LOCATION },
            { "publisher", FlacVorbisCommentParameterType.PUBLISHER },
            { "track_title", FlacVorbisCommentParameterType.TITLE },
            { "composer", FlacVorbisCommentParameterType.COMPOSER },
            { "designer", FlacVorbisCommentParameterType.DESIGNER },
            { "genre", FlacVorbisCommentParameterType.GENRE },
            { "episode", FlacVorbisCommentParameterType.VERSION },
            { "copyright", FlacVorbisCommentParameterType.COPYRIGHT },
            { "manufacturer", FlacVorbisCommentParameterType.ORGANIZATION },
            { "notes", FlacVorbisCommentParameterType.LICENSE },
            { "unique_id", FlacVorbisCommentParameterType.ISRC },
            { "cue_number", FlacVorbisCommentParameterType.TRACKNUMBER },
        };
        /// <summary>
        /// Static, so the temporary folder is worked out once and shared by all instances.
        /// </summary>
        private static string _TempPath = ""; // Temporary path for temporary files

        public FLACVorbisCommentWriter()
        {
            Clear();
        }

        /// <summary>
        /// Clear all content. Call Clear() before all
        /// </summary>
        public void Clear()
        {
            // Open and Create call this first, so reusing an instance discards the tags of the
            // previous file; the fields mask is kept.
            fileName = "";
            exists = false;
            open = false;
            flacTags.Clear();
        }

        /// <summary>
        /// Close file
        /// </summary>
        public void Close()
        {
            // Only in-memory state is reset; Open and Write do not hold the file open between
            // calls, so there is nothing else to release.
            Clear();
        }

        /// <summary>
        /// Get temporary file name. Do NOT create file, just not existed file name!
        /// </summary>
        /// <returns>Full temp file name with uniq (GUID) file name</returns>
        public string GetTempFileName()
        {
            // The folder is worked out on the first call only; later calls reuse _TempPath.
            if (_TempPath.Length == 0)
            {
                // Get Temp path and delete all temp files there
                string tempFileName = System.IO.Path.GetTempFileName();
                try
                {
                    // Path.GetTempFileName creates an empty file to reserve the name. Only that
                    // one file is deleted, because just its folder is needed.
                    File.Delete(tempFileName);
                }
                catch (Exception)
                {
                    Assistant.LogToFile("*** Error FlacWriter: Couldn't delete temp. file  " + tempFileName);
                }
                _TempPath = System.IO.Path.GetDirectoryName(tempFileName);
                // Ensures a trailing separator so the subfolder name is added as its own path
                // segment.
                if (!_TempPath.EndsWith(Path.DirectorySeparatorChar.ToString())) _TempPath += Path.DirectorySeparatorChar;
                // Temporary files go into a fixed subfolder of the system temp folder.
                _TempPath += "BraleViaManaher.Temp" + Path.DirectorySeparatorChar;
                if (!Directory.Exists(_TempPath))
                {
                    try
                    {
                        // A failure to create the folder is only logged. The path is still
                        // returned, so a later copy into it fails in the caller.
                        Directory.CreateDirectory(_TempPath);
                    }
                    catch (Exception)
                    {
                        Assistant.LogToFile("*** Error FlacWriter: Can't create temporary folder " + _TempPath);
                    }
                }
            }
            // A new GUID on each call keeps names distinct, and no file is created here. Write
            // changes the .tmp extension to .flac.
            return _TempPath + Guid.NewGuid().ToString() + ".tmp";
        }
        /// <summary>
        /// Check input table field for support
        /// </summary>
        /// <param name="fieldName">Field from DB table TRACK_INFO</param>
        /// <returns></returns>
        public static bool CheckFieldInList(string fieldName)
        {
            bool result = false;

            // Lower-casing and then replacing spaces means both 'Track Title' and 'TRACK_TITLE'
            // become track_title and are accepted.
            string fieldToCheck = fieldName.ToLower().Replace(" ", "_");
            switch (fieldToCheck)
            {
                // This list matches the keys of db2flaccolumns, so true here means
                // GetFlacParameterType finds a mapped tag.
                case "cd_title":
                case "artist":
                case "description":
                case "original_date":
                case "originator":
                case "comments":
                case "location":
                case "publisher":
                case "track_title":
                case "composer":
                case "designer":
                case "genre":
                case "episode":
                case "copyright":
                case "manufacturer":
                case "notes":
                case "unique_id":
                case "cue_number":
                    result = true;
                    break;
                default:
                    break;
            }

            return result;
        }

        /// <summary>
        /// Get field TPE code (ORGANIZATION, ARTIST ...)
        /// </summary>
        /// <param name="columnName">Coumn name to convert to TPE value</param>
        /// <returns>TPE value</returns>
        public static ulong GetFlacParameterType(string columnName)
        {
            FlacVorbisCommentParameterType tagType = FlacVorbisCommentParameterType.NONE;
            // Same normalisation as CheckFieldInList with the steps in the other order; the result
            // is the same because lower-casing does not affect spaces.
            string column = columnName.Replace(" ", "_").ToLower();

            // Unknown columns return NONE cast to ulong.
            if (!db2flaccolumns.ContainsKey(column))
            {
                return (ulong)tagType;
            }

            // Example: 'Cue Number' becomes cue_number and maps to TRACKNUMBER.
            tagType = db2flaccolumns[column];

            // Returned as ulong so FillFromDetails can OR it straight into the fields mask.
            return (ulong)tagType;
        }

        /// <summary>
        /// Get Flac Vorbis comment string value
        /// </summary>
        /// <param name="type">Value type</param>
        /// <returns>Comment string</returns>

        public string GetFlacParameter(FlacVorbisCommentParameterType type)
        {
            string result = "";

            // Reading before Open or Create logs an error and returns an empty string, the same
            // result as a missing tag.
            if (!open)
            {
                Assistant.LogToFile("*** Error: FlacWriter: try to get Flac Vorbis comment field for not opened file");
                return (result);
            }


            if (flacTags.ContainsKey(type))
            {
                return (flacTags[type]);
            }

            return ("");
        }


        /// <summary>
        /// Set Flac Vorbis comment string value
        /// </summary>
        /// <param name="type">Value type</param>
        /// <param name="value">Value</param>
        public bool SetFlacParameter(FlacVorbisCommentParameterType type, string value)
        {
            // Setting a tag before Open or Create is refused, so tags cannot be staged without a
            // target file.
            if (!open)
            {
                Assistant.LogToFile("*** Error: FlacWriter: try to set FLAC OggVorbis comment field for not opened file");
                return false;
            }

            // This sets the tag type's own enum value as the bit, as Open does.
            fields |= (ulong)type;  // set flag that field was setted

            // Replaces any value read from the file or set earlier, so the last call wins.
            if (flacTags.ContainsKey(type))
            {
                flacTags[type] = value;
            }
            else
            {
                flacTags.Add(type, value);
            }

            return true;
        }

        /// <summary>
        /// Create new FLAC file
        /// </summary>
        /// <param name="fName">file name</param>
        /// <returns>false if can't be created/new</returns>
        public bool Create(string fName)
        {
            // Create only records the name and writes nothing. Write starts by copying fileName,
            // so the file must exist by the time Write runs.
            Clear();

            // Only the .flac extension is checked; the file content is not examined.
            if (Path.GetExtension(fName).ToLower() != ".flac")
            {
                return (false);
            }

            open = true;
            fileName = fName;

            return true;
        }

        /// <summary>
        /// Open and read selected Flac file
        /// </summary>
        /// <param name="fName">File name</param>
        /// <returns>false if file is not Flac or couldn't be read</returns>
        public bool Open(string fName)
        {
            Clear();

            // A wrong extension fails without logging.
            if (Path.GetExtension(fName).ToLower() != ".flac")
            {
                return false;
            }

            try
            {
                // FlacLibSharp parses the metadata, and the file is closed when this block ends,
                // so nothing stays locked after Open.
                using (FlacFile flacFile = new FlacFile(fName))
                {
                    VorbisComment vorbisCommentBlock = flacFile.VorbisComment;
                    // A file without a Vorbis comment block still opens successfully with no tags;
                    // Write adds a block later.
                    if (vorbisCommentBlock != null)
                    {
                        exists = true;
                        // read fields
                        foreach (KeyValuePair<string, VorbisCommentValues> pair in vorbisCommentBlock)
                        {
                            // Keys are matched without regard to case through ToUpper. DESIGNER
                            // has no case here, so it is never read from a file, and unrecognised
                            // keys are dropped.
                            switch (pair.Key.ToUpper())
                            {
                                // Each branch stores the text and sets that tag's bit in fields; a
                                // repeated key overwrites the earlier value.
                                case "ALBUM":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.ALBUM))
                                    {
                                        flacTags[FlacVorbisCommentParameterType.ALBUM] = pair.Value.ToString();
                                    }
                                    else
                                    {
                                        flacTags.Add(FlacVorbisCommentParameterType.ALBUM, pair.Value.ToString());
                                    }
                                    fields |= (ulong)FlacVorbisCommentParameterType.ALBUM;
                                    break;

                                case "ARTIST":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.ARTIST))
                                    {
                                        flacTags[FlacVorbisCommentParameterType.ARTIST] = pair.Value.ToString();
                                    }
                                    else
                                    {
                                        flacTags.Add(FlacVorbisCommentParameterType.ARTIST, pair.Value.ToString());
                                    }
                                    fields |= (ulong)FlacVorbisCommentParameterType.ARTIST;
                                    break;

                                case "COMMENT":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.COMMENT))
                                    {
                                        flacTags[FlacVorbisCommentParameterType.COMMENT] = pair.Value.ToString();
                                    }
                                    else
                                    {
                                        flacTags.Add(FlacVorbisCommentParameterType.COMMENT, pair.Value.ToString());
                                    }
                                    fields |= (ulong)FlacVorbisCommentParameterType.COMMENT;
                                    break;

                                case "COMPOSER":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.COMPOSER))
                                    {
                                        flacTags[FlacVorbisCommentParameterType.COMPOSER] = pair.Value.ToString();
                                    }
                                    else
                                    {
                                        flacTags.Add(FlacVorbisCommentParameterType.COMPOSER, pair.Value.ToString());
                                    }
                                    fields |= (ulong)FlacVorbisCommentParameterType.COMPOSER;
                                    break;

                                case "CONTACT":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.CONTACT))
                                    {
                                        flacTags[FlacVorbisCommentParameterType.CONTACT] = pair.Value.ToString();
                                    }
                                    else
                                    {
                                        flacTags.Add(FlacVorbisCommentParameterType.CONTACT, pair.Value.ToString());
                                    }
                                    fields |= (ulong)FlacVorbisCommentParameterType.CONTACT;
                                    break;

                                case "COPYRIGHT":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.COPYRIGHT))
                                    {
                                        flacTags[FlacVorbisCommentParameterType.COPYRIGHT] = pair.Value.ToString();
                                    }
                                    else
                                    {
                                        flacTags.Add(FlacVorbisCommentParameterType.COPYRIGHT, pair.Value.ToString());
                                    }
                                    fields |= (ulong)FlacVorbisCommentParameterType.COPYRIGHT;
                                    break;

                                case "DATE":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.DATE))
                                    {
                                        flacTags[FlacVorbisCommentParameterType.DATE] = pair.Value.ToString();
                                    }
                                    else
                                    {
                                        flacTags.Add(FlacVorbisCommentParameterType.DATE, pair.Value.ToString());
                                    }
                                    fields |= (ulong)FlacVorbisCommentParameterType.DATE;
                                    break;

                                case "DESCRIPTION":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.DESCRIPTION))
                                    {
                                        flacTags[FlacVorbisCommentParameterType.DESCRIPTION] = pair.Value.ToString();
                                    }
                                    else
                                    {
                                        flacTags.Add(FlacVorbisCommentParameterType.DESCRIPTION, pair.Value.ToString());
                                    }
                                    fields |= (ulong)FlacVorbisCommentParameterType.DESCRIPTION;
                                    break;

                                case "GENRE":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.GENRE))
                                    {
                                        flacTags[FlacVorbisCommentParameterType.GENRE] = pair.Value.ToString();
                                    }
                                    else
                                    {
                                        flacTags.Add(FlacVorbisCommentParameterType.GENRE, pair.Value.ToString());
                                    }
                                    fields |= (ulong)FlacVorbisCommentParameterType.GENRE;
                                    break;

                                case "ISRC":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.ISRC))
                                    {
                                        flacTags[FlacVorbisCommentParameterType.ISRC] = pair.Value.ToString();
                                    }
                                    else
                                    {
                                        flacTags.Add(FlacVorbisCommentParameterType.ISRC, pair.Value.ToString());
                                    }
                                    fields |= (ulong)FlacVorbisCommentParameterType.ISRC;
                                    break;

                                case "LICENSE":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.LICENSE))
                                    {
                                        flacTags[FlacVorbisCommentParameterType.LICENSE] = pair.Value.ToString();
                                    }
                                    else
                                    {
                                        flacTags.Add(FlacVorbisCommentParameterType.LICENSE, pair.Value.ToString());
                                    }
                                    fields |= (ulong)FlacVorbisCommentParameterType.LICENSE;
                                    break;

                                case "LOCATION":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.LOCATION))
                                    {
                                        flacTags[FlacVorbisCommentParameterType.LOCATION] = pair.Value.ToString();
                                    }
                                    else
                                    {
                                        flacTags.Add(FlacVorbisCommentParameterType.LOCATION, pair.Value.ToString());
                                    }
                                    fields |= (ulong)FlacVorbisCommentParameterType.LOCATION;
                                    break;

                                case "ORGANIZATION":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.ORGANIZATION))
                                    {
                                        flacTags[FlacVorbisCommentParameterType.ORGANIZATION] = pair.Value.ToString();
                                    }
                                    else
                                    {
                                        flacTags.Add(FlacVorbisCommentParameterType.ORGANIZATION, pair.Value.ToString());
                                    }
                                    fields |= (ulong)FlacVorbisCommentParameterType.ORGANIZATION;
                                    break;

                                case "PUBLISHER":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.PUBLISHER))
                                    {
                                        flacTags[FlacVorbisCommentParameterType.PUBLISHER] = pair.Value.ToString();
                                    }
                                    else
                                    {
                                        flacTags.Add(FlacVorbisCommentParameterType.PUBLISHER, pair.Value.ToString());
                                    }
                                    fields |= (ulong)FlacVorbisCommentParameterType.PUBLISHER;
                                    break;

                                case "TITLE":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.TITLE))
                                    {
                                        flacTags[FlacVorbisCommentParameterType.TITLE] = pair.Value.ToString();
                                    }
                                    else
                                    {
                                        flacTags.Add(FlacVorbisCommentParameterType.TITLE, pair.Value.ToString());
                                    }
                                    fields |= (ulong)FlacVorbisCommentParameterType.TITLE;
                                    break;

                                case "TRACKNUMBER":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.TRACKNUMBER))
                                    {
                                        flacTags[FlacVorbisCommentParameterType.TRACKNUMBER] = pair.Value.ToString();
                                    }
                                    else
                                    {
                                        flacTags.Add(FlacVorbisCommentParameterType.TRACKNUMBER, pair.Value.ToString());
                                    }
                                    fields |= (ulong)FlacVorbisCommentParameterType.TRACKNUMBER;
                                    break;

                                case "VERSION":
                                    if (flacTags.ContainsKey(FlacVorbisCommentParameterType.VERSION))
                                    {
                                        flacTags[FlacVorbisCommentParameterType.VERSION] = pair.Value.ToString();
                                    }
                                    else
                                    {
                                        flacTags.Add(FlacVorbisCommentParameterType.VERSION, pair.Value.ToString());
                                    }
                                    fields |= (ulong)FlacVorbisCommentParameterType.VERSION;
                                    break;

                                default:
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A read failure such as a missing or damaged file returns before open is set, so
                // later Set and Write calls are refused.
                Assistant.LogToFile("*** Error FlacWriter: Couldn't read file " + fName);
                return false;
            }

            // open and fileName are set only after the whole comment block has been read.
            open = true;
            fileName = fName;

            return true;
        }


        /// <summary>
        /// Fill Flac comments from selected table data
        /// </summary>
        /// <param name="detailsTable">File details table with "Field", "Value" columns</param>
        /// <returns></returns>
        public bool FillFromDetails(DataTable detailsTable)
        {
            try
            {
                // Locks on the table object, so other code that locks the same table cannot change
                // rows during the loop.
                lock (detailsTable)
                {
                    foreach (DataRow row in detailsTable.Rows)
                    {
                        // A table without Field or Value columns throws here, and the method
                        // returns false.
                        string field = row["Field"].ToString()!;
                        string value = row["Value"].ToString()!;

                        // Empty values are skipped, so they never clear a tag already read from
                        // the file.
                        if (value == String.Empty)
                        {
                            continue;
                        }

                        // Column names are mapped through db2flaccolumns; for example, a 'Track
                        // Title' row becomes TITLE.
                        ulong fieldtype = GetFlacParameterType(field);

                        // A zero result marks a field with no tag, and that row is ignored.
                        if (fieldtype == 0)
                        {
                            continue;
                        }

                        fields |= fieldtype;

                        // The writer must already be open; otherwise SetFlacParameter fails, and
                        // filling stops at this row with the tags set so far kept.
                        if (!SetFlacParameter((FlacVorbisCommentParameterType)fieldtype, value))
                        {
                            Assistant.LogToFile(String.Format("*** Error: {0}: Couldn't set FLAC Vorbis comment parameter {1} for file {2}", className, 0, field));
                            return false;
                        }
                    }

                    //ARTIST - use DESIGNER
                    if (!(flacTags.ContainsKey(FlacVorbisCommentParameterType.ARTIST) && flacTags[FlacVorbisCommentParameterType.ARTIST] != String.Empty))
                    {
                        // When no non-empty ARTIST exists, a non-empty DESIGNER is copied into
                        // ARTIST. For example, a Designer row of 'A' with an empty Artist row
                        // gives ARTIST = 'A'. This is the only way a DESIGNER value reaches the
                        // file, because Write has no DESIGNER case.
                        if (flacTags.ContainsKey(FlacVorbisCommentParameterType.DESIGNER) && flacTags[FlacVorbisCommentParameterType.DESIGNER] != String.Empty)
                        {
                            flacTags[FlacVorbisCommentParameterType.ARTIST] = flacTags[FlacVorbisCommentParameterType.DESIGNER];
                            fields |= (ulong)FlacVorbisCommentParameterType.ARTIST;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, including a missing column, is logged and stops the fill.
                Assistant.LogToFile("*** Error: FlacWriter: Couldn't fill FLAC from details for file " + fileName);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes Vorbis comments to the file
        /// </summary>
        /// <returns>true or false</returns>
        public bool Write()
        {
            // Check for Flac
            if (Path.GetExtension(fileName).ToLower() != ".flac")
            {
                // Checked before open, so a writer with no name or a non-FLAC name fails without
                // logging.
                return false;
            }

            if (!open)
            {
                Assistant.LogToFile("*** Error: FlacWriter: try to write FLAC vorbis comments in not opened file " + fileName);
                return false;
            }

            // Try to remove read-only attribute
            try
            {
                // The read-only flag is cleared because the edited copy later replaces the
                // original through an overwriting move.
                FileInfo fi = new FileInfo(fileName);
                if (fi.IsReadOnly)
                    fi.IsReadOnly = false;
            }
            catch (Exception)
            {
                Assistant.LogToFile("*** Error: FlacWriter: Couldn't set writable attribute for file " + fileName);
                return false;
            }

            // The .tmp extension becomes .flac, so the copy keeps a FLAC name while it is edited.
            var tempFileName = Path.ChangeExtension(GetTempFileName(), ".flac");

            try
            {
                // Edits go to a copy, so the original stays unchanged until the edited file has
                // been saved in full.
                File.Copy(fileName, tempFileName);

                using (var flacFile = new FlacFile(tempFileName))
                {
                    VorbisComment vorbisCommentBlock = flacFile.VorbisComment;
                    // A file with no comment block gets a new, empty one added to its metadata.
                    if (vorbisCommentBlock == null)
                    {
                        vorbisCommentBlock = new VorbisComment();
                        flacFile.Metadata.Add(vorbisCommentBlock);
                    }

                    // Only tags present in flacTags are touched; other fields already in the file
                    // stay as they are.
                    foreach (FlacVorbisCommentParameterType tagField in flacTags.Keys)
                    {
                        string tagValue = flacTags[tagField];
                        // Empty values are skipped, so a tag cannot be cleared this way.
                        if (tagValue == "") continue;
                        switch (tagField)
                        {
                            // Tags that have a typed property on VorbisComment are set through it.
                            // The rest use Replace or Add by name, so a repeated Write updates the
                            // field instead of adding a second one.
                            case FlacVorbisCommentParameterType.ALBUM:
                                vorbisCommentBlock.Album.Value = tagValue;
                                break;

                            case FlacVorbisCommentParameterType.ARTIST:
                                vorbisCommentBlock.Artist.Value = tagValue;
                                break;

                            case FlacVorbisCommentParameterType.COMMENT:
                                if (vorbisCommentBlock.ContainsField("COMMENT")) vorbisCommentBlock.Replace("COMMENT", tagValue);
                                else vorbisCommentBlock.Add("COMMENT", tagValue);
                                break;

                            case FlacVorbisCommentParameterType.COMPOSER:
                                if (vorbisCommentBlock.ContainsField("COMPOSER")) vorbisCommentBlock.Replace("COMPOSER", tagValue);
                                else vorbisCommentBlock.Add("COMPOSER", tagValue);
                                break;

                            case FlacVorbisCommentParameterType.CONTACT:
                                if (vorbisCommentBlock.ContainsField("CONTACT")) vorbisCommentBlock.Replace("CONTACT", tagValue);
                                else vorbisCommentBlock.Add("CONTACT", tagValue);
                                break;

                            case FlacVorbisCommentParameterType.COPYRIGHT:
                                if (vorbisCommentBlock.ContainsField("COPYRIGHT")) vorbisCommentBlock.Replace("COPYRIGHT", tagValue);
                                else vorbisCommentBlock.Add("COPYRIGHT", tagValue);
                                break;

                            case FlacVorbisCommentParameterType.DATE:
                                vorbisCommentBlock.Date.Value = tagValue;
                                break;

                            case FlacVorbisCommentParameterType.DESCRIPTION:
                                if (vorbisCommentBlock.ContainsField("DESCRIPTION")) vorbisCommentBlock.Replace("DESCRIPTION", tagValue);
                                else vorbisCommentBlock.Add("DESCRIPTION", tagValue);
                                break;

                            case FlacVorbisCommentParameterType.GENRE:
                                vorbisCommentBlock.Genre.Value = tagValue;
                                break;

                            case FlacVorbisCommentParameterType.ISRC:
                                if (vorbisCommentBlock.ContainsField("ISRC")) vorbisCommentBlock.Replace("ISRC", tagValue);
                                else vorbisCommentBlock.Add("ISRC", tagValue);
                                break;

                            case FlacVorbisCommentParameterType.LICENSE:
                                if (vorbisCommentBlock.ContainsField("LICENSE")) vorbisCommentBlock.Replace("LICENSE", tagValue);
                                else vorbisCommentBlock.Add("LICENSE", tagValue);
                                break;

                            case FlacVorbisCommentParameterType.LOCATION:
                                if (vorbisCommentBlock.ContainsField("LOCATION")) vorbisCommentBlock.Replace("LOCATION", tagValue);
                                else vorbisCommentBlock.Add("LOCATION", tagValue);
                                break;

                            case FlacVorbisCommentParameterType.ORGANIZATION:
                                if (vorbisCommentBlock.ContainsField("ORGANIZATION")) vorbisCommentBlock.Replace("ORGANIZATION", tagValue);
                                else vorbisCommentBlock.Add("ORGANIZATION", tagValue);
                                break;

                            case FlacVorbisCommentParameterType.PUBLISHER:
                                if (vorbisCommentBlock.ContainsField("PUBLISHER")) vorbisCommentBlock.Replace("PUBLISHER", tagValue);
                                else vorbisCommentBlock.Add("PUBLISHER", tagValue);
                                break;

                            case FlacVorbisCommentParameterType.TITLE:
                                vorbisCommentBlock.Title.Value = tagValue;
                                break;

                            case FlacVorbisCommentParameterType.TRACKNUMBER:
                                vorbisCommentBlock.TrackNumber.Value = tagValue;
                                break;

                            case FlacVorbisCommentParameterType.VERSION:
                                if (vorbisCommentBlock.ContainsField("VERSION")) vorbisCommentBlock.Replace("VERSION", tagValue);
                                else vorbisCommentBlock.Add("VERSION", tagValue);
                                break;

                            // DESIGNER and any other type without a case here are not written.
                            default:
                                break;
                        }
                    }

                    // Save rewrites the temporary copy with the updated metadata.
                    flacFile.Save();
                }

                // The copy replaces the original in one step; if the move fails, the original is
                // kept and the finally block deletes the temporary copy.
                File.Move(tempFileName, fileName, true);
            }
            catch (Exception)
            {
                // The finally block still runs after this return.
                Assistant.LogToFile("*** Error: FlacWriter: Couldn't add FLAC Vorbis comments to file " + fileName);
                return false;
            }
            finally
            {
                // Runs on both success and failure. After a successful move the temporary file no
                // longer exists, so this only cleans up after failures.
                if (File.Exists(tempFileName))
                {
                    try
                    {
                        File.Delete(tempFileName);
                    }
                    catch (Exception)
                    {
                        Assistant.LogToFile("*** Error: FlacWriter: : Couldn't delete temp. file  " + fileName);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Implemented explicitly, so it is reached through a using block or an IDisposable cast;
        /// it resets state just as Close does.
        /// </summary>
        void IDisposable.Dispose()
        {
            Close();
        }

    }
}
