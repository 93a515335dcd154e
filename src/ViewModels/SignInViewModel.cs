/*
 * Prepares the sign-in screen from saved settings. The constructor reads settings through
 * DatabaseManager.Instance.GetSettingData and restores the last email, password and keep-me flag,
 * clearing the password unless keep-me is set. It then parses the saved theme index, applies that
 * theme, derives a check-mark color from the theme's highlight color and pushes it into
 * ManagerViewModel.Instance. Finally it copies that color back so both view models show the same
 * color.
 */
using Avalonia;
using Avalonia.Media.Imaging;
using PelreRel.Models;
using PelreRel.Services;

using ReactiveUI;

namespace PelreRel.ViewModels
{
	public class SignInViewModel : ReactiveObject
    {
        static public SignInViewModel Instance;

        private string _Email = "";
        private string _Password = "";
        private SettingModel _Setting;
        private bool _IsKeepMe = false;
        /// <summary>
        /// A plain property, so replacing Setting raises no notification.
        /// </summary>
        public SettingModel Setting { get => _Setting; set => _Setting = value; }
        public string Email { get => _Email; 

            set  =>
            this.RaiseAndSetIfChanged(ref _Email, value);
        }
        public string Password {
            get => _Password;
            set =>
            this.RaiseAndSetIfChanged(ref _Password, value);
        }

        public bool IsKeepMe
		{
            get => _IsKeepMe;
            set =>
            this.RaiseAndSetIfChanged(ref _IsKeepMe, value);
        }

        private bool _IsSignInVisible = true;
        public bool IsSignInVisible
        {
            get => _IsSignInVisible;
            set =>
            this.RaiseAndSetIfChanged(ref _IsSignInVisible, value);
        }

        private string _UserIDText = "";
        public string UserIDText
        {
            get => _UserIDText;
            set =>
            this.RaiseAndSetIfChanged(ref _UserIDText, value);
        }

        private string _UserNameText = "";
        public string UserNameText
        {
            get => _UserNameText;
            set =>
            this.RaiseAndSetIfChanged(ref _UserNameText, value);
        }

        private string _FullNameText = "";
        public string FullNameText
        {
            get => _FullNameText;
            set =>
            this.RaiseAndSetIfChanged(ref _FullNameText, value);
        }

        private string _LastNameText = "";
        public string LastNameText
        {
            get => _LastNameText;
            set =>
            this.RaiseAndSetIfChanged(ref _LastNameText, value);
        }

        private string _BusinessNameText = "";
        public string BusinessNameText
        {
            get => _BusinessNameText;
            set =>
            this.RaiseAndSetIfChanged(ref _BusinessNameText, value);
        }

        private string _UserEmailText = "";
        public string UserEmailText
        {
            get => _UserEmailText;
            set =>
            this.RaiseAndSetIfChanged(ref _UserEmailText, value);
        }

        // Loaded on first read and kept, so each binding read shares one bitmap.
        private Bitmap _SignInImage;
        public Bitmap SignInImage
        {
            get => _SignInImage ??= new Bitmap(Assistant.GetAssetFullPathFromName("BH-SignInIcon.png"));
        }
        private Bitmap _BraleViaImage;
        public Bitmap BraleViaImage
        {
            get => _BraleViaImage ??= new Bitmap(Assistant.GetAssetFullPathFromName("BH-BraleViaIconLarge.png"));
        }
        private Avalonia.Media.Color _CheckMarkColor= Avalonia.Media.Colors.White;
        public Avalonia.Media.Color CheckMarkColor
        {
            get => _CheckMarkColor;
            set
            {
                this.RaiseAndSetIfChanged(ref _CheckMarkColor, value);
            }
        }
        

        public SignInViewModel()
        {
            // DatabaseManager.Instance must already exist, or this line throws a
            // NullReferenceException.
            Setting = DatabaseManager.Instance.GetSettingData();
            if (Setting != null)
            {
                Email = Setting.Last_User;
                Password = Setting.Password;
                IsKeepMe = Setting.Signed_In;
                IsSignInVisible = true;
                // MainWindow builds this before its views, so ManagerViewModel.Instance may not
                // exist yet; a new one starts with an empty path anyway.
                ManagerViewModel.Instance?.SelectedPath = "";
            }
            // Without saved settings IsKeepMe is false, so the password is always empty unless the
            // saved Signed_In flag was true.
            if (!IsKeepMe)
                Password = "";
            int theme_color = 0;

            // A missing or non-numeric theme value falls back to 0. For example "3" gives 3 and
            // "blue" gives 0.
            if (Setting != null && Setting.Last_Theme_Color != null)
            {
                if (!int.TryParse(Setting.Last_Theme_Color, out theme_color))
                    theme_color = 0;
            }
            Assistant.ChangeThemeColor(theme_color);

            // Adds a fixed offset to the packed ARGB highlight value of the chosen theme.
            uint checkMarkArgb = Assistant.GetHighlightColor(theme_color) + 4408131;


            if (ManagerViewModel.Instance != null)
            {
                // Splits the packed value into its four channel bytes to build an Avalonia color.
                byte A = Assistant.GetA(checkMarkArgb);
                byte R = Assistant.GetR(checkMarkArgb);
                byte G = Assistant.GetG(checkMarkArgb);
                byte B = Assistant.GetB(checkMarkArgb);
                ManagerViewModel.Instance.CheckMarkColor = new Avalonia.Media.Color(A, R, G, B);
            }
            // Reads the manager's color back so both share one value. Without a manager the
            // derived color is dropped and CheckMarkColor stays white.
            if (ManagerViewModel.Instance != null)
            {
                CheckMarkColor = ManagerViewModel.Instance.CheckMarkColor;
            }
        }
	}
}
