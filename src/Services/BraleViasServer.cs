/*
 * Loads a product catalogue from a tab-separated list on a remote server into a shared singleton,
 * groups variant SKUs under a parent item, and fetches the assets that go with each SKU: audio,
 * databases, images, icons, EULA texts and the master database. DownloadItems fills Items, and
 * most other members read Items afterwards, so it (or Init) has to run first. FindItem,
 * GetAllItems and GetManufactorIDFromSKU search the parents and only the first child each parent
 * holds. Most downloads retry once after a logged failure and report failure by returning an empty
 * string or false. DownloadFileFromBraleVias is async and turns cancellation into
 * OperationCanceledException.
 */
using PelreRel.Models;
using PelreRel.ViewModels;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.ServiceModel.Syndication;
using System.Threading.Tasks;
using System.Xml;

namespace PelreRel.Services
{
    public class BraleViasServer
    {

        #region Fields

        #endregion

        #region Uri Fields

        /// <summary>
        /// Relative to Assistant.GetCorrectUrl. DownloadItems reads the catalogue from here, and
        /// the first line must be the header that ReadItemsFromString turns into DataTable columns.
        /// </summary>
        private const string CPItemsListUrl_new = "_Common/BraleViaList.tsv";
        /// <summary>
        /// Folder of per-company icons. DownloadIcons appends '&lt;prefix&gt;.png' directly, so the
        /// trailing slash is needed.
        /// </summary>
        private const string IconUrl_new = "_Common/Icons/";
        /// <summary>
        /// Archive that DownloadImageZipFromBraleVias extracts into the working folder.
        /// </summary>
        private const string ImageUrl = "_Common/Icons/_Icons_Images.zip";
        /// <summary>
        /// Zip fetched by DownloadMasterNewDB. It must hold an entry named master.db at its root,
        /// since that path in the temp folder is what is checked after extraction.
        /// </summary>
        private const string MasterDBNewUrl = "_Common/MasterDB2021.zip";
        /// <summary>
        /// Zip used by DownloadMasterDB, with the same master.db-at-root layout as MasterDBNewUrl.
        /// </summary>
        private const string MasterDBUrl = "_Common/MasterDB.zip";
        /// <summary>
        /// Computed once when the type is first used. A non-blank CPM_SERVER value is trimmed,
        /// stripped of every trailing slash and given the feed path; otherwise a built-in host is
        /// used. Changing the variable later has no effect in the same process.
        /// </summary>
        private static readonly string NewsUrl = (Environment.GetEnvironmentVariable("CPM_SERVER") is string s && s.Trim() != "") ? s.Trim().TrimEnd('/') + "/RSS/CPM/2023.6.xml" : "https://downloads.example/RSS/CPM/2023.6.xml";

        #endregion

        #region Singleton Instantiation

        /// <summary>
        /// Shared instance created on first use of the type. All state below lives on it, so
        /// callers must go through this instance to see the loaded catalogue.
        /// </summary>
        public static BraleViasServer Instance = new BraleViasServer();

        #endregion

        #region Properties

        /// <summary>
        /// Top-level items after MergeItems, with variants held in each item's Child_Items. It is
        /// null until DownloadItems runs, and an empty collection while a load is in progress or
        /// after one fails.
        /// </summary>
        public ObservableCollection<BraleViasItem> Items;
        /// <summary>
        /// Builds a new collection on every read, so changes to it never reach Items. Only the
        /// exact price string "0" counts as free, so "0.00" goes to Retail_Items. Throws while
        /// Items is still null.
        /// </summary>
        public ObservableCollection<BraleViasItem> Free_Items => new ObservableCollection<BraleViasItem>(Items.Where(x => x.price == "0").ToArray());
        /// <summary>
        /// Complement of Free_Items under the same string test; an item with a null price lands
        /// here.
        /// </summary>
        public ObservableCollection<BraleViasItem> Retail_Items => new ObservableCollection<BraleViasItem>(Items.Where(x => x.price != "0").ToArray());
        /// <summary>
        /// Sales whose date window contained the load time. DownloadItems appends to it on each
        /// call, and nothing in this class removes entries.
        /// </summary>
        public List<SaleItem> SaleItems = new List<SaleItem>();
        /// <summary>
        /// If set before DownloadFileFromBraleVias runs, it is attached to that call's WebClient so
        /// the subscriber gets the completion event.
        /// </summary>
        public System.ComponentModel.AsyncCompletedEventHandler DownloadCompleted;

        #endregion

        #region Public Methods

        /// <summary>
        /// Empties Items in place so anything bound to the collection sees the clear. SaleItems is
        /// left as is.
        /// </summary>
        public void RemoveAll()
        {
            if (Items != null)
                Items.Clear();
        }

        /// <summary>
        /// Runs a synchronous catalogue load and reports whether at least one top-level item came
        /// back. A failed download leaves Items empty, so this returns false.
        /// </summary>
        public bool Init()
        {
            this.DownloadItems();

            if (Items == null || Items.Count() == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Example: name "ABC-012" with ext ".png" gives
        /// "&lt;base&gt;/&lt;prefix&gt;/ABC-012/ABC-012.png", where base comes from GetCorrectUrl
        /// and prefix from GetPrefixFromSKU. ext must carry its own dot.
        /// </summary>
        public string MakeUrl(string name, string ext)
        {
            return String.Format("{2}/{0}/{1}/{1}{3}", Assistant.GetPrefixFromSKU(name), name, Assistant.GetCorrectUrl(), ext);
        }

        /// <summary>
        /// Flattens the tree one level: each parent is followed by its first child only, so second
        /// and later variants are not listed. An unloaded catalogue gives an empty list, not null.
        /// </summary>
        public IList<BraleViasItem> GetAllItems()
        {
            List<BraleViasItem> items = new List<BraleViasItem>();
            if (this.Items == null)
                return items;
            foreach (BraleViasItem item in this.Items)
            {
                items.Add(item);
                if (item.Child_Items.Count > 0)
                {
                    items.Add(item.Child_Items[0]);
                }
            }
            return items;
        }

        /// <summary>
        /// Looks for an exact SKU among parents first, then among each parent's first child. Later
        /// children are never matched, so their SKUs return null, as does any lookup before the
        /// catalogue is loaded.
        /// </summary>
        public BraleViasItem FindItem(string sku)
        {
            if (this.Items == null)
                return null;

            BraleViasItem pack = this.Items.Where(x => x.SKU == sku).FirstOrDefault();
            if (pack == null)
            {
                foreach (BraleViasItem item in this.Items)
                {
                    if (item.Child_Items.Count > 0)
                    {
                        if (item.Child_Items[0].SKU == sku)
                        {
                            pack = item.Child_Items[0];
                            break;
                        }
                    }
                }
            }
            return pack;
        }

        /// <summary>
        /// With isdownload false, only the remote FLAC URL is returned and nothing is fetched.
        /// Otherwise the file is cached as '&lt;name&gt;.flac' in the temp folder: an existing file
        /// is returned without a download, and a failed attempt is logged and tried once more. A
        /// second failure, or any other error, is logged and yields an empty string.
        /// </summary>
        public string DownloadWavFromBraleVias2(string name, bool isdownload = false)
        {
            string audioUrl = String.Format("{2}/{0}/{1}/{1}.flac", Assistant.GetPrefixFromSKU(name), name, Assistant.GetCorrectUrl());
            Assistant.LogToFile("DownloadWavFromBraleVias2: >>> " + audioUrl);

            if (!isdownload)
                return audioUrl;

            string audioPath = Path.Combine(Assistant.GetTempPath(), $"{name}.flac");
            bool isDownloadError = false;
            try
            {
                if (!File.Exists(audioPath))
                {
                    try
                    {
                        using (WebClient wc = new WebClient())
                        {
                            wc.DownloadFile(audioUrl, audioPath);
                        }
                    }
                    catch(Exception e)
                    {
                        Assistant.LogToFile(e.Message);
                        isDownloadError = true;
                    }
                    // The retry sits outside the inner try, so its exception goes to the outer
                    // catch and the method returns an empty string.
                    if (isDownloadError)
                    {
                        using (WebClient wc = new WebClient())
                        {
                            wc.DownloadFile(audioUrl, audioPath);
                        }
                    }
                }

                // Success is judged by existence alone; neither the size nor the content of the
                // file is checked.
                if (System.IO.File.Exists(audioPath))
                    return audioPath;
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
            return "";
        }

        /// <summary>
        /// This behaves the same as DownloadWavFromBraleVias2, including the .flac extension and
        /// the shared temp-file cache, so the two calls reuse each other's downloads.
        /// </summary>
        public string DownloadFlacFromBraleVias(string name, bool isdownload = false)
        {
            string audioUrl = String.Format("{2}/{0}/{1}/{1}.flac", Assistant.GetPrefixFromSKU(name), name, Assistant.GetCorrectUrl());
            Assistant.LogToFile("DownloadFlacFromBraleVias : >>> " + audioUrl);

            if (!isdownload)
                return audioUrl;

            string audioPath = Path.Combine(Assistant.GetTempPath(), $"{name}.flac");
            bool isDownloadError = false;
            try
            {
                // A cached temp file is reused without any age check, so a changed file on the
                // server is not picked up while the temp copy remains.
                if (!File.Exists(audioPath))
                {
                    try
                    {
                        using (WebClient wc = new WebClient())
                        {
                            wc.DownloadFile(audioUrl, audioPath);
                        }
                    }
                    catch (Exception e)
                    {
                        Assistant.LogToFile(e.Message);
                        isDownloadError = true;
                    }
                    if (isDownloadError)
                    {
                        using (WebClient wc = new WebClient())
                        {
                            wc.DownloadFile(audioUrl, audioPath);
                        }
                    }
                }

                if (System.IO.File.Exists(audioPath))
                    return audioPath;
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Fetches '&lt;name&gt;.db' for a library and stores it in the per-user database folder.
        /// The local name comes from encrypting dbName with the token id, with invalid path
        /// characters replaced. DatabaseManager then encrypts the file. Returns the path on
        /// success, or an empty string if the download or encryption fails. The token is read
        /// before the try, so an error there reaches the caller.
        /// </summary>
        public string DownloadDBFromBraleVias(string dbName)
        {
            string dbUrl = String.Format("{2}/{0}/{1}/{1}.db", Assistant.GetPrefixFromSKU(dbName), dbName, Assistant.GetCorrectUrl());
            string localDBName = Assistant.ReplaceInvalidChars(Encryption.Encrypt(dbName, WPServer.Instance.Token.id));
            string dbPath = Path.Combine(Assistant.GetDatabasePath(WPServer.Instance.Token.id), localDBName + ".db");
            try
            {
                // Any earlier copy is deleted first, so every call downloads afresh instead of
                // reusing a cached file.
                if (File.Exists(dbPath))
                {
                    File.Delete(dbPath);
                }

                bool isDownloadError = false;
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.DownloadFile(dbUrl, dbPath);
                    }
                }
                catch(Exception e)
                {
                    Assistant.LogToFile(e.Message);
                    isDownloadError = true;
                }
                if (isDownloadError)
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.DownloadFile(dbUrl, dbPath);
                    }
                }

                if (System.IO.File.Exists(dbPath))
                {
                    bool isEncrypted = false;
                    // The match ignores case: any name containing bbc-000 takes the BBC variant of
                    // the encryption call.
                    if (dbName.ToLower().Contains("bbc-000"))
                    {
                        isEncrypted = DatabaseManager.Instance.EncryptDatabaseWithServerForBBC(dbPath, dbName);
                    }
                    else
                    {
                        isEncrypted = DatabaseManager.Instance.EncryptDatabaseWithServer(dbPath, dbName);
                    }
                    if (isEncrypted)
                    {
                        return dbPath;
                    }
                    else
                    {
                        // A download whose encryption failed is deleted, so the folder only keeps
                        // files that passed this step.
                        System.IO.File.Delete(dbPath);
                    }
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Keeps a local master database at most about a week old. A staged master_new.db is first
        /// promoted to master.db, and the call returns at once. Otherwise a master.db created less
        /// than 7 days ago is kept as is. Only after both checks is the zip downloaded and
        /// extracted into the system temp folder; its master.db is then moved to a temp file,
        /// encrypted and stored as master_new.db. Returns true when a database is in place or
        /// staged, and false after a logged failure.
        /// </summary>
        public bool DownloadMasterNewDB()
        {
            string tempZipPath = System.IO.Path.GetTempFileName();
            string masterNewDBFullPath = System.IO.Path.Combine(Assistant.GetWorkingPath(), "master_new.db");

            // A fixed name in the shared temp folder: extraction overwrites any master.db already
            // there, and the move below takes it away.
            string tempEncDBPath = Path.Combine(System.IO.Path.GetTempPath(), "master.db");
            string tempNewMasterDBPath = System.IO.Path.GetTempFileName();
            string masterEncDBFullPath = System.IO.Path.Combine(Assistant.GetWorkingPath(), "master.db");
            Assistant.LogToFile("DownloadMasterNewDB : 01 >>> Starting...");
            try
            {
                //check if old master db
                if (File.Exists(masterNewDBFullPath))
                {
                    // The two-argument File.Move fails when the target exists, so master.db is
                    // deleted before the staged file replaces it.
                    if (File.Exists(masterEncDBFullPath))
                    {
                        File.Delete(masterEncDBFullPath);
                    }
                    File.Move(masterNewDBFullPath, masterEncDBFullPath);
                    Assistant.LogToFile("DownloadMasterNewDB : 01a finished (replaced)");
                    return true;
                }

                if (File.Exists(masterEncDBFullPath))
                {
                    FileInfo fi = new FileInfo(masterEncDBFullPath);
                    DateTime lastUpdatedDate = fi.CreationTime;
                    Assistant.LogToFile("DownloadMasterNewDB : 02 lastdate >>> " + lastUpdatedDate.ToString("yyyy-MM-dd hh:mm:ss"));
                    // Age is measured from the file's creation time. Example: a file created 6.5
                    // days ago gives allDays 6.5, under 7, so nothing is downloaded; at 7.2 days
                    // the download below runs.
                    var allDays = (DateTime.Now - lastUpdatedDate).TotalDays;
                    if (allDays < 7)
                    {
                        Assistant.LogToFile("DownloadMasterNewDB : 03 finished >>> old DB days " + allDays.ToString());
                        return true;
                    }
                }

                if (File.Exists(masterNewDBFullPath))
                {
                    FileInfo fi = new FileInfo(masterNewDBFullPath);
                    DateTime lastUpdatedDate = fi.CreationTime;
                    Assistant.LogToFile("DownloadMasterNewDB : 04 lastdate >>> " + lastUpdatedDate.ToString("yyyy-MM-dd hh:mm:ss"));
                    var allDays = (DateTime.Now - lastUpdatedDate).TotalDays;
                    if (allDays < 7)
                    {
                        Assistant.LogToFile("DownloadMasterNewDB : 05 finished >>> new DB days " + allDays.ToString());
                        return true;
                    }
                }

                Assistant.LogToFile("DownloadMasterNewDB : 06 downloading...");
                bool isDownloadError = false;
                // The interpolated string has no format placeholders left, so String.Format
                // returns it unchanged as '<base>/_Common/MasterDB2021.zip'.
                string dbZipUrl = String.Format($"{Assistant.GetCorrectUrl()}/{MasterDBNewUrl}");
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.DownloadFile(dbZipUrl, tempZipPath);
                    }
                }
                catch(Exception e)
                {
                    Assistant.LogToFile(e.Message);
                    isDownloadError = true;
                }
                if (isDownloadError)
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.DownloadFile(dbZipUrl, tempZipPath);
                    }
                }
                if (File.Exists(tempZipPath))
                {
                    // The overwrite flag lets extraction replace files left in the temp folder by
                    // an earlier run. Every entry in the zip lands there, not only master.db.
                    System.IO.Compression.ZipFile.ExtractToDirectory(tempZipPath, Path.GetTempPath(), true);
                    if (File.Exists(tempEncDBPath))
                    {
                        // Overwrites the empty file that GetTempFileName created for this path.
                        File.Move(tempEncDBPath, tempNewMasterDBPath, true);
                    }
                    File.Delete(tempZipPath);
                }

                if (File.Exists(tempNewMasterDBPath))
                {
                    // Encryption is skipped when DatabaseManager has no instance, and the file is
                    // then staged without that step.
                    if (DatabaseManager.Instance != null)
                        DatabaseManager.Instance.EncryptMasterDBWithServer(tempNewMasterDBPath, "MASTER_DB_PASSWORD_PLACEHOLDER");

                    if (File.Exists(masterNewDBFullPath))
                    {
                        File.Delete(masterNewDBFullPath);
                    }
                    // The new database is staged as master_new.db rather than written to
                    // master.db; the promotion at the top of the next call moves it into place.
                    File.Move(tempNewMasterDBPath, masterNewDBFullPath, true);
                    File.Delete(tempNewMasterDBPath);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
            finally
            {
                // The two temp files are made up front; whatever way the method ends, none is kept.
                File.Delete(tempZipPath);
                File.Delete(tempNewMasterDBPath);
            }
            Assistant.LogToFile("DownloadMasterNewDB : 07 finished");
            return false;
        }

        /// <summary>
        /// Forced refresh from the older zip. Both local master files are deleted up front, so if
        /// the download fails neither remains. The result is then staged as master_new.db, as
        /// DownloadMasterNewDB does. No age check is made, and the next DownloadMasterNewDB call
        /// promotes the staged file.
        /// </summary>
        public bool DownloadMasterDB()
        {
            string tempZipPath = Path.GetTempFileName();
            string masterNewDBFullPath = Path.Combine(Assistant.GetWorkingPath(), "master_new.db");

            string tempEncDBPath = Path.Combine(System.IO.Path.GetTempPath(), "master.db");
            string tempNewMasterDBPath = Path.GetTempFileName();
            string masterEncDBFullPath = Path.Combine(Assistant.GetWorkingPath(), "master.db");

            try
            {
                if (File.Exists(masterEncDBFullPath))
                {
                    File.Delete(masterEncDBFullPath);
                }
                if (File.Exists(masterNewDBFullPath))
                {
                    File.Delete(masterNewDBFullPath);
                }

                bool isDownloadError = false;
                string dbZipUrlOld = String.Format($"{Assistant.GetCorrectUrl()}/{MasterDBUrl}");
                try
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.DownloadFile(dbZipUrlOld, tempZipPath);
                    }
                }
                catch (Exception e)
                {
                    Assistant.LogToFile(e.Message);
                    isDownloadError = true;
                }
                if (isDownloadError)
                {
                    using (WebClient wc = new WebClient())
                    {
                        wc.DownloadFile(dbZipUrlOld, tempZipPath);
                    }
                }
                if (File.Exists(tempZipPath))
                {
                    System.IO.Compression.ZipFile.ExtractToDirectory(tempZipPath, Path.GetTempPath(), true);
                    if (File.Exists(tempEncDBPath))
                    {
                        File.Move(tempEncDBPath, tempNewMasterDBPath, true);
                    }
                    File.Delete(tempZipPath);
                }

                if (File.Exists(tempNewMasterDBPath))
                {
                    if (DatabaseManager.Instance != null)
                        DatabaseManager.Instance.EncryptMasterDBWithServer(tempNewMasterDBPath, "MASTER_DB_PASSWORD_PLACEHOLDER");

                    if (File.Exists(masterNewDBFullPath))
                    {
                        File.Delete(masterNewDBFullPath);
                    }
                    File.Move(tempNewMasterDBPath, masterNewDBFullPath, true);
                    File.Delete(tempNewMasterDBPath);
                    return true;
                }

            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
            finally
            {
                File.Delete(tempZipPath);
                File.Delete(tempNewMasterDBPath);
            }
            return false;
        }

        /// <summary>
        /// Generic cached download. An existing file at fullPath is returned as is; otherwise there
        /// is one attempt plus one retry. Returns fullPath when the file exists afterwards, or an
        /// empty string after logging.
        /// </summary>
        public string DownloadFileFromUri(string fullUrl, string fullPath)
        {
            try
            {
                bool isDownloadError = false;
                if (!File.Exists(fullPath))
                {
                    try
                    {
                        using (WebClient wc = new WebClient())
                        {
                            wc.DownloadFile(fullUrl, fullPath);
                        }
                    }
                    catch(Exception e)
                    {
                        Assistant.LogToFile(e.Message);
                        isDownloadError = true;
                    }
                    if (isDownloadError)
                    {
                        using (WebClient wc = new WebClient())
                        {
                            wc.DownloadFile(fullUrl, fullPath);
                        }
                    }
                }

                if (System.IO.File.Exists(fullPath))
                    return fullPath;
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Fetches '&lt;name&gt;.zip' to a path the caller chooses, skipping the download when that
        /// path already exists. The archive is not extracted here.
        /// </summary>
        public string DownloadZipFromBraleVias(string name, string fullPath)
        {
            string zipUrl = String.Format("{2}/{0}/{1}/{1}.zip", Assistant.GetPrefixFromSKU(name), name, Assistant.GetCorrectUrl());

            bool isDownloadError = false;
            try
            {
                if (!System.IO.File.Exists(fullPath))
                {
                    try
                    {
                        using (WebClient wc = new WebClient())
                        {
                            wc.DownloadFile(zipUrl, fullPath);
                        }
                    }
                    catch (Exception e)
                    {
                        Assistant.LogToFile(e.Message);
                        isDownloadError = true;
                    }
                    if (isDownloadError)
                    {
                        using (WebClient wc = new WebClient())
                        {
                            wc.DownloadFile(zipUrl, fullPath);
                        }
                    }

                }

                if (System.IO.File.Exists(fullPath))
                    return fullPath;
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Downloads the shared images archive only when asked to or when the local folders look
        /// incomplete. It then extracts the archive into the working folder and deletes it. The
        /// returned path is that of the zip just removed and serves only as a success signal. An
        /// empty string means either a failure, or that no download was needed and no zip was
        /// present.
        /// </summary>
        public string DownloadImageZipFromBraleVias(bool refresh = false)
        {
            string zipPath = Path.Combine(Assistant.GetWorkingPath(), "_Icons_Images.zip");
            string imageUrl = String.Format("{0}/{1}", Assistant.GetCorrectUrl(), ImageUrl);

            try
            {
                // Fewer than 350 files in the image folder, or fewer than 20 in the icon folder,
                // counts as incomplete. Example: 349 images with 40 icons triggers a download; 350
                // and 20 do not. The missing-folder tests come first, so GetFiles is never called
                // on an absent folder.
                if (refresh || !System.IO.Directory.Exists(Assistant.GetImageFolderPath()) || !System.IO.Directory.Exists(Assistant.GetIconFolderPath()) ||
                    System.IO.Directory.GetFiles(Assistant.GetImageFolderPath()).Length < 350 || System.IO.Directory.GetFiles(Assistant.GetIconFolderPath()).Length < 20)
                {
                    bool isDownloadError = false;
                    try
                    {
                        using (WebClient wc = new WebClient())
                        {
                            wc.DownloadFile(imageUrl, zipPath);
                        }
                    }
                    catch(Exception e)
                    {
                        Assistant.LogToFile(e.Message);
                        isDownloadError = true;
                    }
                    if (isDownloadError)
                    {
                        using (WebClient wc = new WebClient())
                        {
                            wc.DownloadFile(imageUrl, zipPath);
                        }
                    }
                }

                // This runs even when no download happened, so a zip left in the working folder by
                // an earlier run is still extracted and removed.
                if (System.IO.File.Exists(zipPath))
                {
                    System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, Path.GetDirectoryName(zipPath), true);
                    System.IO.File.Delete(zipPath);
                    return zipPath;
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Withdraws agreement by deleting the stored EULA file for the SKU's part before the first
        /// '-'. Every error, including a missing token, is swallowed.
        /// </summary>
        public void DontAgreeOnEULA(string sku)
        {
            try
            {
                string[] strs = sku.Split('-');
                if (strs.Length == 0)
                    return;

                string celName = strs[0];
                File.Delete(Path.Combine(Assistant.GetEULAPath(WPServer.Instance.Token.id), celName + ".rtf"));
            }
            catch
            {

            }
        }

        /// <summary>
        /// Agreement is recorded only as the presence of '&lt;prefix&gt;.rtf' in the user's EULA
        /// folder; for example, 'ABC-012' checks 'ABC.rtf'. Throws if sku is null.
        /// </summary>
        public bool IsAgreeOnEULA(string sku)
        {
            string[] strs = sku.Split('-');
            if (strs.Length == 0)
                return false;

            string celName = strs[0];
            return File.Exists(Path.Combine(Assistant.GetEULAPath(WPServer.Instance.Token.id), celName + ".rtf"));
        }

        /// <summary>
        /// Saves '&lt;name&gt;.rtf' into the same folder IsAgreeOnEULA checks. Once this succeeds
        /// for a SKU's prefix, that SKU reads as agreed until DontAgreeOnEULA removes the file. An
        /// existing file is returned without downloading.
        /// </summary>
        public string DownloadEULAFromBraleVias(string name)
        {
            string eulaUrl = String.Format("{0}/_Common/EULA/{1}.rtf", Assistant.GetCorrectUrl(), name);
            // Built before the try, so a missing token throws to the caller instead of producing
            // an empty string.
            string eulaPath = Path.Combine(Assistant.GetEULAPath(WPServer.Instance.Token.id), name + ".rtf");
            try
            {
                bool isDownloadError = false;
                if (!File.Exists(eulaPath))
                {
                    try
                    {
                        using (WebClient wc = new WebClient())
                        {
                            wc.DownloadFile(eulaUrl, eulaPath);
                        }
                    }
                    catch(Exception e)
                    {
                        Assistant.LogToFile(e.Message);
                        isDownloadError = true;
                    }
                    if (isDownloadError)
                    {
                        using (WebClient wc = new WebClient())
                        {
                            wc.DownloadFile(eulaUrl, eulaPath);
                        }
                    }
                }
                if (File.Exists(eulaPath))
                    return eulaPath;
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(name + ".rtf --- " + ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Async download of '&lt;name&gt;&lt;extension&gt;', saved as
        /// '&lt;other_name&gt;&lt;extension&gt;' in dest. Cancellation comes from the view model's
        /// FileDownloadCancel token, which calls CancelAsync on the client. A WebException with the
        /// cancel message, or a TaskCanceledException, becomes OperationCanceledException. Other
        /// errors reach the caller, and success returns fullPath.
        /// </summary>
        public async Task<string> DownloadFileFromBraleVias(string name, string extension, string dest, string other_name)
        {
            string fileUrl = String.Format("{2}/{0}/{1}/{1}{3}", Assistant.GetPrefixFromSKU(name), name, Assistant.GetCorrectUrl(), extension);
            string fullPath = Path.Combine(dest, other_name + extension);

            try
            {
                WebClient wc = new WebClient();

                var cancellationToken = MainWindowViewModel.Instance.FileDownloadCancel.Token;
                cancellationToken.Register(wc.CancelAsync);

                var task = wc.DownloadFileTaskAsync(fileUrl, fullPath);
                
                if (DownloadCompleted != null)
                {
                    // Attached to this call's client only, after the download has started, so
                    // DownloadCompleted must be set before each call that should report.
                    wc.DownloadFileCompleted += this.DownloadCompleted;
                }

                // Exposes the active client through the view model; each later call replaces it.
                MainWindowViewModel.Instance.FileDownloadClient = wc;
                await task;
            }
            catch (WebException we) when (we.Message == "The request was aborted: The request was canceled.")
            {
                // The filter compares the exact message text, so a WebException with any other
                // message is not handled here and propagates unchanged.
                Assistant.LogToFile(name + extension + " --- " + we.Message);
                throw new OperationCanceledException();
            }
            catch (TaskCanceledException te)
            {
                throw new OperationCanceledException();
            }

            return fullPath;
        }

        #region SKU

        /// <summary>
        /// Treats two SKUs as variants of one product. They must have equal length and equal text
        /// before the first '-'. They must then match exactly, or, when the part after the dash is
        /// longer than three characters, differ only in the last character. Example: 'ABC-1234' and
        /// 'ABC-1235' both trim to 'ABC-123' and match; 'ABC-000' and 'ABC-001' have
        /// three-character parts and do not. For equal-length, unequal strings, an SKU without '-'
        /// makes Substring throw.
        /// </summary>
        private bool IsEqualSKU(string sku1, string sku2)
        {
            if (sku1.Equals(sku2))
                return true;

            if (sku1.Length != sku2.Length)
                return false;

            int start1 = sku1.IndexOf('-') + 1;
            int start2 = sku2.IndexOf('-') + 1;
            if (!sku1.Substring(0, start1 - 1).Equals(sku2.Substring(0, start2 - 1)))
                return false;

            string second1 = sku1.Substring(start1, sku1.Length - start1);
            string second2 = sku2.Substring(start2, sku2.Length - start2);
            if (second1.Length == second2.Length)
            {
                if (second1.Equals(second2))
                    return true;

                if (second1.Length <= 3)
                    return false;
                else
                {
                    if (sku1.Substring(0, sku1.Length - 1).Equals(sku2.Substring(0, sku2.Length - 1)))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Groups the flat list in input order. The first item of each group becomes the parent,
        /// and every later item that IsEqualSKU pairs with a parent is appended to that parent's
        /// Child_Items. Only parents are compared, so children always share their parent's prefix,
        /// and the scan grows with items times parents.
        /// </summary>
        private ObservableCollection<BraleViasItem> MergeItems(ObservableCollection<BraleViasItem> items)
        {
            ObservableCollection<BraleViasItem> mergeItems = new ObservableCollection<BraleViasItem>();
            foreach (BraleViasItem item in items)
            {
                BraleViasItem merge = mergeItems.Where(x => IsEqualSKU(x.SKU, item.SKU)).FirstOrDefault();
                if (merge == null)
                {
                    mergeItems.Add(item);
                }
                else
                {
                    merge.Child_Items.Add(item);
                }
            }
            return mergeItems;
        }

        #endregion
        /// <summary>
        /// Returns the stripeID of the item for this SKU. Failing that, it returns the first
        /// non-empty stripeID among top-level items sharing the part before '-', and otherwise an
        /// empty string. The fallback reads Items without a null check, so it needs a loaded
        /// catalogue whenever the direct lookup finds nothing.
        /// </summary>
        public string GetManufactorIDFromSKU(string sku)
        {
            string stripeId = string.Empty;

            BraleViasItem item = FindItem(sku);
            if (item != null)
            {
                if (item.stripeID != null && item.stripeID != string.Empty)
                    stripeId = item.stripeID;
            }

            if (stripeId == string.Empty)
            {
                foreach (BraleViasItem braleViasItem in Items.Where(x => x.SKU.Split('-')[0] == sku.Split('-')[0]).ToList())
                {
                    if (braleViasItem.stripeID != null && braleViasItem.stripeID != string.Empty)
                    {
                        stripeId = braleViasItem.stripeID;
                        break;
                    }
                }
            }

            return stripeId;
        }

        /// <summary>
        /// Loads the feed from NewsUrl with DTDs ignored. Any error, including a network failure,
        /// is logged and returns null.
        /// </summary>
        public SyndicationFeed DownloadNews(string url)
        {
            try 
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.DtdProcessing = DtdProcessing.Ignore;
                using (XmlReader xml = XmlReader.Create(NewsUrl, settings))
                {
                    return SyndicationFeed.Load(xml);
                }
            }
            catch (Exception ex)
            {                
                Assistant.LogToFile(ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Downloads the catalogue list and parses it, keeping rows that have a price. It records
        /// current sales and merges variants before replacing Items. The lock stops two loads on
        /// this instance from overlapping, but readers outside it see the empty collection set
        /// below while a load runs. Items itself is returned.
        /// </summary>
        public IEnumerable<BraleViasItem> DownloadItems()
        {
            lock (this)
            {
                ObservableCollection<BraleViasItem> temp_items = new ObservableCollection<BraleViasItem>();
                string defaultImagePath = Assistant.GetDefaultImagePath();

                // TSV list site
                string itemListUrl = Assistant.GetCorrectUrl() + "/" + CPItemsListUrl_new;

                string localItemListPath = Path.Combine(Assistant.GetWorkingPath(), "BraleViaList.tsv");

                // Reset before the download, so on any failure, including an exception partway
                // through the rows, Items stays this empty collection. The parsed result replaces
                // it only at the end.
                Items = new ObservableCollection<BraleViasItem>();
                #region New Code

                string tsvString = "";
                try
                {
                    bool isDownloadError = false;
                    try
                    {
                        using (WebClient wc = new WebClient())
                        {
                            tsvString = wc.DownloadString(itemListUrl);
                        }
                    }
                    catch (Exception e)
                    {
                        Assistant.LogToFile(e.Message);
                        isDownloadError = true;
                    }
                    // A second failure is only logged; tsvString stays empty and the parse is
                    // skipped.
                    if (isDownloadError)
                    {
                        try
                        {
                            using (WebClient wc = new WebClient())
                            {
                                tsvString = wc.DownloadString(itemListUrl);
                            }
                        }
                        catch (Exception e)
                        {
                            Assistant.LogToFile(e.Message);
                            isDownloadError = true;
                        }
                    }
                    if (tsvString != string.Empty)
                    {
                        var dt = ReadItemsFromString(tsvString);

                        // Ids count every data row, including rows dropped later for lacking a
                        // price. Example: three rows where the second has an empty price give kept
                        // items with Id 1 and 3.
                        int index = 1;

                        foreach (DataRow r in dt.Rows)
                        {
                            BraleViasItem item = new BraleViasItem();

                            item.Id = index++;

                            string sale_start_date = "";
                            string sale_end_date = "";

                            foreach (DataColumn col in dt.Columns)
                            {
                                // ReadItemsFromString creates string-typed columns, so the cast
                                // yields the cell text.
                                string value = r[col.ColumnName] as string;
                                // The first column is always taken as the SKU, whatever its
                                // header. Any header that contains date_added fills date_added,
                                // and unknown columns are ignored.
                                if (col.ColumnName == "SKU" || col.Ordinal == 0)
                                {
                                    item.SKU = value;
                                }
                                else if (col.ColumnName == "company")
                                {
                                    item.company = value;
                                }

                                else if (col.ColumnName == "library_name")
                                {
                                    item.library_name = value;
                                }

                                else if (col.ColumnName == "short_description")
                                {
                                    item.short_description = value;
                                }

                                else if (col.ColumnName == "library_title")
                                {
                                    item.library_title = value;
                                }

                                else if (col.ColumnName == "price")
                                {
                                    item.price = value;
                                }

                                else if (col.ColumnName == "promo_text")
                                {
                                    item.promo_text = value;
                                }

                                else if (col.ColumnName == "sound_count")
                                {
                                    item.sound_count = value;
                                }

                                else if (col.ColumnName == "format")
                                {
                                    item.format = value;
                                }

                                else if (col.ColumnName == "sample_rate")
                                {
                                    item.sample_rate = value;
                                }

                                else if (col.ColumnName.Contains("date_added"))
                                {
                                    item.date_added = value;
                                }

                                else if (col.ColumnName == "has_alt_version")
                                {
                                    item.has_alt_version = value;
                                }

                                else if (col.ColumnName == "category")
                                {
                                    item.category = value;
                                }

                                else if (col.ColumnName == "keywords")
                                {
                                    item.keywords = value;
                                }

                                else if (col.ColumnName == "details_short")
                                {
                                    item.details_short = value;
                                }

                                else if (col.ColumnName == "details_long")
                                {
                                    item.details_long = value;
                                }

                                else if (col.ColumnName == "path")
                                {
                                    item.path = value;
                                }

                                else if (col.ColumnName == "email")
                                {
                                    item.emails = value;
                                }

                                else if (col.ColumnName == "split")
                                {
                                    item.splits = value;
                                }

                                else if (col.ColumnName == "sale")
                                {
                                    item.sale = value;
                                }

                                else if (col.ColumnName == "stripeID")
                                {
                                    item.stripeID = value;
                                }

                                else if (col.ColumnName == "sale_start_date")
                                {
                                    sale_start_date = value;
                                }
                                else if (col.ColumnName == "sale_end_date")
                                {
                                    sale_end_date = value;
                                }
                            }

                            // Rows without a price are left out entirely. Kept rows start with the
                            // default image, which DownloadImages replaces later.
                            if (item.price != null && item.price != string.Empty)
                            {
                                item.image_uri = defaultImagePath;

                                bool isKept = true;
                                // A sale is recorded only when both dates are present and now
                                // falls between them inclusively. Every priced row is kept in the
                                // catalogue whether or not its sale is current, because isKept is
                                // true on every path.
                                if (sale_start_date != string.Empty && sale_end_date != string.Empty)
                                {
                                    DateTime startdate = Assistant.ConvertDateTime(sale_start_date);
                                    DateTime enddate = Assistant.ConvertDateTime(sale_end_date);
                                    // Both bounds are inclusive against the local clock at load
                                    // time. A sale that starts later is not recorded until
                                    // DownloadItems runs again.
                                    if (startdate <= DateTime.Now && enddate >= DateTime.Now)
                                    {
                                        SaleItems.Add(new SaleItem()
                                        {
                                            SKU = item.SKU,
                                            sale_start_date = startdate,
                                            sale_end_date = enddate
                                        });
                                        isKept = true;
                                    }
                                }
                                else
                                {
                                    isKept = true;
                                }

                                if (isKept)
                                {
                                    temp_items.Add(item);
                                }
                            }
                        }

                        // Merging happens once over the kept rows, so an item's position in the
                        // file decides whether it becomes a parent or a child.
                        Items = MergeItems(temp_items);
                    }
                }
                catch (Exception ex)
                {
                    Assistant.LogToFile(ex.Message);
                }

                #endregion
                return Items;
            }
        }

        //Store the  free    cpack items  to  db after  click the  welcome  window
        public void StoreFreeCPToDB()
        {
            // Only top-level free items are written to the database; free variants under
            // Child_Items are not added.
            if (Items == null) return;

            foreach (BraleViasItem braleViasItem in Items)
            {
                if (braleViasItem.price == "0")
                {
                    DatabaseManager.Instance.AddCPItemToDB(braleViasItem);
                }
            }

        }

        /// <summary>
        /// Hands DatabaseManager the top-level items priced exactly "0", and sends nothing when
        /// there are none.
        /// </summary>
        public void RefreshCPItemDB()
        {
            if (Items == null) return;

            Assistant.LogToFile("RefreshCPItemDB >>> Starting....");
            var freeItems = Items.Where(x => x.price == "0");
            if (freeItems != null && freeItems.Count() > 0)
            {
                DatabaseManager.Instance.RefreshCPItemDB(freeItems.ToList());
            }
            Assistant.LogToFile("RefreshCPItemDB >>> Finished");
        }

        /// <summary>
        /// Fetches a cover image for each eligible item and child into the image folder, under a
        /// hashed SKU name. It tries JPG before PNG and skips SKUs already present in either form.
        /// Eligible means a 000 suffix, or a positive price with a suffix not ending in C. Example:
        /// 'ABC-000' always qualifies and 'ABC-012' at 4.99 does; 'ABC-012C' at 4.99 and 'ABC-012'
        /// at 0 do not.
        /// </summary>
        public void DownloadImages()
        {
            try
            {
                if (Items == null) return;

                foreach (BraleViasItem item in Items)
                {
                    // An unparsable or null price counts as 0, so such an item is fetched only
                    // with a 000 suffix.
                    if (!float.TryParse(item.price, out float price))
                        price = 0.0f;

                    // Index 1 is the text after the first '-'. An SKU without a dash throws here,
                    // and the outer catch then ends the loop for all remaining items.
                    string lib_suffix = item.SKU.Split('-')[1];
                    if (lib_suffix == "000" || (lib_suffix != "000" && price > 0 && !lib_suffix.EndsWith("C")))
                    {
                        string sku = item.SKU;
                        string imageUrl = String.Format("{2}/{0}/{1}/{1}.png", Assistant.GetPrefixFromSKU(sku), sku, Assistant.GetCorrectUrl());
                        string jpgimageUrl = String.Format("{2}/{0}/{1}/{1}.jpg", Assistant.GetPrefixFromSKU(sku), sku, Assistant.GetCorrectUrl());
                        string pngImagePath = Path.Combine(Assistant.GetImageFolderPath(), Encryption.getHashData(sku) + ".png");
                        string jpgImagePath = Path.Combine(Assistant.GetImageFolderPath(), Encryption.getHashData(sku) + ".jpg");

                        try
                        {
                            // JPG failures are swallowed; the PNG attempt below then runs, and its
                            // failure is logged.
                            if (!File.Exists(pngImagePath) && !File.Exists(jpgImagePath))
                            {
                                // try to find  jpg image first
                                try
                                {
                                    using (WebClient wc = new WebClient())
                                    {
                                        wc.DownloadFile(jpgimageUrl, jpgImagePath);
                                    }
                                }
                                catch { }
                            }
                            if (!File.Exists(pngImagePath) && !File.Exists(jpgImagePath))
                            {
                                using (WebClient wc = new WebClient())
                                {
                                    wc.DownloadFile(imageUrl, pngImagePath);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Assistant.LogToFile(item.SKU + ".png --- " + ex.Message);
                        }

                        // JPG is chosen only when it exists and no PNG does; otherwise the PNG
                        // path is set even if that file was never downloaded.
                        item.image_uri = File.Exists(jpgImagePath) && !File.Exists(pngImagePath) ? jpgImagePath : pngImagePath;
                    }

                    // Children follow the same rules, and every child is visited, not only the
                    // first one as in GetAllItems.
                    if (item.Child_Items.Count > 0)
                    {
                        foreach (BraleViasItem citem in item.Child_Items)
                        {
                            if (!float.TryParse(citem.price, out float cprice))
                                cprice = 0.0f;

                            string clib_suffix = citem.SKU.Split('-')[1];
                            if (clib_suffix == "000" || (clib_suffix != "000" && cprice > 0 && !clib_suffix.EndsWith("C")))
                            {
                                string sku = citem.SKU;
                                string imageUrl = String.Format("{2}/{0}/{1}/{1}.png", Assistant.GetPrefixFromSKU(sku), sku, Assistant.GetCorrectUrl());
                                string jpgimageUrl = String.Format("{2}/{0}/{1}/{1}.jpg", Assistant.GetPrefixFromSKU(sku), sku, Assistant.GetCorrectUrl());
                                string pngImagePath = Path.Combine(Assistant.GetImageFolderPath(), Encryption.getHashData(sku) + ".png");
                                string jpgImagePath = Path.Combine(Assistant.GetImageFolderPath(), Encryption.getHashData(sku) + ".jpg");

                                try
                                {
                                    if (!File.Exists(pngImagePath) && !File.Exists(jpgImagePath))
                                    {
                                        // try to find  jpg image first
                                        try
                                        {
                                            using (WebClient wc = new WebClient())
                                            {
                                                wc.DownloadFile(jpgimageUrl, jpgImagePath);
                                            }
                                        }
                                        catch { }
                                    }
                                    if (!File.Exists(pngImagePath) && !File.Exists(jpgImagePath))
                                    {
                                        using (WebClient wc = new WebClient())
                                        {
                                            wc.DownloadFile(imageUrl, pngImagePath);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Assistant.LogToFile(sku + ".png --- " + ex.Message);
                                }

                                citem.image_uri = File.Exists(jpgImagePath) && !File.Exists(pngImagePath) ? jpgImagePath : pngImagePath;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
        }

        /// <summary>
        /// Fetches one icon per company prefix, the SKU part before '-', and names it by hashing
        /// the prefix; icons already on disk are skipped. Top-level items are enough because
        /// MergeItems only places children under a parent with the same prefix. One WebClient
        /// serves every request, and a failure for one item is logged without stopping the rest.
        /// </summary>
        public void DownloadIcons()
        {
            try
            {
                if (Items == null) return;
                string iconFolderPath = Assistant.GetIconFolderPath();
                using (WebClient wc = new WebClient())
                {
                    foreach (BraleViasItem item in Items)
                    {
                        try
                        {
                            string orgSKU = item.SKU.Split('-')[0];
                            string originalIconName = orgSKU + ".png";
                            string iconName = Encryption.getHashData(orgSKU.Split('-')[0]) + ".png";
                            string iconFullPath = Path.Combine(iconFolderPath, iconName);

                            // Example: 'ABC-012' requests '<base>/_Common/Icons/ABC.png' and
                            // stores it under the hash of 'ABC'.
                            if (!File.Exists(iconFullPath))
                                wc.DownloadFile(Assistant.GetCorrectUrl() + "/" + IconUrl_new + originalIconName, iconFullPath);
                        }
                        catch (Exception ex)
                        {
                            Assistant.LogToFile(ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
        }

        /// <summary>
        /// Same parsing as ReadItemsFromString, but over a file's lines, so any line ending that
        /// File.ReadAllLines recognises works here.
        /// </summary>
        private DataTable ReadItemsFromFile(string filePath)
        {
            DataTable dataTable = new DataTable();

            string[] lineArray = File.ReadAllLines(filePath);
            int i = 0;
            string[] headers = null;
            string[] dataRow = null;
            foreach (var line in lineArray)
            {
                if (i == 0)
                {
                    headers = line.Split('\t');
                    foreach (var head in headers)
                    {
                        dataTable.Columns.Add(head);
                    }
                }
                else
                {
                    try
                    {
                        dataRow = line.Split('\t');
                        if (headers.Length == dataRow.Length)
                            dataTable.Rows.Add(dataRow);
                    }
                    catch (Exception) { continue; }
                }
                i++;
            }

            return dataTable;
        }


        private DataTable ReadItemsFromString(string tsvData)
        {
            DataTable dataTable = new DataTable();

            // Splits on Environment.NewLine, so data using other line endings than the platform's
            // stays one line and yields a header-only table. A trailing newline leaves an empty
            // last line with one field, which is dropped unless there is only one header.
            string[] lineArray = tsvData.Split(Environment.NewLine);
            int i = 0;
            string[] headers = null;
            string[] dataRow = null;
            foreach (var line in lineArray)
            {
                if (i == 0)
                {
                    // The first line defines the string columns. Duplicate header names make
                    // Columns.Add throw outside the row try, so the exception reaches the caller.
                    headers = line.Split('\t');
                    foreach (var head in headers)
                    {
                        dataTable.Columns.Add(head);
                    }
                }
                else
                {
                    try
                    {
                        dataRow = line.Split('\t');
                        // Rows with more or fewer fields than headers are skipped silently. The
                        // catch's continue skips the counter increment, which only matters for the
                        // header test.
                        if (headers.Length == dataRow.Length)
                            dataTable.Rows.Add(dataRow);
                    }
                    catch (Exception) { continue; }
                }
                i++;
            }

            return dataTable;
        }
        #endregion
    }
}
