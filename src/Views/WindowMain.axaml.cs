using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PelreRel.Views
{
    public class WindowMain : Window
    {
        public WindowMain()
        {
            InitializeComponent();

            // Only the first constructed window is registered; later instances leave the existing
            // service binding untouched.
            if (AvaloniaLocator.Current.GetService<WindowMain>() == null)
            {
                AvaloniaLocator.CurrentMutable.Bind<WindowMain>().ToConstant(this);
            }
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
