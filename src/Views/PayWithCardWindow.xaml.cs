/*
 * Runs the card checkout dialog. The user picks a pack version (A is the pack itself, B its first
 * child, C the bundle priced from its second child), sets a seat count on the spinner, chooses a
 * saved card and presses Pay. Nearly all state lives on the PayWithCardViewModel singleton, which
 * these handlers both read and write; the version buttons update it through ChangeItem before a
 * spin or a payment reads prices for that version. OnPayClick checks the card and the license
 * agreement, works out the amount in cents and how it is split, charges through StripeService (or
 * uses a fixed response for three account ids), parses the result, records the purchases and sends
 * notification mail through EmailService. EmailService is set up when the window opens and cleared
 * when it closes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PelreRel.DTO;
using PelreRel.Enums;
using PelreRel.Models;
using PelreRel.Services;
using PelreRel.ViewModels;
using Newtonsoft.Json.Linq;
using Stripe;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace PelreRel.Views
{
    public partial class PayWithCardWindow : Window
    {
        /// <summary>
        /// Spinner whose Content holds the seat count. ButtonSpinner_Spin changes it, ChangeItem
        /// resets it to "1", and OnPayClick reads it as the quantity for single-pack purchases.
        /// </summary>
        ButtonSpinner? ButtonSpinner;
        /// <summary>
        /// Its caption doubles as progress text. Pressing the button sets "Processing...", and most
        /// paths through OnPayClick that end an attempt put "Pay" back.
        /// </summary>
        Button? PayButton;

        /// <summary>
        /// The press handler sets this and the release handler clears it, so OnPayClick runs once
        /// per press and release pair rather than on a stray release.
        /// </summary>
        bool isPayButtonPressed = false;
        public PayWithCardWindow()
        {
            InitializeComponent();

        }
        /// <summary>
        /// Loads the XAML, then finds each named control and wires its handler. Each lookup is
        /// null-checked, so a missing control just leaves that feature unwired. The Pay button's
        /// handlers are added in the tunnel phase with handledEventsToo set, because Button marks
        /// pointer events handled itself and plain bubbling handlers would never see them.
        /// </summary>
        private void InitializeComponent()
        {
            Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);

            PayButton = this.FindControl<Button>("btnPay");
            if (PayButton != null)
            {
                PayButton.Content = "Pay";
                PayButton.AddHandler(Avalonia.Input.InputElement.PointerPressedEvent, PayButton_PointerPressed, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
                PayButton.AddHandler(Avalonia.Input.InputElement.PointerReleasedEvent, PayButton_PointerReleased, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
            }
            Button? button = this.FindControl<Button>("btnAPack");
            if (button != null)
                button.Click += BtnVersionA_Click;

            button = this.FindControl<Button>("btnBPack");
            if (button != null)
                button.Click += BtnVersionB_Click;

            button = this.FindControl<Button>("btnCPack");
            if (button != null)
                button.Click += BtnVersionC_Click;

            button = this.FindControl<Button>("btnGetQuote");
            if (button != null)
                button.Click += BtnGetQuote_Click;

            var comboBox = this.FindControl<ComboBox>("cmbCardList");
            if (comboBox != null)
                comboBox.SelectionChanged += CmbCardList_SelectionChanged;

            ButtonSpinner = this.FindControl<ButtonSpinner>("spinnerAmount");
            if (ButtonSpinner != null)
                ButtonSpinner.Spin += ButtonSpinner_Spin;
            this.Opened += PayWithCardWindow_Opened;
            this.Closed += PayWithCardWindow_Closed;
        }

        /// <summary>
        /// Releases what EmailService.Init set up in the Opened handler. The two calls bracket the
        /// window's lifetime, and SendEmail and SendEmailWhenFailed run within it.
        /// </summary>
        private void PayWithCardWindow_Closed(object? sender, EventArgs e)
        {
            EmailService.Instance.Clear();
        }

        /// <summary>
        /// Steps the seat count and rebuilds the Price and PricePer texts for the selected version.
        /// Prices always come from the version's item, never from the previous text, so repeated
        /// spins do not stack suffixes.
        /// </summary>
        private void ButtonSpinner_Spin(object? sender, SpinEventArgs e)
        {
            ButtonSpinner? bs = sender as ButtonSpinner;

            if (bs == null)
                return;

            // Content may be the string "1" written by ChangeItem or an int written by this
            // handler; Convert.ToInt32 accepts both.
            int quantity = Convert.ToInt32(bs.Content);

            if (e.Direction == SpinDirection.Increase)
            {
                bs.Content = quantity + 1;
            }
            else
            {
                // A decrease stops at 1, so the count never goes below one seat.
                if (quantity > 1)
                    bs.Content = quantity - 1;
            }

            // Read again after the change so the texts below use the new count.
            quantity = Convert.ToInt32(bs.Content);

            PayWithCardViewModel pwc = PayWithCardViewModel.Instance;
            Models.BraleViasItem item = pwc.PacksItem;

            // The version picks the priced item: A the pack, B the first child, anything else (C)
            // the second child. B and C index Child_Items directly, so the pack must have those
            // children when either is selected.
            if (pwc.SelectedVersion == ITEM_VERSION.VersionA)
            {
                item = pwc.PacksItem;
            }
            else if (pwc.SelectedVersion == ITEM_VERSION.VersionB)
            {
                item = pwc.PacksItem.Child_Items[0];
            }
            else
            {
                item = pwc.PacksItem.Child_Items[1];
            }

            // Price is replaced here, and a license suffix is appended just below.
            pwc.Price = Assistant.GetPrice(item);

            // Example: price "10.50" and count 3 give Price "10.50 (multi-seat license)" and
            // PricePer "$10.50 x 3 = $31.50". Decimal multiplication keeps the two decimal places.
            if (quantity > 1)
            {
                pwc.Price += " (multi-seat license)";
                // Only packs whose SKU text before the first '-' is "PSE" show the mark and the
                // quote prompt. For other SKUs the mark is hidden, but GetQuoteTextString keeps
                // whatever it held before.
                if ((pwc.PacksItem.SKU.Split('-')[0]) == "PSE")
                {
                    PayWithCardViewModel.Instance.IsVisiblePSEMark = true;
                    PayWithCardViewModel.Instance.GetQuoteTextString = "Need a Formal Multi-Seat License Quote from " + pwc.PacksItem.company + "?";
                }
                else
                    PayWithCardViewModel.Instance.IsVisiblePSEMark = false;

                // The price string is parsed with the invariant culture, so '.' is the decimal
                // separator whatever the user's locale.
                pwc.PricePer = "$" + Assistant.GetPrice(item) + " x " + quantity.ToString() + " = $" + (Convert.ToDecimal(Assistant.GetPrice(item), CultureInfo.InvariantCulture) * quantity).ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                // Back at one seat, the mark and quote prompt are cleared and PricePer shows the
                // unit price only.
                pwc.Price += " (single-user license)";
                PayWithCardViewModel.Instance.IsVisiblePSEMark = false;
                PayWithCardViewModel.Instance.GetQuoteTextString = "";
                pwc.PricePer = "$" + Assistant.GetPrice(item);
            }
        }

        private void PayButton_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (isPayButtonPressed)
            {
                OnPayClick();
            }
            isPayButtonPressed = false;
        }

        /// <summary>
        /// The caption changes on press, before the release handler starts the payment.
        /// </summary>
        private void PayButton_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            isPayButtonPressed = true;
            PayButton!.Content = "Processing...";
        }

        /// <summary>
        /// Tints the check mark from the saved theme colour and prepares the mail service for this
        /// window.
        /// </summary>
        private void PayWithCardWindow_Opened(object? sender, EventArgs e)
        {
            int color_id = 0;
            
            // A null or non-numeric saved value falls back to colour index 0.
            if (SignInViewModel.Instance.Setting.Last_Theme_Color != null)
            {
                if (!int.TryParse(SignInViewModel.Instance.Setting.Last_Theme_Color, out color_id))
                {
                    color_id = 0;
                }
            }
            // Adds a fixed offset to the highlight colour looked up by theme index. The 32-bit
            // value is then split into alpha, red, green and blue bytes for the Avalonia colour.
            uint highColor = Assistant.GetHighlightColor(color_id) + 0x434343u;

            // The tint is applied only when the manager view model exists; otherwise
            // CheckMarkColor keeps its earlier value.
            if (ManagerViewModel.Instance != null)
            {
                byte a = Assistant.GetA(highColor);
                byte r = Assistant.GetR(highColor);
                byte g = Assistant.GetG(highColor);
                byte b = Assistant.GetB(highColor);
                PayWithCardViewModel.Instance.CheckMarkColor = new Avalonia.Media.Color(a, r, g, b);
            }
            
            EmailService.Instance.Init();
        }

        /// <summary>
        /// The card list doubles as a menu. Picking the entry titled exactly "Add or Remove Card"
        /// leaves checkout to manage cards; any other entry only changes the selection.
        /// </summary>
        private void CmbCardList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            ComboBox? cmb = sender as ComboBox;
            if (cmb != null)
            {
                if (cmb.SelectedItem != null)
                {
                    CardInfoModel? newCard = cmb.SelectedItem as CardInfoModel;
                    if ((newCard != null) && (newCard.Title == "Add or Remove Card"))
                    {
                        OnAddNewCardClick();
                    }
                }
            }
        }

        /// <summary>
        /// Fills the shared EmailViewModel singleton for a quote request and shows EmailView
        /// modally over this window. The title uses the SKU prefix before the first '-', the
        /// subject and Library use the pack's library_name, and the sender is the signed-in user's
        /// email.
        /// </summary>
        private async void BtnGetQuote_Click(object? sender, RoutedEventArgs e)
        {
            EmailViewModel emailViewModel = EmailViewModel.Instance;
            emailViewModel.Title = "Get a Multi-Seat License Quote From " + PayWithCardViewModel.Instance.PacksItem.SKU.Split('-')[0] + "!";
            emailViewModel.Subject = "ElveZo BraleVia Multi-License Quote Needed for " + PayWithCardViewModel.Instance.PacksItem.library_name + "!";
            emailViewModel.Library = PayWithCardViewModel.Instance.PacksItem.library_name;
            emailViewModel.To = "licensing@partner.example";
            // To_Emails is cleared before the add, so repeated quote requests do not pile up
            // recipients.
            emailViewModel.To_Emails.Clear();
            emailViewModel.To_Emails.Add("quotes@vendor.example");
            emailViewModel.From = WPServer.Instance.Token.email;

            // The vendor mark comes from an asset named after the SKU prefix; for example, SKU
            // "ABC-123" looks for "ABC.png". If that file does not exist, no new image is set.
            string path = Assistant.GetAssetFullPathFromName(PayWithCardViewModel.Instance.PacksItem.SKU.Split('-')[0] + ".png");
            if (System.IO.File.Exists(path))
            {
                emailViewModel.CompanyMarkImage = new Avalonia.Media.Imaging.Bitmap(path);
            }

            EmailView emailView = new EmailView()
            {
                DataContext = emailViewModel,
            };

            await emailView.ShowDialog(this);
        }

        /// <summary>
        /// Version C is the bundle. Its title gets " - Bundle", its two images come from the pack's
        /// SKU and the first child's SKU, and its price and Id come from the second child.
        /// </summary>
        private void BtnVersionC_Click(object? sender, RoutedEventArgs e)
        {
            // The chosen version is drawn at full opacity and the other two at 0.4.
            PayWithCardViewModel.Instance.OpacityAPack = 0.4;
            PayWithCardViewModel.Instance.OpacityBPack = 0.4;
            PayWithCardViewModel.Instance.OpacityCPack = 1.0;
            PayWithCardViewModel.Instance.SelectedVersion = ITEM_VERSION.VersionC;

            // With fewer than two children, the selection and opacities still switch to C, but the
            // shown item is not updated.
            if (PayWithCardViewModel.Instance.PacksItem.Child_Items.Count > 1)
            {
                string main_sku = PayWithCardViewModel.Instance.PacksItem.SKU;
                string child_sku = PayWithCardViewModel.Instance.PacksItem.Child_Items[0].SKU;

                ChangeItem(PayWithCardViewModel.Instance.PacksItem.Child_Items[1], true, main_sku, child_sku);
            }
        }

        /// <summary>
        /// Version B shows the first child. If the pack has no children, only the opacities and
        /// SelectedVersion change.
        /// </summary>
        private void BtnVersionB_Click(object? sender, RoutedEventArgs e)
        {
            PayWithCardViewModel.Instance.OpacityAPack = 0.4;
            PayWithCardViewModel.Instance.OpacityBPack = 1.0;
            PayWithCardViewModel.Instance.OpacityCPack = 0.4;
            PayWithCardViewModel.Instance.SelectedVersion = ITEM_VERSION.VersionB;

            if (PayWithCardViewModel.Instance.PacksItem.Child_Items.Count > 0)
            {
                ChangeItem(PayWithCardViewModel.Instance.PacksItem.Child_Items[0]);
            }
        }

        /// <summary>
        /// Version A shows the pack itself, so it needs no child check.
        /// </summary>
        private void BtnVersionA_Click(object? sender, RoutedEventArgs e)
        {
            PayWithCardViewModel.Instance.OpacityAPack = 1.0;
            PayWithCardViewModel.Instance.OpacityBPack = 0.4;
            PayWithCardViewModel.Instance.OpacityCPack = 0.4;
            PayWithCardViewModel.Instance.SelectedVersion = ITEM_VERSION.VersionA;

            ChangeItem(PayWithCardViewModel.Instance.PacksItem);
        }

        /// <summary>
        /// Copies the item's details into the view model and resets the seat count to one, so after
        /// a version switch the spinner and price texts start from a single seat. aSKU and bSKU are
        /// read only when isVersionC is true; otherwise the single image comes from the item's own
        /// SKU and Image2 is cleared.
        /// </summary>
        private void ChangeItem(BraleViasItem item, bool isVersionC = false, string aSKU = "", string bSKU = "")
        {
            PayWithCardViewModel.Instance.Title = item.library_name + (isVersionC ? " - Bundle" : "");
            PayWithCardViewModel.Instance.Description = item.short_description;
            PayWithCardViewModel.Instance.Price = Assistant.GetPrice(item) + "  (single user license)";
            PayWithCardViewModel.Instance.ImageUrl = item.image_uri;
            // OnPayClick treats a SelectedItemID of -1 as nothing selected and charges nothing.
            PayWithCardViewModel.Instance.SelectedItemID = item.Id;
            // Needs the spinner found in InitializeComponent; if it is null, this line throws.
            ButtonSpinner!.Content = "1";
            PayWithCardViewModel.Instance.PricePer = "$" + Assistant.GetPrice(item);
            if (!isVersionC)
            {
                PayWithCardViewModel.Instance.Image = Assistant.GetImage(item.SKU);
                PayWithCardViewModel.Instance.Image2 = null;
            }
            else
            {
                PayWithCardViewModel.Instance.Image = Assistant.GetImage(aSKU);
                PayWithCardViewModel.Instance.Image2 = Assistant.GetImage(bSKU);
            }
        }

        public void OnNewCardClick()
        {

        }

        public void OnOldCardClick()
        {

        }

        /// <summary>
        /// Opens the card management page in the browser, clears the main window's isLoadedCardInfo
        /// flag and closes this window, which also fires the Closed handler.
        /// </summary>
        public void OnAddNewCardClick()
        {
            MainWindow.Instance.isLoadedCardInfo = false;
            Assistant.OpenUrl("https://vendor.example/my-account/payment-methods/");

            this.Close();
        }
        /// <summary>
        /// Runs one purchase attempt. The steps are: card check, license check, amount in cents,
        /// description, split of the amount, charge, response parsing, then recording and mail.
        /// Each failure step returns early or falls through to the final caption reset. The charge
        /// itself is a synchronous call, while the EULA dialog and the message boxes are awaited.
        /// </summary>
        public async void OnPayClick()
        {
            Assistant.LogToFile("OnPayClick: Starting... >>>>>");

            PayWithCardViewModel data = PayWithCardViewModel.Instance;
            int idxPaymentIndex = data.SelectedPaymentIndex;

            // Stops here, with a prompt and a beep, when the index is at or past the end of the
            // saved cards; with no cards, any index stops. The Pay caption is not reset on this
            // path.
            if (idxPaymentIndex >= data.Token.tokens.Count)
            {
                PayWithCardViewModel.Instance.SelectCardText = "Please Select or Add a Card!";
                PayWithCardViewModel.Instance.SelectCardTextColor = new Avalonia.Media.SolidColorBrush(0xFFFF5257);
                System.Console.Beep();
                return;
            }

            // Restores the normal prompt and colour once the index names a saved card.
            PayWithCardViewModel.Instance.SelectCardText = "Select Card in Account";
            PayWithCardViewModel.Instance.SelectCardTextColor = new Avalonia.Media.SolidColorBrush(0xFFB9C2C7);

            //Check License Agreement
            string sku = "";
            // The agreement is checked for one SKU only: the pack's own in single-pack mode, or
            // the first cart product's in multi-pack mode. The transfer destination below is
            // looked up from the same SKU.
            if (!data.IsSinglePack)
            {
                sku = data.ProductItems[0].PacksItem.SKU;
                Assistant.LogToFile("OnPayClick: 01 >>>>> Multiple Packs");
            }
            else
            {
                sku = data.PacksItem.SKU;
                Assistant.LogToFile("OnPayClick: 01 >>>>> Single Pack");
            }

            // SKUs starting with "BHST", and SKUs already agreed to, skip the dialog. Declining
            // records the refusal and ends the attempt with the caption reset; agreeing goes on to
            // payment.
            if ((!BraleViasServer.Instance.IsAgreeOnEULA(sku)) && (!sku.StartsWith("BHST")))
            {

                try
                {
                    EULAView eulaView = new EULAView()
                    {
                        RtfSource = sku,
                        DataContext = new EULAViewModel()
                        {
                            Logo = Assistant.GetIcon(sku),
                            IsEnabledAgree = false
                        }
                    };
                    await eulaView.ShowDialog(this);
                    if (!eulaView.IsAgree)
                    {
                        BraleViasServer.Instance.DontAgreeOnEULA(sku);
                        PayButton!.Content = "Pay";
                        return;
                    }
                }
                catch (Exception e)
                {
                    // If the dialog throws, the message is logged and the attempt ends without
                    // resetting the Pay caption.
                    Assistant.LogToFile(e.Message);
                    return;
                }
            }

            //Total Price Start
            string totalPrice = "0";
            // Amounts are in cents. For a single pack this is the unit price of the selected
            // version's item, chosen the same way as in ButtonSpinner_Spin. For multi-pack it is
            // the view model's Price parsed with the invariant culture. Example: "10.50" becomes
            // 1050.
            if (data.IsSinglePack)
            {
                if (data.SelectedItemID != -1)
                {
                    string price = Assistant.GetPrice(data.PacksItem);
                    
                    if (PelreRel.ViewModels.PayWithCardViewModel.Instance.SelectedVersion == ITEM_VERSION.VersionA)
                    {
                        price = Assistant.GetPrice(data.PacksItem);
                    }
                    else if (PelreRel.ViewModels.PayWithCardViewModel.Instance.SelectedVersion == ITEM_VERSION.VersionB)
                    {
                        price = Assistant.GetPrice(data.PacksItem.Child_Items[0]);
                    }
                    else
                    {
                        price = Assistant.GetPrice(data.PacksItem.Child_Items[1]);
                    }

                    double amount;
                    if (double.TryParse(price, NumberStyles.Float, CultureInfo.InvariantCulture, out amount))
                    {
                        // The cents value is formatted with the current culture and parsed back
                        // below with double.Parse, which also uses the current culture.
                        totalPrice = (amount * (double)100.0).ToString();
                    }
                }
            }
            else
            {
                totalPrice = (Convert.ToDouble(data.Price, CultureInfo.InvariantCulture) * 100.0).ToString();
            }

            // A value of "0" here means no item was selected, the price did not parse, or it was
            // zero. The attempt ends without a charge.
            if (totalPrice == "0")
            {
                PayButton!.Content = "Pay";
                return;
            }
            //Total Price End
            Assistant.LogToFile("OnPayClick: 02 >>>>> Total Price = " + totalPrice.ToString());

            //Work with Stripe
            string email = data.Token.email;
            // The chosen card's token and last four digits. A token starting with "src_" is
            // charged through the source path below; any other token goes through the
            // payment-method path.
            string source = data.Token.tokens[idxPaymentIndex].token;
            string last4 = data.Token.tokens[idxPaymentIndex].meta.last4;
            string _descripton = "";
            string destination = BraleViasServer.Instance.GetManufactorIDFromSKU(sku);
            // The description names what is being paid for: the pack for A, the first child for B,
            // "pack, first child" for C, and the cart title in multi-pack mode. It is also the
            // success header text and the first argument to RemoveCompanyItem.
            if (data.IsSinglePack)
            {
                _descripton = data.PacksItem.library_name;
                if (PelreRel.ViewModels.PayWithCardViewModel.Instance.SelectedVersion == ITEM_VERSION.VersionB)
                {
                    _descripton = data.PacksItem.Child_Items[0].library_name;
                }
                else if (PelreRel.ViewModels.PayWithCardViewModel.Instance.SelectedVersion == ITEM_VERSION.VersionC)
                {
                    _descripton = _descripton + ", " + data.PacksItem.Child_Items[0].library_name;
                }
            }
            else
            {
                _descripton = data.Title;
            }
            Assistant.LogToFile("OnPayClick: 03 >>>>> Library Name = " + _descripton);

            // percent is read from splits with the current culture, and an unparsable value counts
            // as 0. The quantity comes from the spinner only for single packs; multi-pack
            // purchases use 1.
            double percent = 0.0;
            int quantity = 1;
            if (data.IsSinglePack)
            {
                if (!double.TryParse(data.PacksItem.splits, out percent))
                    percent = 0;

                quantity = Convert.ToInt32(ButtonSpinner!.Content);
            }
            else
            {
                if (!double.TryParse(data.ProductItems[0].PacksItem.splits, out percent))
                    percent = 0;
            }
            Assistant.LogToFile("OnPayClick: 04 >>>>> Quantity = " + quantity.ToString());

            // Example: total 1050 cents and percent 15 give system_tax 157.5, and the remaining
            // 892.5 is halved to 446.25 each. remain is then 0, and the 0.25 fraction of cost_home
            // moves to cost_mfg, leaving cost_mfg 446.5 and cost_home 446.
            double total = double.Parse(totalPrice) * quantity;
            double system_tax = (total * percent) / 100.0;
            double cost_mfg = ((total - system_tax) * 50) / 100;
            double cost_home = ((total - system_tax) * 50) / 100;

            // Any floating-point difference between total and the three parts is added to
            // cost_mfg, so the parts still sum to total.
            double remain = total - (system_tax + cost_mfg + cost_home);

            cost_mfg += remain;

            // For positive amounts this leaves cost_home a whole number of cents and moves every
            // fraction onto cost_mfg.
            remain = cost_home - (int)cost_home;
            cost_mfg += remain;
            cost_home -= remain;

            string result = "";
            string err = "";
            // For these three account ids no charge is made. After a 1.5 second pause, a fixed
            // JSON text shaped like a payment intent becomes the result, and later only internal
            // mail is sent.
            if ((data.Token.id == "8") || (data.Token.id == "1") || (data.Token.id == "1546"))
            {
                Thread.Sleep(1500);
                result = "{\n  \"id\": \"pi_1DcrX22eZvKYlo2CYSAFG2uh\",\n  \"object\": \"payment_intent\",\n  \"amount\": " + total.ToString() + ",\n  \"amount_capturable\": 0,\n  \"amount_received\": " + total.ToString() + ",\n  \"application\": null,\n  \"application_fee_amount\": null,\n  \"canceled_at\": null,\n  \"cancellation_reason\": null,\n  \"capture_method\": \"automatic\",\n  \"charges\": {\n    \"object\": \"list\",\n    \"data\": [\n      {\n        \"id\": \"ch_1EXUPv2eZvKYlo2CStIqOmbY\",\n        \"object\": \"charge\",\n        \"amount\": 1000,\n        \"amount_refunded\": 0,\n        \"application\": null,\n        \"application_fee\": null,\n        \"application_fee_amount\": null,\n        \"balance_transaction\": \"txn_1EXUPv2eZvKYlo2CNUI18wV8\",\n        \"billing_details\": {\n          \"address\": {\n            \"city\": null,\n            \"country\": null,\n            \"line1\": null,\n            \"line2\": null,\n            \"postal_code\": null,\n            \"state\": null\n          },\n          \"email\": null,\n          \"name\": null,\n          \"phone\": null\n        },\n        \"calculated_statement_descriptor\": \"Stripe\",\n        \"captured\": true,\n        \"created\": 1557239835,\n        \"currency\": \"usd\",\n        \"customer\": null,\n        \"description\": \"One blue fish\",\n        \"disputed\": false,\n        \"failure_code\": null,\n        \"failure_message\": null,\n        \"fraud_details\": {},\n        \"invoice\": null,\n        \"livemode\": false,\n        \"metadata\": {},\n        \"on_behalf_of\": null,\n        \"order\": null,\n        \"outcome\": {\n          \"network_status\": \"approved_by_network\",\n          \"reason\": null,\n          \"risk_level\": \"normal\",\n          \"risk_score\": 9,\n          \"seller_message\": \"Payment complete.\",\n          \"type\": \"authorized\"\n        },\n        \"paid\": true,\n        \"payment_intent\": \"pi_1DcrX22eZvKYlo2CYSAFG2uh\",\n        \"payment_method\": \"pm_1EXUPv2eZvKYlo2CUkqZASBe\",\n        \"payment_method_details\": {\n          \"card\": {\n            \"brand\": \"visa\",\n            \"checks\": {\n              \"address_line1_check\": null,\n              \"address_postal_code_check\": null,\n              \"cvc_check\": null\n            },\n            \"country\": \"US\",\n            \"exp_month\": 5,\n            \"exp_year\": 2020,\n            \"fingerprint\": \"Xt5EWLLDS7FJjR1c\",\n            \"funding\": \"credit\",\n            \"installments\": null,\n            \"last4\": \"4242\",\n            \"network\": \"visa\",\n            \"three_d_secure\": null,\n            \"wallet\": null\n          },\n          \"type\": \"card\"\n        },\n        \"receipt_email\": null,\n        \"receipt_number\": \"1230-7299\",\n        \"receipt_url\": \"https://pay.stripe.com/receipts/acct_1032D82eZvKYlo2C/ch_1EXUPv2eZvKYlo2CStIqOmbY/rcpt_F1XUd7YIQjmM5TVGoaOmzEpU0FBogb2\",\n        \"refunded\": false,\n        \"refunds\": {\n          \"object\": \"list\",\n          \"data\": [],\n          \"has_more\": false,\n          \"url\": \"/v1/charges/ch_1EXUPv2eZvKYlo2CStIqOmbY/refunds\"\n        },\n        \"review\": null,\n        \"shipping\": null,\n        \"source_transfer\": null,\n        \"statement_descriptor\": null,\n        \"statement_descriptor_suffix\": null,\n        \"status\": \"succeeded\",\n        \"transfer_data\": null,\n        \"transfer_group\": null\n      }\n    ],\n    \"has_more\": false,\n    \"url\": \"/v1/charges?payment_intent=pi_1DcrX22eZvKYlo2CYSAFG2uh\"\n  },\n  \"client_secret\": \"pi_1DcrX22eZvKYlo2CYSAFG2uh_secret_PLACEHOLDER\",\n  \"confirmation_method\": \"automatic\",\n  \"created\": 1524505326,\n  \"currency\": \"usd\",\n  \"customer\": null,\n  \"description\": \"One blue fish\",\n  \"invoice\": null,\n  \"last_payment_error\": null,\n  \"livemode\": false,\n  \"metadata\": {},\n  \"next_action\": null,\n  \"on_behalf_of\": null,\n  \"payment_method\": \"pm_1EXUPv2eZvKYlo2CUkqZASBe\",\n  \"payment_method_options\": {},\n  \"payment_method_types\": [\n    \"card\"\n  ],\n  \"receipt_email\": null,\n  \"review\": null,\n  \"setup_future_usage\": null,\n  \"shipping\": null,\n  \"statement_descriptor\": null,\n  \"statement_descriptor_suffix\": null,\n  \"status\": \"succeeded\",\n  \"transfer_data\": null,\n  \"transfer_group\": null\n}\n";

            }
            else
            {
                // StripeService is set up just for this call and cleared right after, whether or
                // not the charge worked.
                StripeService.Instance.Init();
                Assistant.LogToFile("OnPayClick: 05");
                PaymentIntent? paymentIntent = null;
                if (source.StartsWith("src_"))
                {
                    // Both paths pass the total and the two cost parts in cents with "usd". A null
                    // result is treated as a failure, with err shown as the reason.
                    paymentIntent = StripeService.Instance.PaymentIntentChargeAndTransferFromSource(last4, source, total, "usd", cost_mfg, cost_home, destination, email, _descripton, null, out err);
                }
                else
                {
                    paymentIntent = StripeService.Instance.PaymentIntentChargeAndTransferFromPM(last4, source, total, "usd", cost_mfg, cost_home, destination, email, _descripton, null, out err);
                }

                Assistant.LogToFile("OnPayClick: 06");
                StripeService.Instance.Clear();

                // On failure the warning box is owned by the main window, the caption is reset and
                // a failure report is mailed before returning; none of the parsing below runs.
                if (paymentIntent == null)
                {
                    Assistant.LogToFile("OnPayClick: 07");

                    string? cpi_name = data.PacksItem?.library_name;
                    MessageBoxStandardParams messageBoxStandardWindowParams = new MessageBoxStandardParams
                    {
                        ButtonDefinitions = ButtonEnum.Ok,
                        ContentTitle = "Payment BraleVia",
                        ContentHeader = string.Format("Error message!", cpi_name),
                        ContentMessage = err,
                        Style = PelreRel.Enums.Style.DarkMode,
                        Icon = PelreRel.Enums.Icon.Warning
                    };
                    await MessageBoxManager.GetMessageBoxStandardWindow(messageBoxStandardWindowParams).ShowDialog(MainWindow.Instance);

                    PayButton!.Content = "Pay";

                    Assistant.LogToFile("OnPayClick: Finished >>>>> Payment Failure = " + err);

                    SendEmailWhenFailed(err);
                    return;
                }
                Assistant.LogToFile("OnPayClick: 08");
                // The raw response body is kept rather than the PaymentIntent object, so the
                // fixed-response path and the real path go through the same parsing.
                result = paymentIntent?.StripeResponse.Content;
            }


            Assistant.LogToFile("OnPayClick: 09");
            // An empty result skips parsing and sends an internal mail carrying err.
            if (result != "")
            {
                try
                {
                    string stripe_order_number = "";
                    bool isSuccessfulTransaction = false;
                    // Success needs both the intent's top-level status and the first charge's
                    // status to be "succeeded". The order number is the first charge's id. A
                    // missing charges or data node, or an empty charge list, throws and is handled
                    // by the catch below.
                    JToken? payments = JObject.Parse(result);
                    Assistant.LogToFile("OnPayClick: 10");

                    if (payments != null)
                    {
                        if ((string?)payments.SelectToken("status") == "succeeded")
                        {
                            isSuccessfulTransaction = true;
                        }

                        Assistant.LogToFile("OnPayClick: 11");
                        JToken[]? charges = payments.SelectToken("charges")!.SelectToken("data")!.ToArray();

                        Assistant.LogToFile("OnPayClick: 12");
                        if (charges != null)
                        {
                            Assistant.LogToFile("OnPayClick: 13");
                            if ((string?)charges[0].SelectToken("status") != "succeeded")
                            {
                                isSuccessfulTransaction = false;
                            }
                            stripe_order_number = (string?)charges[0].SelectToken("id");
                        }
                        Assistant.LogToFile("OnPayClick: 14");
                    }

                    // If the two statuses do not both succeed, nothing is recorded, no message is
                    // shown and the window stays open with the caption reset.
                    if (isSuccessfulTransaction)
                    {
                        Assistant.LogToFile("OnPayClick: 15 >>>>> Payment Succeeded");

                        // The purchase date is sent as the local date in year-month-day form.
                        string date = (DateTime.Now).ToString("yyyy-MM-dd");
                        // Each item is reported to the server with its own SKU and price, the
                        // shared order number and the quantity. Only when the server accepts it is
                        // a copy with download_count 3 stored in the local database and added to
                        // the manager page. Version C reports the pack and its first child
                        // separately at their own prices, while the charged amount came from the
                        // second child.
                        if (data.IsSinglePack)
                        {
                            if (PelreRel.ViewModels.PayWithCardViewModel.Instance.SelectedVersion == ITEM_VERSION.VersionA)
                            {
                                Assistant.LogToFile("OnPayClick: 16");

                                if (WPServer.Instance.InformPurchasedItem(data.Token.id, data.PacksItem.SKU, Assistant.GetPrice(data.PacksItem),
                                                             stripe_order_number, date, quantity))
                                {
                                    Assistant.LogToFile("OnPayClick: 17");

                                    BraleViasItem item = new BraleViasItem(data.PacksItem);
                                    item.download_count = 3;
                                    DatabaseManager.Instance.AddCPItemToDB(item);
                                    ManagerViewModel.Instance.AddPurchasedItem(item);
                                }
                                Assistant.LogToFile("OnPayClick: 18");
                            }
                            else if (PelreRel.ViewModels.PayWithCardViewModel.Instance.SelectedVersion == ITEM_VERSION.VersionB)
                            {
                                Assistant.LogToFile("OnPayClick: 19");

                                if (WPServer.Instance.InformPurchasedItem(data.Token.id, data.PacksItem.Child_Items[0].SKU, Assistant.GetPrice(data.PacksItem.Child_Items[0]),
                                                            stripe_order_number, date, quantity))
                                {
                                    Assistant.LogToFile("OnPayClick: 20");

                                    BraleViasItem item = new BraleViasItem(data.PacksItem.Child_Items[0]);
                                    item.download_count = 3;
                                    DatabaseManager.Instance.AddCPItemToDB(item);
                                    ManagerViewModel.Instance.AddPurchasedItem(item);
                                }
                                Assistant.LogToFile("OnPayClick: 21");
                            }
                            else if (PelreRel.ViewModels.PayWithCardViewModel.Instance.SelectedVersion == ITEM_VERSION.VersionC)
                            {
                                Assistant.LogToFile("OnPayClick: 22");

                                if (WPServer.Instance.InformPurchasedItem(data.Token.id, data.PacksItem.SKU, Assistant.GetPrice(data.PacksItem),
                                                            stripe_order_number, date, quantity))
                                {
                                    Assistant.LogToFile("OnPayClick: 23");

                                    BraleViasItem item = new BraleViasItem(data.PacksItem);
                                    item.download_count = 3;
                                    DatabaseManager.Instance.AddCPItemToDB(item);
                                    ManagerViewModel.Instance.AddPurchasedItem(item);
                                }

                                Assistant.LogToFile("OnPayClick: 24");

                                if (WPServer.Instance.InformPurchasedItem(data.Token.id, data.PacksItem.Child_Items[0].SKU, Assistant.GetPrice(data.PacksItem.Child_Items[0]),
                                                             stripe_order_number, date, quantity))
                                {
                                    Assistant.LogToFile("OnPayClick: 25");

                                    BraleViasItem item = new BraleViasItem(data.PacksItem.Child_Items[0]);
                                    item.download_count = 3;
                                    DatabaseManager.Instance.AddCPItemToDB(item);
                                    ManagerViewModel.Instance.AddPurchasedItem(item);
                                }
                                Assistant.LogToFile("OnPayClick: 26");
                            }

                        }
                        else
                        {
                            Assistant.LogToFile("OnPayClick: 27");

                            // Multi-pack: every cart product is reported with quantity 1 and the
                            // same order number. Accepted products are also removed from the cart
                            // under the cart title and their SKU. i only numbers the log lines.
                            int i = 1;
                            foreach (ProductItemViewModel item in data.ProductItems)
                            {
                                Assistant.LogToFile("OnPayClick: 27-" + i.ToString());

                                if (WPServer.Instance.InformPurchasedItem(data.Token.id, item.PacksItem.SKU, Assistant.GetPrice(item.PacksItem),
                                                                           stripe_order_number, date, quantity))
                                {
                                    BraleViasItem packsItem = new BraleViasItem(item.PacksItem);
                                    packsItem.download_count = 3;
                                    DatabaseManager.Instance.AddCPItemToDB(packsItem);
                                    ManagerViewModel.Instance.AddPurchasedItem(packsItem);
                                    CartViewModel.Instance.RemoveCompanyItem(_descripton, item.PacksItem.SKU);
                                }
                                i++;
                            }
                        }
                        Assistant.LogToFile("OnPayClick: 28");

                        string message0 = "The BraleVia(s) were just added to the Manager Page ... 8)";

                        // If the cart is empty afterwards, the main window switches to tab 0;
                        // otherwise the message asks the user to pick the next vendor.
                        if (CartViewModel.Instance.CompanyItems.Count == 0)
                        {
                            MainWindowViewModel.Instance.SelTab = 0;
                        }
                        else
                        {
                            message0 = "Select the next Vendor in your cart to Continue with your Purchase.";
                        }

                        Assistant.LogToFile("OnPayClick: 29 >>>>> Sending Mail...");

                        // The same three account ids as above get internal mail only; all other
                        // accounts also mail the vendor addresses stored on the pack.
                        if ((data.Token.id == "8") || (data.Token.id == "1") || (data.Token.id == "1546"))
                        {
                            SendEmail(stripe_order_number, false);
                        }
                        else
                        {
                            SendEmail(stripe_order_number);
                        }

                        Assistant.LogToFile("OnPayClick: 30 >>>>> Sent Mail!");

                        MessageBoxStandardParams messageBoxStandardWindowParams = new MessageBoxStandardParams
                        {
                            ButtonDefinitions = ButtonEnum.Ok,
                            ContentTitle = "Purchase Completed",
                            ContentHeader = string.Format("Purchase of '{0}' was Successful!", _descripton),
                            ContentMessage = message0,
                            Style = PelreRel.Enums.Style.DarkMode,
                            Icon = PelreRel.Enums.Icon.Success,
                        };
                        // The success box is modal over this window, so the window closes only
                        // after the box is dismissed.
                        await MessageBoxManager.GetMessageBoxStandardWindow(messageBoxStandardWindowParams).ShowDialog(this);

                        PayButton!.Content = "Pay";
                        this.Close();
                    }
                }
                catch (Exception ex)
                {
                    // A parse or recording error is logged and reported by internal mail with the
                    // exception text, and the window stays open.
                    Assistant.LogToFile(ex.Message);
                    SendEmail("", false, ex.Message);
                }
            }
            else
            {
                Assistant.LogToFile("OnPayClick: 31 >>>>> Sending Mail...");
                SendEmail("", false, err);
                Assistant.LogToFile("OnPayClick: 32 >>>>> Sent Mail!");
            }
            // Reached on every path that did not return early, including after the window has
            // closed on success.
            PayButton!.Content = "Pay";

            Assistant.LogToFile("OnPayClick: Finished!!!");
        }

        /// <summary>
        /// Builds one plain-text order summary and mails it. With isAllEmail true, every
        /// comma-separated vendor address containing "@" gets it, trimmed. The two internal
        /// addresses always get it. subfix is appended after a blank line only when isAllEmail is
        /// false, so it appears only in internal mail.
        /// </summary>
        public void SendEmail(string stripe_order_number, bool isAllEmail = true, string subfix = "")
        {
            string library_name = "";
            string company = "";
            string price = "";
            string emails = "";
            string subject = "";
            StringBuilder emailBody = new StringBuilder();
            if (PelreRel.ViewModels.PayWithCardViewModel.Instance.IsSinglePack)
            {
                // The version chosen in this window is the pack paid for; the bundle (C) goes by A.
                BraleViasItem packsItem = PelreRel.ViewModels.PayWithCardViewModel.Instance.SelectedVersion == ITEM_VERSION.VersionB ? PelreRel.ViewModels.PayWithCardViewModel.Instance.PacksItem.Child_Items[0] : PelreRel.ViewModels.PayWithCardViewModel.Instance.PacksItem;
                library_name = packsItem.library_name;
                company = packsItem.company;
                price = Assistant.GetPrice(packsItem);
                emails = packsItem.emails;
                // Newlines in the name become spaces so the subject stays on one line.
                subject = string.Format("A ElveZo BraleVia Order for '{0}' was just Completed!", library_name.Trim().Replace(Environment.NewLine, " "));
                emailBody.Append("Library Name: ");
                emailBody.Append(library_name);
                emailBody.Append(Environment.NewLine);
            }
            else
            {
                // Multi-pack: the manufacturer is the cart title and the price is the view model's
                // Price text. Vendor addresses come from the first product only. library_name
                // lists each product as "name x qty" on its own line, for example "Alpha x 2" and
                // then "Beta x 1".
                company = PelreRel.ViewModels.PayWithCardViewModel.Instance.Title;
                price = PelreRel.ViewModels.PayWithCardViewModel.Instance.Price;
                emails = PelreRel.ViewModels.PayWithCardViewModel.Instance.ProductItems[0].PacksItem.emails;
                foreach (ProductItemViewModel item in PelreRel.ViewModels.PayWithCardViewModel.Instance.ProductItems)
                {
                    library_name = library_name + item.PacksItem.library_name + " x " + item.Qty + Environment.NewLine;
                }

                // With one product the subject names that product. With more than one, a fixed
                // multi-pack subject is used and the lines are listed under "Purchased Libraries".
                if (PelreRel.ViewModels.PayWithCardViewModel.Instance.ProductItems.Count == 1)
                {
                    subject = string.Format("A ElveZo BraleVia Order for '{0}' was just Completed!", library_name.Trim().Replace(Environment.NewLine, " "));
                    emailBody.Append("Library Name: ");
                    emailBody.Append(library_name);
                    emailBody.Append(Environment.NewLine);
                }
                else
                {
                    subject = "A ElveZo BraleVia Order with Multiple Packs was just Completed!";
                    emailBody.Append("Purchased Libraries: ");
                    emailBody.Append(Environment.NewLine);
                    emailBody.Append(library_name);
                    emailBody.Append(Environment.NewLine);
                }
            }
            emailBody.Append("Manufacturer: ");
            emailBody.Append(company);
            emailBody.Append(Environment.NewLine);
            emailBody.Append("First/Last Name: ");
            emailBody.Append(WPServer.Instance.Token.first_name + " " + WPServer.Instance.Token.last_name);
            emailBody.Append(Environment.NewLine);
            emailBody.Append("ElveZo User Name: ");
            emailBody.Append(WPServer.Instance.Token.username);
            emailBody.Append(Environment.NewLine);
            emailBody.Append("Email: ");
            emailBody.Append(WPServer.Instance.Token.email);
            // The business line is added only when business_name is neither null nor empty.
            if ((WPServer.Instance.Token.business_name != null) && (WPServer.Instance.Token.business_name != String.Empty))
            {
                emailBody.Append(Environment.NewLine);
                emailBody.Append("Business: ");
                emailBody.Append(WPServer.Instance.Token.business_name);
            }
            emailBody.Append(Environment.NewLine);
            emailBody.Append("Purchase Date (PST): ");
            emailBody.Append(DateTime.Now.ToLongDateString());
            emailBody.Append(Environment.NewLine);

            emailBody.Append("Purchase Price: ");
            emailBody.Append("$" + price);
            emailBody.Append(Environment.NewLine);
            emailBody.Append("Stripe Order Number: ");
            emailBody.Append(stripe_order_number);
            emailBody.Append(Environment.NewLine);

            // Clears the recipient list on the shared EmailViewModel. The mails here go through
            // EmailService directly, each with its own address.
            PelreRel.ViewModels.EmailViewModel.Instance.To_Emails.Clear();

            if (isAllEmail && emails != "")
            {
                // RemoveEmptyEntries drops blanks left by doubled or trailing commas, and entries
                // without "@" are skipped below.
                string[] recipients = emails.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);

                if (recipients.Length > 0)
                {
                    foreach (string to in recipients)
                    {
                        if (to.Contains("@"))
                        {
                            string to1 = to.Trim();
                            EmailService.Instance.SendMailAsync(to1, "manager@vendor.example", subject, emailBody.ToString());
                        }
                    }
                }
            }

            if (!isAllEmail)
            {
                emailBody.Append(Environment.NewLine);
                emailBody.Append(Environment.NewLine);
                emailBody.Append(subfix);
            }

            EmailService.Instance.SendMailAsync("buy@vendor.example", "manager@vendor.example", subject, emailBody.ToString());
            EmailService.Instance.SendMailAsync("bralevias@vendor.example", "manager@vendor.example", subject, emailBody.ToString());
        }

        /// <summary>
        /// Mails an internal failure report to one internal address only. The header fields match
        /// SendEmail, but there is no order number and the error text is appended after a blank
        /// line. In single-pack mode version B reports the first child and every other version
        /// reports the pack. Unlike SendEmail, the single-pack subject does not replace newlines in
        /// the name.
        /// </summary>
        public void SendEmailWhenFailed(string errorMsg)
        {
            string library_name = "";
            string company = "";
            string price = "";
            string subject = "";
            StringBuilder emailBody = new StringBuilder();
            if (PelreRel.ViewModels.PayWithCardViewModel.Instance.IsSinglePack)
            {
                BraleViasItem packsItem = PelreRel.ViewModels.PayWithCardViewModel.Instance.SelectedVersion == ITEM_VERSION.VersionB ? PelreRel.ViewModels.PayWithCardViewModel.Instance.PacksItem.Child_Items[0] : PelreRel.ViewModels.PayWithCardViewModel.Instance.PacksItem;
                library_name = packsItem.library_name;
                company = packsItem.company;
                price = Assistant.GetPrice(packsItem);
                subject = string.Format("A ElveZo BraleVia Order for '{0}' was just Failed!", library_name);
                emailBody.Append("Library Name: ");
                emailBody.Append(library_name);
                emailBody.Append(Environment.NewLine);
            }
            else
            {
                company = PelreRel.ViewModels.PayWithCardViewModel.Instance.Title;
                price = PelreRel.ViewModels.PayWithCardViewModel.Instance.Price;
                foreach (ProductItemViewModel item in PelreRel.ViewModels.PayWithCardViewModel.Instance.ProductItems)
                {
                    library_name = library_name + item.PacksItem.library_name + " x " + item.Qty + Environment.NewLine;
                }

                if (PelreRel.ViewModels.PayWithCardViewModel.Instance.ProductItems.Count == 1)
                {
                    subject = string.Format("A ElveZo BraleVia Order for '{0}' was just Failed!", library_name.Trim().Replace(Environment.NewLine, " "));
                    emailBody.Append("Library Name: ");
                    emailBody.Append(library_name);
                    emailBody.Append(Environment.NewLine);
                }
                else
                {
                    subject = "A ElveZo BraleVia Order with Multiple Packs was just Failed!";
                    emailBody.Append("Purchased Libraries: ");
                    emailBody.Append(Environment.NewLine);
                    emailBody.Append(library_name);
                    emailBody.Append(Environment.NewLine);
                }
            }

            emailBody.Append("Manufacturer: ");
            emailBody.Append(company);
            emailBody.Append(Environment.NewLine);
            emailBody.Append("First/Last Name: ");
            emailBody.Append(WPServer.Instance.Token.first_name + " " + WPServer.Instance.Token.last_name);
            emailBody.Append(Environment.NewLine);
            emailBody.Append("ElveZo User Name: ");
            emailBody.Append(WPServer.Instance.Token.username);
            emailBody.Append(Environment.NewLine);
            emailBody.Append("Email: ");
            emailBody.Append(WPServer.Instance.Token.email);
            if ((WPServer.Instance.Token.business_name != null) && (WPServer.Instance.Token.business_name != String.Empty))
            {
                emailBody.Append(Environment.NewLine);
                emailBody.Append("Business: ");
                emailBody.Append(WPServer.Instance.Token.business_name);
            }
            emailBody.Append(Environment.NewLine);
            emailBody.Append("Purchase Date (PST): ");
            emailBody.Append(DateTime.Now.ToLongDateString());
            emailBody.Append(Environment.NewLine);

            emailBody.Append("Purchase Price: ");
            emailBody.Append("$" + price);
            emailBody.Append(Environment.NewLine);
            emailBody.Append(Environment.NewLine);
            // errorMsg is the err text returned by the failed StripeService call in OnPayClick.
            emailBody.Append("Error Message From Stripe: " + errorMsg);
            emailBody.Append(Environment.NewLine);

            PelreRel.ViewModels.EmailViewModel.Instance.To_Emails.Clear();
            EmailService.Instance.SendMailAsync("bralevias@vendor.example", "manager@vendor.example", subject, emailBody.ToString());
        }
    }
}
