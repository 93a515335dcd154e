/*
 * Supplies the icons and the FLAC path text for an upload screen. The path starts as "(not set)"
 * and raises change notifications when assigned, and each new instance replaces the static
 * Instance field.
 */
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Newtonsoft.Json;
using ReactiveUI;
using Avalonia;

namespace PelreRel.ViewModels
{
    public class UploadViewModel: ReactiveObject
    {
        public static UploadViewModel Instance = null!;

        /// <summary>
        /// Each of these getters loads a new Bitmap from its asset file on every read.
        /// </summary>
        public Bitmap FolderImage
        {
            get { return new Bitmap(Assistant.GetAssetFullPathFromName("folder.png")); }
        }
        public Bitmap RefreshImage
        {
            get { return new Bitmap(Assistant.GetAssetFullPathFromName("refresh.png")); }
        }

        public Bitmap DeleteImage
        {
            get { return new Bitmap(Assistant.GetAssetFullPathFromName("delete.png")); }
        }

        private string _FlacPath = "(not set)";
        public string FlacPath
        {
            get => _FlacPath;
            set => this.RaiseAndSetIfChanged(ref _FlacPath, value);
        }

        public UploadViewModel()
        {
            Instance = this;
        }


    }
}
