using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PelreRel.Views
{
    public partial class WindowMain : Window
    {
        public static WindowMain Current;

        public WindowMain()
        {
            InitializeComponent();

            // Only the first constructed window is registered; later instances leave the existing
            // registration untouched.
            if (Current == null)
            {
                Current = this;
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
