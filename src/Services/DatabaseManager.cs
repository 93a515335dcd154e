/*
 * Keeps three SQLite databases behind one shared manager using Entity Framework Core: an
 * application-wide settings store, a per-user store of owned items and options, and a sound
 * library. The contexts start unset and are opened by CreateSettingDB (or GetSettingData),
 * CreateUserDB and CreateSoundDBContext; several methods that use them assume they are already
 * open. Item SKUs are stored encrypted with the signed-in token id, so each lookup encrypts the
 * plain SKU first and each read decrypts it back. The Encrypt methods open their own context on a
 * given file and prefix every rewritten path or folder with "Encrypted - " so a later run skips
 * it. The server variants also map legacy local paths to a server URL and rename .wav files to
 * .flac.
 */
using PelreRel.Models;
using PelreRel.ViewModels;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.IO;
using System;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;

namespace PelreRel.Services
{
    public class DatabaseManager
    {
        /// <summary>
        /// Backing field for Instance; stays null until Instance is first read.
        /// </summary>
        static DatabaseManager _inst;
        /// <summary>
        /// Options of the signed-in user. CreateUserDB loads or defaults them, callers edit them in
        /// memory, and they reach the database only when UpdateUserOptionData is called.
        /// </summary>
        public UserOptionModel Options;
        /// <summary>
        /// Every row of the sound table of the current sound database, replaced by a new collection
        /// each time CreateSoundDBContext succeeds.
        /// </summary>
        public ObservableCollection<SoundModel> SoundItems;

        /// <summary>
        /// Context of the sound database; UpdateBraleViasDB saves its tracked changes and
        /// CreateSoundDBContext disposes and replaces it.
        /// </summary>
        CPDbContext CPDbContext;
        /// <summary>
        /// Per-user context holding purchased items and options, opened by CreateUserDB. Apart from
        /// GetPurchasedItems, the item and option methods below use it without checking for null.
        /// </summary>
        LMDbContext LMDbContext;
        /// <summary>
        /// Application-wide settings context, opened by CreateSettingDB; GetSettingData opens it on
        /// demand but UpdateSettingsTable does not.
        /// </summary>
        SettingContext SettingContext;

        public static DatabaseManager Instance
        {
            get
            {
                // Created lazily on first access and shared by every caller afterwards.
                if (_inst == null)
                {
                    _inst = new DatabaseManager();
                }
                return _inst;
            }
        }

        /// <summary>
        /// Recomputed on each read: it queries the user database and decrypts every SKU again, so
        /// keep the result when it is needed more than once.
        /// </summary>
        public IList<BraleViasItem> Items => GetPurchasedItems();
        
        /// <summary>
        /// Base locations of legacy sound files. ReMappingPath and GetSKUFromPath turn the
        /// backslashes of each entry into forward slashes before comparing, so the backslash entry
        /// matches paths already converted to slash form.
        /// </summary>
        string[] AndyPaths = new string[] {
            "https://storage.googleapis.com/bralevias/",
            @"/Volumes/8TB_EXT-CPs/CPM_SKU/SKU_WAV/SMRT_SmartSoundFX/CP_Wavs/",
            @"\\fileserver.example\8TB_EXT-CPs\CPM_SKU\SKU_WAV\SMRT_SmartSoundFX\CP_Wavs\" };

        public DatabaseManager()
        {


        }

        /// <summary>
        /// Set Json for Installed CP when the app is closed
        /// </summary>
        public void UpdateBraleViasDB() 
        {
            // This code will modify only the bralevias table json data
            // The other information like Settings and Sound won't affect anything.
            if (this.CPDbContext != null)
                this.CPDbContext.SaveChanges();
        }


        /// <summary>
        /// Create SQLite DataBase connection with Entity framework core
        /// </summary>
        public void CreateSettingDB()
        {
            try
            {
                // Settings.db lives in the working folder shared by all users, unlike
                // CPManager.db, which CreateUserDB places in a per-user folder.
                string connection = Path.Combine(Assistant.GetWorkingPath(), "Settings.db");
                // The context is built from the file path; the Migrate call that follows brings an
                // older file up to the current schema, or creates it when absent.
                this.SettingContext = new SettingContext(connection);

                // Check if AspDb context is ok or not
                if (this.SettingContext != null)
                {
                    // try to migrate db if there are updates for our web db from the last update
                    this.SettingContext.Database.Migrate();
                }
            }
            catch(Exception e)
            {
                // Failures are only logged, so SettingContext may be left unopened or unmigrated
                // and later calls on it surface the problem.
                Assistant.LogToFile(e.Message);
            }

        }


        /// <summary>
        /// Opens the per-user database in the folder of the current token's id and loads the latest
        /// options row.
        /// </summary>
        public void CreateUserDB(string user_id)
        {
            try
            {
                // The folder comes from WPServer.Instance.Token.id, so a token must already be
                // present; otherwise the exception is logged and only the default options are set.
                string dbPath = Path.Combine(Assistant.GetUserPath(WPServer.Instance.Token.id), "CPManager.db");
                this.LMDbContext = new LMDbContext(dbPath);

                // Check if AspDb context is ok or not
                if (this.LMDbContext != null)
                {
                    // try to migrate db if there are updates for our web db from the last update
                    this.LMDbContext.Database.Migrate();
                }

                // Rows are ordered by id and the last one is taken, so the most recently added
                // options row wins; for example, ids 1, 2 and 5 give row 5.
                Options = this.LMDbContext.Options.OrderBy(b => b.id).LastOrDefault();
                if (Options == null)
                {
                    // Defaults for a user with no options row yet; nothing is written to the
                    // database until UpdateUserOptionData runs.
                    Options = new UserOptionModel()
                    {
                        default_path = "",
                        skip_wf_cache = false,
                        is_start_auto = true,
                        server_name = Assistant.ServerNameList[0]
                    };
                }
            }
            catch (Exception e)
            {
                Assistant.LogToFile(e.Message);
            }
            // Repeats the defaults for the case where an exception left Options unset, so callers
            // still get Options when opening the database failed.
            if (Options == null)
            {
                Options = new UserOptionModel()
                {
                    default_path = "",
                    skip_wf_cache = false,
                    is_start_auto = true,
                    server_name = Assistant.ServerNameList[0]
                };
            }
        }

        public SettingModel GetSettingData()
        {
            // Opens the settings database on first use, so this method may be called before
            // CreateSettingDB.
            if (this.SettingContext == null)
            {
                this.CreateSettingDB();
            }
            try
            {
                // Returns the row with the highest Id, which is the one most recently written by
                // UpdateSettingsTable, whichever user it belongs to.
                var setting = this.SettingContext.Settings.OrderBy(b => b.Id).LastOrDefault();
                if (setting != null)
                {
                    // Returns a detached copy with Password decrypted; editing it does not touch
                    // the tracked row.
                    return new SettingModel() {
                        Signed_In = setting.Signed_In,
                        Id = setting.Id,
                        User_Id = setting.User_Id,
                        Last_User = setting.Last_User,
                        Password = Encryption.Decrypt(setting.Password, "ENCRYPTION_KEY_PLACEHOLDER", false),
                        Last_Download_Path = setting.Last_Download_Path,
                        Last_Theme_Color = setting.Last_Theme_Color
                    };
                }
            }
            catch(Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
          
            // null means no settings row exists yet or reading it failed.
            return null;
        }
        
        public int UpdateSettingsTable(SettingModel setting)
        {
            // Holds the result of the last SaveChanges. A successful call returns the insert's
            // count (1); on failure it is 0, or the delete's count if only the insert failed.
            int ret_val = 0;
            // SettingContext must already be open through GetSettingData or CreateSettingDB;
            // otherwise the null dereference is caught, logged and 0 is returned.
            try
            {
                // Keeps one row per User_Id: the existing row is deleted and a fresh one is added.
                // The new row gets a higher Id, so GetSettingData picks it as the latest.
                var curSetting = this.SettingContext.Settings.Where(x => x.User_Id == setting.User_Id).FirstOrDefault();
                if (curSetting != null)
                {
                    this.SettingContext.Remove(curSetting);
                    // Commit changes to the DB
                    ret_val = this.SettingContext.SaveChanges();
                }

                // The password is stored encrypted; GetSettingData decrypts it with the same key.
                this.SettingContext.Add(new SettingModel()
                {
                    User_Id = setting.User_Id,
                    Signed_In = setting.Signed_In,
                    Last_User = setting.Last_User,
                    Password = Encryption.Encrypt(setting.Password, "ENCRYPTION_KEY_PLACEHOLDER"),
                    Last_Download_Path = setting.Last_Download_Path,
                    Last_Theme_Color = setting.Last_Theme_Color
                });
                // Commit changes to the DB
                ret_val = this.SettingContext.SaveChanges();
            }
            catch(Exception e)
            {
                Assistant.LogToFile(e.Message);
            }
           
            return ret_val;
        }

        /// <summary>
        /// get list of purchased item
        /// </summary>
        /// <returns>list of purchased item</returns>
        public IList<BraleViasItem> GetPurchasedItems()
        {
            // Returns an empty list, not null, when the user database has not been opened.
            if (this.LMDbContext != null)
            {
                // Newest rows first, by descending Id.
                var data = this.LMDbContext.CPItems.OrderByDescending(b => b.Id);
                if (data != null)
                {
                    List<BraleViasItem> Items = new List<BraleViasItem>();
                    foreach (var item in data)
                    {
                        var braleViaItem = new BraleViasItem(item);
                        // The copy clears the flag (it is made for new rows); the stored one is kept.
                        braleViaItem.add2newdb = item.add2newdb;
                        string sku = braleViaItem.SKU;
                        // Stored SKUs are encrypted with the token id, so they are decrypted
                        // before being compared with the server's list.
                        braleViaItem.SKU = Encryption.Decrypt(sku, WPServer.Instance.Token.id, false);

                        // Purchased_Items may be null; then no match is found and only the price
                        // test below decides.
                        var getItems = WPServer.Instance.Purchased_Items?.bralevias.Where(x => x.SKU == braleViaItem.SKU).FirstOrDefault();

                        // An item is kept when the server lists it as purchased or its price is
                        // anything but "1". For example, an item priced "1" that is absent from
                        // the server list is dropped.
                        if (getItems != null || item.price != "1")
                        {
                            Items.Add(braleViaItem);
                        }

                    }
                    return Items;
                }
            }
           
            return new List<BraleViasItem>();
        }

        /// <summary>
        /// get list of all items
        /// </summary>
        /// <returns>list of all items</returns>
        public IList<BraleViasItem> GetAllItems()
        {
            // Unlike GetPurchasedItems, there is no null check and no filtering: CreateUserDB must
            // have run, and every stored row is returned with its SKU decrypted.
            var data = this.LMDbContext.CPItems.OrderByDescending(b => b.Id);
            if (data != null)
            {
                var Items = new List<BraleViasItem>();
                foreach (var item in data)
                {
                    var braleViaItem = new BraleViasItem(item);
                    braleViaItem.add2newdb = item.add2newdb;
                    string sku = braleViaItem.SKU;
                    braleViaItem.SKU = Encryption.Decrypt(sku, WPServer.Instance.Token.id, false);
                    Items.Add(braleViaItem);
                }
                return Items;
            }
            return null;
        }
        /// <summary>
        /// adding purchased item to the database
        /// </summary>
        public int AddCPItemToDB(BraleViasItem item)
        {
            // Stored SKUs are encrypted, so the plain SKU is encrypted with the token id and
            // compared in that form; a match therefore needs encryption to give the same text for
            // the same input and key.
            var sku = Encryption.Encrypt(item.SKU, WPServer.Instance.Token.id);
            var one = this.LMDbContext.CPItems.Where(x => x.SKU == sku).FirstOrDefault();
            if (one != null)
            {
                // Returns 1 when the SKU is already stored; nothing is added in that case.
                return 1;
            }

            // A copy is stored so the caller's object keeps its plain SKU.
            var newItem = new BraleViasItem(item);
            newItem.SKU = sku;

            // Add to the database
            this.LMDbContext.Add(newItem);

            // Commit changes to the DB
            return this.LMDbContext.SaveChanges();
        }


        /// <summary>
        /// Remove the items from database whose price is "0" but which are no longer in the given list
        /// </summary>
        public int RefreshCPItemDB(List<BraleViasItem> items)
        {
            // SKUs to delete are gathered first and removed in a second pass, so the set is not
            // changed while it is being enumerated.
            var removeList = new List<string>();
            // search database from
            foreach (var storedItem in this.LMDbContext.CPItems)
            {
                // Only rows priced "0" are candidates; rows with any other price stay whatever the
                // list holds.
                if(storedItem.price == "0")
                {
                    string sku = Encryption.Decrypt(storedItem.SKU, WPServer.Instance.Token.id, false);

                    // items is compared by plain SKU, so its SKUs must not be encrypted.
                    var listedItem = items.Where(x => x.SKU == sku).FirstOrDefault();

                    if (listedItem == null)
                    {
                        removeList.Add(sku);
                    }
                }
            }

            foreach(var oneSku in removeList)
            {
                // The SKU is encrypted again to find the row, since rows are matched on their
                // stored encrypted form.
                var encryptedSku = Encryption.Encrypt(oneSku, WPServer.Instance.Token.id);
                var item = this.LMDbContext.CPItems.Where(x => x.SKU == encryptedSku).FirstOrDefault();
                // Each removal is saved on its own.
                if (item != null)
                {
                    // remove from the database
                    this.LMDbContext.Remove(item);
                    // Commit changes to the DB
                    this.LMDbContext.SaveChanges();
                }
            }

            // Returns 0 whatever was removed.
            return 0;
        }

        /// <summary>
        /// Remove The Items from database
        /// </summary>
        public int RemoveCPItemFromDB(BraleViasItem item)
        {
            // Encrypted the same way as in AddCPItemToDB so the stored row can be matched.
            var sku = Encryption.Encrypt(item.SKU, WPServer.Instance.Token.id);
            // get the item 
            var one = this.LMDbContext.CPItems.Where(x => x.SKU == sku).FirstOrDefault();

            if (one == null)
            {
                // Returns 1 when no row matches.
                return 1;
            }

            // remove from the database
            this.LMDbContext.Remove(one);

            // Commit changes to the DB
            return this.LMDbContext.SaveChanges();
        }

       /// <summary>
       /// Update the Item in the Database
       /// </summary>
        public int UpdateCPItemInDB(BraleViasItem newitem)
        {
            var sku = Encryption.Encrypt(newitem.SKU, WPServer.Instance.Token.id);
            // Expects the row to exist. Only the five fields below are copied; the rest of the
            // stored row is left unchanged.
            var curItem = this.LMDbContext.CPItems.Where(x => x.SKU == sku).FirstOrDefault();
            curItem.add2newdb = newitem.add2newdb;
            curItem.downloadpath = newitem.downloadpath;
            curItem.image_uri = newitem.image_uri;
            curItem.total_file_count = newitem.total_file_count;
            curItem.download_count = newitem.download_count;

            // Commit changes to the DB
            return this.LMDbContext.SaveChanges();
        }


        /// <summary>
        /// Switches the sound database to the file given by connection and loads all its sound rows
        /// into SoundItems.
        /// </summary>
        public bool CreateSoundDBContext(string connection)
        {
            // disconnect current connection string
            if (this.CPDbContext != null)
            {
                try
                {
                    // Failures while disposing the old context are ignored so the switch can go
                    // ahead.
                    this.CPDbContext.Dispose();
                }
                catch
                {
                }
            }

            // create database context by connection string with file path
            this.CPDbContext = new CPDbContext(connection);

            // check
            if (this.CPDbContext != null)
            {
                // It will create the db if the file isn't existing
                this.CPDbContext.Database.EnsureCreated();

                // Apply all necessary tables in database
                this.CPDbContext.Database.Migrate();

                // Exceptions from opening, creating or migrating the database are not caught here
                // and reach the caller. ToList does not return null, so a successful load returns
                // true.
                var list = this.CPDbContext.sound.ToList();
                if (list != null)
                {
                    // A new collection is assigned, so anything bound to the old SoundItems
                    // instance does not see the new rows.
                    SoundItems = new ObservableCollection<SoundModel>(list);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes the in-memory Options into the latest options row, or adds a row when the user
        /// has none; CreateUserDB must have run first.
        /// </summary>
        public bool UpdateUserOptionData()
        {
            var setting = this.LMDbContext.Options.OrderBy(b => b.id).LastOrDefault();
            if (setting != null)
            {
                setting.default_path = this.Options.default_path;
                setting.skip_wf_cache = this.Options.skip_wf_cache;
                setting.is_start_auto = this.Options.is_start_auto;
                setting.server_name = this.Options.server_name;
            }
            else{
                setting = new UserOptionModel()
                {
                    default_path = this.Options.default_path,
                    skip_wf_cache = this.Options.skip_wf_cache,
                    is_start_auto = this.Options.is_start_auto,
                    server_name = this.Options.server_name
                };
                // A new row gets the next id and becomes the one CreateUserDB loads next time.
                this.LMDbContext.Options.Add(setting);
            }

            this.LMDbContext.SaveChanges();
            // Returns true whenever it returns; a failed SaveChanges throws instead.
            return true;
        }


        /// <summary>
        ///   database encrypt for BBC Duplicate
        /// </summary>
        /// <param name="fullPath">Database Connection String</param>
        /// <param name="sku">current SKU</param>
        public bool EncryptDatabaseWithServerForBBC(string fullPath, string sku)
        {
            try
            {
                // encryption check
                Assistant.LogToFile("EncryptDatabaseWithServerForBBC : 01 >>> Starting...");
                // The key is the token id, or the demo password in demo mode; without a key the
                // file is left untouched and false is returned.
                string encryptionId = WPServer.Instance.Token?.id;
                if (MainWindowViewModel.Instance.IsDemoMode)
                {
                    encryptionId = MainWindowViewModel.Instance.PasswordForDemoMode;
                }
                if (encryptionId == null || encryptionId == string.Empty)
                    return false;

                Assistant.LogToFile("EncryptDatabaseWithServerForBBC : 02");
                // The file was just downloaded over an earlier copy: pooled connections still hold
                // the deleted one open and would refuse to write ("readonly database").
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                // A separate context on the given file, disposed at the end; the shared
                // CPDbContext is not affected.
                using (var database = new CPDbContext(fullPath))
                {
                    if (database != null)
                    {
                        Assistant.LogToFile("EncryptDatabaseWithServerForBBC : 03");

                        // check database and create if there are not.
                        database.Database.EnsureCreated();

                        // Appling whatever I need to do with the database
                        database.Database.Migrate();

                        // All rows are loaded and edited in memory, and the one SaveChanges at the
                        // end writes them together.
                        var items = database.sound.ToList();
                        foreach (var row in items)
                        {
                            //path and folder encryption with {WPServer.Instance.Token.id} = encryptionId

                            try
                            {
                                // Each row has its own try, so a row that throws, for example on a
                                // null path or folder, is logged and the rest are still processed.
                                // Fields already changed on that row are saved as well.
                                var correctUrl = Assistant.GetCorrectUrlForBBC();

                                // A value that already starts with "Encrypted" was handled by an
                                // earlier run and is left as it is.
                                if (row.path.StartsWith("Encrypted") == false)
                                {
                                    string NewUrlForBBC = "";
                                    // The search ignores case but the substring keeps the original
                                    // case. Example: path "D:/Lib/SFX/Doors/a.wav" starts at
                                    // "SFX/", so the URL becomes correctUrl + "/SFX/Doors/a.flac".
                                    int startIndex = row.path.ToLower().IndexOf("sfx/");
                                    if (startIndex < 0)
                                        startIndex = row.path.ToLower().IndexOf("nhu/");

                                    if (startIndex >= 0)
                                    {
                                        string sfxpath = row.path.Substring(startIndex);
                                        NewUrlForBBC = correctUrl + "/" + sfxpath;

                                        //wav to flac
                                        if (Path.GetExtension(NewUrlForBBC).ToLower() == ".wav")
                                        {
                                            // filename and type follow the URL so the row
                                            // describes the .flac file.
                                            NewUrlForBBC = Path.ChangeExtension(NewUrlForBBC, ".flac");
                                            row.filename = Path.ChangeExtension(row.filename, ".flac");
                                            row.type = "FLAC";
                                        }
                                    }

                                    // With no "sfx/" or "nhu/" segment, the original path is kept,
                                    // with only a .wav extension changed, and then encrypted.
                                    if (NewUrlForBBC == string.Empty)
                                    {
                                        // wav to flac
                                        if (Path.GetExtension(row.path).ToLower() == ".wav")
                                        {
                                            row.path = Path.ChangeExtension(row.path, ".flac");
                                            row.filename = Path.ChangeExtension(row.filename, ".flac");
                                            row.type = "FLAC";
                                        }
                                        row.path = "Encrypted - " + Encryption.Encrypt(row.path, encryptionId);
                                    }
                                    else
                                    {
                                        row.path = "Encrypted - " + Encryption.Encrypt(NewUrlForBBC, encryptionId);
                                    }
                                }

                                // folder is handled separately from path, so a row whose path was
                                // already encrypted can still get its folder encrypted.
                                if (row.folder.StartsWith("Encrypted") == false)
                                {
                                    string NewFolderUrlForBBC = "";
                                    // Folders are searched in backslash form and the result is
                                    // then turned into forward slashes. Example:
                                    // "D:\Lib\SFX\Doors" gives correctUrl + "/SFX/Doors".
                                    int startIndex = row.folder.ToLower().IndexOf(@"sfx\");
                                    if (startIndex < 0)
                                        startIndex = row.folder.ToLower().IndexOf(@"nhu\");

                                    if (startIndex >= 0)
                                    {
                                        string sfxpath = row.folder.Substring(startIndex);
                                        NewFolderUrlForBBC = correctUrl + @"\" + sfxpath;
                                        NewFolderUrlForBBC = NewFolderUrlForBBC.Replace(@"\", "/");
                                    }
                                    // wav to flac
                                    if (Path.GetExtension(row.filename).ToLower() == ".wav")
                                    {
                                        // This test is on filename, so a name still ending in .wav
                                        // is renamed even when path was already encrypted.
                                        row.filename = Path.ChangeExtension(row.filename, ".flac");
                                        row.type = "FLAC";
                                    }

                                    if (NewFolderUrlForBBC == string.Empty)
                                    {
                                        row.folder = "Encrypted - " + Encryption.Encrypt(row.folder, encryptionId);
                                    }
                                    else
                                    {
                                        row.folder = "Encrypted - " + Encryption.Encrypt(NewFolderUrlForBBC, encryptionId);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Assistant.LogToFile(e.Message);
                            }
                        }

                        // save all changes
                        database.SaveChanges();
                        Assistant.LogToFile("EncryptDatabaseWithServerForBBC : 04 >>> true");

                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                // Failures outside the per-row handler, including in SaveChanges, are logged and
                // reported as false.
                Assistant.LogToFile(e.Message);
            }

            Assistant.LogToFile("EncryptDatabaseWithServerForBBC : 05 >>> false");

            return false;
        }


        /// <summary>
        /// Encrypts path and folder of each sound row as they stand, without remapping or renaming,
        /// using the token id or the demo password as key.
        /// </summary>
        public bool EncryptDatabase(string fullPath)
        {
            try
            {
                // encryption check
                string encryptionId = WPServer.Instance.Token?.id;
                if (MainWindowViewModel.Instance.IsDemoMode)
                {
                    encryptionId = MainWindowViewModel.Instance.PasswordForDemoMode;
                }
                if (encryptionId == null || encryptionId == string.Empty)
                    return false;

                using (var database = new CPDbContext(fullPath))
                {
                    if (database != null)
                    {
                        // check database and create if there are not.
                        database.Database.EnsureCreated();

                        // Appling whatever I need to do with the database
                        database.Database.Migrate();

                        var items = database.sound.ToList();
                        foreach (var row in items)
                        {
                            //path and folder encryption with {WPServer.Instance.Token.id}
                            if (row.path.StartsWith("Encrypted") == false)
                            {
                                // path and folder are encrypted together, and only when path is
                                // not yet encrypted, so a row with an encrypted path keeps its
                                // folder as is.
                                row.path = "Encrypted - " + Encryption.Encrypt(row.path, encryptionId);
                                row.folder = "Encrypted - " + Encryption.Encrypt(row.folder, encryptionId);
                            }
                        }

                        // save all changes
                        database.SaveChanges();
                        return true;
                    }
                }
            }
            catch
            {
            }
            // Any exception is swallowed and reported only as false.
            return false;
        }
    
  

        /// <summary>
        /// Does not call EnsureCreated or Migrate, so the sound table must already exist.
        /// </summary>
        public bool EncryptDatabase(string fullPath, string password)
        {
            try
            {
                // The using declaration disposes the context when the method returns.
                using var database = new CPDbContext(fullPath);
                if (database != null)
                {
                    var items = database.sound.ToList();
                    foreach (var row in items)
                    {
                        //path and folder encryption with {password}
                        if (row.path.StartsWith("Encrypted") == false)
                        {
                            // Same rule as the other overload: path and folder change together,
                            // only when path lacks the "Encrypted" prefix.
                            row.path = "Encrypted - " + Encryption.Encrypt(row.path, password);
                            row.folder = "Encrypted - " + Encryption.Encrypt(row.folder, password);
                        }
                    }

                    // save all changes
                    database.SaveChanges();
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Encrypt database for Fusion Manager
        /// </summary>
        public bool EncryptMasterDBWithServer(string fullPath, string password)
        {
            try
            {
                // A null or empty password returns false before the file is opened.
                if (password == null || password == string.Empty)
                    return false;

                Assistant.LogToFile("EncryptMasterDBWithServer >>> " + fullPath);
                // No EnsureCreated, Migrate or pool clearing is done here, so the file must
                // already have a sound table.
                using (var database = new CPDbContext(fullPath))
                {
                    if (database != null)
                    {
                        Assistant.LogToFile("EncryptMasterDBWithServer >>> 01");
                        // Appling whatever I need to do with the database
                        var items = database.sound.ToList();
                        Assistant.LogToFile("EncryptMasterDBWithServer >>> 02");

                        foreach (var row in items)
                        {
                            if (row.path.StartsWith("Encrypted") == false)
                            {
                                // ReMappingPath returns "" when the value starts with none of
                                // AndyPaths and yields nothing from a "CP_Wav/" split; then the
                                // original value is encrypted unchanged.
                                string pathUrl = ReMappingPath(row.path);
                                if (pathUrl == string.Empty)
                                {
                                    row.path = "Encrypted - " + Encryption.Encrypt(row.path, password);
                                }
                                else
                                {
                                    row.path = "Encrypted - " + Encryption.Encrypt(pathUrl, password);
                                }

                                pathUrl = ReMappingPath(row.folder);
                                if (pathUrl == string.Empty)
                                {
                                    row.folder = "Encrypted - " + Encryption.Encrypt(row.folder, password);
                                }
                                else
                                {
                                    row.folder = "Encrypted - " + Encryption.Encrypt(pathUrl, password);
                                }

                                //wav to flac
                                if (Path.GetExtension(row.filename).ToLower() == ".wav")
                                {
                                    // Only filename and type change to .flac here. A remapped path
                                    // was already renamed by ReMappingPath, while an unmapped path
                                    // keeps its .wav extension.
                                    row.filename = Path.ChangeExtension(row.filename, ".flac");
                                    row.type = "FLAC";
                                }

                            }
                        }
                        Assistant.LogToFile("EncryptMasterDBWithServer >>> 03");

                        // save all changes
                        database.SaveChanges();
                        Assistant.LogToFile("EncryptMasterDBWithServer >>> 04");

                        return true;
                    }
                    Assistant.LogToFile("EncryptMasterDBWithServer >>> end!");
                }
            }
            catch (Exception e)
            {
                // The full exception, with its stack trace, is logged rather than just the
                // message.
                Assistant.LogToFile(e.ToString());
            }
            return false;
        }

        /// <summary>
        /// encrypting database with server
        /// </summary>
        /// <param name="fullPath">Database path</param>
        /// <param name="sku">Database sku</param>
        public bool EncryptDatabaseWithServer(string fullPath, string sku)
        {
            try
            {
                // encryption check
                Assistant.LogToFile("EncryptDatabaseWithServer : 01 >>> Starting...");
                // Same key choice as the BBC variant: the token id, replaced by the demo password
                // in demo mode.
                string encryptionId = WPServer.Instance.Token?.id;
                if (MainWindowViewModel.Instance.IsDemoMode)
                {
                    encryptionId = MainWindowViewModel.Instance.PasswordForDemoMode;
                }

                if (encryptionId == null || encryptionId == string.Empty)
                    return false;

                Assistant.LogToFile("EncryptDatabaseWithServer : 02");
                // The file was just downloaded over an earlier copy: pooled connections still hold
                // the deleted one open and would refuse to write ("readonly database").
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                // Database connection
                using (var database = new CPDbContext(fullPath))
                {
                    if (database != null)
                    {
                        Assistant.LogToFile("EncryptDatabaseWithServer : 03");

                        // check database and create if there are not.
                        database.Database.EnsureCreated();

                        // Appling whatever I need to do with the database
                        database.Database.Migrate();

                        // Unlike the BBC variant, legacy paths are mapped through ReMappingPath,
                        // and folder is handled only together with path.
                        var items = database.sound.ToList();
                        foreach (var row in items)
                        {
                            if (row.path.StartsWith("Encrypted") == false)
                            {
                                // Example: a path ending in "CP_Wavs/ABC/x.wav" under the second
                                // AndyPaths entry becomes GetCorrectUrl() + "/" + the prefix for
                                // "ABC/" + "/ABC/x.flac", and is then encrypted.
                                string pathUrl = ReMappingPath(row.path);
                                if (pathUrl == string.Empty)
                                {
                                    row.path = "Encrypted - " + Encryption.Encrypt(row.path, encryptionId);
                                }
                                else
                                {
                                    row.path = "Encrypted - " + Encryption.Encrypt(pathUrl, encryptionId);
                                }

                                pathUrl = ReMappingPath(row.folder);
                                if (pathUrl == string.Empty)
                                {
                                    row.folder = "Encrypted - " + Encryption.Encrypt(row.folder, encryptionId);
                                }
                                else
                                {
                                    row.folder = "Encrypted - " + Encryption.Encrypt(pathUrl, encryptionId);
                                }

                                //wav to flac
                                if (Path.GetExtension(row.filename).ToLower() == ".wav")
                                {
                                    row.filename = Path.ChangeExtension(row.filename, ".flac");
                                    row.type = "FLAC";
                                }
                            }
                        }

                        // save all changes
                        database.SaveChanges();
                        Assistant.LogToFile("EncryptDatabaseWithServer : 04 >>> true");

                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }

            Assistant.LogToFile("EncryptDatabaseWithServer : 05 >>> false");
            return false;
        }

        /// <summary>
        /// convert a legacy source path to the server's path
        /// </summary>
        private string ReMappingPath(string oldPath)
        {
            // Converted to forward slashes first, so Windows-style paths can match the converted
            // base paths.
            oldPath = oldPath.Replace(@"\", @"/");
            var newPath = "";

            // The SKU folder, such as "ABC/" with its trailing slash, is used only to look up the
            // URL prefix.
            var curSKU = GetSKUFromPath(oldPath);
            var curSite = Assistant.GetCorrectUrl();
            var prefix = Assistant.GetPrefixFromSKU(curSKU);
            foreach (var path in AndyPaths)
            {
                string basePath = path.Replace(@"\", @"/");
                // A path under a base keeps everything after it. Example: ".../CP_Wavs/ABC/x.wav"
                // under the second entry gives curSite + "/" + prefix + "/ABC/x.wav", renamed to
                // .flac below.
                if (oldPath.StartsWith(basePath))
                {
                    newPath = curSite + @"/" + prefix + @"/" + oldPath.Replace(basePath, "").Replace(@"\", @"/");
                }
                else if (oldPath.Contains("CP_Wav/"))
                {
                    // A path containing "CP_Wav/" keeps the part after it. Example:
                    // "D:/x/CP_Wav/ABC/y.wav" splits into "D:/x/" and "ABC/y.wav". A path that
                    // starts with "CP_Wav/" yields one part, because the empty leading entry is
                    // dropped, and stays unmapped.
                    string[] parts = oldPath.Split("CP_Wav/", StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2)
                    {
                        newPath = curSite + @"/" + prefix + @"/" + parts[1];
                    }
                }

                // .wav becomes .flac in the mapped URL; an empty newPath has no extension and
                // stays empty.
                if (Path.GetExtension(newPath).ToLower() == ".wav")
                {
                    newPath = Path.ChangeExtension(newPath, ".flac");
                }
            }

            // Empty when nothing matched; callers then encrypt the original value.
            return newPath;
        }

        /// <summary>
        /// get sku from old path address
        /// </summary>
        private string GetSKUFromPath(string path)
        {
            // "CP_Wavs/" in the base paths does not contain "CP_Wav/", since an "s" follows, so
            // such paths go on to the loop below.
            if (path.Contains("CP_Wav/"))
            {
                string[] parts = path.Split("CP_Wav/", StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                {
                    // end > 0 requires a non-empty folder name, and the slash is kept; for
                    // example, "ABC/y.wav" gives "ABC/".
                    int end = parts[1].IndexOf("/");
                    if (end > 0)
                        return parts[1].Substring(0, end + 1);
                }
            }

            string thePath = "";
            foreach (var path1 in AndyPaths)
            {
                // The base paths are compared in slash form, as ReMappingPath hands the path over.
                string basePath = path1.Replace(@"\", @"/");
                if (path.StartsWith(basePath))
                {
                    // Replace removes every occurrence of the base path. The first folder after it
                    // becomes the SKU; for example, rest "ABC/x.wav" gives "ABC/".
                    var rest = path.Replace(basePath, "");
                    int end = rest.IndexOf("/");
                    if (end > 0)
                    {
                        thePath = rest.Substring(0, end + 1);
                        return thePath;
                    }
                }
            }
            // Empty when no form matched or the file sits directly under the base path.
            return thePath;
        }
 
    }
}
