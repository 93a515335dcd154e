using System;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using PelreRel.DTO;
using PelreRel.Enums;

namespace PelreRel.ViewModels
{
    /// <summary>
    /// What both message box windows show: title, optional header, message, the icon picture and
    /// the window icon. The values are read once from the params and do not change afterwards.
    /// </summary>
    public abstract class AbstractMsBoxViewModel : ViewModelBase
    {
        public string ContentTitle { get; }
        public string ContentHeader { get; }
        public string ContentMessage { get; }
        public bool HasHeader { get; }

        /// <summary>
        /// The picture for the Icon value, null for Icon.None.
        /// </summary>
        public Bitmap ImagePath { get; }
        public bool HasIcon => ImagePath != null;

        /// <summary>
        /// Loaded from avares://CPM/Assets/&lt;WindowIcon&gt;; null when unset or not found, which
        /// leaves the default window icon.
        /// </summary>
        public WindowIcon WindowIcon { get; }

        protected AbstractMsBoxViewModel(AbstractMessageBoxParams @params)
        {
            ContentTitle = @params.ContentTitle;
            ContentHeader = @params.ContentHeader;
            ContentMessage = @params.ContentMessage;
            HasHeader = !string.IsNullOrEmpty(@params.ContentHeader);

            if (@params.Icon != Icon.None)
            {
                var uri = new Uri($"avares://CPM/Assets/MsgBox/{@params.Icon.ToString().ToLowerInvariant()}.png");
                ImagePath = new Bitmap(AssetLoader.Open(uri));
            }

            if (!string.IsNullOrEmpty(@params.WindowIcon))
            {
                var uri = new Uri($"avares://CPM/Assets/{@params.WindowIcon}");
                if (AssetLoader.Exists(uri))
                {
                    WindowIcon = new WindowIcon(AssetLoader.Open(uri));
                }
            }
        }
    }
}
