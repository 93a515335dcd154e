/*
 * Holds the bindable state for a pack manager screen as a ReactiveUI view model: visibility flags,
 * bottom-bar text, six progress values, the pack list and its filter inputs. Init builds the full
 * list `_AllItems` from `DatabaseManager.Instance.Items` once a signed-in user id exists. It tags
 * each paid pack with its download-folder state or purchase date, then copies the list into
 * `Items`. Setting `SelectedFilterId` or `TextFilter` runs `Filter`, which rebuilds `Items` from
 * `_AllItems` sorted by numeric price. The constructor runs `Init` before publishing itself
 * through the static `Instance`. The enable, disable and lookup helpers search only the currently
 * shown `Items`.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PelreRel.Enums;
using PelreRel.Models;
using PelreRel.Services;
using PelreRel.ViewModels;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;


namespace PelreRel.ViewModels
{


    public class ManagerViewModel : ReactiveObject
    {

        /// <summary>
        /// Assigned at the end of each constructor run, so the most recently constructed view model
        /// replaces any earlier one; it stays null until the first construction finishes.
        /// </summary>
        public static ManagerViewModel Instance;

        #region<Base>

        private bool _IsVisibleAvailableSpace = false;
        public Bitmap InfoImage
        {
            // Every read builds a new Bitmap from the asset file, so each binding evaluation loads
            // the image again.
            get => new Bitmap(Assistant.GetAssetFullPathFromName("BH-InformationStart.png"));
        }
        public IBrush ColorAvailableSpace 
        { get=>_ColorAvailableSpace; 
          set=>this.RaiseAndSetIfChanged(ref _ColorAvailableSpace, value); }

        private IBrush _ColorAvailableSpace = new SolidColorBrush(0xFFAFB898);//#FFAFB898
        
        public bool IsVisibleAvailableSpace
        {
            get=>_IsVisibleAvailableSpace;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleAvailableSpace, value);
        }
        public string AvailableSpace 
        { get => _AvailableSpace;
            set => this.RaiseAndSetIfChanged(ref _AvailableSpace, value); }

        private string _AvailableSpace = "Available Free Space: 120 GB";

        private bool _IsVisibleSignInState = false;
        private bool _IsVisibleLocalizeButton = true;
        public bool IsVisibleSignInState
        {
            get => _IsVisibleSignInState;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleSignInState, value);
        }
        public bool IsVisibleLocalizeButton
        {
            get => _IsVisibleLocalizeButton;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleLocalizeButton, value);
        }
        private bool _NewsPanelVisible = false;
        /// <summary>
        /// Each assignment also sets `IsVisibleLocalizeButton` to the opposite value, so the
        /// localize button hides while the news panel shows and returns when it closes.
        /// </summary>
        public bool NewsPanelVisible { get => _NewsPanelVisible;
            set
            {
                this.RaiseAndSetIfChanged(ref _NewsPanelVisible, value); IsVisibleLocalizeButton = !value;
            } }

        private string _News_Title = "";
        public string News_Title
        {
            get => _News_Title;
            set => this.RaiseAndSetIfChanged(ref _News_Title, value);
        }
        private string _News_Description = "";
        public string News_Description
        {
            get => _News_Description;
            set => this.RaiseAndSetIfChanged(ref _News_Description, value);
        }
        private bool _IsVisibleAlertImg = false;
        public bool IsVisibleAlertImg
        {
            get => _IsVisibleAlertImg;
            set => this.RaiseAndSetIfChanged(ref _IsVisibleAlertImg, value);
        }
        public int WidthForSelectedPath
        {
            get => _WidthForSelectedPath;
            set => this.RaiseAndSetIfChanged(ref _WidthForSelectedPath, value);
        }

        private int _WidthForSelectedPath = 240;

        #endregion

        #region<Bottom Bar>

        public string RemainingState
        {
            // Translates the stored count text: "2" gives "2 Downloads Remaining", "1" gives "1
            // Download Remaining", "0" gives "No more Downloads Remaining!", and anything else,
            // including the initial "3", gives an empty string.
            get=> _RemainingState=="2" ? _RemainingState + " Downloads Remaining" : _RemainingState=="1" ? _RemainingState + " Download Remaining" : _RemainingState=="0" ? "No more Downloads Remaining!":""; 
            set => this.RaiseAndSetIfChanged(ref _RemainingState, value); 
        }

        /// <summary>
        /// Starts at "3", which the getter maps to an empty string, so no remaining-downloads text
        /// shows until a value from 0 to 2 is set.
        /// </summary>
        private string _RemainingState = "3";
        public bool IsRemoveEnabled
        {
            get => _IsRemoveEnabled;
            set => this.RaiseAndSetIfChanged(ref _IsRemoveEnabled, value);
        }
        public bool IsReleaseEnabled
        {
            get => _IsReleaseEnabled;
            set => this.RaiseAndSetIfChanged(ref _IsReleaseEnabled, value);
        }
        public string MoveButtonText
        {
            get => _MoveButtonText;
            set => this.RaiseAndSetIfChanged(ref _MoveButtonText, value);
        }
      

        public string PauseResumeText
        {
            get => _PauseResumeText;
            set => this.RaiseAndSetIfChanged(ref _PauseResumeText, value);
        }

        public string SelectedPath
        {
            get => _SelectedPath;
            set => this.RaiseAndSetIfChanged(ref _SelectedPath, value);
        }
        public string SelectedTitle
        {
            get => _SelectedTitle;
            set => this.RaiseAndSetIfChanged(ref _SelectedTitle, value);
        }
        public string SelectedTitle2
        {
            get => _SelectedTitle2;
            set => this.RaiseAndSetIfChanged(ref _SelectedTitle2, value);
        }
        public string SelectedTitle3
        {
            get => _SelectedTitle3;
            set => this.RaiseAndSetIfChanged(ref _SelectedTitle3, value);
        }
        public string SelectedTitle4
        {
            get => _SelectedTitle4;
            set => this.RaiseAndSetIfChanged(ref _SelectedTitle4, value);
        }
        public string DownloadButtonText
        {
            get => _DownloadButtonText; 
            set => this.RaiseAndSetIfChanged(ref _DownloadButtonText, value); 
        }
        public string DownloadStatus
        {
            get => _DownloadStatus;
            set => this.RaiseAndSetIfChanged(ref _DownloadStatus, value);

        }
        public string Percentage
        {
            get => _Percentage;
            set => this.RaiseAndSetIfChanged(ref _Percentage, value);
        }

        public bool IsPercentageVisible
        {
            get => _IsPercentageVisible;
            set => this.RaiseAndSetIfChanged(ref _IsPercentageVisible, value);
        }

        public int SelectedLimitIndex
        {
            get => _SelectedLimitIndex;
            set => this.RaiseAndSetIfChanged(ref _SelectedLimitIndex, value);
        }
        
        private bool _IsRemoveEnabled = false;
        private bool _IsReleaseEnabled = false;
        private string _MoveButtonText = "Move";
        private string _PauseResumeText = "Pause";
        private string _SelectedPath = "";
        private string _SelectedTitle = "";
        private string _SelectedTitle2 = "";
        private string _SelectedTitle3 = "";
        private string _SelectedTitle4 = "";
        private string _DownloadButtonText = "Localize";
        private string _DownloadStatus = "Ready";
        private string _Percentage = "0%";


        private bool _IsPercentageVisible = false;
        private int _SelectedLimitIndex = 0;

        /// <summary>
        /// Resets all six bars; only bars that were not already 0 raise a change notification.
        /// </summary>
        public void ClearProgressValue()
        {
            this.ProgressValue1 = 0;
            this.ProgressValue2 = 0;
            this.ProgressValue3 = 0;
            this.ProgressValue4 = 0;
            this.ProgressValue5 = 0;
            this.ProgressValue6 = 0;
        }
        /// <summary>
        /// Caps the value at 100, while negative values pass through unchanged. Index 0 to 5
        /// selects `ProgressValue1` to `ProgressValue6`, and any other index is ignored. For
        /// example, `SetProgressValue(2, 130)` sets `ProgressValue3` to 100.
        /// </summary>
        public void SetProgressValue(int idx, int value)
        {
            if(value >100) { value = 100; }

            switch (idx)
            {
                case 0:
                    ProgressValue1 = value;
                    break;
                case 1:
                    ProgressValue2 = value;
                    break;
                case 2:
                    ProgressValue3 = value;
                    break;
                case 3:
                    ProgressValue4 = value;
                    break;
                case 4:
                    ProgressValue5 = value;
                    break;
                case 5:
                    ProgressValue6 = value;
                    break;
            }
        }
        public int ProgressValue1
        {
            get => _ProgressValue1;
            set => this.RaiseAndSetIfChanged(ref _ProgressValue1, value);
        }
        public int ProgressValue2
        {
            get => _ProgressValue2;
            set => this.RaiseAndSetIfChanged(ref _ProgressValue2, value);
        }
        public int ProgressValue3
        {
            get => _ProgressValue3;
            set => this.RaiseAndSetIfChanged(ref _ProgressValue3, value);
        }
        public int ProgressValue4
        {

            get => _ProgressValue4;
            set => this.RaiseAndSetIfChanged(ref _ProgressValue4, value);
        }
        public int ProgressValue5
        {
            get => _ProgressValue5;
            set => this.RaiseAndSetIfChanged(ref _ProgressValue5, value);
        }
        public int ProgressValue6
        {
            get => _ProgressValue6;
            set => this.RaiseAndSetIfChanged(ref _ProgressValue6, value);
        }

        private int _ProgressValue1 = 0;
        private int _ProgressValue2 = 0;
        private int _ProgressValue3 = 0;
        private int _ProgressValue4 = 0;
        private int _ProgressValue5 = 0;
        private int _ProgressValue6 = 0;

        private bool _IsBonusEnabled;
        public bool IsBonusEnabled
        {
            get => _IsBonusEnabled;
            set => this.RaiseAndSetIfChanged(ref _IsBonusEnabled, value);
        }
        public bool IsDownloadButtonEnabled
        {
            get => _IsDownloadButtonEnabled;
            set => this.RaiseAndSetIfChanged(ref _IsDownloadButtonEnabled, value);
        }

        /// <summary>
        /// These two are plain fields rather than notifying properties, so bindings are not told
        /// when they change.
        /// </summary>
        public bool IsSignIn;
        public bool IsDownloading = false;

        public bool IsDownloadEnabled
        {
            get => _IsDownloadEnabled;
            set
            {
                this.RaiseAndSetIfChanged(ref _IsDownloadEnabled, value);
                // IsMoveEnabled's binding is told only when downloads come back on, so a Move
                // enabled for a localized pack just before this turns false stays enabled.
                if (value) this.RaisePropertyChanged(nameof(IsMoveEnabled));
            }
        }
        public bool IsMoveVisible
        {
            get => _IsMoveVisible;
            set => this.RaiseAndSetIfChanged(ref _IsMoveVisible, value);
        }
        public bool IsMoveEnabled
        {
            // Returns false whenever `IsDownloadEnabled` is false, whatever was stored; the stored
            // value is kept and reappears once downloads are enabled again.
            get => IsDownloadEnabled == false ? false : _IsMoveEnabled;
            set => this.RaiseAndSetIfChanged(ref _IsMoveEnabled, value);
        }
        public double LimitOpacity
        {
            get => _LimitOpacity;
            set => this.RaiseAndSetIfChanged(ref _LimitOpacity, value);
        }

        /// <summary>
        /// Also drives `LimitOpacity`, which is set to 1 when enabled and 0.4 when disabled, on
        /// every assignment.
        /// </summary>
        public bool IsLimitEnabled
        {
            get => _IsLimitEnabled;
            set 
            { 
                this.RaiseAndSetIfChanged(ref _IsLimitEnabled, value);
                if (value) LimitOpacity = 1;
                else LimitOpacity = 0.4;

            }
        }
        public bool IsPauseEnabled
        {
            get => _IsPauseEnabled;
            set => this.RaiseAndSetIfChanged(ref _IsPauseEnabled, value);
        }

        #endregion


        #region<Center>
        private ObservableCollection<CPItemViewModel> _AllItems;
        private ObservableCollection<CPItemViewModel> _Items;
        /// <summary>
        /// The getter creates an empty collection on first read without raising a change
        /// notification, so it never returns null. The setter replaces the whole collection and
        /// notifies, which `Filter` and `Init` rely on to refresh the view.
        /// </summary>
        public ObservableCollection<CPItemViewModel> Items
		{
			get
			{
                if (_Items == null)
                    _Items = new ObservableCollection<CPItemViewModel>();
                return _Items;
			}
			set => this.RaiseAndSetIfChanged(ref _Items, value);
		}

        /// <summary>
        /// Empties both the shown and the full list; the null check on `Items` always passes
        /// because its getter never returns null.
        /// </summary>
        public void RemoveAll()
        {
            if(Items!=null) this.Items.Clear();
            if (this._AllItems != null) this._AllItems.Clear();
        }

        private bool _IsLoggedIn;
        public bool IsLoggedIn
        {
            get => _IsLoggedIn;
            set => this.RaiseAndSetIfChanged(ref _IsLoggedIn, value);
        }

        private bool _IsBHConnected;
        public bool IsBHConnected
        {
            get => _IsBHConnected;
            set => this.RaiseAndSetIfChanged(ref _IsBHConnected, value);
        }

        public string SignInState
        {
            get => _SignInState; 
            set => this.RaiseAndSetIfChanged(ref _SignInState, value); }

        /// <summary>
        /// Reads the backing field, not `Items`, and no change notification is raised for it, so
        /// bindings see its value only when they read it.
        /// </summary>
        public bool HasNoItems { get { if (_Items.Count == 0) return true; return false; } }
        public Bitmap CompanyMarkImage
        {
            get => _CompanyMarkImage; 
            set => this.RaiseAndSetIfChanged(ref _CompanyMarkImage, value); 
        }
        public bool AddToNewDB
        {
            get => _AddToNewDB;
            set {
                // Writes the flag through to the selected item as well, so toggling it edits that
                // pack's own setting.
                this.RaiseAndSetIfChanged(ref _AddToNewDB, value);
                if(_SelectedItem!=null)
                _SelectedItem.AddToNewDB = value;

            }
        }

        public Color CheckMarkColor
        {
            get => _CheckMarkColor;
            set => this.RaiseAndSetIfChanged(ref _CheckMarkColor, value);
        }

        /// <summary>
        /// Loads the default image when the view model is constructed; `SelectedItem` later
        /// replaces it per pack.
        /// </summary>
        private Bitmap _CompanyMarkImage = new Bitmap(Assistant.GetDefaultImagePath());

        private bool _IsDownloadButtonEnabled;
        private bool _IsDownloadEnabled;
        private bool _IsMoveVisible;
        private bool _IsMoveEnabled;
        private double _LimitOpacity = 1;
        private bool _IsLimitEnabled = true;
        private bool _IsPauseEnabled;
        private string _SignInState = "Please Log in via ElveZo!";
        private bool _AddToNewDB;
        private Color _CheckMarkColor = Colors.White;

        #endregion

        #region<TOP BUTTONS>

        public CPItemViewModel SelectedItem
        {
            get => _SelectedItem;
            // The selected field is stored before `AddToNewDB` is assigned. That order makes
            // `AddToNewDB`'s write-through reach the new item, which gets its own value back,
            // rather than pushing the new item's flag onto the previous one. With no selection,
            // the large default icon under the root `Assets` folder is shown, and the flag is
            // cleared without touching any item.
            set { this.RaiseAndSetIfChanged(ref _SelectedItem, value);
                if (value != null)
                {
                    CompanyMarkImage = Assistant.GetIcon(value.SourceNames);
                    AddToNewDB = value.AddToNewDB;

                }
                else
                {
                    string iconPath = System.IO.Path.Combine(Assistant.GetRootPath(), "Assets", "BH-BraleViaIconLarge.png");
                    CompanyMarkImage = new Bitmap(iconPath);
                    AddToNewDB = false;
                }
            }
        }


        public int SelectedFilterId
        {
            get => _SelectedFilterId;
            set
            {
                this.RaiseAndSetIfChanged(ref _SelectedFilterId, value);
                // Runs on every assignment, even an unchanged value. `Filter` treats 0 as all
                // packs, 1 as paid packs (price other than "0") and 2 as free packs; any other
                // value leaves the list empty.
                Filter();
            }
        }

        public string TextFilter
        {
            get => _TextFilter;
            set
            {
                // Each keystroke that changes the text triggers a full rebuild of `Items` through
                // `Filter`.
                this.RaiseAndSetIfChanged(ref _TextFilter, value);
                Filter();
            }
        }

        private string _TextFilter="";
        private CPItemViewModel _SelectedItem;
        private int _SelectedFilterId = 0;
        #endregion

        /// <summary>
        /// Returns early, leaving `_AllItems` and `Items` untouched, unless a sign-in setting with
        /// a non-empty `User_Id` exists. Otherwise each call builds a fresh `_AllItems`.
        /// </summary>
        public void Init()
        {
            #region<items>
            if (SignInViewModel.Instance == null || SignInViewModel.Instance.Setting == null || SignInViewModel.Instance.Setting.User_Id == null|| SignInViewModel.Instance.Setting.User_Id==string.Empty) 
                return;

           
            this._AllItems = new ObservableCollection<CPItemViewModel>();

            // If any pack throws, the loop stops there and the message is logged. Packs already
            // converted stay in `_AllItems`, later ones are skipped, and `Items` is still built
            // from the partial list.
            try
            {
                // Price is text here, so this orders by string rather than by number; for example
                // "9" sorts before "10". `Filter` later re-sorts numerically.
                foreach (var item in DatabaseManager.Instance.Items.OrderByDescending(x => x.price))
                {
                    // Free packs (price "0") show the company as the title, the library name as
                    // the description and the short description as the tag. Paid packs show the
                    // library name, short description and company in those places.
                    CPItemViewModel viewItem = new CPItemViewModel 
                    { Id = item.Id, 
                        Title = item.price == "0" ? item.company : item.library_name, 
                        ImageUri = item.image_uri, 
                        SourceNames = item.SKU, 
                        Description = item.price == "0" ? item.library_name : item.short_description, 
                        Price = item.price, 
                        Tag = item.price == "0" ? item.short_description : item.company, 
                        Company = item.company, 
                        AddToNewDB = item.add2newdb , 
                        Library_Title= item.library_title, 
                        Library_Name= item.library_name , 
                        PacksItem = item , 
                        IsVisibleTagImg=false

                    };

                    if (item.price != "0" && item.downloadpath!=null && item.downloadpath!=string.Empty)
                    {
                        // A pack counts as present when the check reports `AllGood` or
                        // `FileSmallMissing`, or whenever its SKU starts with "BHST", whatever the
                        // check reported.
                        DownloadMissingState missingState = Assistant.IsMissing(item.downloadpath, item.total_file_count, 0.1, 0.7);
                        if (missingState == DownloadMissingState.AllGood || item.SKU.StartsWith("BHST") || missingState == DownloadMissingState.FileSmallMissing)
                        {
                            string shortPath = Assistant.TruncatePath(item.downloadpath);
                            // The two leading spaces separate the text from the status image shown
                            // beside it; the tooltip carries the full, untruncated path.
                            viewItem.Tag = "  " + shortPath;
                            viewItem.TagImg = MainWindowViewModel.Instance.StatusImg;
                            viewItem.TagTip = item.downloadpath;
                            viewItem.IsVisibleTagImg = true;
                            viewItem.Status = CPItemStatus.Normal;

                        }
                        else
                        {
                            // Only `LocationMissing` gets its own tag and status; every other
                            // failing state is reported as files missing. Both cases show the
                            // alert image.
                            if (missingState == DownloadMissingState.LocationMissing)
                            {
                                viewItem.Tag = "  Location Missing";
                                viewItem.Status = CPItemStatus.LocationMissing;
                            }
                            else
                            {
                                viewItem.Tag = "  Files Missing";
                                viewItem.Status = CPItemStatus.FilesMissing;
                            }
                            viewItem.TagImg = MainWindowViewModel.Instance.AlertImg;
                            viewItem.TagTip = item.downloadpath;
                            viewItem.IsVisibleTagImg = true;
                        }

                    }else if (item.price != "0")
                        {
                        // A paid pack with no download path shows the purchase date recorded for
                        // its SKU in the server's purchased list; one the list lacks keeps its company.
                        var purchaseDate = WPServer.Instance.Purchased_Items?.bralevias.Where(x => x.SKU == item.SKU).FirstOrDefault()?.date_purchased;

                        // The short date follows the current culture's format.
                        if (purchaseDate != null)
                            viewItem.Tag = "Purchased: " + purchaseDate.Value.ToShortDateString();
                    }
                    this._AllItems.Add(viewItem);

                }
            }
            catch (Exception e) { Assistant.LogToFile("ManagerViewModel.Init: " + e.Message); }
            #endregion

            // Copies `_AllItems` in `Init`'s string-price order without applying the current
            // filter values; the numeric sort and filters apply only once `Filter` runs.
            this.Items = new ObservableCollection<CPItemViewModel>(this._AllItems);
        }
        public ManagerViewModel()
        {
            // `Init` runs before `Instance` is assigned, so anything reading
            // `ManagerViewModel.Instance` during `Init` sees the previous instance or null.
            this.Init();
            Instance = this;
        }
        /// <summary>
        /// Searches the full list, not the filtered one, and keeps packs whose download path is
        /// non-empty and whose folder exists on disk at call time. It returns an empty list before
        /// `Init` has built items.
        /// </summary>
        public IList<CPItemViewModel> GetDownloadedItems()
        {
            List<CPItemViewModel> returnValue = new List<CPItemViewModel>();
            if (_AllItems == null) return returnValue;

            foreach (var d in _AllItems)
            {
                if (d.PacksItem.downloadpath != string.Empty && System.IO.Directory.Exists(d.PacksItem.downloadpath))
                {
                    returnValue.Add(d);
                }
            }

            return returnValue;
        }
        public void Filter()
        {
            // Clearing the old collection in place empties it for any holder of that reference
            // before it is replaced below.
            Items.Clear();
            ObservableCollection<CPItemViewModel> filtered = new ObservableCollection<CPItemViewModel>();

            if (_AllItems == null) { Items = filtered; return; }

            // Unparsable or empty prices sort as 0. For example, prices "10", "9" and "abc" come
            // out as 10, 9, then "abc". The sort is stable, so equal prices keep their `_AllItems`
            // order.
            var sorted = _AllItems.OrderByDescending(x => int.TryParse(x.Price, out int price) ? price : 0);

            if (SelectedFilterId == 0)
            {
                if (sorted != null)
                    foreach (var v in sorted)
                    {
                        // The match is a case-insensitive substring test over seven pack fields
                        // using current-culture lowercasing, and an empty filter matches every
                        // pack.
                        if (TextFilter == string.Empty ||
                            v.PacksItem.company.ToLower().Contains(TextFilter.ToLower())
                            || v.PacksItem.short_description.ToLower().Contains(TextFilter.ToLower()) 
                            || v.PacksItem.keywords.ToLower().Contains(TextFilter.ToLower())
                            || v.PacksItem.details_long.ToLower().Contains(TextFilter.ToLower())
                            || v.PacksItem.details_short.ToLower().Contains(TextFilter.ToLower())
                            || v.PacksItem.library_name.ToLower().Contains(TextFilter.ToLower())
                            || v.PacksItem.library_title.ToLower().Contains(TextFilter.ToLower()))
                        {
                            filtered.Add(v);
                        }
                    }
            }
            else if (SelectedFilterId == 1)
            {
                if (sorted != null)
                    foreach (var v in sorted)
                    {
                        // Any price other than exactly "0" counts as paid, so an empty price lands
                        // in this tab and not in the free one.
                        if (v.Price != "0")
                        {
                            if (TextFilter == string.Empty ||
                                v.PacksItem.company.ToLower().Contains(TextFilter.ToLower())
                            || v.PacksItem.short_description.ToLower().Contains(TextFilter.ToLower())
                            || v.PacksItem.keywords.ToLower().Contains(TextFilter.ToLower())
                            || v.PacksItem.details_long.ToLower().Contains(TextFilter.ToLower())
                            || v.PacksItem.details_short.ToLower().Contains(TextFilter.ToLower())
                            || v.PacksItem.library_name.ToLower().Contains(TextFilter.ToLower())
                            || v.PacksItem.library_title.ToLower().Contains(TextFilter.ToLower()))
                            {
                                filtered.Add(v);
                            }
                        }

                    }
            }
            else if (SelectedFilterId == 2)
            {

                foreach (var v in sorted)
                {
                    // Only an exact "0" counts as free here.
                    if (v.Price == "0")
                    {
                        if (TextFilter == string.Empty || 
                            v.PacksItem.company.ToLower().Contains(TextFilter.ToLower()) 
                        || v.PacksItem.short_description.ToLower().Contains(TextFilter.ToLower())
                        || v.PacksItem.keywords.ToLower().Contains(TextFilter.ToLower())
                        || v.PacksItem.details_long.ToLower().Contains(TextFilter.ToLower())
                        || v.PacksItem.details_short.ToLower().Contains(TextFilter.ToLower())
                        || v.PacksItem.library_name.ToLower().Contains(TextFilter.ToLower())
                        || v.PacksItem.library_title.ToLower().Contains(TextFilter.ToLower()))
                        {
                            filtered.Add(v);
                        }
                    }

                }
            }

            // Holds the same item instances as `_AllItems`, so per-item state such as
            // `IsAddButtonEnable` survives refiltering. Assigning the collection notifies the
            // view.
            Items = filtered;
        }

        /// <summary>
        /// Unlike `Init` and `Filter`, an empty price is treated as free here as well as "0". The
        /// pack is inserted at the front of the full list, but `Filter` then re-sorts by price, so
        /// the front position only decides order among equal prices.
        /// </summary>
        public void AddPurchasedItem(PelreRel.Models.BraleViasItem newItem)
        {
            var v = new CPItemViewModel
            {
                Title = newItem.price == "0" || newItem.price == "" ? newItem.company:newItem.library_name,
                ImageUri = newItem.image_uri,
                SourceNames = newItem.SKU,
                Description = newItem.price == "0" || newItem.price == "" ? newItem.library_name: newItem.short_description,
                Price = newItem.price,
                Tag = newItem.price == "0" || newItem.price == "" ? newItem.short_description: newItem.company,
                Company = newItem.company,
                AddToNewDB = newItem.add2newdb,
                Library_Title = newItem.library_title,
                Library_Name = newItem.library_name,
                PacksItem = newItem
            };
            this._AllItems.Insert(0, v);

            Filter();
        }
        public bool IsAddedDB(string sku)
        {
            // Looks only in the shown list, so a pack hidden by the current filter reports false.
            // A found pack counts as added when its add button is disabled.
            var v = Items.Where(x => x.PacksItem.SKU == sku).FirstOrDefault();
            if (v == null) return false;
            if (v.IsAddButtonEnable) return false;
            else return true;
        }
        public void DisableCPItem(string name)
        {
            // Tries SKU, then library name, then company, and disables only the first match within
            // the shown list. For example, if two shown packs share a company name, only the
            // earlier one is affected.
            var v = Items.Where(x => x.PacksItem.SKU == name).FirstOrDefault();
            if (v == null) v = Items.Where(x => x.Library_Name == name).FirstOrDefault();
            if (v == null) v = Items.Where(x =>x.Company == name).FirstOrDefault();
            if (v != null) v.IsAddButtonEnable = false;
        }
        public void EnableCPItem(string name)
        {
            // Uses the same SKU, then library name, then company lookup over the shown list as
            // `DisableCPItem`, and re-enables only the first match.
            var v = Items.Where(x => x.PacksItem.SKU == name).FirstOrDefault();
            if (v == null) v = Items.Where(x => x.Library_Name == name).FirstOrDefault();
            if(v==null) v = Items.Where(x => x.Company == name).FirstOrDefault();
            if (v != null) v.IsAddButtonEnable = true;
        }
        public void EnableAllCPItems()
        {
            // Only packs in the current filtered view are reset; hidden ones keep their state
            // until they are reset while shown.
            foreach(var v in Items)
            {
                v.IsAddButtonEnable = true;
            }
        }
    }
}
