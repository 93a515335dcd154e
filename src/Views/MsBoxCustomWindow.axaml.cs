using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using PelreRel.Enums;
using PelreRel.Extensions;

namespace PelreRel.Views
{
    /// <summary>
    /// Message box with caller-defined buttons; ButtonResult is the Name of the button clicked,
    /// null when the window is closed without one.
    /// </summary>
    public partial class MsBoxCustomWindow : Window
    {
        public string ButtonResult { get; set; }

        // The XAML compiler needs a public parameterless constructor.
        public MsBoxCustomWindow() : this(Style.None)
        {
        }

        public MsBoxCustomWindow(Style style)
        {
            AvaloniaXamlLoader.Load(this);
            this.SetStyle(style);
        }
    }
}
