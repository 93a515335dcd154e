/*
 * Runs payment operations through the Stripe SDK, using global Stripe configuration that Init sets
 * up from a key fetched and decrypted by WPServer. Init therefore has to run after a WPServer
 * sign-in, and before any other call here. The simple charge paths use the Charges API and tag
 * each charge with a process-wide order counter. CheckInvoice builds a product, price, invoice
 * item and invoice in sequence for a source's customer. The two PaymentIntent paths resolve a card
 * on the platform, copy it into a connected account, then create and confirm the intent on that
 * account with an application fee.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Stripe;
using Avalonia.Controls;
using PelreRel.Enums;
using PelreRel.DTO;

namespace PelreRel.Services
{
    public class StripeService
    {
        /// <summary>
        /// Shared singleton; the methods keep no per-instance state apart from TokenID.
        /// </summary>
        public static StripeService Instance = new StripeService();
        /// <summary>
        /// Static counter sent as "OrderId" charge metadata; it restarts at 0 each run and advances
        /// only after a charge is created. Example: the first successful charge carries "0" and the
        /// next carries "1"; a failed attempt leaves the value unchanged, so the retry reuses it.
        /// </summary>
        static long order_id = 0;
        public string TokenID
        {
            get;set;
        }



        /// <summary>
        /// Sets the global Stripe key from WPServer. GetSTMetadata returns "" when there is no
        /// signed-in token or the fetch fails, so the key can end up empty.
        /// </summary>
        public void Init()
        {
            StripeConfiguration.ApiKey = WPServer.Instance.GetSTMetadata();
            if (Environment.GetEnvironmentVariable("CPM_SERVER") is string server && server.Trim() != "") StripeConfiguration.StripeClient = new StripeClient(StripeConfiguration.ApiKey, apiBase: server.Trim().TrimEnd('/'));
        }

        public void Clear()
        {
            StripeConfiguration.ApiKey = "";
        }

        /// <summary>
        /// Creates a card-only PaymentIntent with a transfer destination and logs the result. Any
        /// exception is written to the log file, and the method returns "" whether or not the
        /// create succeeded.
        /// </summary>
        public string TestConnectAccount()
        {
            try
            {
                string acct_Id = "acct_PLACEHOLDER";
                var service = new PaymentIntentService();
                var options = new PaymentIntentCreateOptions
                {
                    AllowedPaymentMethodTypes = new List<string> { "card" },
                    Amount = 99L,
                    Currency = "usd",
                    TransferData = new PaymentIntentTransferDataOptions
                    {
                      Destination = acct_Id
                    }
                };

                Assistant.Log(service.Create(options).ToString());
            }
            catch(Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Turns raw card details into a Stripe token id that MakePaymentWithToken can take as its
        /// source. There is no try/catch here, so a StripeException from Create reaches the caller.
        /// </summary>
        public string GetTokenId(string cardNumber, string expYear, string expMonth, string cvc, string nameOnCard )
        {
            var card = new TokenCardOptions
            {
                Number = cardNumber,
                ExpYear = expYear,
                ExpMonth = expMonth,
                Cvc = cvc,
                Name = nameOnCard
            };

            var option = new TokenCreateOptions
            {
                Card = card
            };

            var service = new TokenService();
            Token tkn = service.Create(option);

            return tkn.Id;
        }
        /// <summary>
        /// Charges a token and returns the raw JSON body of Stripe's response, or "" when Stripe
        /// throws. The amount is parsed as an integer count of the currency's smallest units. A
        /// value such as "12.50" makes int.Parse throw a FormatException, which this catch does not
        /// handle.
        /// </summary>
        public string MakePaymentWithToken(string token, string amount, string email)
        {
            try
            {
                var charge_Options = new ChargeCreateOptions
                {
                    Amount = int.Parse(amount),
                    Currency = "usd",
                    Description = "My First Payment",
                    Capture = true,
                    ReceiptEmail = email,
                    Source = token,
                    Metadata = new Dictionary<string, string>()
                    {
                        { "OrderId",order_id.ToString() }
                    },
                    
                };
                var service = new ChargeService();
                // Capture = true makes Stripe capture the funds in the same call rather than only
                // authorizing them.
                var Charge = service.Create(charge_Options);
                order_id++;
                Assistant.Log(Charge.StripeResponse.Content);
                return Charge.StripeResponse.Content;

            }
            catch (StripeException ex)
            {
                Assistant.LogToFile(ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Charges the customer that owns the given source instead of the source itself. No Source
        /// is set, so Stripe uses that customer's default payment source. On a Stripe failure it
        /// shows a warning dialog on the main window and returns "".
        /// </summary>
        public string MakePaymentWithSource(string src, string amount, string email)
        {
            try
            {
                var source_Service = new SourceService().Get(src);
                var charge_Options = new ChargeCreateOptions
                {
                    Amount = int.Parse(amount),
                    Currency = "usd",
                    Description = "My First Payment",
                    Capture = true,
                    ReceiptEmail = email,
                    Metadata = new Dictionary<string, string>()
                    {
                        { "OrderId",order_id.ToString() }
                    },
                    Customer = source_Service.Customer
                };
                var service = new ChargeService();
                var Charge = service.Create(charge_Options);
                order_id++;
                Assistant.Log(Charge.StripeResponse.Content);
                return Charge.StripeResponse.Content;

            }
            catch (StripeException ex)
            {
                // Matches Stripe's error text to tell a deleted or unknown source apart from other
                // failures; any other failure is shown with Stripe's own message.
                if (ex.Message.Contains("No such source:"))
                {
                    MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
                    {
                        ButtonDefinitions = ButtonEnum.Ok,
                        ContentTitle = "BraleVias",
                        ContentMessage = "Couldn't find Your Previous Payment Method used from Stripe!",
                        Style = Style.DarkMode,
                        Icon = Icon.Warning
                    }).ShowDialog(Views.MainWindow.Instance);
                }
                else
                {
                    MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
                    {
                        ButtonDefinitions = ButtonEnum.Ok,
                        ContentTitle = "BraleVias",
                        ContentMessage = ex.Message,
                        Style = Style.DarkMode,
                        Icon = Icon.Warning
                    }).ShowDialog(Views.MainWindow.Instance);
                }
            }
            return "";
        }

        /// <summary>
        /// Creates a new product named after the library on every call, gives it a USD price, and
        /// attaches that price as an invoice item on the source's customer. It then creates and
        /// sends a send_invoice invoice due in 5 days. The steps must run in this order because
        /// each uses an id produced by the step before. If the source lookup returns null the
        /// method stops silently; any exception is caught and discarded, so the caller gets no
        /// result either way.
        /// </summary>
        public void CheckInvoice(
            string token, string library_name)
        {
            try
            {
                var source_Service = new SourceService().Get(token);
                if (source_Service == null)
                {
                    return;
                }

                var customer = source_Service.Customer;

                // Create product
                var productOptions = new ProductCreateOptions
                {
                    Name = library_name,
                };
                var productService = new ProductService();
                var product = productService.Create(productOptions);

                // Create price
                var priceOptions = new PriceCreateOptions
                {
                    UnitAmount = 10,
                    Currency = "usd",
                    Product = product.Id,
                };
                var priceService = new PriceService();
                var price = priceService.Create(priceOptions);

                // Create invoice item
                var invoiceItemOptions = new InvoiceItemCreateOptions
                {
                    Customer = customer,
                    Pricing = new InvoiceItemPricingOptions { Price = price.Id },
                };

                var invoiceItemService = new InvoiceItemService();
                invoiceItemService.Create(invoiceItemOptions);

                // Create invoice
                var invoiceCreateOptions = new InvoiceCreateOptions
                {
                    Customer = customer,
                    AutoAdvance = false,
                    CollectionMethod = "send_invoice",
                    Description = "VAT Number: " + WPServer.Instance.Token.vat_number,
                    DaysUntilDue = 5,
                };

                var invoiceService = new InvoiceService();
                var invoice = invoiceService.Create(invoiceCreateOptions);

                // Send invoice
                var invoiceSendOptions = new InvoiceSendOptions();
                invoiceService.SendInvoice(invoice.Id, invoiceSendOptions);
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Charges a customer's saved card through a connected account. The steps are: source, then
        /// customer, then the customer's card methods, then the one whose last four digits match,
        /// then a copy in the connected account, then a confirmed PaymentIntent there. It returns
        /// null with err describing which lookup failed, null with Stripe's message on a
        /// StripeException, or the created intent with err set to "". Exceptions that are not
        /// StripeExceptions propagate to the caller.
        /// </summary>
        public PaymentIntent PaymentIntentChargeAndTransferFromSource(string last4_card, string token, double charge_Card, string charge_Currency, double split_ElveZo, double split_Velnefen,
            string accountID_Manufacturer, string email, string library_name, Dictionary<string, int> extraTransfers, out string err)
        {
            PaymentIntent pIntent = null;

            double app_fee = split_ElveZo + split_Velnefen;

            Assistant.LogToFile("PaymentIntentChargeAndTransferFromSource 01");

            try
            {
                var source_Service = new SourceService().Get(token);
                if (source_Service == null)
                {
                    err = "Source Service returned null";
                    Assistant.LogToFile("PaymentIntentChargeAndTransferFromSource 02: " + err);
                    return pIntent;
                }

                Assistant.LogToFile("PaymentIntentChargeAndTransferFromSource 03");

                string customer = source_Service.Customer;

                //Check if current source is registered in new payment service
                var methodListOptions = new PaymentMethodListOptions()
                {
                    Customer = customer,
                    Type = "card",
                };

                var methodService = new PaymentMethodService();
                // List returns a single page of results, so only the cards on that page can be
                // matched by last4.
                StripeList<PaymentMethod> existingMethods = methodService.List(methodListOptions);
                if (existingMethods.Count() <= 0)
                {
                    err = "There are no payment methods registered";
                    Assistant.LogToFile("PaymentIntentChargeAndTransferFromSource 04: " + err);
                    return pIntent;
                }
                Assistant.LogToFile("PaymentIntentChargeAndTransferFromSource 05");

                // If two saved cards share the same last four digits, the first one listed is
                // used.
                var method = existingMethods.Where(x => x.Card.Last4 == last4_card).FirstOrDefault();
                if (method == null)
                {
                    err = "This Card is NO longer Registered in Stripe!\\r\\n\\Try Re-Adding it in your ElveZo account's 'Payment Methods' section and try again.";
                    Assistant.LogToFile("PaymentIntentChargeAndTransferFromSource 06:" + err);
                    return pIntent;
                }
                Assistant.LogToFile("PaymentIntentChargeAndTransferFromSource 07");
                string tkn = method.Id;
                // The result is discarded; the call only makes a missing method throw a
                // StripeException, which the catch below handles.
                methodService.Get(tkn);
                Assistant.LogToFile("PaymentIntentChargeAndTransferFromSource 08");

                err = "";


                //Copy Payment from the platform customer to Manufacturer Customer.
                var paymentOptions = new PaymentMethodCreateOptions
                {
                    Customer = customer,
                    PaymentMethod = tkn
                };

                var options = new RequestOptions
                {
                    StripeAccount = accountID_Manufacturer,
                };

                // Second, create the copy of it in the manufacturer's stripe account
                var service = new PaymentMethodService();
                // Passing the platform customer and method together with StripeAccount makes
                // Stripe create a copy of the card inside the connected account. The intent below
                // must use the copy's id, because the platform's method id does not exist in that
                // account.
                var paymentMethod = service.Create(paymentOptions, options);

                Assistant.LogToFile("PaymentIntentChargeAndTransferFromSource 09");

                // Amount is truncated, not rounded: 1999.7 becomes 1999. With manual confirmation
                // and Confirm = true, the intent is confirmed as part of Create; the returned
                // status (for example one still needing customer action) is not checked here.
                var piOptions = new PaymentIntentCreateOptions()
                {
                    AllowedPaymentMethodTypes = new List<string> { "card" },
                    Amount = (int)charge_Card,
                    Currency = charge_Currency,

                    // The amount in the smallest units. So, for $1, this would be 100.
                    ApplicationFeeAmount = (int)app_fee,
                    ConfirmationMethod = "manual",
                    Confirm = true,
                    PaymentMethod = paymentMethod.Id,
                    ReceiptEmail = email,

                    Description = string.Format("A ElveZo BraleVia Order for '{0}' was just Completed!", library_name),
                };

                // The intent is created on the connected account, so the charge belongs to that
                // account and the application fee goes to the platform.
                pIntent = new PaymentIntentService().Create(piOptions,
                    new RequestOptions
                    {
                        StripeAccount = accountID_Manufacturer,
                    });
                Assistant.LogToFile("PaymentIntentChargeAndTransferFromSource 10");
            }
            catch (StripeException ex)
            {
                Assistant.LogToFile(ex.Message);

                Assistant.Log("Payment could not be processed");
                Assistant.Log("Transfers will not be made");

                err = ex.Message;

                return pIntent;
            }

            return pIntent;
        }
        /// <summary>
        /// Same flow as the source variant, but token is already a PaymentMethod id. The customer
        /// is read from that method, so the source lookup, the listing and the last4 match are all
        /// skipped. Results and err follow the same rules.
        /// </summary>
        public PaymentIntent PaymentIntentChargeAndTransferFromPM(string last4_card, string token, double charge_Card, string charge_Currency, double split_ElveZo, double split_Velnefen,
            string  accountID_Manufacturer, string email, string library_name, Dictionary<string, int> extraTransfers, out string err)
        {
            PaymentIntent pIntent = null;

            double app_fee = split_ElveZo + split_Velnefen;

            Assistant.LogToFile("PaymentIntentChargeAndTransferFromSource 01");

            try
            {

                var paymentMethodService = new PaymentMethodService();
                var paymentMethod = paymentMethodService.Get(token);
                if(paymentMethod == null)
                {
                    err = "This Card is NO longer Registered in Stripe!\\r\\n\\Try Re-Adding it in your ElveZo account's 'Payment Methods' section and try again.";
                    Assistant.LogToFile("PaymentIntentChargeAndTransferFromSource 06:" + err);
                    return pIntent;
                }
                string customer = paymentMethod.CustomerId;
                Assistant.LogToFile("PaymentIntentChargeAndTransferFromSource 07");
                string tkn = paymentMethod.Id;
                paymentMethodService.Get(tkn);
                Assistant.LogToFile("PaymentIntentChargeAndTransferFromSource 08");

                err = "";

                //Copy Payment from the platform customer to Manufacturer Customer.
                var paymentOptions = new PaymentMethodCreateOptions
                {
                    Customer = customer,
                    PaymentMethod = tkn
                };

                var options = new RequestOptions
                {
                    StripeAccount = accountID_Manufacturer,
                };

                // Second, create the copy of it in the manufacturer's stripe account
                var service = new PaymentMethodService();
                var pm = service.Create(paymentOptions, options);

                Assistant.LogToFile("PaymentIntentChargeAndTransferFromSource 09");

                var piOptions = new PaymentIntentCreateOptions()
                {
                    AllowedPaymentMethodTypes = new List<string> { "card" },
                    Amount = (int)charge_Card,
                    Currency = charge_Currency,

                    // The amount in the smallest units. So, for $1, this would be 100.
                    ApplicationFeeAmount = (int)app_fee,
                    ConfirmationMethod = "manual",
                    Confirm = true,
                    PaymentMethod = pm.Id,
                    ReceiptEmail = email,

                    Description = string.Format("A ElveZo BraleVia Order for '{0}' was just Completed!", library_name),
                };

                pIntent = new PaymentIntentService().Create(piOptions,
                    new RequestOptions
                    {
                        StripeAccount = accountID_Manufacturer,
                    });
                Assistant.LogToFile("PaymentIntentChargeAndTransferFromSource 10");
            }
            catch (StripeException ex)
            {
                Assistant.LogToFile(ex.Message);

                Assistant.Log("Payment could not be processed");
                Assistant.Log("Transfers will not be made");

                err = ex.Message;

                return pIntent;
            }

            return pIntent;
        }
    }
}
