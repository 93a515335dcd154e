/*
 * Runs a window where the user writes a message and sends it by email through the EmailService
 * singleton, with form values held on the EmailViewModel singleton. Opening the window calls
 * EmailService.Instance.Init and closing it calls Clear, so each send falls between those two
 * calls. The send button checks the form, marks the button as sending, and passes
 * Smtp_SendCompleted as the callback. That handler reports failure or success, empties the form
 * and closes on success, and then resets the button text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Interactivity;
using System;
using System.ComponentModel;
using PelreRel.DTO;
using PelreRel.Services;
using System.Net.Mail;
using PelreRel.ViewModels;
using PelreRel.Enums;

namespace PelreRel.Views
{
    public partial class EmailView : Window
    {
        Button emailButton;
        public EmailView()
        {
            InitializeComponent();
            this.Opened += new EventHandler(EmailView_Opened);
            this.Closed += new EventHandler(EmailView_Closed);

            emailButton = this.FindControl<Button>("EmailButton");
            emailButton.Click += EmailButton_Click;

            Button cancelButton = this.FindControl<Button>("CancelButton");
            cancelButton.Click += CancelButton_Click;
        }

        private void EmailView_Closed(object sender, EventArgs e)
        {
            EmailService.Instance.Clear();
        }

        private void EmailView_Opened(object sender, EventArgs e)
        {
            EmailService.Instance.Init();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Called when the send finishes; a cancelled send shows no message box and only resets the
        /// button text below.
        /// </summary>
        async void Smtp_SendCompleted(object sender, AsyncCompletedEventArgs e)
        {
            if (!e.Cancelled)
            {
                // On failure the Body and Library values are left as they were, so the user can
                // press Send again without retyping.
                if (e.Error != null)
                {
                    await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
                    {
                        ButtonDefinitions = ButtonEnum.Ok,
                        ContentTitle = "Failure!",
                        ContentHeader = "Email Send Failure.",
                        ContentMessage = "Please try it again!",
                        Style = Style.DarkMode,
                        Icon = PelreRel.Enums.Icon.Error,
                        WindowIcon = "email.ico"
                    }).ShowDialog(MainWindow.Instance);
                }
                else
                {
                    await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
                    {
                        ButtonDefinitions = ButtonEnum.Ok,
                        ContentTitle = "Success!",
                        ContentMessage = "Email Sent Succesfully!\r\nWe will get in contact with you shortly.  8)",
                        Style = Style.DarkMode,
                        Icon = PelreRel.Enums.Icon.Success,
                        WindowIcon = "email.ico"
                    }).ShowDialog(MainWindow.Instance);
                    // clear out the form
                    EmailViewModel.Instance.Body = "";
                    EmailViewModel.Instance.Library = "";
                    // Closing raises Closed, which calls EmailService.Instance.Clear.
                    Close();
                }

            }
            // Runs after cancel, failure and success alike, so the button never stays on
            // "Sending...".
            EmailViewModel.Instance.SendButtonText = "Send";
        }

        private void EmailButton_Click(object sender, RoutedEventArgs e)
        {
            // Both fields must differ from the empty string before anything is sent; To and
            // Subject are not checked here.
            if (EmailViewModel.Instance.Body == "" || EmailViewModel.Instance.Library == "")
            {
                // The warning box is not awaited, so the handler returns while the dialog is still
                // showing.
                MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
                {
                    ButtonDefinitions = ButtonEnum.Ok,
                    ContentTitle = "We need more info!",
                    ContentHeader = "You got some Missing info there Yo!",
                    ContentMessage = "Please fill out BOTH text boxes and try again!   8)",
                    Style = Style.DarkMode,
                    Icon = PelreRel.Enums.Icon.Warning,
                    WindowIcon = "email.ico"
                }).ShowDialog(MainWindow.Instance);
                return;
            }
            // The button text changes before the send starts; SendMail returns at once and the
            // result arrives later in Smtp_SendCompleted.
            EmailViewModel.Instance.SendButtonText = "Sending...";
            // The sender address comes from WPServer.Instance.Token.email, and Library is passed
            // between the To value and the subject.
            EmailService.Instance.SendMail(EmailViewModel.Instance.To,
                WPServer.Instance.Token.email,
                EmailViewModel.Instance.Library,
                EmailViewModel.Instance.Subject,
                EmailViewModel.Instance.Body,
                Smtp_SendCompleted);
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
