/*
 * Holds the option settings that the view binds to and keeps them in step with stored options.
 * Init copies path, cache and auto-start flags and a server index from
 * DatabaseManager.Instance.Options when both exist, and the check-mark color from
 * ManagerViewModel.Instance. The constructor runs Init before setting the static Instance, so the
 * most recently built object is the shared one. Each property raises change notification through
 * RaiseAndSetIfChanged, and IsConvertWav reads FileExtensionIndex to decide on conversion.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using PelreRel.Services;
using ReactiveUI;
using System.IO;
using System.Linq;

namespace PelreRel.ViewModels
{
    class OptionViewModel : ReactiveObject
    {
        /// <summary>
        /// Set only after Init finishes, so code running inside Init still sees the previous
        /// instance or null.
        /// </summary>
        static public OptionViewModel Instance;

        private int _ServerIndex = 0;
        private bool _SkipWFCacheFile = false;
        private bool _IsStartAutomatically = false;
        /// <summary>
        /// Starts at 1, the value both IsConvertWav overloads treat as conversion on, so a new
        /// instance reports conversion until this changes.
        /// </summary>
        private int _FileExtensionIndex = 1;
        private string _DefaultPath = "(not set)";
        private Avalonia.Media.Color _CheckMarkColor = Avalonia.Media.Colors.White;
        private string _OpenFolderToolTip = "the default Location where BraleVias Download to. Once Downloaded, you can then 'Move' them to another location.  Also, this is where Waveform Cache files are saved off for non-Downloaded CloadPacks if 'Use Waveform Caching is 'ON' inside ElveZo";
        public OptionViewModel()
        {
            Init();
            Instance = this;
        }
        
        /// <summary>
        /// An empty serverName means the stored server name is used, and any other name overrides
        /// it. Without loaded options nothing here changes, so the field defaults stay in place.
        /// </summary>
        public void Init(string serverName="")
		{
            if (DatabaseManager.Instance != null && DatabaseManager.Instance.Options != null)
            {
                DefaultPath = DatabaseManager.Instance.Options.default_path;
                SkipWFCacheFile = DatabaseManager.Instance.Options.skip_wf_cache;
                IsStartAutomatically = DatabaseManager.Instance.Options.is_start_auto;
                if (serverName == "")
					ServerIndex = Assistant.GetIndexFromServerName(DatabaseManager.Instance.Options.server_name);
				else
					ServerIndex = Assistant.GetIndexFromServerName(serverName);
			}
            // The color is copied once, and later changes on ManagerViewModel are not followed
            // here.
            if(ManagerViewModel.Instance!=null)
				CheckMarkColor = ManagerViewModel.Instance.CheckMarkColor;
		}

        public int ServerIndex
        {
            get => _ServerIndex;
            set
            {
                this.RaiseAndSetIfChanged(ref _ServerIndex, value);
            }
		}

        /// <summary>
        /// Each read builds a new Bitmap from the asset file, so every binding read loads the file
        /// again.
        /// </summary>
        public Bitmap FolderImage
        {
            get => new Bitmap(Assistant.GetAssetFullPathFromName("folder.png"));
        }

        public Bitmap RefreshImage
        {
            get => new Bitmap(Assistant.GetAssetFullPathFromName("refresh.png"));
        }
		public Bitmap DeleteImage
		{
			get => new Bitmap(Assistant.GetAssetFullPathFromName("delete.png"));
		}
		public int FileExtensionIndex
        {
            get => _FileExtensionIndex;
            set
            {
                this.RaiseAndSetIfChanged(ref _FileExtensionIndex, value);
            }
        }
        
        /// <summary>
        /// True only when the extension contains "flac" in any letter case and FileExtensionIndex
        /// is 1. For example "a.FLAC" with index 1 gives true, while "a.wav", or any file with
        /// index 0, gives false.
        /// </summary>
        public bool IsConvertWav(string fullPath)
        {
            if (Path.GetExtension(fullPath).ToLower().Contains("flac") && FileExtensionIndex==1)
                return true;
            return false;
        }
        /// <summary>
        /// Ignores any file and looks only at the selected index.
        /// </summary>
        public bool IsConvertWav()
        {
            if (FileExtensionIndex == 1)
                return true;
            return false;
        }

        public string DefaultPath
        {
            get => _DefaultPath;
            set
            {
                this.RaiseAndSetIfChanged(ref _DefaultPath, value);
            }
        }

        public bool SkipWFCacheFile
        {
            get => _SkipWFCacheFile;
            set
            {
                this.RaiseAndSetIfChanged(ref _SkipWFCacheFile, value);
            }
        }
        public bool IsStartAutomatically
        {
            get => _IsStartAutomatically;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsStartAutomatically, value);
            }
        }

        public Avalonia.Media.Color CheckMarkColor
        {
            get => _CheckMarkColor;
            set
            {
                this.RaiseAndSetIfChanged(ref _CheckMarkColor, value);
            }
        }
        /// <summary>
        /// The default text comes from the field initializer, and the setter lets callers replace
        /// it with notification.
        /// </summary>
        public string OpenFolderToolTip
        {
			get => _OpenFolderToolTip;
			set
			{
				this.RaiseAndSetIfChanged(ref _OpenFolderToolTip, value);
			}
		}
	}
}
