/*
 * Drives a store page in which picking a row in a list fills a shared store view model with that
 * pack's details, its buy-button text, colour and enabled state, and its preview and extras flags.
 * Keyboard and pointer releases on the list call the selection handler only when the selected SKU
 * has changed. The A and B pack buttons switch the detail panel between a bundle's parent pack and
 * its first child item. The field _prevSelItem is shared by all these paths. It tracks the row
 * that is currently highlighted, so its colours can be restored, and it lets delayed cloud-file
 * checks drop results for a row that is no longer shown.
 */
using Avalonia.Controls;
using Avalonia.Controls.Mixins;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PelreRel.Models;
using PelreRel.Services;
using PelreRel.ViewModels;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Input;
using Avalonia.Threading;

namespace PelreRel.Views
{
    /// <summary>
    /// Interaction logic for StoreView.xaml
    /// </summary>
    public partial class StoreView : UserControl
    {
#region Member Fields

        /// <summary>
        /// The row whose colours were last set to the selected theme. It is read to restore that
        /// row's colours, to skip repeat refreshes for the same SKU, and to guard the delayed
        /// file-check results.
        /// </summary>
        private CPItemViewModel _prevSelItem = null;
        public ListBox ListBoxItems;
#endregion Member Fields

        #region Constructors

        public StoreView()
        {
            InitializeComponent();
            // The lookup must come after InitializeComponent, because the XAML loader is what
            // creates the named controls.
            ListBoxItems = this.FindControl<ListBox>("ListItems");
            ListBoxItems.KeyUp += ListboxItems_KeyUp;
            ListBoxItems.PointerReleased += ListboxItems_PointerReleased;
            (this.FindControl<Button>("btnAPack")).Click += BtnAPack_Click;
            (this.FindControl<Button>("btnBPack")).Click += BtnBPack_Click;
        }


        #endregion Constructors

        /// <summary>
        /// Loads the matching XAML into this control, which creates the named children that the
        /// constructor then looks up.
        /// </summary>
        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void ListboxItems_PointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
        {
            // Refreshes only when nothing was highlighted yet or the selected SKU differs from the
            // highlighted one. For example, if SKU X is highlighted, releasing on a row with SKU Y
            // refreshes, and releasing on X again does nothing. If SelectedItem is null while a
            // row is highlighted, nothing happens.
            if (_prevSelItem == null || (StoreViewModel.Instance.SelectedItem != null && _prevSelItem.PacksItem.SKU != StoreViewModel.Instance.SelectedItem.PacksItem.SKU))
            {
                // Both arguments are null because the handler reads the selection from
                // StoreViewModel.Instance and never uses sender or e.
                ListboxItems_SelectionChanged(null, null);
            }
        }

        private void ListboxItems_KeyUp(object? sender, Avalonia.Input.KeyEventArgs e)
        {
            // Uses the same SKU-change test as the pointer path, so moving with the arrow keys
            // refreshes the detail panel once per new pack.
            if (_prevSelItem == null || (StoreViewModel.Instance.SelectedItem != null && _prevSelItem.PacksItem.SKU != StoreViewModel.Instance.SelectedItem.PacksItem.SKU))
            {
                ListboxItems_SelectionChanged(null, null);
            }
        }

        public void ListboxItems_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            CPItemViewModel selItem = StoreViewModel.Instance.SelectedItem;
            if (_prevSelItem != null)
            {
                // Puts the previously highlighted row back to the list's normal colours before the
                // new row is highlighted.
                _prevSelItem.SelectedItemBg = new SolidColorBrush(4280427818);
                _prevSelItem.SelectedItemFg = new SolidColorBrush(4290364103);
            }

            _prevSelItem = selItem;

            // Resets the button flags on every selection, so a Purchased or in-cart state that
            // disabled them for the last row doesn't carry over.
            StoreViewModel.Instance.IsEnableAddToCartButton = true;
            StoreViewModel.Instance.IsVisibleBuyButton = true;
            StoreViewModel.Instance.IsEnableBuyButton = true;
            if (selItem == null)
            {
                StoreViewModel.Instance.Library_Name = "";
                StoreViewModel.Instance.Library_Title = "";
                StoreViewModel.Instance.Short_Details = "";
                StoreViewModel.Instance.Long_Details = "";
                StoreViewModel.Instance.Company = "";
                StoreViewModel.Instance.Sound_Count = "";
                StoreViewModel.Instance.Format = "";
                StoreViewModel.Instance.Sample_Rate = "";
                StoreViewModel.Instance.BuyButtonText = "Buy";

                //hide detail panel
                StoreViewModel.Instance.DetailPanelVisible = false;
                StoreViewModel.Instance.IsEnabledPreviewButton = false;
            }
            else
            {
                // A fresh selection starts on version A, so the row's own version goes back to A.
                selItem.IsVersionB = false;
                if (SignInViewModel.Instance.Setting != null)
                {
                    // The theme index comes from the saved setting. For example, "3" gives 3,
                    // while text that doesn't parse, or null, falls back to 0.
                    if (!int.TryParse(SignInViewModel.Instance.Setting.Last_Theme_Color, out int n))
                        n = 0;
                    selItem.SelectedItemBg = Assistant.GetThemeColor(n);

                    selItem.SelectedItemFg = new SolidColorBrush(4294638330);
                }

                // Details come from the server catalogue matched by Id. If no entry matches, the
                // detail fields and panel visibility keep whatever values they had before.
                BraleViasItem? item = BraleViasServer.Instance.Items.Where(x => x.Id == selItem.Id).FirstOrDefault();
                if (item != null)
                {
                    StoreViewModel.Instance.Library_Name = item.library_name;
                    StoreViewModel.Instance.Library_Title = item.library_title;
                    StoreViewModel.Instance.Short_Details = item.details_short;
                    StoreViewModel.Instance.Long_Details = item.details_long;
                    StoreViewModel.Instance.Company = item.company;
                    StoreViewModel.Instance.Sound_Count = item.sound_count;
                    StoreViewModel.Instance.Format = item.format;
                    StoreViewModel.Instance.Sample_Rate = item.sample_rate;
                    StoreViewModel.Instance.DetonateImage = selItem.Image;

                    // The pack counts as owned when any ManagerViewModel entry has the same SKU.
                    // Only packs that are not owned get price text.
                    if (ManagerViewModel.Instance.Items.Where(x => x.PacksItem.SKU == item.SKU).Count() == 0)
                    {
                        string str = "Buy Now";
                        // A pack with child items is a bundle and shows a starting price. For
                        // example, price 19 with children gives "From $19", and without children
                        // it gives "Buy Now $19".
                        if (item.Child_Items.Count > 0) str = "From";

                        // A sale needs a non-empty sale string and IsAvailableSale to return true.
                        // When it applies, the sale label replaces the From or Buy Now text.
                        if (item.sale != null && item.sale != string.Empty && Assistant.IsAvailableSale(item.SKU))
                        {
                            StoreViewModel.Instance.BuyButtonText = string.Format("SALE ${0}", item.sale);
                            StoreViewModel.Instance.BuyButtonTextColor = new SolidColorBrush(4289706136);
                        }
                        else
                        {
                            StoreViewModel.Instance.BuyButtonText = string.Format("{0} ${1}", str, item.price);

                            if (str == "Buy Now")
                            {
                                StoreViewModel.Instance.BuyButtonTextColor = new SolidColorBrush(uint.MaxValue);
                            }
                            else
                            {
                                StoreViewModel.Instance.BuyButtonTextColor = new SolidColorBrush(4290293656);
                            }
                        }

                        #region check cart
                        StoreViewModel.Instance.IsEnableBuyButton = true;
                        // When the cart check is true, the buy label becomes a plain price and the
                        // button is disabled. IsVersionB was reset to false above, so this branch
                        // prices the parent pack.
                        if (CartViewModel.Instance.ExistItemInCart())
                        {
                            if (!selItem.IsVersionB)
                                StoreViewModel.Instance.BuyButtonText = "Price $" + Assistant.GetPrice(selItem.PacksItem);
                            else
                                StoreViewModel.Instance.BuyButtonText = "Price $" + Assistant.GetPrice(selItem.PacksItem.Child_Items[0]);
                            StoreViewModel.Instance.IsEnableBuyButton = false;
                        }
                        #endregion
                    }
                    else
                    {
                        // An owned pack can't be bought or added to the cart again.
                        StoreViewModel.Instance.BuyButtonText = "Purchased";
                        StoreViewModel.Instance.IsEnableBuyButton = false;
                        StoreViewModel.Instance.BuyButtonTextColor = new SolidColorBrush(uint.MaxValue);
                        StoreViewModel.Instance.IsEnableAddToCartButton = false;
                    }

                    StoreViewModel.Instance.IsEnabledPreviewButton = true;
                    StoreViewModel.Instance.IsEnabledViewInElveZo = true;
                    // In debug mode both buttons start disabled, and the delayed check below
                    // enables each one only if its cloud file is found.
                    if (StoreViewModel.Instance.IsDebugMode)
                    {
                        StoreViewModel.Instance.IsEnabledPreviewButton = false;
                        StoreViewModel.Instance.IsEnabledViewInElveZo = false;
                    }
                    StoreViewModel.Instance.HasExtras = false;
                    // The cloud file checks run on a thread-pool timer 100 ms later, so selection
                    // isn't blocked by the network. With AutoReset false it fires once. The
                    // results are written on the UI thread, and only while this row is still the
                    // one shown (_prevSelItem, even when a list rebuild has since replaced the
                    // SelectedItem) on version A, so an older check can't overwrite a newer one.
                    System.Timers.Timer timer = new System.Timers.Timer();
                    timer.AutoReset = false;
                    timer.Interval = 100; // in millisecond;
                    timer.Elapsed += new System.Timers.ElapsedEventHandler((ss, ee) =>
                    {
                        // check available files
                        bool isDebugMode = StoreViewModel.Instance.IsDebugMode;
                        // Because of the && short-circuit, the .flac and .db lookups run only in
                        // debug mode. Outside debug mode only the .zip lookup is made.
                        bool hasFlac = isDebugMode && Assistant.ExistFileOnCloud(BraleViasServer.Instance.MakeUrl(item.SKU, ".flac"));
                        bool hasDb = isDebugMode && Assistant.ExistFileOnCloud(BraleViasServer.Instance.MakeUrl(item.SKU, ".db"));
                        bool hasZip = Assistant.ExistFileOnCloud(BraleViasServer.Instance.MakeUrl(item.SKU, ".zip"));
                        // Elapsed runs on a thread-pool thread, so the view-model writes are
                        // posted to the UI thread, where bound properties must change.
                        Dispatcher.UIThread.Post(() =>
                        {
                            if (_prevSelItem != selItem || StoreViewModel.Instance.SelectedVersion != 0)
                                return;
                            if (isDebugMode)
                            {
                                StoreViewModel.Instance.IsEnabledPreviewButton = hasFlac;
                                StoreViewModel.Instance.IsEnabledViewInElveZo = hasDb;
                            }
                            StoreViewModel.Instance.HasExtras = hasZip;
                        });
                    });
                    timer.Start();

                    // Shows the A and B pack switch only for packs that have child items.
                    StoreViewModel.Instance.HasBundle = item.Child_Items.Count > 0;
                    StoreViewModel.Instance.DetailPanelVisible = true;
                }
            }

            // Any selection change, including a cleared selection, stops preview playback and
            // resets the view-in button state.
            MainWindow.Instance?.StopPreviewPlayback();
            //when change library, reset viewinelvezobutton
            StoreViewModel.Instance.ViewInElveZoText = "View In ElveZo";
            StoreViewModel.Instance.ViewInElveZoTextColor = Brushes.White;
            MainWindowViewModel.Instance.IsViewInBHProcessing = false;
            // Highlights the A pack button and dims the B button to match the version set below.
            StoreViewModel.Instance.OpacityAPack = 1;
            StoreViewModel.Instance.OpacityBPack = 0.4;
            // A fresh selection always starts on version A, matching the opacities just set and
            // the row's own IsVersionB flag reset above.
            StoreViewModel.Instance.SelectedVersion = 0; // a pack
        }

        #region Event Handlers
        /// <summary>
        /// ItemSelectionChanged overwrites BuyButtonText and IsEnableBuyButton, so the cart check
        /// must come after it to take effect. SelectedVersion is set right after the call. Its
        /// timer posts at least 100 ms later, so its version guard sees 0.
        /// </summary>
        public void BtnAPack_Click(object? sender, RoutedEventArgs e)
        {
            StoreViewModel.Instance.OpacityAPack = 1;
            StoreViewModel.Instance.OpacityBPack = 0.4;
            ItemSelectionChanged(StoreViewModel.Instance.SelectedItem, true);
            StoreViewModel.Instance.SelectedVersion = 0;
            StoreViewModel.Instance.SelectedItem.IsVersionB = false;
            if (CartViewModel.Instance.ExistItemInCart())
            {
                StoreViewModel.Instance.BuyButtonText = "Price $" + Assistant.GetPrice(StoreViewModel.Instance.SelectedItem.PacksItem);
                StoreViewModel.Instance.IsEnableBuyButton = false;
            }
        }

        /// <summary>
        /// Version B is the first child item of the selected pack. Its details, and its price when
        /// it is in the cart, come from Child_Items[0].
        /// </summary>
        public void BtnBPack_Click(object? sender, RoutedEventArgs e)
        {
            StoreViewModel.Instance.OpacityAPack = 0.4;
            StoreViewModel.Instance.OpacityBPack = 1;
            ItemSelectionChanged(StoreViewModel.Instance.SelectedItem, false);
            StoreViewModel.Instance.SelectedVersion = 1;
            StoreViewModel.Instance.SelectedItem.IsVersionB = true;
            if (CartViewModel.Instance.ExistItemInCart())
            {
                StoreViewModel.Instance.BuyButtonText = "Price $" + Assistant.GetPrice(StoreViewModel.Instance.SelectedItem.PacksItem.Child_Items[0]);
                StoreViewModel.Instance.IsEnableBuyButton = false;
            }
        }

        /// <summary>
        /// Shows either the parent pack (isApck true) or its first child. The details are updated
        /// only when the row has child items. Otherwise only the highlight and _prevSelItem change.
        /// The image comes from Assistant.GetImage by SKU, and only the background colour is set
        /// here.
        /// </summary>
        private void ItemSelectionChanged(CPItemViewModel item2, bool isApck = true)
        {
            if (_prevSelItem != null)
            {
                _prevSelItem.SelectedItemBg = new SolidColorBrush(4280427818);
            }

            if (SignInViewModel.Instance.Setting != null)
            {
                if (!int.TryParse(SignInViewModel.Instance.Setting.Last_Theme_Color, out int n))
                    n = 0;
                item2.SelectedItemBg = Assistant.GetThemeColor(n);
            }

            // Recording the row here lets a later list selection restore its colours and skip the
            // refresh when its SKU is unchanged.
            _prevSelItem = item2;

            if (item2 != null && item2.PacksItem.Child_Items.Count > 0)
            {
                var item = item2.PacksItem;
                if (!isApck)
                    item = item2.PacksItem.Child_Items[0];
                StoreViewModel.Instance.Library_Name = item.library_name;
                StoreViewModel.Instance.Library_Title = item.library_title;
                StoreViewModel.Instance.Short_Details = item.details_short;
                StoreViewModel.Instance.Long_Details = item.details_long;
                StoreViewModel.Instance.Company = item.company;
                StoreViewModel.Instance.Sound_Count = item.sound_count;
                StoreViewModel.Instance.Format = item.format;
                StoreViewModel.Instance.Sample_Rate = item.sample_rate;
                StoreViewModel.Instance.DetonateImage = Assistant.GetImage(item.SKU);
                StoreViewModel.Instance.IsEnableAddToCartButton = true;
                StoreViewModel.Instance.IsVisibleBuyButton = true;
                StoreViewModel.Instance.IsEnableBuyButton = true;
                // Ownership is checked against DatabaseManager here, not against ManagerViewModel
                // as in the list path. When not owned, the label is always "From $" plus the
                // price, with no sale check.
                if (DatabaseManager.Instance.Items.Where(x => x.SKU == item.SKU).Count() == 0)
                {
                    StoreViewModel.Instance.BuyButtonText = "From $" + item.price.ToString();
                    StoreViewModel.Instance.IsEnableBuyButton = true;
                    StoreViewModel.Instance.BuyButtonTextColor = new SolidColorBrush(4290293656);
                }
                else
                {
                    StoreViewModel.Instance.BuyButtonText = "Purchased";
                    StoreViewModel.Instance.IsEnableBuyButton = false;
                    StoreViewModel.Instance.BuyButtonTextColor = new SolidColorBrush(uint.MaxValue);
                    StoreViewModel.Instance.IsEnableAddToCartButton = false;
                }

                StoreViewModel.Instance.IsEnabledPreviewButton = true;
                StoreViewModel.Instance.IsEnabledViewInElveZo = true;
                if (StoreViewModel.Instance.IsDebugMode)
                {
                    StoreViewModel.Instance.IsEnabledPreviewButton = false;
                    StoreViewModel.Instance.IsEnabledViewInElveZo = false;
                }
                StoreViewModel.Instance.HasExtras = false;
                // Uses the same one-shot 100 ms timer pattern as the list path, so the cloud
                // lookups don't block the button click.
                System.Timers.Timer timer = new System.Timers.Timer();
                timer.AutoReset = false;
                timer.Interval = 100; // in millisecond;
                timer.Elapsed += new System.Timers.ElapsedEventHandler((s, e) =>
                {
                    {
                        // check available files
                        // In this path the preview check looks for a .wav file, while the list
                        // selection path looks for .flac.
                        bool isDebugMode = StoreViewModel.Instance.IsDebugMode;
                        bool hasWav = isDebugMode && Assistant.ExistFileOnCloud(BraleViasServer.Instance.MakeUrl(item.SKU, ".wav"));
                        bool hasDb = isDebugMode && Assistant.ExistFileOnCloud(BraleViasServer.Instance.MakeUrl(item.SKU, ".db"));
                        bool hasZip = Assistant.ExistFileOnCloud(BraleViasServer.Instance.MakeUrl(item.SKU, ".zip"));
                        // Written on the UI thread, and only while this version is still the one shown.
                        Dispatcher.UIThread.Post(() =>
                        {
                            // The guard compares SelectedItem and the version this call was made
                            // for (A is 0, B is 1), so switching rows or versions before the
                            // result arrives discards it.
                            if (StoreViewModel.Instance.SelectedItem != item2 || StoreViewModel.Instance.SelectedVersion != (isApck ? 0 : 1))
                                return;
                            if (isDebugMode)
                            {
                                StoreViewModel.Instance.IsEnabledPreviewButton = hasWav;
                                StoreViewModel.Instance.IsEnabledViewInElveZo = hasDb;
                            }
                            StoreViewModel.Instance.HasExtras = hasZip;
                        });
                    }
                });
                timer.Start();

                StoreViewModel.Instance.DetailPanelVisible = true;

                // Switching version counts as a library change, so preview playback stops and the
                // view-in button returns to its default state.
                MainWindow.Instance?.StopPreviewPlayback();
                //when change library, reset viewinelvezobutton
                StoreViewModel.Instance.ViewInElveZoText = "View In ElveZo";
                StoreViewModel.Instance.ViewInElveZoTextColor = Brushes.White;
                MainWindowViewModel.Instance.IsViewInBHProcessing = false;
            }
        }
        #endregion Event Handlers
    }
}
