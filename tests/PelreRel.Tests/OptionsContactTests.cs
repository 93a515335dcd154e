/*
 * Drives the signed-in main window from Standins through its options, contact and about pages. The
 * options test changes three settings and proves that a fresh DatabaseManager reads them back and
 * that BH was told of the server change. It then checks the switch colour, restores the settings
 * other tests rely on, and checks that dismissing the clear-path box keeps the path. The contact
 * test sends an empty message, then a typed one, and counts .eml files so that only the second
 * counts as sent.
 */
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using PelreRel.Services;
using PelreRel.ViewModels;
using PelreRel.Views;
using Xunit;

namespace PelreRel.Tests
{
    public class OptionsContactTests
    {
        static MainWindow SignedIn(int tab) => Standins.SignedInMainWindow(tab);

        static void Click(Window window, Control control)
        {
            Standins.Click(control);
            // A condition that is never true makes WaitFor simply run the dispatcher for one
            // second, so the click's handlers and any windows they open can settle.
            Standins.WaitFor(() => false, 1);
        }

        [AvaloniaFact]
        public void OptionsAreSavedAndReadBackAfterARestart()
        {
            SignedIn(2);
            var view = OptionView.Instance;
            var keepRunning = view.FindControl<ToggleSwitch>("chkStartAutomatically");
            bool was = keepRunning.IsChecked == true;
            keepRunning.IsChecked = !was;
            view.FindControl<ComboBox>("cmbColorTheme").SelectedIndex = 2;
            // Server index 2 is later read back as "Europe", and theme index 2 is stored as the
            // string "2".
            view.FindControl<ComboBox>("cmbServer").SelectedIndex = 2;

            // What a new run reads: the user DB's options and the Settings DB.
            var fresh = new DatabaseManager();
            // A new DatabaseManager opening the same user's DB reads what was written, so these
            // checks prove the choices were saved and not just held in view models.
            fresh.CreateUserDB(WPServer.Instance.Token.id);
            Assert.Equal(!was, fresh.Options.is_start_auto);
            Assert.Equal("Europe", fresh.Options.server_name);
            Assert.Equal("2", fresh.GetSettingData().Last_Theme_Color);
            // The server change is passed on over the pipe, and BH's printed line must carry the
            // new name.
            Assert.True(Standins.WaitFor(() => Standins.BHOutput.Any(l => l.Contains("CHANGED_SERVER_NAME:::Europe"))));

            // The Simple theme's switch shows the view's check mark colour when on.
            keepRunning.IsChecked = true;
            Standins.WaitFor(() => false, 1);
            var knob = keepRunning.GetVisualDescendants().OfType<Border>().Single(b => b.Name == "SwitchKnobBounds");
            Assert.Equal(SignInViewModel.Instance.CheckMarkColor, ((ISolidColorBrush)knob.Background).Color);
            // Left as found for the other tests.
            keepRunning.IsChecked = was;
            // SignInFromBHFillsManagerStoreAndOptions expects ServerIndex 1, so the server is set
            // back here as well as the switch.
            view.FindControl<ComboBox>("cmbServer").SelectedIndex = 1;

            // Closing the "Clear the 'Local Path'" box without a button keeps the path.
            string root = Path.Combine(Standins.Root, "options-path");
            Directory.CreateDirectory(root);
            // The path is set the way BH sets it, by a pipe line, and the test waits until the
            // options hold it before clicking.
            Standins.SendFromBH("CHANGED_LOCAL_PATH:::" + root);
            Assert.True(Standins.WaitFor(() => DatabaseManager.Instance.Options.default_path == root));
            var main = MainWindow.Instance;
            Click(main, view.FindControl<Button>("btnClearFolder"));
            Assert.True(Standins.WaitFor(() => main.OwnedWindows.OfType<MsBoxStandardWindow>().Any()));
            // Close shuts the box without pressing any of its buttons, which is the case under
            // test.
            main.OwnedWindows.OfType<MsBoxStandardWindow>().Single().Close();
            Standins.WaitFor(() => false, 1);
            Assert.Equal(root, DatabaseManager.Instance.Options.default_path);
            Assert.Equal(root, OptionViewModel.Instance.DefaultPath);
        }

        [AvaloniaFact]
        public void ContactMailIsRefusedWhenEmptyAndSentToTheRelay()
        {
            var main = SignedIn(3);
            var contact = main.GetVisualDescendants().OfType<ContactView>().Single();
            contact.FindControl<Button>("ContactButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.True(Standins.WaitFor(() => main.OwnedWindows.OfType<EmailView>().Any()));
            var email = main.OwnedWindows.OfType<EmailView>().Single();
            int before = Directory.GetFiles(Standins.MailFolder, "*.eml").Length;

            // An empty message is refused with a box and nothing is sent.
            EmailViewModel.Instance.Body = "";
            Click(email, email.FindControl<Button>("EmailButton"));
            // Single also proves that exactly one warning box is open.
            var warning = main.OwnedWindows.OfType<MsBoxStandardWindow>().Single();
            Click(warning, warning.FindControl<Button>("OkButton"));

            var body = email.GetVisualDescendants().OfType<TextBox>().Single(t => t.Watermark == "Body...");
            body.Focus();
            // The text arrives as typed input in the focused body box, so it reaches the view
            // model through the binding the way a user's typing does.
            email.KeyTextInput("Call me.");
            Click(email, email.FindControl<Button>("EmailButton"));
            Assert.True(Standins.WaitFor(() => main.OwnedWindows.OfType<MsBoxStandardWindow>().Any()));
            string[] mails = Directory.GetFiles(Standins.MailFolder, "*.eml");
            Assert.Equal(before + 1, mails.Length);
            // Quoted-printable soft breaks ("=" at a line end) are joined so the checked phrases
            // are not split, and the newest file by write time is the one just sent.
            string mail = File.ReadAllText(mails.OrderBy(File.GetLastWriteTime).Last()).Replace("=\r\n", "");
            Assert.Contains("BraleVia Submission", mail);
            Assert.Contains("Message: Call me.", mail);
            Assert.Contains("Email: demo@example.com", mail);

            var success = main.OwnedWindows.OfType<MsBoxStandardWindow>().Single();
            Assert.Equal("Success!", success.Title);
            Click(success, success.FindControl<Button>("OkButton"));
            // Pressing OK on the success box must also close the email window.
            Assert.True(Standins.WaitFor(() => !email.IsVisible));
        }

        [AvaloniaFact]
        public void AboutShowsTheVersion()
        {
            var about = new Window { Content = new AboutView() };
            about.Show();
            var version = about.GetVisualDescendants().OfType<TextBlock>().Single(t => t.Text?.StartsWith("BraleVia Manager version") == true);
            Assert.StartsWith("BraleVia Manager version " + typeof(App).Assembly.GetName().Version.ToString(3), version.Text);
            Assert.True(version.IsEffectivelyVisible);
        }
    }
}
