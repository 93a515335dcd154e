/*
 * An Avalonia user control whose button fills the shared email view model with a quote request and
 * shows it as a modal dialog over the main window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PelreRel.Services;
using PelreRel.ViewModels;

namespace PelreRel.Views
{
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();

            // The button can only be found after the XAML has been loaded on the line above.
            this.FindControl<Button>("QuoteButton").Click += QuoteButton_Click;
        }

        private async void QuoteButton_Click(object sender, RoutedEventArgs e)
        {
            // The view model is a shared instance, so each field is reset on every click to stop
            // earlier values carrying over.
            EmailViewModel.Instance.Title = "Get a Multi-Seat License Quote!";
            EmailViewModel.Instance.Library = "";
            EmailViewModel.Instance.Subject = "BraleVia Multi-License Quote";
            EmailViewModel.Instance.To = "quotes@vendor.example";
            EmailViewModel.Instance.From = WPServer.Instance.Token.email;
            EmailViewModel.Instance.To_Emails = new System.Collections.Generic.List<string>();
            EmailViewModel.Instance.CompanyMarkImage = null;

            // Awaiting keeps the handler paused until the dialog closes.
            await new EmailView() { DataContext = EmailViewModel.Instance }.ShowDialog(MainWindow.Instance);
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
