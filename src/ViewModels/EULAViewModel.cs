/*
 * Fixed title texts, the logo and the enabled state of the agree control for the license view.
 */
using System;

using Avalonia.Media.Imaging;
using Avalonia.Media;

using ReactiveUI;

namespace PelreRel.ViewModels
{
    public class EULAViewModel : ReactiveObject
    {
        public String Title { get { return "End-User License Agreement (EULA)"; } }
        public String SubTitle { get { return "Please read the license agreement fully before purchasing."; } }

        /// <summary>
        /// Loaded from the asset file when the view model is constructed, so a missing or
        /// unreadable file makes construction throw.
        /// </summary>
        private Bitmap _Logo = new Bitmap(Assistant.GetAssetFullPathFromName("BH-BraleViaIconLarge.png"));
        /// <summary>
        /// Starts disabled and raises change notifications, so a bound agree control updates
        /// whenever the flag is set.
        /// </summary>
        private bool _IsEnabledAgree = false;

        public Bitmap Logo
        {
            get { return _Logo; }
            set { this.RaiseAndSetIfChanged(ref _Logo, value); }
        }
        public bool IsEnabledAgree
        {
            get { return _IsEnabledAgree; }
            set { this.RaiseAndSetIfChanged(ref _IsEnabledAgree, value); }
        }
    }
}
