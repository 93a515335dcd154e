/*
 * Builds a user control whose visual tree comes entirely from its associated XAML, loaded once
 * when the control is constructed.
 */
#pragma warning disable CS1720
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Metadata;
using Avalonia.Styling;
namespace PelreRel.Views
{
    public partial class CartView : UserControl
    {
        public CartView()
        {
            // Child controls declared in the XAML exist only after this load has run.
            this.InitializeComponent();
        }
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
