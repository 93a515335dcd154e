using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using PelreRel.Enums;
using PelreRel.Models;
using PelreRel.Services;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;

namespace PelreRel
{
    /// <summary>
    /// Shared flags and helpers: log file, working folders, server addresses, files, prices and
    /// theme colours.
    /// </summary>
    public static class Assistant
    {
        #region Flags

        public static bool IsAutoLaunch { get; set; }
        public static bool IsFromBH { get; set; }
        public static bool IsStoreView { get; set; }
        public static string SelectedSKU { get; set; } = "";
        public static bool IsForceClose { get; set; }
        public static bool IsCriticalMsg { get; set; }
        public static bool IsWarningMsg { get; set; }
        public static bool IsStoreTabDisable { get; set; }
        public static string strWarningMsg { get; set; } = "";
        public static string strWarningDesc { get; set; } = "";
        public static string strStoreTabDisable { get; set; } = "";
        public static string strStoreTabDisableDesc { get; set; } = "";

        /// <summary>
        /// Index 0 is the "no server chosen" entry; the others are the content servers.
        /// </summary>
        public static string[] ServerNameList { get; set; } = { "Please select a server", "USA", "Europe", "Asia" };

        // Content hosts per ServerNameList index; index 0 borrows the first real server.
        private static readonly string[] ContentHosts =
            { "", "https://usa.downloads.example", "https://europe.downloads.example", "https://asia.downloads.example" };
        private static readonly string[] BBCHosts =
            { "", "https://usa.bbc.downloads.example", "https://europe.bbc.downloads.example", "https://asia.bbc.downloads.example" };

        // Blue, Green, Gray, Purple (the order of the Options colour combo).
        private static readonly uint[] ThemeColors = { 0xFF1F6FB2, 0xFF2E8B57, 0xFF5F6670, 0xFF7E57B0 };

        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        #endregion

        #region Log

        private static readonly object LogLock = new object();
        private static StreamWriter _logWriter;
        private static long _logMaxSize = 1024 * 1024;
        private static bool _logClosed;

        private static string LogFilePath => Path.Combine(GetWorkingPath(), "CPM.log");

        /// <summary>
        /// Opens CPM.log in the working folder for appending. A log over maxSize bytes is moved to
        /// CPM.old.log (replacing the previous one) and a new log is started.
        /// </summary>
        public static void InitLogFile(int maxSize)
        {
            lock (LogLock)
            {
                _logMaxSize = maxSize;
                _logClosed = false;
                OpenLog();
            }
        }

        private static void OpenLog()
        {
            _logWriter?.Dispose();
            _logWriter = null;
            try
            {
                Directory.CreateDirectory(GetWorkingPath());
                var info = new FileInfo(LogFilePath);
                if (info.Exists && info.Length > _logMaxSize)
                {
                    try { File.Move(LogFilePath, Path.ChangeExtension(LogFilePath, ".old.log"), true); }
                    catch { File.WriteAllText(LogFilePath, ""); }
                }
                var stream = new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                _logWriter = new StreamWriter(stream) { AutoFlush = true };
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Log file: " + ex.Message);
            }
        }

        public static void LogToFile(string message)
        {
            lock (LogLock)
            {
                if (_logClosed)
                    return;
                if (_logWriter == null)
                    OpenLog();
                if (_logWriter == null)
                    return;

                _logWriter.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] {message}");
                if (_logWriter.BaseStream.Length > _logMaxSize)
                    OpenLog();
            }
        }

        /// <summary>
        /// Writes to the debug output and to the log file.
        /// </summary>
        public static void Log(string message)
        {
            Debug.WriteLine(message);
            LogToFile(message);
        }

        public static void CloseLogFile()
        {
            lock (LogLock)
            {
                _logWriter?.Dispose();
                _logWriter = null;
                _logClosed = true;
            }
        }

        #endregion

        #region Version and platform

        public static string GetVersion()
        {
            return typeof(Assistant).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
        }

        public static bool IsMacOS()
        {
            return OperatingSystem.IsMacOS();
        }

        #endregion

        #region Folders

        /// <summary>
        /// Folder of the program itself, where Assets/ lives.
        /// </summary>
        public static string GetRootPath()
        {
            return AppContext.BaseDirectory;
        }

        /// <summary>
        /// Per-user data folder: LocalApplicationData/CPM (on Linux $XDG_DATA_HOME/CPM, by default
        /// ~/.local/share/CPM).
        /// </summary>
        public static string GetWorkingPath()
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify);
            if (string.IsNullOrEmpty(root))
                root = Path.GetTempPath();
            return Path.Combine(root, "CPM");
        }

        public static string GetTempPath() => Path.Combine(GetWorkingPath(), "Temp");
        public static string GetImageFolderPath() => Path.Combine(GetWorkingPath(), "Images");
        public static string GetIconFolderPath() => Path.Combine(GetWorkingPath(), "Icons");
        public static string GetUserPath(string userId) => Path.Combine(GetWorkingPath(), "Users", userId ?? "");
        public static string GetDatabasePath(string userId) => Path.Combine(GetUserPath(userId), "Databases");
        public static string GetEULAPath(string userId) => Path.Combine(GetUserPath(userId), "EULA");

        public static void CreateWorkingDirectory()
        {
            foreach (string path in new[] { GetWorkingPath(), GetTempPath(), GetImageFolderPath(), GetIconFolderPath() })
                Directory.CreateDirectory(path);
        }

        public static void CreateUserDirectory(string userId)
        {
            foreach (string path in new[] { GetUserPath(userId), GetDatabasePath(userId), GetEULAPath(userId) })
                Directory.CreateDirectory(path);
        }

        public static string GetAssetFullPathFromName(string name)
        {
            return Path.Combine(GetRootPath(), "Assets", name);
        }

        public static string GetDefaultImagePath()
        {
            return GetAssetFullPathFromName("BH-BraleViaIconLarge.png");
        }

        /// <summary>
        /// Vendor icon, stored under the hash of the SKU prefix (see BraleViasServer.DownloadIcons).
        /// </summary>
        public static string GetIconFullPath(string prefix, string ext)
        {
            return Path.Combine(GetIconFolderPath(), Encryption.getHashData(prefix) + ext);
        }

        /// <summary>
        /// Pack artwork, stored under the hash of the SKU as .png or .jpg; the default image when
        /// neither is there.
        /// </summary>
        public static string GetImageIconFullPath(string sku)
        {
            foreach (string ext in new[] { ".png", ".jpg" })
            {
                string path = Path.Combine(GetImageFolderPath(), Encryption.getHashData(sku) + ext);
                if (File.Exists(path))
                    return path;
            }
            return GetDefaultImagePath();
        }

        #endregion

        #region Images

        public static Bitmap GetImage(string sku)
        {
            return LoadBitmap(GetImageIconFullPath(sku));
        }

        public static Bitmap GetIcon(string sku)
        {
            string prefix = GetPrefixFromSKU(sku);
            foreach (string ext in new[] { ".png", ".jpg" })
            {
                string path = GetIconFullPath(prefix, ext);
                if (File.Exists(path))
                    return LoadBitmap(path);
            }
            return LoadBitmap(GetDefaultImagePath());
        }

        private static Bitmap LoadBitmap(string path)
        {
            try
            {
                return new Bitmap(path);
            }
            catch (Exception ex)
            {
                LogToFile("Image " + path + ": " + ex.Message);
                return new Bitmap(GetDefaultImagePath());
            }
        }

        #endregion

        #region Servers

        private static string ServerSetting()
        {
            string server = Environment.GetEnvironmentVariable("CPM_SERVER");
            return string.IsNullOrWhiteSpace(server) ? null : server.Trim().TrimEnd('/');
        }

        private static int CurrentServerIndex()
        {
            int index = GetIndexFromServerName(DatabaseManager.Instance?.Options?.server_name);
            return index > 0 ? index : 1;
        }

        /// <summary>
        /// Base of the content server (no trailing '/'): $CPM_SERVER when set, otherwise the host
        /// of the chosen server, or of the first one while none is chosen.
        /// </summary>
        public static string GetCorrectUrl()
        {
            return ServerSetting() ?? ContentHosts[CurrentServerIndex()];
        }

        public static string GetCorrectUrlForBBC()
        {
            // On the stand-in server the BBC files sit under the pack's own folder.
            return ServerSetting() is string server ? server + "/BBC/BBC-000" : BBCHosts[CurrentServerIndex()];
        }

        public static string GetPrefixFromSKU(string sku)
        {
            if (string.IsNullOrEmpty(sku))
                return "";
            int dash = sku.IndexOf('-');
            return dash < 0 ? sku : sku.Substring(0, dash);
        }

        public static string[] GetServerNames()
        {
            return (string[])ServerNameList.Clone();
        }

        /// <summary>
        /// Position of the name in ServerNameList (case-insensitive); 0 when unknown.
        /// </summary>
        public static int GetIndexFromServerName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return 0;
            int index = Array.FindIndex(ServerNameList, x => string.Equals(x, name.Trim(), StringComparison.OrdinalIgnoreCase));
            return index < 0 ? 0 : index;
        }

        /// <summary>
        /// Asks the server with HEAD whether the file exists; a local path is checked on disk.
        /// </summary>
        public static bool ExistFileOnCloud(string url)
        {
            if (string.IsNullOrEmpty(url))
                return false;
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return File.Exists(url);
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Head, url))
                using (var response = Http.Send(request))
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                LogToFile("ExistFileOnCloud " + url + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The password that decrypts the secrets the shop API returns, from CPM_NEEDED_KEY.
        /// </summary>
        public static string GetNeededKey()
        {
            return Environment.GetEnvironmentVariable("CPM_NEEDED_KEY") ?? "";
        }

        #endregion

        #region Files

        /// <summary>
        /// Folder of a sound relative to its pack: the part of the URL between "/SKU/" (or the
        /// content base) and the file name, e.g. ".../PSE/PSE-0010A/Rain/a.flac" gives "Rain".
        /// </summary>
        public static string GetPathFromUrl(string url, string sku)
        {
            if (string.IsNullOrEmpty(url))
                return "";
            string path = Uri.UnescapeDataString(url.Replace('\\', '/'));
            int start = string.IsNullOrEmpty(sku) ? -1 : path.IndexOf("/" + sku + "/", StringComparison.OrdinalIgnoreCase);
            if (start >= 0)
                path = path.Substring(start + sku.Length + 2);
            else
            {
                string contentBase = path.StartsWith(GetCorrectUrlForBBC() + "/") ? GetCorrectUrlForBBC() : GetCorrectUrl();
                if (path.StartsWith(contentBase + "/"))
                    path = path.Substring(contentBase.Length + 1);
                else if (Uri.TryCreate(path, UriKind.Absolute, out Uri uri))
                    path = uri.AbsolutePath.TrimStart('/');
            }
            int slash = path.LastIndexOf('/');
            return slash < 0 ? "" : path.Substring(0, slash);
        }

        /// <summary>
        /// Shortens a long path for display by keeping its start and end, e.g. "/home/a/...s/Rain".
        /// </summary>
        public static string TruncatePath(string path)
        {
            const int maxLength = 45, head = 15;
            if (string.IsNullOrEmpty(path) || path.Length <= maxLength)
                return path ?? "";
            return path.Substring(0, head) + "..." + path.Substring(path.Length - (maxLength - head - 3));
        }

        /// <summary>
        /// Free space of the drive holding path, in GB rounded to the given digits; 0 when unknown.
        /// </summary>
        public static double GetFreeSpace(string path, int digits = 2)
        {
            try
            {
                string dir = Path.GetFullPath(path);
                while (!Directory.Exists(dir) && Path.GetDirectoryName(dir) != null)
                    dir = Path.GetDirectoryName(dir);
                var drive = new DriveInfo(OperatingSystem.IsWindows() ? Path.GetPathRoot(dir) : dir);
                return Math.Round(drive.AvailableFreeSpace / 1073741824.0, digits);
            }
            catch (Exception ex)
            {
                LogToFile("GetFreeSpace " + path + ": " + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// True when the exception, or one inside it, reports a full disk (Windows
        /// ERROR_DISK_FULL/ERROR_HANDLE_DISK_FULL, Unix ENOSPC).
        /// </summary>
        public static bool IsDiskFull(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is IOException)
                {
                    if (e.HResult == unchecked((int)0x80070070) || e.HResult == unchecked((int)0x80070027)
                        || (!OperatingSystem.IsWindows() && e.HResult == 28) || e.Message.Contains("No space left", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes everything inside path; with deleteFolder the folder itself too. Failures are
        /// logged, not thrown.
        /// </summary>
        public static void DeleteFiles(string path, bool deleteFolder = false)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                return;
            try
            {
                if (deleteFolder)
                {
                    Directory.Delete(path, true);
                    return;
                }
                var dir = new DirectoryInfo(path);
                foreach (var file in dir.GetFiles())
                    file.Delete();
                foreach (var sub in dir.GetDirectories())
                    sub.Delete(true);
            }
            catch (Exception ex)
            {
                LogToFile("DeleteFiles " + path + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Removes the folder and all it holds.
        /// </summary>
        public static void RemoveAll(DirectoryInfo dir)
        {
            try
            {
                if (dir.Exists)
                    dir.Delete(true);
            }
            catch (Exception ex)
            {
                LogToFile("RemoveAll " + dir.FullName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Deletes every file with the extension under dir, then the _wfCache folders left empty.
        /// </summary>
        public static void RemoveAllWfCacheFiles(DirectoryInfo dir, string ext)
        {
            if (!dir.Exists)
                return;
            foreach (var file in dir.EnumerateFiles("*" + ext, SearchOption.AllDirectories).ToList())
            {
                try { file.Delete(); }
                catch (Exception ex) { LogToFile("RemoveAllWfCacheFiles " + file.FullName + ": " + ex.Message); }
            }
            foreach (var sub in dir.EnumerateDirectories("_wfCache", SearchOption.AllDirectories).ToList())
            {
                try { if (!sub.EnumerateFileSystemInfos().Any()) sub.Delete(); }
                catch { }
            }
        }

        public static string[] GetFilesFrom(string folder, string pattern, bool recursive)
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                return Array.Empty<string>();
            return Directory.GetFiles(folder, pattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        }

        /// <summary>
        /// Copies a file or a whole folder tree, overwriting; throws on any failure.
        /// </summary>
        public static void Copy(string src, string dest)
        {
            if (File.Exists(src))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(dest)));
                File.Copy(src, dest, true);
                return;
            }
            if (!Directory.Exists(src))
                throw new DirectoryNotFoundException(src);
            Directory.CreateDirectory(dest);
            foreach (string file in Directory.GetFiles(src))
                File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true);
            foreach (string sub in Directory.GetDirectories(src))
                Copy(sub, Path.Combine(dest, Path.GetFileName(sub)));
        }

        /// <summary>
        /// Compares the sound files (.flac or .wav, one per name, not counting _wfCache or the
        /// top-level Extras folder) with totalFileCount; the missing share decides the state.
        /// </summary>
        public static DownloadMissingState IsMissing(string downloadPath, int totalFileCount, double lowRatio, double highRatio)
        {
            if (string.IsNullOrEmpty(downloadPath) || !Directory.Exists(downloadPath))
                return DownloadMissingState.LocationMissing;

            string extras = Path.Combine(downloadPath, "Extras") + Path.DirectorySeparatorChar;
            int present = Directory.EnumerateFiles(downloadPath, "*", SearchOption.AllDirectories)
                .Where(f => (f.EndsWith(".flac", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                            && !f.Contains(Path.DirectorySeparatorChar + "_wfCache" + Path.DirectorySeparatorChar)
                            && !f.StartsWith(extras))
                .Select(f => Path.ChangeExtension(f, null).ToLowerInvariant())
                .Distinct()
                .Count();

            int missing = Math.Max(0, totalFileCount - present);
            if (missing == 0)
                return DownloadMissingState.None;
            double ratio = (double)missing / totalFileCount;
            if (ratio <= lowRatio)
                return DownloadMissingState.FileSmallMissing;
            if (ratio <= highRatio)
                return DownloadMissingState.FileMiddleMissing;
            return DownloadMissingState.FileManyMissing;
        }

        /// <summary>
        /// Writes a .wav beside the .flac with the sound's metadata as an iXML chunk.
        /// </summary>
        public static bool ConvertFlacToWav(string path, SoundModel sound)
        {
            var ixml = new iXmlChunk();
            if (sound != null)
            {
                void Set(string value, Action<string> setter)
                {
                    if (!string.IsNullOrEmpty(value))
                        setter(value);
                }
                Set(sound.description, v => ixml.BWF_Description = v);
                Set(sound.originator, v => ixml.BWF_Originator = v);
                Set(sound.originator_ref, v => ixml.BWF_Originator_Ref = v);
                Set(sound.original_date, v => ixml.BWF_Orig_Date = v);
                Set(sound.origination_time, v => ixml.BWF_Orig_Time = v);
                Set(sound.coding_history, v => ixml.BWF_Coding_History = v);
                Set(sound.scene, v => ixml.SCENE = v);
                Set(sound.take, v => ixml.TAKE = v);
                Set(sound.tape, v => ixml.TAPE = v);
                Set(sound.project_name, v => ixml.PROJECT = v);
                Set(sound.notes, v => ixml.NOTE = v);
                Set(sound.category, v => ixml.MediaCategoryPost = v);
                Set(sound.library, v => ixml.MediaLibraryName = v);
                Set(sound.track_title, v => ixml.MediaTrackTitle = v);
                Set(sound.artist, v => ixml.MediaArtist = v);
                Set(sound.comments, v => ixml.MediaComment = v);
                Set(sound.designer, v => ixml.AudioSoundEditor = v);
                Set(sound.genre, v => ixml.MediaGenre = v);
                Set(sound.location, v => ixml.MediaRecordingLocation = v);
                Set(sound.manufacturer, v => ixml.MediaLibraryManufacturerName = v);
            }
            bool ok = FlacService.Instance.ConvertFlac2Wave(path, ixml);
            if (!ok)
                LogToFile("ConvertFlacToWav " + path + ": " + FlacService.LastError);
            return ok;
        }

        #endregion

        #region Text

        /// <summary>
        /// Replaces every character not allowed in a file name on Windows, macOS or Linux
        /// (\ / : * ? " &lt; &gt; | and control characters) with '_', so the result is one name.
        /// </summary>
        public static string ReplaceInvalidChars(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "";
            char[] chars = name.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] < 32 || "\\/:*?\"<>|".IndexOf(chars[i]) >= 0 || Array.IndexOf(Path.GetInvalidFileNameChars(), chars[i]) >= 0)
                    chars[i] = '_';
            }
            return new string(chars);
        }

        public static string ReplaceString(string str, string oldValue, string newValue, StringComparison comparison)
        {
            if (string.IsNullOrEmpty(str) || string.IsNullOrEmpty(oldValue))
                return str;
            return str.Replace(oldValue, newValue, comparison);
        }

        private static readonly string[] DateFormats =
        {
            "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy/MM/dd",
            "M/d/yyyy", "M/d/yyyy H:mm", "M/d/yyyy H:mm:ss", "M/d/yy", "yyyyMMdd"
        };

        /// <summary>
        /// Reads a catalogue date: ISO "yyyy-MM-dd[ HH:mm[:ss]]" or US "M/d/yyyy[ H:mm]", local
        /// time (a date alone is its midnight). DateTime.MinValue when unreadable.
        /// </summary>
        public static DateTime ConvertDateTime(string value)
        {
            string s = (value ?? "").Trim().Trim('"');
            if (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime date)
                || DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date))
                return date;
            LogToFile("ConvertDateTime: unreadable date '" + value + "'");
            return DateTime.MinValue;
        }

        public static bool IsAvailableSale(string sku)
        {
            DateTime now = DateTime.Now;
            return BraleViasServer.Instance.SaleItems.Any(x => x.SKU == sku && x.sale_start_date <= now && x.sale_end_date >= now);
        }

        /// <summary>
        /// The sale price while the pack's sale window is open, otherwise the list price.
        /// </summary>
        public static string GetPrice(BraleViasItem item)
        {
            if (item == null)
                return "0";
            if (!string.IsNullOrWhiteSpace(item.sale) && IsAvailableSale(item.SKU))
                return item.sale.Trim();
            return (item.price ?? "0").Trim();
        }

        /// <summary>
        /// Opens a web address in the browser, or a file or folder with its default program.
        /// </summary>
        public static void OpenUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return;
            try
            {
                ProcessStartInfo info;
                if (OperatingSystem.IsWindows())
                    info = new ProcessStartInfo(url) { UseShellExecute = true };
                else
                {
                    info = new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { UseShellExecute = false };
                    info.ArgumentList.Add(url);
                }
                Process.Start(info)?.Dispose();
            }
            catch (Exception ex)
            {
                LogToFile("OpenUrl " + url + ": " + ex.Message);
            }
        }

        #endregion

        #region Theme

        /// <summary>
        /// Puts the accent of the chosen theme into the application resources the theme styles
        /// read (ThemeAccent*/Highlight*).
        /// </summary>
        public static void ChangeThemeColor(int index)
        {
            var app = Application.Current;
            if (app == null)
                return;
            Color color = Color.FromUInt32(GetHighlightColor(index));
            void Apply()
            {
                app.Resources["ThemeAccentColor"] = color;
                app.Resources["ThemeAccentBrush"] = new SolidColorBrush(color);
                app.Resources["HighlightColor"] = color;
                app.Resources["HighlightBrush"] = new SolidColorBrush(color);
            }
            if (Dispatcher.UIThread.CheckAccess())
                Apply();
            else
                Dispatcher.UIThread.Post(Apply);
        }

        /// <summary>
        /// Brush for a selected row in the chosen theme.
        /// </summary>
        public static IBrush GetThemeColor(int index)
        {
            return new SolidColorBrush(GetHighlightColor(index));
        }

        /// <summary>
        /// ARGB accent of the theme; an unknown index gives the first theme's.
        /// </summary>
        public static uint GetHighlightColor(int index)
        {
            return index >= 0 && index < ThemeColors.Length ? ThemeColors[index] : ThemeColors[0];
        }

        public static byte GetA(uint color) => (byte)(color >> 24);
        public static byte GetR(uint color) => (byte)(color >> 16);
        public static byte GetG(uint color) => (byte)(color >> 8);
        public static byte GetB(uint color) => (byte)color;

        #endregion
    }
}
