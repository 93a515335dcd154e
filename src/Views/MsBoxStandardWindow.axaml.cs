using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using PelreRel.Enums;
using PelreRel.Extensions;

namespace PelreRel.Views
{
    /// <summary>
    /// Message box with a predefined button set; MsBoxStandardViewModel sets ButtonResult and
    /// closes it. Closing it any other way leaves ButtonResult.None.
    /// </summary>
    public partial class MsBoxStandardWindow : Window
    {
        public ButtonResult ButtonResult { get; set; } = ButtonResult.None;

        // The XAML compiler needs a public parameterless constructor.
        public MsBoxStandardWindow() : this(Style.None)
        {
        }

        public MsBoxStandardWindow(Style style)
        {
            AvaloniaXamlLoader.Load(this);
            this.SetStyle(style);
        }
    }
}
