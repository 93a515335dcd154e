/*
 * Opens a modal email window from either of two buttons. Each click handler fills the shared
 * EmailViewModel singleton with a preset title, subject and recipient, plus the sender address
 * from the WPServer token. It clears any leftover recipients and image, then shows EmailView as a
 * dialog owned by MainWindow. Because the view model instance is shared, each handler must
 * overwrite every field it relies on before it opens the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

using Avalonia.Interactivity;
using System;
using System.ServiceModel.Syndication;
using PelreRel.ViewModels;
using PelreRel.Services;
using PelreRel.Models;
using Avalonia.Platform;
using Avalonia.Media;
using Avalonia.Layout;
using SkiaSharp;



namespace PelreRel.Views
{
    public partial class ContactView : UserControl
    {
        public ContactView()
        {
            InitializeComponent();
            // FindControl must run after InitializeComponent loads the XAML, because the named
            // buttons do not exist until then.
            this.FindControl<Button>("ContactButton").Click += ContactButton_Click;
            this.FindControl<Button>("ReportButton").Click += ReportButton_Click;
        }

        async private void ReportButton_Click(object sender, RoutedEventArgs e)
        {
            EmailViewModel.Instance.Title = "Report an Issue";
            EmailViewModel.Instance.Subject = "BraleVia Issue";
            EmailViewModel.Instance.Library = "";
            EmailViewModel.Instance.To = "support@bralevia-vendor.example";
            EmailViewModel.Instance.From = WPServer.Instance.Token.email;
            // Clearing the list and the image drops values left in the shared instance by an
            // earlier dialog.
            EmailViewModel.Instance.To_Emails.Clear();
            EmailViewModel.Instance.CompanyMarkImage = null;
            var window = new EmailView
            {
                DataContext = EmailViewModel.Instance
            };

            // Awaiting keeps the UI thread free while the modal dialog stays open.
            await window.ShowDialog(MainWindow.Instance);
        }
        async private void ContactButton_Click(object sender, RoutedEventArgs e)
        {
            EmailViewModel.Instance.Title = "Contact Us!";
            EmailViewModel.Instance.Subject = "BraleVia Submission";
            EmailViewModel.Instance.LibraryTitle = "Subject: ";
            EmailViewModel.Instance.Library = "Sell SFX via CPM";
            EmailViewModel.Instance.To = "support@bralevia-vendor.example";
            EmailViewModel.Instance.From = WPServer.Instance.Token.email;
            EmailViewModel.Instance.To_Emails.Clear();
            EmailViewModel.Instance.CompanyMarkImage = null;
            var window = new EmailView
            {
                DataContext = EmailViewModel.Instance
            };

            await window.ShowDialog(MainWindow.Instance);
        }
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);

        }
    }
}
