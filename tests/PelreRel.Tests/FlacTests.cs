/*
 * Tests the app's FLAC conversion in both directions. The first test writes PCM WAV files into a
 * new folder and adds rows for two of them to a pack database. It then presses the upload view's
 * convert button, decodes each FLAC with CSCore, and checks the format, the sample bytes and the
 * Vorbis tags against the rows. The second test copies a pack FLAC and its database and runs
 * FileConverter back to WAV. It walks the RIFF chunks by hand, checks the samples against the MD5
 * stored in the FLAC header, and then edits the iXML chunk. Pcm, WriteWav and Row only build
 * inputs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PelreRel.Models;
using PelreRel.Services;
using PelreRel.ViewModels;
using PelreRel.Views;
using Xunit;

namespace PelreRel.Tests
{
    public class FlacTests
    {
        /// <summary>
        /// Builds interleaved little-endian PCM from a sine at a quarter of full scale plus seeded
        /// noise in [-700, 700), so each seed always gives the same bytes. For bytes = 2 the peak
        /// is 1 &lt;&lt; 14 = 16384, and with noise it stays below 17084, well inside the 16-bit
        /// range.
        /// </summary>
        static byte[] Pcm(int frames, int channels, int bytes, int seed)
        {
            var rnd = new Random(seed);
            var pcm = new byte[frames * channels * bytes];
            for (int i = 0, p = 0; i < frames * channels; i++)
            {
                // Each sample of each channel takes the next phase step, so channels of one frame
                // differ slightly.
                int v = (int)(Math.Sin(i * 0.01) * (1 << (8 * bytes - 2))) + rnd.Next(-700, 700);
                // Stores the low `bytes` bytes of v, least significant first. The arithmetic shift
                // keeps negative values sign-extended, so -1 at 3 bytes becomes FF FF FF.
                for (int b = 0; b < bytes; b++, v >>= 8)
                    pcm[p++] = (byte)v;
            }
            return pcm;
        }

        /// <summary>
        /// Writes the canonical 44-byte header; BinaryWriter's little-endian output matches RIFF.
        /// The RIFF size is 36 + data length, which counts everything after the size field. For
        /// Hit.wav the byte rate is 44100*2*16/8 = 176400 and the block align is 4.
        /// </summary>
        static void WriteWav(string path, int rate, int bits, int channels, byte[] pcm)
        {
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF"u8);
            w.Write(36 + pcm.Length);
            w.Write("WAVEfmt "u8);
            w.Write(16);
            w.Write((short)1);
            w.Write((short)channels);
            w.Write(rate);
            w.Write(rate * channels * bits / 8);
            w.Write((short)(channels * bits / 8));
            w.Write((short)bits);
            w.Write("data"u8);
            w.Write(pcm.Length);
            w.Write(pcm);
        }

        /// <summary>
        /// The folder is relative and ends in "/", so folder + filename matches the dictionary keys
        /// in the first test, e.g. "Impacts/Hit.wav".
        /// </summary>
        static SoundModel Row(string file, string folder, long bits, long channels, long rate) => new SoundModel
        {
            path = "D:/CP_Wav/TST-0001/" + folder + file, filename = file, description = file + " for the upload test",
            start = "0", length = "1", bit_depth = bits, channels = channels, sample_rate = rate, date_added = "2025-01-15",
            type = "WAV", folder = folder, track_title = Path.GetFileNameWithoutExtension(file), cd_title = "Test Pack",
            designer = "Dee Signer", genre = "Impacts", manufacturer = "Demo Sounds", cue_number = "12",
        };

        [AvaloniaFact]
        public void UploadTabConvertsAFolderOfWavsToTaggedFlacs()
        {
            // Each run uses its own folder under Standins.Root, so files from earlier runs cannot
            // match.
            string dir = Path.Combine(Standins.Root, "upload-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Impacts"));
            var wavs = new Dictionary<string, byte[]>
            {
                ["Impacts/Hit.wav"] = Pcm(9000, 2, 2, 1),
                ["Drone.wav"] = Pcm(7000, 1, 3, 2),
                ["NotInDb.wav"] = Pcm(100, 1, 2, 3),
            };
            WriteWav(Path.Combine(dir, "Impacts/Hit.wav"), 44100, 16, 2, wavs["Impacts/Hit.wav"]);
            WriteWav(Path.Combine(dir, "Drone.wav"), 48000, 24, 1, wavs["Drone.wav"]);
            // NotInDb.wav gets no database row; the test later checks that no FLAC is made for it.
            WriteWav(Path.Combine(dir, "NotInDb.wav"), 44100, 16, 1, wavs["NotInDb.wav"]);
            var rows = new[] { Row("Hit.wav", "Impacts/", 16, 2, 44100), Row("Drone.wav", "", 24, 1, 48000) };
            // The database sits inside the converted folder and uses the same pack code as the
            // rows' paths.
            using (var db = new CPDbContext(Path.Combine(dir, "TST-0001.db")))
            {
                db.Database.EnsureCreated();
                db.sound.AddRange(rows);
                db.SaveChanges();
            }

            // The tab is hidden for users; the test shows it and presses the view's own buttons.
            Standins.SignedInMainWindow();
            MainWindowViewModel.Instance.IsVisibleUploadTab = true;
            MainWindow.Instance.FindControl<TabControl>("SideBar").SelectedIndex = 7;
            // A condition that is never true makes WaitFor a one-second pause, so the tab's view
            // exists before it is searched for.
            Standins.WaitFor(() => false, 1);
            var upload = MainWindow.Instance.GetVisualDescendants().OfType<UploadView>().Single();
            Assert.True(upload.IsEffectivelyVisible);
            UploadViewModel.Instance.FlacPath = dir;
            // The asserts that follow expect the conversion to have finished by the time
            // RaiseEvent returns.
            upload.FindControl<Button>("btnConvertToFlac").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            MainWindowViewModel.Instance.IsVisibleUploadTab = false;

            Assert.False(File.Exists(Path.Combine(dir, "NotInDb.flac")));
            foreach (var row in rows)
            {
                // The FLAC is expected beside its WAV with only the extension changed, e.g.
                // Impacts/Hit.flac.
                string flac = Path.Combine(dir, row.folder + Path.ChangeExtension(row.filename, ".flac"));
                using (var reader = new CSCore.Codecs.FLAC.FlacFile(flac))
                {
                    Assert.Equal((row.sample_rate, row.bit_depth, row.channels),
                        ((long)reader.WaveFormat.SampleRate, (long)reader.WaveFormat.BitsPerSample, (long)reader.WaveFormat.Channels));
                    var decoded = new MemoryStream();
                    var buffer = new byte[4096];
                    // Decodes the whole stream. Lossless coding means the result must equal the
                    // bytes made by Pcm exactly, including Drone's 24-bit samples.
                    for (int n; (n = reader.Read(buffer, 0, buffer.Length)) > 0;)
                        decoded.Write(buffer, 0, n);
                    Assert.Equal(wavs[row.folder + row.filename], decoded.ToArray());
                }

                using var tags = new FLACVorbisCommentWriter();
                Assert.True(tags.Open(flac));
                Assert.Equal(row.track_title, tags.GetFlacParameter(FlacVorbisCommentParameterType.TITLE));
                Assert.Equal(row.description, tags.GetFlacParameter(FlacVorbisCommentParameterType.DESCRIPTION));
                Assert.Equal(row.cd_title, tags.GetFlacParameter(FlacVorbisCommentParameterType.ALBUM));
                Assert.Equal(row.genre, tags.GetFlacParameter(FlacVorbisCommentParameterType.GENRE));
                Assert.Equal(row.manufacturer, tags.GetFlacParameter(FlacVorbisCommentParameterType.ORGANIZATION));
                Assert.Equal(row.cue_number, tags.GetFlacParameter(FlacVorbisCommentParameterType.TRACKNUMBER));
                // No artist in the DB: the designer is written as ARTIST.
                Assert.Equal(row.designer, tags.GetFlacParameter(FlacVorbisCommentParameterType.ARTIST));
            }
        }

        [AvaloniaFact]
        public void ConvertToWavTurnsAPackFlacIntoAWavWithIxml()
        {
            // A pack file and its DB from the stand-in server's data (encoded by libFLAC).
            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "PelreRel.sln")))
                root = root.Parent;
            string pack = Path.Combine(root.FullName, "stubs", "StandinServer", "data", "content", "BBC", "BBC-000");
            string dir = Path.Combine(Standins.Root, "towav-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string flac = Path.Combine(dir, "Bell.flac"), dbFile = Path.Combine(dir, "BBC-000.db");
            File.Copy(Path.Combine(pack, "SFX", "Bell.flac"), flac);
            File.Copy(Path.Combine(pack, "BBC-000.db"), dbFile);
            // The file starts with the 4-byte "fLaC" marker and a 4-byte block header, and the
            // STREAMINFO MD5 sits 18 bytes into that block. That gives bytes 26 to 41.
            byte[] streamInfoMd5 = File.ReadAllBytes(flac)[26..42];
            SoundModel sound;
            using (var db = new CPDbContext(dbFile))
                sound = db.sound.Single(s => s.filename == "Bell.wav");

            // The conversion is expected to replace the FLAC with a WAV of the same name.
            new FileConverter(flac, sound).StartConvert();

            Assert.False(File.Exists(flac));
            byte[] wav = File.ReadAllBytes(Path.ChangeExtension(flac, ".wav"));
            Assert.Equal("RIFFWAVE", System.Text.Encoding.ASCII.GetString(wav, 0, 4) + System.Text.Encoding.ASCII.GetString(wav, 8, 4));
            Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
            var chunks = new Dictionary<string, (int Pos, byte[] Data)>();
            // Walks the chunks after the 12-byte RIFF/WAVE header. Each chunk is a 4-byte id, a
            // 32-bit size and the data, padded to an even length, hence the extra size & 1.
            for (int p = 12; p + 8 <= wav.Length;)
            {
                int size = BitConverter.ToInt32(wav, p + 4);
                chunks[System.Text.Encoding.ASCII.GetString(wav, p, 4)] = (p, wav[(p + 8)..(p + 8 + size)]);
                p += 8 + size + (size & 1);
            }

            // PCM 16-bit mono 44.1 kHz, and the samples are the ones libFLAC's MD5 was taken over.
            var fmt = chunks["fmt "].Data;
            Assert.Equal(new[] { 1, 1, 44100, 16 }, new[] { BitConverter.ToInt16(fmt, 0), BitConverter.ToInt16(fmt, 2), BitConverter.ToInt32(fmt, 4), BitConverter.ToInt16(fmt, 14) });
            // 13230 frames of 16-bit mono is 0.3 s at 44.1 kHz, at two bytes per frame.
            Assert.Equal(13230 * 2, chunks["data"].Data.Length);
            // FLAC's MD5 covers the decoded samples, so a match shows the data chunk holds exactly
            // the encoded audio.
            Assert.Equal(streamInfoMd5, MD5.HashData(chunks["data"].Data));

            // The Chunk is built from the chunk's offset in the file, its id and its payload.
            var ixml = new iXmlChunk(new Chunk(chunks["iXML"].Pos, "iXML", chunks["iXML"].Data));
            Assert.Equal(sound.description, ixml.BWF_Description);
            Assert.Equal(sound.track_title, ixml.MediaTrackTitle);
            Assert.Equal(sound.library, ixml.MediaLibraryName);
            Assert.Equal(sound.manufacturer, ixml.MediaLibraryManufacturerName);

            // The chunk's text is replaced, then a tag is set: both are kept.
            ixml.Xml = ixml.Xml.Replace(sound.description, "Bell, struck twice");
            // TAKE is set after the Xml replace, so the assert checks that both the edited text
            // and the new tag are kept.
            ixml.TAKE = "2";
            Assert.Equal(("Bell, struck twice", "2"), (ixml.BWF_Description, ixml.TAKE));

            // A chunk whose XML does not load (a bare ampersand) still takes a tag.
            var bad = System.Text.Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><BWFXML><PROJECT>R&D</PROJECT></BWFXML>");
            var unread = new iXmlChunk(new Chunk(0, "iXML", bad));
            unread.BWF_Description = sound.description;
            Assert.Equal(sound.description, unread.BWF_Description);
        }
    }
}
