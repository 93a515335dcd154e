/*
 * Holds the state of a store screen that lists paid catalog packs and lets the user narrow them by
 * text, company and price band. Init reads the server's pack list, keeps only packs whose price
 * parses as a positive number, builds the company and price choice lists, and fills Items from the
 * master list _allItems. Setting TextFilter, SelectedCompanyItem or SelectedPriceItem reruns
 * FilterItems with the current values of all three, which rebuilds Items from _allItems. Because
 * FilterItems walks _allItems, the filter setters depend on Init having run first.
 */
using Avalonia.Media.Imaging;
using PelreRel.Models;
using PelreRel.Services;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Avalonia.Styling;
using System.Net.Http;
using Avalonia.Media;
using Avalonia;
using Avalonia.Controls;

namespace PelreRel.ViewModels
{
    public class StoreViewModel: ReactiveObject
    {
        /// <summary>
        /// Set by the constructor to the most recently created instance, so other code can reach
        /// the store state without a reference; null until one is built.
        /// </summary>
        public static StoreViewModel Instance =null!;

        private bool _IsDebugMode;
        public bool IsDebugMode => _IsDebugMode;
        
        
        /// <summary>
        /// Master list of every positive-priced pack built by Init. FilterItems always reads from
        /// here and never from Items, so narrowing a filter and then widening it again brings back
        /// the dropped packs.
        /// </summary>
        private List<CPItemViewModel> _allItems = null!;

        private bool _IsVisibleCartCount;
        public bool IsVisibleCartCount
        {
            get => _IsVisibleCartCount;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleCartCount, value);
        }
        
        private string _CartCount = "0";
        public string CartCount
        {
            get => _CartCount;
            set => this.RaiseAndSetIfChanged(ref _CartCount, value);
        }
        
        private bool _IsVisibleAddToCart;
        public bool IsVisibleAddToCart
        {
            get => _IsVisibleAddToCart;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleAddToCart, value);
        }

        /// <summary>
        /// Starts fully opaque, while OpacityBPack below starts dimmed to 0.40.
        /// </summary>
        private double _OpacityAPack = 1.00;
        public double OpacityAPack
        {
            get => _OpacityAPack;
            set => this.RaiseAndSetIfChanged(ref _OpacityAPack, value);
        }

        private double _OpacityBPack = 0.40;
        public double OpacityBPack
        {
            get => _OpacityBPack;
            set => this.RaiseAndSetIfChanged(ref _OpacityBPack, value);
        }

        private bool _HasBundle;
        public bool HasBundle
        {
            get => _HasBundle;
            set => this.RaiseAndSetIfChanged(ref _HasBundle, value);
        }

        private bool _CheckDebugMode=true;
        public bool CheckDebugMode
        {
            get => _CheckDebugMode;
            set => this.RaiseAndSetIfChanged(ref _CheckDebugMode, value);
        }

        private string _SignInText = "Sign In";
        public string SignInText
        {
            get => _SignInText;
            set => this.RaiseAndSetIfChanged(ref _SignInText, value);
        }

        /// <summary>
        /// Each read loads a new Bitmap from the asset file, so every binding evaluation creates a
        /// separate image object.
        /// </summary>
        public Bitmap SignInImage
        {
            get
            {
                return new Bitmap(Assistant.GetAssetFullPathFromName("BH-SignInIcon.png"));
            }
            
        }
        
        public Bitmap BraleViaImage
        {
            get
            {
                return new Bitmap(Assistant.GetAssetFullPathFromName("BH-BraleViaIconLarge.png"));
            }
        }

        /// <summary>
        /// Unlike BraleViaImage, this is loaded once when the view model is constructed, from the
        /// same asset file, and can be replaced through the setter.
        /// </summary>
        private Bitmap _DetonateImage = new Bitmap(Assistant.GetAssetFullPathFromName("BH-BraleViaIconLarge.png"));
        public Bitmap DetonateImage
        {
            get =>_DetonateImage;
            set => this.RaiseAndSetIfChanged(ref _DetonateImage, value);
        }
        
        private bool _IsEnabledViewInElveZo;
        public bool IsEnabledViewInElveZo
        {
            get => _IsEnabledViewInElveZo;
            set => this.RaiseAndSetIfChanged(ref _IsEnabledViewInElveZo, value);
        }
        
        private bool _IsEnabledPreviewButton;
        public bool IsEnabledPreviewButton
        {
            get => _IsEnabledPreviewButton;
            set => this.RaiseAndSetIfChanged(ref _IsEnabledPreviewButton, value);
        }
        
        private IBrush _ViewInElveZoTextColor = Brushes.White;
        public IBrush ViewInElveZoTextColor
        {
            get => _ViewInElveZoTextColor;
            set => this.RaiseAndSetIfChanged(ref _ViewInElveZoTextColor, value);
        }
        
        private string _ViewInElveZoText = "View In ElveZo";
        public string ViewInElveZoText
        {
            get => _ViewInElveZoText;
            set => this.RaiseAndSetIfChanged(ref _ViewInElveZoText, value);
        }
        
        private string _PlayPreviewButtonText = "Play Preview";
        public string PlayPreviewButtonText
        {
            get => _PlayPreviewButtonText;
            set => this.RaiseAndSetIfChanged(ref _PlayPreviewButtonText, value);
        }

        private bool _DetailPanelVisible;
        public bool DetailPanelVisible
        {
            get => _DetailPanelVisible;
            set => this.RaiseAndSetIfChanged(ref _DetailPanelVisible, value);
        }

        private bool _HasExtras;
        public bool HasExtras
        {
            get => _HasExtras;
            set => this.RaiseAndSetIfChanged(ref _HasExtras, value);
        }

        private bool _IsEnableBuyButton = true;
        public bool IsEnableBuyButton
        {
            get => _IsEnableBuyButton;
            set => this.RaiseAndSetIfChanged(ref _IsEnableBuyButton, value);
        }
        
        private bool _IsVisibleBuyButton = true;
        public bool IsVisibleBuyButton
        {
            get => _IsVisibleBuyButton;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleBuyButton, value);
        }
        
        private bool _IsEnableAddToCartButton = true;
        public bool IsEnableAddToCartButton
        {
            get => _IsEnableAddToCartButton;
            set => this.RaiseAndSetIfChanged(ref _IsEnableAddToCartButton, value);
        }
        
        
        
        private IBrush _BuyButtonTextColor = Brushes.White;
        public IBrush BuyButtonTextColor
        {
            get => _BuyButtonTextColor;
            set => this.RaiseAndSetIfChanged(ref _BuyButtonTextColor, value);
        }

        private string _BuyButtonText = "Buy";
        public string BuyButtonText
        {
            get => _BuyButtonText;
            set => this.RaiseAndSetIfChanged(ref _BuyButtonText, value);
        }

        /// <summary>
        /// After storing the value, reruns FilterItems with the current text and company. A null
        /// price choice becomes 0, meaning no price limit, and a null company becomes All
        /// Companies; for example, choosing Under $150 with no company passes price 150 and company
        /// All Companies.
        /// </summary>
        private PriceModel _SelectedPriceItem;
        public PriceModel SelectedPriceItem
        {
            get => _SelectedPriceItem;
            set
            {
                this.RaiseAndSetIfChanged(ref _SelectedPriceItem, value);
                string filter = TextFilter;
                var company = "All Companies";
                if (SelectedCompanyItem != null)
                    company = SelectedCompanyItem.Name;
                int price = 0;
                if (value != null)
                    price = value.Value;
                FilterItems(filter, price, company);
            }
        }

        /// <summary>
        /// Mirrors the price setter: stores the choice, then refilters using the current text and
        /// price, with a null company meaning All Companies and a null price meaning 0.
        /// </summary>
        private CompanyModel _SelectedCompanyItem;
        public CompanyModel SelectedCompanyItem
        {
            get => _SelectedCompanyItem;
            set
            {
                this.RaiseAndSetIfChanged(ref _SelectedCompanyItem, value);

                string filter = TextFilter;
                var company = "All Companies";
                if (value != null)
                    company = value.Name;
                int price = 0;
                if (SelectedPriceItem != null)
                    price = SelectedPriceItem.Value;
                FilterItems(filter, price, company);
            }
        }

        private ObservableCollection<CPItemViewModel> _Items;
        public ObservableCollection<CPItemViewModel> Items
        {
            // Created lazily so bindings and RemoveAll never see null before Init assigns a
            // collection.
            get { if (_Items is null) _Items = new ObservableCollection<CPItemViewModel>(); return _Items; }
            set => this.RaiseAndSetIfChanged(ref _Items, value);
        }

        /// <summary>
        /// Starts empty, and an empty string is contained in every text, so until the user types,
        /// the text test keeps all packs.
        /// </summary>
        private string _TextFilter="";
        public string TextFilter
        {
            get => _TextFilter;
            set { 
                this.RaiseAndSetIfChanged(ref _TextFilter, value); 
                string filter = value;
                var company = "All Companies";
                if (SelectedCompanyItem != null)
                    company = SelectedCompanyItem.Name;
                int price = 0;
                if (SelectedPriceItem != null)
                    price = SelectedPriceItem.Value;
                FilterItems(filter, price, company);
            }
        }

        private ObservableCollection<PriceModel> _Prices;
        public ObservableCollection<PriceModel> Prices
        {
            get { if (_Prices is null) _Prices = new ObservableCollection<PriceModel>(); return _Prices; }
            set => this.RaiseAndSetIfChanged(ref _Prices, value);
        }

        private ObservableCollection<CompanyModel> _Companies;
        public ObservableCollection<CompanyModel> Companies
        {
            get { if (_Companies is null) _Companies = new ObservableCollection<CompanyModel>(); return _Companies; }
            set => this.RaiseAndSetIfChanged(ref _Companies, value);
        }

        private Bitmap _CompanyMarkImage;
        public Bitmap CompanyMarkImage
        {
            get => _CompanyMarkImage;
            set => this.RaiseAndSetIfChanged(ref _CompanyMarkImage, value);
        }

        private CPItemViewModel _SelectedItem;
        /// <summary>
        /// A non-null selection also loads the company mark image for the pack's SKU; clearing the
        /// selection keeps the previous image on screen.
        /// </summary>
        public CPItemViewModel SelectedItem
        {
            get => _SelectedItem;
            set
            {
                this.RaiseAndSetIfChanged(ref _SelectedItem, value);

                if (value != null)
                {
                    CompanyMarkImage = Assistant.GetIcon(value.SourceNames);
                }
            }
        }

        private string _Library_Name = "";
        public string Library_Name
        {
            get => _Library_Name;
            set => this.RaiseAndSetIfChanged(ref _Library_Name, value);
        }

        private string _Library_Title = "";
        public string Library_Title
        {
            get => _Library_Title;
            set => this.RaiseAndSetIfChanged(ref _Library_Title, value);
        }

        private string _Short_Details = "";
        public string Short_Details
        {
            get => _Short_Details;
            set => this.RaiseAndSetIfChanged(ref _Short_Details, value);
        }

        private string _Long_Details = "";
        public string Long_Details
        {
            get => _Long_Details;
            set => this.RaiseAndSetIfChanged(ref _Long_Details, value);
        }

        private string _Company = "";
        public string Company
        {
            get => _Company;
            set => this.RaiseAndSetIfChanged(ref _Company, value);
        }

        private string _Sound_Count = "";
        public string Sound_Count
        {
            get => _Sound_Count;
            set => this.RaiseAndSetIfChanged(ref _Sound_Count, value);
        }

        private string _Format = "";
        public string Format
        {
            get => _Format;
            set => this.RaiseAndSetIfChanged(ref _Format, value);
        }

        private string _Sample_Rate = "";
        public string Sample_Rate
        {
            get => _Sample_Rate;
            set => this.RaiseAndSetIfChanged(ref _Sample_Rate, value);
        }

        public int SelectedVersion { get; set; }

        /// <summary>
        /// Turns a pack's date text into a sort key. Empty or whitespace text falls back to a fixed
        /// early date, so undated packs go to the end of Init's newest-first order as long as real
        /// dates are later.
        /// </summary>
        public DateTime GetDateAdded(string date_added)
        {
            DateTime dateAdded = new DateTime(2011, 1, 1);
            if (!string.IsNullOrEmpty(date_added) && !string.IsNullOrWhiteSpace(date_added))
                dateAdded = Assistant.ConvertDateTime(date_added);
            return dateAdded;
        }

        /// <summary>
        /// Empties both the displayed list and the master list, so a following FilterItems call
        /// finds nothing to show until Init runs again.
        /// </summary>
        public void RemoveAll()
        {
            if (Items is not null)
            {
                Items.Clear();
            }
            if (_allItems is not null)
            {
                _allItems.Clear();
            }
        }

        public void Init()
        {
            // Newest packs first by parsed date, ties broken by library name. FilterItems walks
            // _allItems in order and keeps that order, so every filtered view is sorted the same
            // way.
            var result = BraleViasServer.Instance!.Items!.OrderByDescending(x => GetDateAdded(x.date_added)).ThenBy(x => x.library_name);
            
            var companies = new ObservableCollection<CompanyModel>();

            _allItems = new();

            if (result is not null)
            {
                foreach (var item in result)
                {
                    if (item.price is not null)
                    {
                        // Price text is parsed with the invariant culture, so 12.50 reads the same
                        // under any system locale. Packs whose price is null, unparsable or zero
                        // or less never enter the store.
                        if (float.TryParse(item.price, CultureInfo.InvariantCulture, out float parsedPrice))
                        {
                            if (parsedPrice > 0)
                            {
                                // Companies are collected only from packs that get into the store,
                                // one entry per distinct name, compared exactly and so
                                // case-sensitively.
                                var list = companies.Where(x => x.Name == item.company).ToList();

                                if (list.Count == 0)
                                {
                                    companies.Add(new()
                                    {
                                        Name = item.company
                                    });
                                }

                                // PromoText is kept only when a sale is available for the SKU;
                                // otherwise it is blank.
                                var viewItem = new CPItemViewModel()
                                {
                                    Id = item.Id,
                                    Title = item.library_name,
                                    ImageUri = Assistant.GetImageIconFullPath(item.SKU),
                                    SourceNames = item.SKU,
                                    Description = item.short_description,
                                    Price = item.price,
                                    Tag = item.company,
                                    Company = item.company,
                                    Library_Title = item.library_title, 
                                    AddToNewDB = false,
                                    Other = "",
                                    PromoText = Assistant.IsAvailableSale(item.SKU) ? item.promo_text : "",
                                    Library_Name = item.library_name,
                                    PacksItem = item,
                                };
                                // When a pack has more than one child item, the title shown is the
                                // second child's library name instead of the pack's own.
                                if (item.Child_Items.Count > 1)
                                {
                                    viewItem.Title = item.Child_Items[1].library_name;
                                }
                                _allItems.Add(viewItem);
                            }
                        }
                    }
                }
            }

            // Sorted by name, then All Companies is put first. FilterItems treats that exact text
            // as "no company filter", so it must match the literal used there.
            Companies = new ObservableCollection<CompanyModel>(companies.OrderBy(x => x.Name));
            Companies.Insert(0, new CompanyModel() { Name = "All Companies" });

            // Each Value is passed to FilterItems as its price argument: 0 means no limit, a
            // positive value is an inclusive upper bound (Under $50 keeps a pack priced 50.00),
            // and -1 means only packs found in the local database.
            var priceChoices = new ObservableCollection<PriceModel>
            {
                new PriceModel() {Price = "Any Price", Value=0},
                new PriceModel() {Price = "Under $50", Value=50 },
                new PriceModel() {Price = "Under $150", Value=150 },
                new PriceModel() {Price = "Under $250", Value=250 },
                new PriceModel() {Price = "Purchased", Value =-1 }
            };
            Prices = new ObservableCollection<PriceModel>(priceChoices);

            Items = new ObservableCollection<CPItemViewModel>(_allItems);

            // The two selection setters below each rerun FilterItems, so by the end Items has been
            // rebuilt for the current text, All Companies and Any Price.
            if (Items.Count > 0)
                SelectedItem = Items[0];

            if (Companies.Count > 0)
                SelectedCompanyItem = Companies[0];

            SelectedPriceItem = Prices[0];
        }

        public StoreViewModel()
        {
            Instance = this;
            IsVisibleAddToCart = true;
        }

        /// <summary>
        /// Rebuilds Items from _allItems. A pack is kept only if its price is positive, the filter
        /// text appears, ignoring case, in one of six text fields, and it passes the company and
        /// price rules. Example: filter drum, price 150 and All Companies keep a pack priced 149.99
        /// whose keywords contain Drums, but drop one priced 150.01.
        /// </summary>
        public void FilterItems(string filter, int price, string company)
        {


            // Items is emptied first and then replaced with a new collection at the end, so bound
            // views briefly see an empty list before the filtered one.
            Items.Clear();
            var result = new ObservableCollection<CPItemViewModel>();
            foreach (var viewItem in _allItems)
            {
                var pack = viewItem.PacksItem;
                //quickly remove old items <= 0
                if (pack.price is not null)
                {
                    if (float.TryParse(pack.price, CultureInfo.InvariantCulture, out float parsedPrice))
                    {
                        if (parsedPrice > 0)
                        {
                            // Both sides are lowercased, so matching ignores case; the pack passes
                            // if any one of the six fields contains the filter.
                            if (pack.company.ToLower().Contains(filter.ToLower())
                                    || pack.keywords.ToLower().Contains(filter.ToLower())
                                    || pack.details_long.ToLower().Contains(filter.ToLower())
                                    || pack.details_short.ToLower().Contains(filter.ToLower())
                                    || pack.library_name.ToLower().Contains(filter.ToLower())
                                    || pack.short_description.ToLower().Contains(filter.ToLower()))
                            {
                                // Applies the same second-child title rule as Init, since the
                                // title is on the shared view item.
                                if (pack.Child_Items.Count > 1)
                                {
                                    viewItem.Title = pack.Child_Items[1].library_name;

                                }
                                // These six branches cover each pairing of price sign (zero,
                                // positive, negative) with All Companies or a named company.
                                if (price == 0 && company == "All Companies")
                                {
                                    result.Add(viewItem);
                                }
                                else if (price == 0 && company != "All Companies")
                                {
                                    if (viewItem.Company == company)
                                    {
                                        result.Add(viewItem);
                                    }
                                }
                                else if (price > 0 && company == "All Companies")
                                {
                                    // Inclusive bound: a pack priced exactly at the chosen value
                                    // is kept.
                                    if (float.Parse(viewItem.Price, CultureInfo.InvariantCulture) <= price)
                                    {
                                        result.Add(viewItem);
                                    }
                                }
                                else if (price > 0 && company != "All Companies")
                                {
                                    if (viewItem.Company == company && float.Parse(viewItem.Price, CultureInfo.InvariantCulture) <= price)
                                    {
                                        result.Add(viewItem);
                                    }
                                }
                                else if (price < 0 && company == "All Companies")
                                {
                                    // Purchased view: kept only if the local database holds an
                                    // item with the same SKU; the branch below also requires that
                                    // stored item's company to match.
                                    if (DatabaseManager.Instance!.Items!.Where(x => x.SKU == pack.SKU).Count() > 0)
                                    {
                                        result.Add(viewItem);
                                    }
                                }
                                else if (price < 0 && company != "All Companies")
                                {
                                    if (DatabaseManager.Instance!.Items!.Where(x => x.SKU == pack.SKU && x.company == company).Count() > 0)
                                    {
                                        result.Add(viewItem);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Assigning a new collection raises the property change, so bound views switch to the
            // filtered list.
            Items = result;
        }
    }
}
