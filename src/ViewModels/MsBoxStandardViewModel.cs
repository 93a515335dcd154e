using System;
using PelreRel.DTO;
using PelreRel.Enums;
using PelreRel.Views;

namespace PelreRel.ViewModels
{
    /// <summary>
    /// Standard message box. ButtonDefinitions picks which of Ok, Yes, No and Cancel are shown.
    /// </summary>
    public class MsBoxStandardViewModel : AbstractMsBoxViewModel
    {
        private readonly MsBoxStandardWindow _window;

        public bool IsOkShowed { get; }
        public bool IsYesShowed { get; }
        public bool IsNoShowed { get; }
        public bool IsCancelShowed { get; }

        public MsBoxStandardViewModel(MessageBoxStandardParams @params) : base(@params)
        {
            _window = @params.Window;

            // Any other ButtonEnum value leaves all four flags false, so no button is shown.
            switch (@params.ButtonDefinitions)
            {
                case ButtonEnum.Ok:
                    IsOkShowed = true;
                    break;
                case ButtonEnum.YesNo:
                    IsYesShowed = true;
                    IsNoShowed = true;
                    break;
                case ButtonEnum.OkCancel:
                    IsOkShowed = true;
                    IsCancelShowed = true;
                    break;
            }
        }

        /// <summary>
        /// parameter is a ButtonResult name ("Ok", "Yes", "No", "Cancel"); it becomes the window's
        /// result and the window closes.
        /// </summary>
        public void ButtonClick(string parameter)
        {
            // Parsing ignores case and surrounding spaces. A name that is not a ButtonResult makes
            // Enum.Parse throw before the window closes.
            _window.ButtonResult = Enum.Parse<ButtonResult>(parameter.Trim(), true);
            _window.Close();
        }
    }
}
