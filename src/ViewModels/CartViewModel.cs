/*
 * Shopping cart grouped by vendor. CartItems maps each vendor's CompanyViewModel to its list of
 * ProductItemViewModel entries, CompanyItems is the bindable vendor list holding the same objects,
 * and CPItems is a separate copy of the selected vendor's list for display. AddItem files a new
 * entry under a vendor matched by name, and the two removal methods take entries out of both lists
 * and drop a vendor once its list is empty. The item count lives as a string in
 * MainWindowViewModel.Instance.CartCount: removals decrement it, AddItem leaves it alone, and
 * OnPropertyChanged copies it to StoreViewModel.Instance and recomputes the info text and the
 * selected vendor's total. Both of those static instances must exist before these methods run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reactive;

using Avalonia.Media.Imaging;
using Avalonia.Media;

using ReactiveUI;

namespace PelreRel.ViewModels
{
    public class CartViewModel : ReactiveObject
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed cart.
        /// </summary>
        public static CartViewModel Instance;

        /// <summary>
        /// Keys are compared by reference, so lookups by vendor name scan Keys and return the first
        /// key with that name.
        /// </summary>
        public Dictionary<CompanyViewModel, List<ProductItemViewModel>> CartItems = new Dictionary<CompanyViewModel, List<ProductItemViewModel>>();

        private ProductItemViewModel _SelectedCPItem;
        private String _PurchaseFrom = "";

        private Bitmap _CompanyImage;
        private String _CartInfo = "Your Shopping Cart is currently Empty";
        private IBrush _CartInfoColor = new SolidColorBrush(Color.Parse("#FFE0CFAC"));
        private CompanyViewModel _SelectedCompany;
        private bool _IsVisibleBuyPanel = false;
        private String _VendorName = "Items:";
        private String _TextInfo = "If you see Multiple Vendors in the list below, make sure to click 'Pay' \r\nfor each of them separately as you are always Purchasing\r\nDirect from them via The CPM.\r\n";

        private ObservableCollection<ProductItemViewModel> _CPItems;
        private ObservableCollection<CompanyViewModel> _CompanyItems;

        public CartViewModel()
        {
            RemoveItemCommand = ReactiveCommand.Create<String>(RemoveItem);
            Instance = this;
        }
        public ReactiveCommand<String, Unit> RemoveItemCommand { get; }
        /// <summary>
        /// Removes an item of the selected vendor by SKU. The shared cart count is decremented only
        /// when an item was removed.
        /// </summary>
        public void RemoveItem(String sku)
        {
            // CPItems is a copy of the selected vendor's list, so the entry is removed from it and
            // then, by SKU again, from the list in CartItems.
            ProductItemViewModel item = CPItems.Where(x => x.PacksItem.SKU == sku).FirstOrDefault();
            if (item != null)
            {
                CPItems.Remove(item);
                // SelectedCompany must be non-null here; Dictionary rejects a null key with
                // ArgumentNullException.
                if (CartItems.TryGetValue(SelectedCompany, out List<ProductItemViewModel> vendorItems))
                {
                    item = vendorItems.Where(x => x.PacksItem.SKU == sku).FirstOrDefault();
                    if (item != null)
                    {
                        vendorItems.Remove(item);
                        if (vendorItems.Count > 0)
                        {
                            // Example: two entries left gives "2 Items", one gives "1 Item".
                            SelectedCompany.Tag = vendorItems.Count + " Item" + (vendorItems.Count > 1 ? "s" : "");
                            // Subtracts unit price times quantity: an entry at "4.99" with Qty 2
                            // lowers the total by 9.98.
                            SelectedCompany.TotalPrice -= Convert.ToDecimal(Assistant.GetPrice(item.PacksItem), CultureInfo.InvariantCulture) * Convert.ToInt32(item.Qty);
                            SelectedCompany.PayButtonText = "Pay $" + SelectedCompany.TotalPrice.ToString(CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            String itemName = SelectedCompany.Name;
                            CompanyItems.Remove(SelectedCompany);

                            // The vendor key is found again by name, and only that first match is
                            // removed from CartItems.
                            CompanyViewModel companyKey = CartItems.Keys.Where(x => x.Name == itemName).FirstOrDefault();
                            if (companyKey != null)
                            {
                                CartItems.Remove(companyKey);
                                VendorName = "Items";
                            }
                        }
                    }
                }
            }
            int cartCount = Convert.ToInt32(MainWindowViewModel.Instance.CartCount);
            // item was reassigned from the vendor list, so the count drops only when the SKU was
            // found there, not merely in CPItems.
            if (item != null) cartCount--;
            MainWindowViewModel.Instance.CartCount = cartCount.ToString();

            OnPropertyChanged();
        }
        /// <summary>
        /// Removes an entry of any named vendor, selected or not; a name missing from CompanyItems
        /// yields a null key, which TryGetValue rejects with ArgumentNullException.
        /// </summary>
        public void RemoveCompanyItem(String name, String sku)
        {
            CompanyViewModel key = CompanyItems.Where(x => x.Name == name).FirstOrDefault();
            ProductItemViewModel item = null;
            if (CartItems.TryGetValue(key, out List<ProductItemViewModel> vendorItems))
            {
                item = vendorItems.Where(x => x.PacksItem.SKU == sku).FirstOrDefault();
                if (item != null)
                {

                    vendorItems.Remove(item);

                    // CPItems holds the same object references as the vendor list, so the instance
                    // found there can be removed from it directly.
                    if( key == SelectedCompany && CPItems.Count > 0)
                    {
                        CPItems.Remove(item);
                    }

                    if (vendorItems.Count > 0)
                    {
                        key.Tag = vendorItems.Count + " Item" + (vendorItems.Count > 1 ? "s" : "");
                        key.TotalPrice -= Convert.ToDecimal(Assistant.GetPrice(item.PacksItem), CultureInfo.InvariantCulture) * Convert.ToInt32(item.Qty);
                        key.PayButtonText = "Pay $" + key.TotalPrice.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        CompanyItems.Remove(key);
                        CompanyViewModel companyKey = CartItems.Keys.Where(x => x.Name == name).FirstOrDefault();
                        if (companyKey != null)
                        {
                            CartItems.Remove(companyKey);
                            VendorName = "Items";
                        }
                    }
                }
            }

            int cartCount = Convert.ToInt32(MainWindowViewModel.Instance.CartCount);
            if (item != null) cartCount--;
            MainWindowViewModel.Instance.CartCount = cartCount.ToString();

            OnPropertyChanged();
        }

        public CompanyViewModel GetItemFromName(String name)
        {
            return CartItems.Keys.Where(x => x.Name == name).FirstOrDefault();
        }

        /// <summary>
        /// A plain method, not a ReactiveUI event. Every cart entry's OnPropertyChanged event is
        /// wired to it, so changes made inside an entry rerun this recalculation.
        /// </summary>
        public void OnPropertyChanged()
        {
            int count = Convert.ToInt32(MainWindowViewModel.Instance.CartCount);
            StoreViewModel.Instance.CartCount = count.ToString();

            // The store badge is hidden at zero but not shown again here when the count rises.
            if (count > 0)
            {
                CartInfo = "There are " + count + " total Items in your Cart";
                CartInfoColor = new SolidColorBrush(Color.Parse("#FFB9C2C7"));
            }
            else
            {
                CartInfo = "Your Shopping Cart is currently Empty";
                CartInfoColor = new SolidColorBrush(Color.Parse("#FFE0CFAC"));
                StoreViewModel.Instance.IsVisibleCartCount = false;
            }

            // Without a selected vendor, the buy panel is hidden and no total is computed.
            if (SelectedCompany == null)
            { 
                IsVisibleBuyPanel = false;
                return;
            }

            IsVisibleBuyPanel = true;

            // The total is rebuilt from scratch as the sum of price times quantity, replacing the
            // running totals kept by the add and remove methods. Example: entries 4.99 x 2 and 10
            // x 1 give 19.98 and "Pay $19.98".
            decimal totalPrice = 0;
            if (CartItems.TryGetValue(SelectedCompany, out List<ProductItemViewModel> vendorItems))
            {
                foreach(ProductItemViewModel item in vendorItems)
                {
                    totalPrice += Convert.ToDecimal(Assistant.GetPrice(item.PacksItem), CultureInfo.InvariantCulture) * Convert.ToInt32(item.Qty);
                }
            }

            SelectedCompany.TotalPrice = totalPrice;
            SelectedCompany.PayButtonText = "Pay $" + SelectedCompany.TotalPrice.ToString(CultureInfo.InvariantCulture);
        }

        public bool ExistItemInCart()
        {
            return CompanyItems.Count > 0;
        }

        /// <summary>
        /// Builds the same entry AddItem would, only to get its Id, and reports whether the
        /// matching vendor already holds that Id. When IsVersionB is set, Child_Items must contain
        /// at least one element.
        /// </summary>
        public bool ExistItemInCart(CPItemViewModel cpItem)
        {
            ProductItemViewModel itemVM = null;
            if (!cpItem.IsVersionB)
            {
                itemVM = new ProductItemViewModel
                {
                    Id = cpItem.PacksItem.SKU,
                    Title = cpItem.Title,
                    Price = Assistant.GetPrice(cpItem.PacksItem),
                    Image = cpItem.Image,
                    PacksItem = cpItem.PacksItem
                };
            }
            else
            {
                itemVM = new ProductItemViewModel
                {
                    Id = cpItem.PacksItem.Child_Items[0].SKU,
                    Title = cpItem.Title,
                    Price = Assistant.GetPrice(cpItem.PacksItem.Child_Items[0]),
                    Image = Assistant.GetImage(cpItem.PacksItem.Child_Items[0].SKU),
                    PacksItem = cpItem.PacksItem.Child_Items[0]
                };
            }

            itemVM.OnPropertyChanged += OnPropertyChanged;

            // Vendors are matched by PacksItem.company, but AddItem names new vendors after
            // cpItem.Company, so both must hold the same text for later lookups to find the
            // vendor.
            CompanyViewModel company = CartItems.Keys.Where(x => x.Name == cpItem.PacksItem.company).FirstOrDefault();
            if (company != null)
            {
                if (CartItems.TryGetValue(company, out List<ProductItemViewModel> vendorItems))
                {
                    ProductItemViewModel item = vendorItems.Where(x => x.Id == itemVM.Id).FirstOrDefault();
                    if( item != null)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false if the vendor already holds an entry with the same Id, otherwise adds it
        /// and returns true.
        /// </summary>
        public bool AddItem(CPItemViewModel cpItem)
        {
            ProductItemViewModel itemVM = null;
            if (!cpItem.IsVersionB)
            {
                itemVM = new ProductItemViewModel
                {
                    Id = cpItem.PacksItem.SKU,
                    Title = cpItem.Title,
                    Price = Assistant.GetPrice(cpItem.PacksItem),
                    Image = cpItem.Image,
                    PacksItem = cpItem.PacksItem
                };
            }
            else
            {
                itemVM = new ProductItemViewModel
                {
                    Id = cpItem.PacksItem.Child_Items[0].SKU,
                    Title = cpItem.Title,
                    Price = Assistant.GetPrice(cpItem.PacksItem.Child_Items[0]),
                    Image = Assistant.GetImage(cpItem.PacksItem.Child_Items[0].SKU),
                    PacksItem = cpItem.PacksItem.Child_Items[0]
                };
            }

            itemVM.OnPropertyChanged += OnPropertyChanged;

            CompanyViewModel company = CartItems.Keys.Where(x => x.Name == cpItem.PacksItem.company).FirstOrDefault();
            if (company != null)
            {
                if (CartItems.TryGetValue(company, out List<ProductItemViewModel> vendorItems))
                {
                    ProductItemViewModel item = vendorItems.Where(x => x.Id == itemVM.Id).FirstOrDefault();
                    if (item != null)
                    {
                        return false;
                    }
                    vendorItems.Add(itemVM);
                    // A vendor present in CartItems already holds at least one entry, so the count
                    // here is at least two and the plural form fits.
                    company.Tag = vendorItems.Count + " Items";
                    // Adds the unit price only; quantity is counted when OnPropertyChanged
                    // recomputes the selected vendor's total.
                    company.TotalPrice += Convert.ToDecimal(itemVM.Price, CultureInfo.InvariantCulture);
                    company.PayButtonText = "Pay $" + company.TotalPrice.ToString(CultureInfo.InvariantCulture);

                    if (SelectedCompany != null)
                    {
                        if (company.Name == SelectedCompany.Name)
                        {
                            // The display list is replaced with a fresh copy so the view shows the
                            // new entry.
                            CPItems = new ObservableCollection<ProductItemViewModel>(vendorItems);
                        }
                    }
                }
            }
            else
            {
                CompanyViewModel newCompany = new CompanyViewModel
                {
                    Id = 0,
                    Name = cpItem.Company,
                    Tag = "1 Item",
                    TotalPrice = Convert.ToDecimal(itemVM.Price, CultureInfo.InvariantCulture),
                    PrefixSKU = cpItem.PacksItem.SKU.Substring(0, cpItem.PacksItem.SKU.IndexOf('-')),
                    PayButtonText = "Pay $" + itemVM.Price
                };

                // The same new object goes into both collections, so the reference-keyed lookups
                // agree with CompanyItems.
                CartItems.Add(newCompany, new List<ProductItemViewModel> { itemVM });
                CompanyItems.Add(newCompany);
            }

            return true;
        }

        public String PurchaseFrom
        {
            get { return _PurchaseFrom; }
            set { this.RaiseAndSetIfChanged(ref _PurchaseFrom, value); }
        }
        public ProductItemViewModel SelectedCPItem
        {
            get { return _SelectedCPItem; }
            set { this.RaiseAndSetIfChanged(ref _SelectedCPItem, value); }
        }
        public String CartInfo
        {
            get { return _CartInfo; }
            set { this.RaiseAndSetIfChanged(ref _CartInfo, value); }
        }
        public IBrush CartInfoColor
        {
            get { return _CartInfoColor; }
            set { this.RaiseAndSetIfChanged(ref _CartInfoColor, value); }
        }
        public Bitmap CompanyImage
        {
            get { return _CompanyImage; }
            set { this.RaiseAndSetIfChanged(ref _CompanyImage, value); }
        }
        public CompanyViewModel SelectedCompany
        {
            get { return _SelectedCompany; }
            // After a non-null selection, the vendor's entries are copied into CPItems and the
            // header, vendor image and totals are refreshed. Setting null changes only the field,
            // and the buy panel stays as it was until OnPropertyChanged runs again.
            set
            {
                this.RaiseAndSetIfChanged(ref _SelectedCompany, value);
                if (value != null)
                {
                    if (CartItems.TryGetValue(value, out List<ProductItemViewModel> vendorItems))
                    {
                        CPItems = new ObservableCollection<ProductItemViewModel>(vendorItems);
                    }

                    VendorName = value.Name + " Items:";
                    PurchaseFrom = value.Name;
                    CompanyImage = value.Image;

                    OnPropertyChanged();
                }
            }
        }
        public bool IsVisibleBuyPanel
        {
            get { return _IsVisibleBuyPanel; }
            set { this.RaiseAndSetIfChanged(ref _IsVisibleBuyPanel, value); }
        }

        public ObservableCollection<ProductItemViewModel> CPItems
        { 
            // Created empty on first read, so callers never get null.
            get { if (_CPItems == null) { _CPItems = new ObservableCollection<ProductItemViewModel>(); } return _CPItems; }
            set { this.RaiseAndSetIfChanged(ref _CPItems, value); }
        }
        public ObservableCollection<CompanyViewModel> CompanyItems
        {
            get { if (_CompanyItems == null) { _CompanyItems = new ObservableCollection<CompanyViewModel>(); } return _CompanyItems; }
            set { this.RaiseAndSetIfChanged(ref _CompanyItems, value); }
        }
        
        public String VendorName
        {
            get { return _VendorName; }
            set { this.RaiseAndSetIfChanged(ref _VendorName, value); }
        }
        public String TextInfo
        {
            get { return _TextInfo; }
        }
    }
}
