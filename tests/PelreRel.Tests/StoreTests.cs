/*
 * Drives the program's main window headlessly through store filters, pack versions, the cart, card
 * payment and the agreement dialog. The checks read the view-model singletons as well as controls.
 * Every test begins with SignedIn, which returns the window with an empty cart, no selected pack
 * and the Store tab open. State left behind (server items, culture, static Assistant flags, the BH
 * session, open dialogs) must be put back before the test ends. Mail checks count matching files
 * before an action and compare the count afterwards.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PelreRel.Models;
using PelreRel.Services;
using PelreRel.ViewModels;
using PelreRel.Views;
using Xunit;

namespace PelreRel.Tests
{
    /// <summary>
    /// Store, cart, pay window and EULA (J26-J32) on the program's main window, signed in as the
    /// stand-in user 5001 the way BH signs in.
    /// </summary>
    public class StoreTests
    {
        /// <summary>
        /// Returns every file in the mail folder whose whole text contains s, or an empty array
        /// when the folder does not exist yet. Callers compare counts taken before and after an
        /// action, because matching mails may already be there.
        /// </summary>
        static string[] Mails(string s) => Directory.Exists(Standins.MailFolder)
            ? Directory.GetFiles(Standins.MailFolder).Where(f => File.ReadAllText(f).Contains(s)).ToArray() : new string[0];

        /// <summary>
        /// The program's main window, signed in by BH, on the Store tab.
        /// </summary>
        static MainWindow SignedIn()
        {
            // State kept in the view-model singletons by an earlier test is reset below, so each
            // test sees the same starting store and cart.
            var window = Standins.SignedInMainWindow();
            window.WindowState = WindowState.Normal; // it starts minimised for BH
            // Each test starts with an empty cart, emptied the way its Remove buttons do it.
            foreach (var company in CartViewModel.Instance.CompanyItems.ToList())
            {
                // RemoveItemCommand works on the selected company's CPItems, so each company is
                // selected first. Both lists are copied with ToList because each removal changes
                // the collections being walked.
                CartViewModel.Instance.SelectedCompany = company;
                // A ReactiveUI command's Execute returns a cold observable, so Subscribe is what
                // actually runs the removal.
                foreach (var sku in CartViewModel.Instance.CPItems.Select(p => p.PacksItem.SKU).ToList())
                    CartViewModel.Instance.RemoveItemCommand.Execute(sku).Subscribe();
            }
            var store = window.FindControl<StoreView>("viewStoreView");
            store.ListBoxItems.SelectedItem = null;
            // The handler is called by hand with null sender and args, so the view model follows
            // the cleared selection before the test starts.
            store.ListboxItems_SelectionChanged(null, null);
            // RunJobs drains queued dispatcher work, so bindings and layout reflect the reset
            // before the caller looks at any control.
            MainWindowViewModel.Instance.SelTab = 1;
            Dispatcher.UIThread.RunJobs();
            return window;
        }

        /// <summary>
        /// Agree unlocks once the agreement is scrolled to its end, as a reader does.
        /// </summary>
        static void Agree(EULAView eula)
        {
            var scroll = eula.FindControl<ScrollViewer>("scrollViewer");
            // ScrollBarMaximum.Y stays 0 until the agreement text has been measured. The offset is
            // set only once there is something to scroll, otherwise the end would never be reached
            // and Agree would stay disabled.
            Assert.True(Standins.WaitFor(() => scroll.ScrollBarMaximum.Y > 0));
            scroll.Offset = new Vector(0, scroll.ScrollBarMaximum.Y);
            Click(eula.FindControl<Button>("btnAgree"));
        }

        static void Click(Control control) => Standins.Click(control);

        static T Owned<T>(Window owner) where T : Window
        {
            // Waits for a window of type T that owner has opened, then flushes the dispatcher so
            // its controls are bound. Single fails the test if two such windows are open.
            Assert.True(Standins.WaitFor(() => owner.OwnedWindows.OfType<T>().Any(), 30));
            Dispatcher.UIThread.RunJobs();
            return owner.OwnedWindows.OfType<T>().Single();
        }

        static Control Row(ListBox list, Func<object, bool> which)
        {
            // Containers exist only for realized items, so queued jobs run and layout is updated
            // before ContainerFromItem is called. The item is picked from ItemsSource with Single,
            // so a predicate that matches no item or several items fails the test.
            Dispatcher.UIThread.RunJobs();
            list.UpdateLayout();
            return list.ContainerFromItem(list.ItemsSource.Cast<object>().Single(which));
        }

        /// <summary>
        /// Clicks the row whose pack SKU matches, selecting it the way a user would rather than by
        /// setting SelectedItem.
        /// </summary>
        static void SelectPack(MainWindow w, string sku) =>
            Click(Row(w.FindControl<StoreView>("viewStoreView").ListBoxItems, i => ((CPItemViewModel)i).PacksItem.SKU == sku));

        /// <summary>
        /// Matches by prefix because a button's text carries a price or count, such as "From $29"
        /// or the cart badge "1". First takes the earliest match in the visual tree.
        /// </summary>
        static Button StoreButton(MainWindow w, string text) =>
            w.FindControl<StoreView>("viewStoreView").GetVisualDescendants().OfType<Button>().First(b => b.Content?.ToString().StartsWith(text) == true);

        /// <summary>
        /// Read afresh on each use, so it always reflects the filters that were just set.
        /// </summary>
        static string[] Skus => StoreViewModel.Instance.Items.Select(i => i.PacksItem.SKU).ToArray();

        [AvaloniaFact]
        public void StoreFiltersAndShowsDetailsVersionsAndSalePrice()
        {
            var w = SignedIn();
            var sv = w.FindControl<StoreView>("viewStoreView");
            // Sorted because only which packs are listed is checked, not the store's own order.
            Assert.Equal(new[] { "PSE-0010A", "SAL-0020" }, Skus.OrderBy(s => s));

            // Each filter is set back to empty or its first entry before the next one is tried, so
            // each assertion checks a single filter.
            sv.FindControl<TextBox>("txtTextFilter").Text = "whoosh";
            Assert.Equal(new[] { "SAL-0020" }, Skus);
            sv.FindControl<TextBox>("txtTextFilter").Text = "";
            sv.FindControl<ComboBox>("cmbPrice").SelectedIndex = 4; // Purchased
            Assert.Equal(new[] { "PSE-0010A" }, Skus);
            sv.FindControl<ComboBox>("cmbPrice").SelectedIndex = 0;
            sv.FindControl<ComboBox>("cmbCompany").SelectedItem = StoreViewModel.Instance.Companies.Single(c => c.Name == "Sale Sounds");
            Assert.Equal(new[] { "SAL-0020" }, Skus);
            sv.FindControl<ComboBox>("cmbCompany").SelectedIndex = 0;

            // The cloud checks for extras answer on the UI thread, for a pack and for a version.
            bool offThread = false;
            // Records whether any PropertyChanged event from the store view model arrives off the
            // UI thread. The |= means a later on-thread event cannot clear an earlier off-thread
            // one.
            System.ComponentModel.PropertyChangedEventHandler changed = (s, e) => offThread |= !Dispatcher.UIThread.CheckAccess();
            StoreViewModel.Instance.PropertyChanged += changed;
            try
            {
                SelectPack(w, "SAL-0020");
                Assert.Equal("Whooshes", StoreViewModel.Instance.Library_Name);
                Assert.Equal("SALE $15", StoreViewModel.Instance.BuyButtonText);
                // HasExtras is set by an asynchronous check, so it is polled rather than asserted
                // at once.
                Assert.True(Standins.WaitFor(() => StoreViewModel.Instance.HasExtras));

                SelectPack(w, "PSE-0010A");
                Assert.Equal("Purchased", StoreViewModel.Instance.BuyButtonText);
                Click(sv.FindControl<Button>("btnBPack"));
                Assert.Equal("Impacts B", StoreViewModel.Instance.Library_Name);
                Assert.True(Standins.WaitFor(() => StoreViewModel.Instance.HasExtras));
            }
            finally
            {
                // Removed in finally so the singleton does not keep the handler, and keep calling
                // it, after this test ends.
                StoreViewModel.Instance.PropertyChanged -= changed;
            }
            Assert.False(offThread);
        }

        /// <summary>
        /// A bundle shown again while the cart holds a pack starts on version A: its price and
        /// what Add to Cart adds. BH signs in the buyer, who owns no bundle, for this.
        /// </summary>
        [AvaloniaFact]
        public void ReselectedBundleStartsOnVersionAWhileTheCartHoldsAPack()
        {
            var w = SignedIn();
            // Download responses from earlier sign-ins are counted first, so the wait below
            // detects only the one caused by this sign-in.
            int done = Standins.BHOutput.Count(l => l.StartsWith("<< RESPONSE_MASTERDB_DOWNLOADED"));
            // As when BH starts the program with `false store SAL-0020`.
            Assistant.IsStoreView = true;
            Assistant.SelectedSKU = "SAL-0020";
            // Fields are separated by ":::". The user id here differs from the one SignedIn uses,
            // so ownership differs for the rest of the test.
            Standins.SendFromBH("RESPONSE_SIGNEDIN:::buyer@example.com:::buyer-pass:::5002:::buyer:::buyer@example.com:::Bo:::Buyer:::Buyer Sounds:::n5002-standin:::USA");
            try
            {
                Assert.True(Standins.WaitFor(() => Standins.BHOutput.Count(l => l.StartsWith("<< RESPONSE_MASTERDB_DOWNLOADED")) > done, 60));
                // Waits until the owned pack leaves the manager and is offered in the store, which
                // shows the buyer's data has replaced the previous user's.
                Assert.True(Standins.WaitFor(() => !ManagerViewModel.Instance.Items.Any(i => i.PacksItem.SKU == "PSE-0010A")
                    && Skus.Contains("PSE-0010A")));
                // With Assistant.SelectedSKU set, the store opens on that pack after the sign-in.
                Assert.Equal("SAL-0020", StoreViewModel.Instance.SelectedItem.PacksItem.SKU);
                var sv = w.FindControl<StoreView>("viewStoreView");
                SelectPack(w, "SAL-0020");
                // Putting a pack in the cart first is the condition under which reselecting the
                // bundle is checked.
                Click(StoreButton(w, "Add to Cart"));
                SelectPack(w, "PSE-0010A");
                Assert.Equal("Price $19", StoreViewModel.Instance.BuyButtonText);
                Click(sv.FindControl<Button>("btnBPack"));
                // Switching to version B moves the price from $19 to $29. Selecting another pack
                // and then this one again must bring back A and $19.
                Assert.Equal("Price $29", StoreViewModel.Instance.BuyButtonText);

                SelectPack(w, "SAL-0020");
                SelectPack(w, "PSE-0010A");
                Assert.Equal("Impacts A", StoreViewModel.Instance.Library_Name);
                Assert.Equal("Price $19", StoreViewModel.Instance.BuyButtonText);
                Click(StoreButton(w, "Add to Cart"));
                // CartItems maps each key to a list of products. Flattening them gives the ids of
                // every product in the cart, across all companies.
                var ids = CartViewModel.Instance.CartItems.Values.SelectMany(p => p).Select(p => p.Id).ToList();
                Assert.Contains("PSE-0010A", ids);
                Assert.DoesNotContain("PSE-0010B", ids);
            }
            finally
            {
                // These flags are static, so they are cleared here; otherwise later sign-ins would
                // also open the store on this pack.
                Assistant.IsStoreView = false;
                Assistant.SelectedSKU = "";
                // The next test's sign-in starts BH again, which signs in its own user.
                Standins.StopBH();
            }
        }

        [AvaloniaFact]
        public void CartAddsChangesQuantityAndRemoves()
        {
            var w = SignedIn();
            SelectPack(w, "SAL-0020");
            Click(StoreButton(w, "Add to Cart"));
            Assert.Equal("1", StoreViewModel.Instance.CartCount);
            Assert.True(StoreViewModel.Instance.IsVisibleCartCount);

            // The cart badge button shows the item count, "1" here. Clicking it switches to tab 6,
            // the cart.
            Click(StoreButton(w, "1"));
            Assert.Equal(6, MainWindowViewModel.Instance.SelTab);
            var cart = w.GetVisualDescendants().OfType<CartView>().Single();
            Click(Row(cart.FindControl<ListBox>("listboxCompany"), c => ((CompanyViewModel)c).Name == "Sale Sounds"));
            var item = Row(cart.FindControl<ListBox>("ListItems"), p => ((ProductItemViewModel)p).Id == "SAL-0020");
            // Setting the row's NumericUpDown sets the quantity. Two at the $15 sale price make
            // the $30 total.
            item.GetVisualDescendants().OfType<NumericUpDown>().Single().Value = 2;
            Assert.Equal("Pay $30", CartViewModel.Instance.SelectedCompany.PayButtonText);

            Click(item.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Remove"));
            // Removing the only product of the only company empties the company list and sets the
            // count shown on the main window to "0".
            Assert.Empty(CartViewModel.Instance.CompanyItems);
            Assert.Equal("0", MainWindowViewModel.Instance.CartCount);
        }

        [AvaloniaFact]
        public void CartTotalsAPriceWithCents()
        {
            var w = SignedIn();
            // The server's item is changed in place, so the store prices the pack at 14.50. The
            // old value is restored in finally because the same item serves later tests.
            var pack = BraleViasServer.Instance.FindItem("SAL-0020");
            string sale = pack.sale;
            pack.sale = "14.50";
            try
            {
                SelectPack(w, "SAL-0020");
                Click(StoreButton(w, "Add to Cart"));
                MainWindowViewModel.Instance.SelTab = 6;
                var cart = w.GetVisualDescendants().OfType<CartView>().Single();
                Click(Row(cart.FindControl<ListBox>("listboxCompany"), c => ((CompanyViewModel)c).Name == "Sale Sounds"));
                var item = Row(cart.FindControl<ListBox>("ListItems"), p => ((ProductItemViewModel)p).Id == "SAL-0020");
                item.GetVisualDescendants().OfType<NumericUpDown>().Single().Value = 2;
                // 2 × 14.50 = 29, shown with two decimals, both in the row total and on the Pay
                // button.
                Assert.Equal("$29.00", ((ProductItemViewModel)item.DataContext).TotalPrice);
                Assert.Equal("Pay $29.00", CartViewModel.Instance.SelectedCompany.PayButtonText);
            }
            finally
            {
                pack.sale = sale;
            }
        }

        [AvaloniaFact]
        public void StoreListsEachCompanyAndFiltersPricesWithCentsInAnyCulture()
        {
            var w = SignedIn();
            var sv = w.FindControl<StoreView>("viewStoreView");
            // A pack of a company whose name is part of another's, priced with cents, in a
            // culture that writes a period between thousands.
            var pack = new BraleViasItem(BraleViasServer.Instance.FindItem("SAL-0020")) { SKU = "SAL-0021", company = "Sale", price = "49.99" };
            var culture = CultureInfo.CurrentCulture;
            BraleViasServer.Instance.Items.Add(pack);
            try
            {
                // In de-DE a period groups thousands, so reading "49.99" with the current culture
                // would give 4999 and drop the pack from Under $50. Init rebuilds companies and
                // items under the new culture.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                StoreViewModel.Instance.Init();
                Assert.Contains(StoreViewModel.Instance.Companies, c => c.Name == "Sale");
                sv.FindControl<ComboBox>("cmbPrice").SelectedIndex = 1; // Under $50
                Assert.Equal(new[] { "PSE-0010A", "SAL-0020", "SAL-0021" }, Skus.OrderBy(s => s));
                sv.FindControl<ComboBox>("cmbPrice").SelectedIndex = 0;
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                BraleViasServer.Instance.Items.Remove(pack);
                // Init runs again after the culture is restored and the pack is removed, so later
                // tests see the store as it was.
                StoreViewModel.Instance.Init();
            }
        }

        [AvaloniaFact]
        public void CartPayDeclinedShowsTheBoxAndMailsTheFailure()
        {
            var w = SignedIn();
            // Marks this pack's agreement as not accepted, so pressing Pay opens the EULA dialog.
            BraleViasServer.Instance.DontAgreeOnEULA("SAL-0020");
            int failed = Mails("Whooshes x 1' was just Failed!").Length;
            SelectPack(w, "SAL-0020");
            Click(StoreButton(w, "Add to Cart"));
            MainWindowViewModel.Instance.SelTab = 6;
            var cart = w.GetVisualDescendants().OfType<CartView>().Single();
            var vendor = Row(cart.FindControl<ListBox>("listboxCompany"), c => ((CompanyViewModel)c).Name == "Sale Sounds");
            // The company row's only button is its Pay button, which opens the card window owned
            // by the main window.
            Click(vendor.GetVisualDescendants().OfType<Button>().Single());
            var pay = Owned<PayWithCardWindow>(w);
            Assert.Equal(new[] { "Visa(...4242) to stripe", "MasterCard(...4444) to stripe", "------------", "Add or Remove Card" },
                PayWithCardViewModel.Instance.CardInfo.Select(c => c.Title));

            // Declining the EULA removes it and stops the payment; agreeing keeps it.
            Click(pay.FindControl<Button>("btnPay"));
            // Disagreeing clears the agreement and stops the payment, so Pay is pressed again to
            // reach the dialog a second time.
            Click(Owned<EULAView>(pay).FindControl<Button>("btnNoAgree"));
            Assert.False(BraleViasServer.Instance.IsAgreeOnEULA("SAL-0020"));
            Click(pay.FindControl<Button>("btnPay"));
            Agree(Owned<EULAView>(pay));

            // The declined message is owned by the main window, not the pay window.
            var box = Owned<MsBoxStandardWindow>(w);
            Assert.Contains("declined", ((MsBoxStandardViewModel)box.DataContext).ContentMessage);
            Click(box.FindControl<Button>("OkButton"));
            Assert.True(BraleViasServer.Instance.IsAgreeOnEULA("SAL-0020"));
            Assert.True(Standins.WaitFor(() => Mails("Whooshes x 1' was just Failed!").Length > failed));
            // Closed here because Owned uses Single, and a leftover pay window would break the
            // next payment test.
            pay.Close();
        }

        [AvaloniaFact]
        public void OrderMailWithATwoLineSubjectIsSent()
        {
            SignedIn();
            EmailService.Instance.Init(); // as the pay window does
            // A subject such as a list of packs, one a line; it is sent on one line.
            Assert.True(EmailService.Instance.SendMailAsync("bralevias@vendor.example", "manager@vendor.example", "Order for 'Whooshes x 1\nBells x 2'", "Two packs."));
            // The newline in the subject is sent as a space, keeping the header on one line.
            Assert.True(Standins.WaitFor(() => Mails("Subject: Order for 'Whooshes x 1 Bells x 2'").Length > 0));
        }

        [AvaloniaFact]
        public void PaySucceededRecordsThePurchaseAndAddsItToTheManager()
        {
            var w = SignedIn();
            // Completion mails from earlier runs are counted, so only new ones are checked below.
            int completed = Mails("Impacts B' was just Completed!").Length;
            SelectPack(w, "PSE-0010A");
            Click(w.FindControl<StoreView>("viewStoreView").FindControl<Button>("btnBPack"));
            Click(StoreButton(w, "From $29"));
            var pay = Owned<PayWithCardWindow>(w);
            // The pay window has its own version buttons. Choosing B there shows that version's
            // single-user price.
            Click(pay.FindControl<Button>("btnBPack"));
            Assert.Equal("29  (single user license)", PayWithCardViewModel.Instance.Price);

            // Called before Pay so this payment goes through, which is what leads to the Purchase
            // Completed box below.
            Standins.PayNext();
            Click(pay.FindControl<Button>("btnPay"));
            // Whether the agreement dialog appears depends on what earlier tests left agreed. So
            // the test waits for any owned window and agrees only if it is the EULA. The wait's
            // result is not asserted because Owned below fails on a timeout anyway.
            Standins.WaitFor(() => pay.OwnedWindows.Count > 0, 30);
            if (pay.OwnedWindows.OfType<EULAView>().Any())
                Agree(Owned<EULAView>(pay));
            var box = Owned<MsBoxStandardWindow>(pay);
            Assert.Equal("Purchase Completed", ((MsBoxStandardViewModel)box.DataContext).ContentTitle);
            Click(box.FindControl<Button>("OkButton"));

            // Pressing OK on the completion box also hides the pay window.
            Assert.False(pay.IsVisible);
            Assert.Contains("\"PSE-0010B\"", File.ReadAllText(Path.Combine(Standins.State, "purchases.json")));
            Assert.Equal(3, ManagerViewModel.Instance.Items.Single(i => i.PacksItem.SKU == "PSE-0010B").PacksItem.download_count);
            // The vendor's address and the two order addresses.
            Assert.True(Standins.WaitFor(() => Mails("Impacts B' was just Completed!").Length >= completed + 3));
        }

        [AvaloniaFact]
        public void EulaIsDrawnAndAgreeUnlocksAtTheEnd()
        {
            var w = SignedIn();
            // Built directly with the pack's SKU as its source, so drawing and unlocking are
            // checked without a payment.
            var eula = new EULAView { RtfSource = "PSE-0010A", DataContext = new EULAViewModel() };
            eula.ShowDialog(w);
            Dispatcher.UIThread.RunJobs();
            var viewer = eula.FindControl<EULAControl>("rtfViewer");
            var scroll = eula.FindControl<ScrollViewer>("scrollViewer");
            Assert.True(Standins.WaitFor(() => viewer.RichTextDriver != null));
            // The drawn text must be taller than the viewport, so Agree can unlock only after
            // scrolling.
            Assert.True(viewer.RichTextDriver.MeasuredHeight > scroll.Viewport.Height);
            Assert.False(eula.FindControl<Button>("btnAgree").IsEnabled);

            Agree(eula);
            // Agreeing sets IsAgree and closes the dialog.
            Assert.True(eula.IsAgree);
            Assert.False(eula.IsVisible);
        }
    }
}
