/*
 * Builds message box windows by creating the styled view, storing it in the parameter object,
 * attaching a view model built from those parameters, and wrapping the view in a BaseWindows type
 * exposed as IMsBoxWindow. The custom box yields a string result and the standard box yields a
 * ButtonResult. The short standard overload only packs its arguments into MessageBoxStandardParams
 * and forwards them.
 */
using PelreRel.BaseWindows;
using PelreRel.DTO;
using PelreRel.Enums;
using PelreRel.ViewModels;
using PelreRel.Views;

namespace PelreRel
{
  public static class MessageBoxManager
  {
        public static IMsBoxWindow<string> GetMessageBoxCustomWindow(MessageBoxCustomParams @params)
        {
            var window = new Views.MsBoxCustomWindow(@params.Style);
            // The window is stored before the view model is built from the same parameters, so the
            // view model receives them with Window already set.
            @params.Window = window;
            window.DataContext = new MsBoxCustomViewModel(@params);
            return new BaseWindows.MsBoxCustomWindow(window);
        }
        public static IMsBoxWindow<ButtonResult> GetMessageBoxStandardWindow(MessageBoxStandardParams @params)
        {
            var window = new Views.MsBoxStandardWindow(@params.Style);
            @params.Window = window;
            window.DataContext = new MsBoxStandardViewModel(@params);
            return new BaseWindows.MsBoxStandardWindow(window);
        }

        /// <summary>
        /// Defaults give a plain box with an OK button, no icon and no style.
        /// </summary>
        public static IMsBoxWindow<ButtonResult> GetMessageBoxStandardWindow(
        string title,
        string text,
        ButtonEnum buttons = ButtonEnum.Ok,
        Icon icon = Icon.None,
        Style style = Style.None)
        {
            return GetMessageBoxStandardWindow(new MessageBoxStandardParams
            {
                ContentTitle = title,
                ContentMessage = text,
                ButtonDefinitions = buttons,
                Icon = icon,
                Style = style
            });
        }
    }
}
