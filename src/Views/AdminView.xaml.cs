/*
 * Code-behind for an Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using PelreRel.ViewModels;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;

namespace PelreRel.Views
{
    public partial class AdminView : UserControl
    {
        private ListBox listUPItems;
        private ListBox listPItems;

        public AdminView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Builds the visual tree declared in the paired XAML file onto this instance.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
