/*
 * Backs an admin screen that shows what a chosen user has purchased. All_Purchased_Item holds the
 * purchase records, one per user id. Setting SelectedUser finds that user's record, looks up each
 * purchased SKU in the shared server catalogue, and fills PurchasedItems with a CPItemViewModel
 * for each pack that has a positive price. Setting SelectedPItem then finds the matching purchase
 * for the current user and copies its download count and quantity into dl_count and quantity for
 * display. The order matters: an item can only be resolved once a user is selected, because the
 * item setter reads SelectedUser.id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Security;
using System.Reactive.Linq;
using ReactiveUI;
using Newtonsoft.Json;
using PelreRel.Models;
using PelreRel.Services;
using Avalonia.Media.Imaging;

namespace PelreRel.ViewModels
{
    public class AdminViewModel : ReactiveObject
    {
        /// <summary>
        /// Purchase records matched against UserModel.id; when several records share an id, only
        /// the first is used by the selection setters.
        /// </summary>
        public List<PurchasedItemList> All_Purchased_Item = new List<PurchasedItemList>();
        public List<PurchasedItemList> All_Users = new List<PurchasedItemList>();

        /// <summary>
        /// Every construction overwrites this static handle, so it points at the most recently
        /// created instance.
        /// </summary>
        public static AdminViewModel Instance;
        public AdminViewModel()
        {
            Instance = this;
        }


        /// <summary>
        /// Form inputs are kept as text through RaiseAndSetIfChanged, so the view is notified only
        /// when the text actually changes. add_quantity starts at "1" and dl_count_for_add at "0".
        /// </summary>
        public string add_quantity
        {
            get { return _add_quantity; }
            set { this.RaiseAndSetIfChanged(ref _add_quantity, value); }
        }
        private string _add_quantity = "1";

        /// <summary>
        /// Filled by the SelectedPItem setter from the matching purchase's numeric quantity through
        /// ToString, so a quantity of 5 shows as "5".
        /// </summary>
        public string quantity
        {
            get { return _quantity; }
            set { this.RaiseAndSetIfChanged(ref _quantity, value); }
        }
        private string _quantity = "";

        public string dl_count
        {
            get { return _dl_count; }
            set { this.RaiseAndSetIfChanged(ref _dl_count, value); }
        }
        private string _dl_count = "";

        public string search_txt
        {
            get { return _search_txt; }
            set { this.RaiseAndSetIfChanged(ref _search_txt, value); }
        }
        private string _search_txt = "";

        public string search_man
        {
            get { return _search_man; }
            set { this.RaiseAndSetIfChanged(ref _search_man, value); }
        }
        private string _search_man = "";

        public string account_id
        {
            get { return _account_id; }
            set { this.RaiseAndSetIfChanged(ref _account_id, value); }
        }
        private string _account_id = "";
        
        public string dl_count_for_add
        {
            get { return _dl_count_for_add; }
            set { this.RaiseAndSetIfChanged(ref _dl_count_for_add, value); }
        }
        private string _dl_count_for_add = "0";



        public ObservableCollection<UserModel> Users
        {
            get { return _Users; }
            set { this.RaiseAndSetIfChanged(ref _Users, value); }
        }
        private ObservableCollection<UserModel> _Users = new ObservableCollection<UserModel>();

        private UserModel _SelectedUser;
        public UserModel SelectedUser
        {
            get {
                return _SelectedUser;
            }
            set
            {
                // Listeners are notified before the lists are rebuilt. Setting null empties them.
                this.RaiseAndSetIfChanged(ref _SelectedUser, value);
                PurchasedItems.Clear();
                UnPurchasedItems.Clear();
                if (value != null)
                {
                    UserModel sel_user = value as UserModel;
                    if (sel_user != null)
                    {
                        // If the user has no purchase record, PurchasedItems stays empty, but
                        // UpdateUnPurchasedList below still runs.
                        PurchasedItemList p = All_Purchased_Item.Where(x => x.id == sel_user.id).FirstOrDefault();
                        if (p != null)
                        {
                            foreach (PelreRel.Models.PurchasedItem pp in p.bralevias)
                            {
                                // The catalogue lookup is keyed by SKU. A SKU with no catalogue
                                // entry yields null and is skipped by the price check.
                                PelreRel.Models.BraleViasItem ci = PelreRel.Services.BraleViasServer.Instance.FindItem(pp.SKU);
                                float price = 0;
                                // Only packs whose price parses, as the server writes it, to above
                                // zero are listed. For example "9.99" is kept, while "0", "-1" or
                                // an empty price are dropped.
                                if (ci != null && ci.price != null && float.TryParse(ci.price, CultureInfo.InvariantCulture, out price) && !(price <= 0))
                                {
                                    // Fields are copied from the catalogue item, with both Title
                                    // and Library_Name taking library_name. PacksItem keeps the
                                    // catalogue object itself, and the SelectedPItem setter later
                                    // matches on its SKU.
                                    CPItemViewModel cpitem = new CPItemViewModel()
                                    {
                                        Id = ci.Id,
                                        Title = ci.library_name,
                                        ImageUri = ci.image_uri, 
                                        SourceNames = ci.SKU,
                                        Description = ci.short_description,
                                        Price = ci.price,
                                        Tag = ci.company,
                                        Company = ci.company,
                                        Library_Title = ci.library_title,
                                        AddToNewDB = false,
                                        Other = "",
                                        PacksItem = ci,
                                        PromoText = ci.promo_text,
                                        Library_Name = ci.library_name
                                    };
                                    PurchasedItems.Add(cpitem);
                                }
                            }
                        }
                        UpdateUnPurchasedList("");
                    }
                }
            }
        }


        /// <summary>
        /// Created lazily on first read, so the Clear and Add calls in the SelectedUser setter
        /// never meet null. Assigning a new collection raises a change notification, but the lazy
        /// creation does not.
        /// </summary>
        public ObservableCollection<CPItemViewModel> PurchasedItems
        {
            get
            {
                if (_PurchasedItems == null)
                {
                    _PurchasedItems = new ObservableCollection<CPItemViewModel>();
                }
                return _PurchasedItems;
            }
            set { this.RaiseAndSetIfChanged(ref _PurchasedItems, value); }

        }
        private ObservableCollection<CPItemViewModel> _PurchasedItems;


        private CPItemViewModel _SelectedPItem;
        public CPItemViewModel SelectedPItem
        {
            get
            {
                return _SelectedPItem;
            }
            set
            {
                // Listeners are notified first. A null value then returns at once, leaving
                // dl_count and quantity showing the previous item's numbers.
                this.RaiseAndSetIfChanged(ref _SelectedPItem, value);
                if (value != null)
                {
                    CPItemViewModel sel_item = value as CPItemViewModel;
                    if (sel_item != null)
                    {
                        int user_id = SelectedUser.id;
                        PurchasedItemList p = All_Purchased_Item.Where(x => x.id == user_id).FirstOrDefault();
                        if (p != null)
                        {
                            // Matches the purchase by the SKU of the catalogue item attached when
                            // the list was built, and the first match wins. Without a match, the
                            // two text fields keep their earlier values; with one holding dl_count
                            // 3, dl_count becomes "3".
                            PelreRel.Models.PurchasedItem pp = p.bralevias.Where(x => x.SKU == sel_item.PacksItem.SKU).FirstOrDefault();
                            if (pp != null)
                            {
                                dl_count = pp.dl_count.ToString();
                                quantity = pp.quantity.ToString();
                            }
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Created lazily, like PurchasedItems, so the SelectedUser setter can clear it before any
        /// list has been assigned.
        /// </summary>
        public ObservableCollection<CPItemViewModel> UnPurchasedItems
        {
            get
            {
                if (_UnPurchasedItems == null)
                {
                    _UnPurchasedItems = new ObservableCollection<CPItemViewModel>();
                }
                return _UnPurchasedItems;
            }
            set { this.RaiseAndSetIfChanged(ref _UnPurchasedItems, value); }
        }
        private ObservableCollection<CPItemViewModel> _UnPurchasedItems;
        /// <summary>
        /// A plain auto-property, so selecting an unpurchased item raises no change notification.
        /// </summary>
        public CPItemViewModel SelectedUPItem { get; set; }

        public void UpdateUnPurchasedList(string filter)
        {
        }

        public void UpdateUsersList(string filter)
        {
        }
    }
}
