/*
 * Downloads a bundle of free sound-library databases, has each one encrypted, then moves each into
 * the user's database folder and announces it over the pipe. DoWork runs DownloadFreeDB, EncryptDB
 * and AddToDB in that order. These steps share _freeDBList: the download fills it with extracted
 * paths, and the later steps read it. AddToDB blocks on AddedDBInBH after each announcement, so
 * DoWork creates that event before the steps run. IsWorking is true while the steps run and is set
 * back to false afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Encryption = PelreRel.Services.Encryption;
using DatabaseManager = PelreRel.Services.DatabaseManager;
using System.Net;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using PelreRel.Models;
using System.IO;

namespace PelreRel.Services
{
    public static class FreeCPDBService
    {
        /// <summary>
        /// isAddingBBCSFX is stored in IsBBCSFX and read only by AddToDB, where it decides whether
        /// the file named bbc-000 is installed.
        /// </summary>
        public static void DoWork(bool isAddingBBCSFX)
        {
            Assistant.LogToFile("FreeCPDBService: Starting...");
            IsBBCSFX = isAddingBBCSFX;
            IsWorking = true;
            if (!IsAddedFreeDB())
            {
                Assistant.LogToFile("FreeCPDBService: 01 >>> Downloading Free DB");
                // Created unsignaled here because AddToDB resets this event and waits on it once
                // for each database it announces.
                AddedDBInBH = new ManualResetEvent(false);
                DownloadFreeDB();
                Assistant.LogToFile("FreeCPDBService: 02 >>> Encrypting Free DB");
                EncryptDB();
                Assistant.LogToFile("FreeCPDBService: 03 >>> Adding Free DB");
                AddToDB();
                Assistant.LogToFile("FreeCPDBService: Finished");
            }

            IsWorking = false;
        }

        /// <summary>
        /// Full paths of the .db files found after extraction; DownloadFreeDB fills it and
        /// EncryptDB and AddToDB walk it.
        /// </summary>
        private static List<string> _freeDBList = new List<string>();
        private static List<string> _freeNewDBList = new List<string>();

        public static bool IsWorking = false;
        public static ManualResetEvent AddedDBInBH = null;
        public static bool IsBBCSFX = false;

        /// <summary>
        /// Maps a database file name, without extension, to the display name sent with it. The
        /// lookup is case-sensitive, so a file named ABS-000.db is announced, while abs-000.db is
        /// moved into place but not announced.
        /// </summary>
        static Dictionary<string, string> _freeDBDispName = new Dictionary<string, string>()
        {
            {"BBC-000", "BBC Archive"},
            {"LSWR-000", "LSWR Sounds"},
            {"FTUS-000", "FreeToUseSounds"},
            {"SSKS-000", "Sonik Sound Library"},
            {"AQS-000", "Aquarian Sounds"},
            {"ANTI-000", "AntiSample"},
            {"SG-000", "Sound Gorilla"},
            {"TRB-000", "Thomas Rex Beverly"},
            {"SEM-000", "Sound Effects Monkey"},
            {"BONS-000", "Bonson"},
            {"MA-000", "Mindful Audio"},
            {"PSE-000", "Pro Sound Effects"},
            {"PPP-000", "Pole Position Production"},
            {"BOOM-000", "BOOM Library"},
            {"ABS-000", "Airborne Sound"},
            {"SM-000", "SoundMorph"},
            {"SRNG-000", "Soundrangers"},
            {"2496-000", "2496 Sound Effects"},
            {"SB-000", "SoundBits"},
            {"TSC-000", "The Sound Catcher"},
            {"GT-000", "Glitchedtones"},
            {"UBDU-000", "UberDuo"},
            {"HSFX-000", "HerronSFX"}
        };

        private static bool IsAddedFreeDB()
        {
            return false;
        }

        private static void DownloadFreeDB()
        {
            string dbZipPath = Path.Combine(Assistant.GetWorkingPath(), @"Temp", "FreeDBs.zip");
            string dbExtractedPath = Path.Combine(Assistant.GetWorkingPath(), @"Temp", "freeDBs");
            string url = Assistant.GetCorrectUrl() + @"/_Common/FreeDBs.zip";
            try
            {
                // The extraction folder is recreated empty so that .db files from an earlier run
                // are not picked up again, and so extraction never meets files that already exist.
                if (Directory.Exists(dbExtractedPath))
                {
                    Directory.Delete(dbExtractedPath, true);
                }
                Directory.CreateDirectory(dbExtractedPath);
                // A zip left behind by an earlier run may be cut short, so it is deleted and the
                // bundle downloaded again. It is deleted after a successful extraction too.
                File.Delete(dbZipPath);
                if (!File.Exists(dbZipPath))
                {
                    using (var webClient = new WebClient())
                    {
                        webClient.DownloadFile(new Uri(url), dbZipPath);
                    }
                }

                if (File.Exists(dbZipPath))
                {
                    System.IO.Compression.ZipFile.ExtractToDirectory(dbZipPath, dbExtractedPath);

                    File.Delete(dbZipPath);
                }

                // The search walks subfolders, so .db files nested inside folders in the zip are
                // found too. An error before this point is logged and swallowed without adding any
                // paths.
                string[] dbFiles = Directory.GetFiles(dbExtractedPath, "*.db", SearchOption.AllDirectories);
                foreach (var dbFile in dbFiles)
                {
                    _freeDBList.Add(dbFile);
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile("FreeCPDBService.DownloadFreeDB error >>>" + ex.Message + ", url: " + url);
            }
        }

        /// <summary>
        /// Hands each downloaded file to DatabaseManager for encryption, and the file named bbc-000
        /// in any case goes through its own call. A failure on one file is logged and the loop
        /// moves on to the next.
        /// </summary>
        private static void EncryptDB()
        {
            foreach (string dbFile in _freeDBList)
            {
                try
                {
                    string fileName = Path.GetFileNameWithoutExtension(dbFile);
                    if (fileName.ToLower() == "bbc-000")
                    {
                        PelreRel.Services.DatabaseManager.Instance.EncryptDatabaseWithServerForBBC(dbFile, fileName);
                    }
                    else
                    {
                        PelreRel.Services.DatabaseManager.Instance.EncryptDatabaseWithServer(dbFile, fileName);
                    }
                }
                catch (Exception ex)
                {
                    Assistant.LogToFile("FreeCPDBService.EncryptDB error >>>" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Installs each file, then deletes leftovers and signals that the batch is done. Example:
        /// Temp/freeDBs/ABS-000.db gives fileName ABS-000, and its encrypted, sanitized form names
        /// the destination as the database path plus encId.db; any file already there is replaced.
        /// </summary>
        private static void AddToDB()
        {
            foreach (string dbFile in _freeDBList)
            {
                try
                {
                    string fileName = Path.GetFileNameWithoutExtension(dbFile);
                    // bbc-000 is skipped unless DoWork was called with isAddingBBCSFX true, and a
                    // skipped file stays in Temp until the cleanup loop below.
                    if (fileName.ToLower() == "bbc-000" && !IsBBCSFX)
                    {
                        continue;
                    }
                    // The name is encrypted with the user's token id, so destination names depend
                    // on the user; invalid path characters are then replaced.
                    string encId = Assistant.ReplaceInvalidChars(Encryption.Encrypt(Path.GetFileNameWithoutExtension(dbFile), WPServer.Instance.Token.id));
                    string destPath = Path.Combine(Assistant.GetDatabasePath(WPServer.Instance.Token.id), encId + ".db");
                    // if db already exists, remove it & add new file
                    if (File.Exists(destPath))
                    {
                        File.Delete(destPath);
                    }
                    File.Move(dbFile, destPath);

                    string dbFilePath = destPath;
                    if (_freeDBDispName.ContainsKey(fileName))
                    {
                        string displayName = _freeDBDispName[fileName];

                        string userID = WPServer.Instance.Token?.id;
                        string userLibId = fileName;
                        string version = Assistant.GetVersion();
                        if (File.Exists(dbFilePath))
                        {
                            // Reset before sending so that a signal left from an earlier database
                            // cannot satisfy this wait. The message joins eight fields with ":::":
                            // command, path, display name, user id, library id (the file name),
                            // display name again, an empty field and the app version. The wait
                            // gives up after five seconds, and the loop continues either way.
                            AddedDBInBH.Reset();
                            PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_ADDTODB.ToString() + ":::" +
                                                            dbFilePath + ":::" + displayName + ":::" + userID + ":::" + userLibId + ":::" + displayName + ":::" + "" + ":::" + version);
                            AddedDBInBH.WaitOne(TimeSpan.FromSeconds(5));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Assistant.LogToFile("FreeCPDBService.AddToDB error >>>" + ex.Message);
                }
            }

            // Removes files that were not moved, such as the skipped bbc-000 file or any whose
            // install threw. Moved files no longer exist at their old paths, so the existence
            // check passes over them.
            foreach (string dbFile in _freeDBList)
            {
                try
                {
                    if (File.Exists(dbFile))
                    {
                        File.Delete(dbFile);
                    }
                }
                catch (Exception ex)
                {
                    Assistant.LogToFile("FreeCPDBService.AddToDB error >> " + ex.Message);
                }
            }


            // Sent once after all files, whether or not any of them was installed.
            PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_ADDFREEDB.ToString());
        }

    }
}
