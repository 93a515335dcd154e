/*
 * Holds the state of the card payment screen. The parameterless constructor fills CardInfo with
 * one entry per stored payment token and then two entries with no token, and it sets the static
 * Instance. The CompanyViewModel overload describes a whole company's cart, and the
 * CPItemViewModel overload describes a single pack. Both chain through this(), so the card list,
 * defaults and Instance are always set up before they fill in item details.
 */
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PelreRel.Models;
using PelreRel.Services;
using Newtonsoft.Json;
using ReactiveUI;
using System.Collections.Generic;
using System.Globalization;

namespace PelreRel.ViewModels
{
	public class PayWithCardViewModel : ReactiveObject
	{
		static public PayWithCardViewModel Instance;

		public const int percent_ElveZo = 50;
		public const int percent_Velnefen = 50;

		/// <summary>
		/// This initializer loads the asset for every instance, even though both overloads then
		/// replace Image.
		/// </summary>
		private Bitmap _Image = new Bitmap(Assistant.GetAssetFullPathFromName("BH-BraleViaIconLarge.png"));
		public string ImageUrl { get; set; }
		public Bitmap Image
		{
			get => _Image;
			set
			{
				this.RaiseAndSetIfChanged(ref _Image, value);
			}
		}
		private Bitmap _CompanyMarkImage;
		public Bitmap CompanyMarkImage
		{
			get => _CompanyMarkImage;
			set => this.RaiseAndSetIfChanged(ref _CompanyMarkImage, value);
		}

		private bool _IsVisibleQtyPanel = true;
		public bool IsVisibleQtyPanel
		{
			get => _IsVisibleQtyPanel; set
			{
				this.RaiseAndSetIfChanged(ref _IsVisibleQtyPanel, value);
			}
		}
		private string _GetQuoteTextString = "";
		public string GetQuoteTextString
		{
			get => _GetQuoteTextString;
			set
			{
				this.RaiseAndSetIfChanged(ref _GetQuoteTextString, value);
			}
		}
		private bool _IsVisiblePSEMark;
		public bool IsVisiblePSEMark
		{
			get => _IsVisiblePSEMark; set => this.RaiseAndSetIfChanged(ref _IsVisiblePSEMark, value);
		}

		private Bitmap _Image2;
		public Bitmap Image2
		{
			get =>_Image2;
			set => this.RaiseAndSetIfChanged(ref _Image2, value);
		}

		private Color _CheckMarkColor = Colors.White;
		public Color CheckMarkColor
		{
			get => _CheckMarkColor;
			set
			{
				this.RaiseAndSetIfChanged(ref _CheckMarkColor, value);
			}
		}

		private bool _IsProcessingVisible;
		public bool IsProcessingVisible
		{
			get => _IsProcessingVisible;
			set
			{
				this.RaiseAndSetIfChanged(ref _IsProcessingVisible, value);
			}
		}

		private string _PayButtonText = "Pay";
		public string PayButtonText
		{
			get => _PayButtonText;
			set => this.RaiseAndSetIfChanged(ref _PayButtonText, value);
		}

		private string _Title = "";
		public string Title
		{
			get => _Title;
			set
			{
				this.RaiseAndSetIfChanged(ref _Title, value);
			}
		}

		private string _Description="";
        public string Description { get => _Description;
			set => this.RaiseAndSetIfChanged(ref _Description, value);
		}

		private string _Price="";
        public string Price { 
			get => _Price;
			set => this.RaiseAndSetIfChanged(ref _Price, value); 
		}
		private string _PricePer="";
        public string PricePer
		{
			get => _PricePer;
			set => this.RaiseAndSetIfChanged(ref _PricePer, value);
		}
		
		/// <summary>
		/// Starts true, but the parameterless constructor sets it to false. The setter raises
		/// notification only when the value actually changes.
		/// </summary>
		private bool _IsDebugMode = true;

		public BraleViasItem PacksItem { get; set; }
		/// <summary>
		/// A plain field, so changing it raises no notification.
		/// </summary>
		public bool IsSinglePack =true;
		public string Email { get; set; }
		public string CardNumber { get; set; }
		public string ExpYear { get; set; }
		public string ExpMonth { get; set; }

		public string CVC { get; set; }
		public string NameOnCard { get; set; }
		public string CountryOrRegion { get; set; }
		public int SelectedPaymentIndex { get; set; }
		public bool IsOldMethod { get; set; }
		/// <summary>
		/// Stays -1 unless the single-pack constructor copies the item's Id.
		/// </summary>
		public int SelectedItemID=-1;
		public ITEM_VERSION SelectedVersion { get; set; }

		public bool IsDebugMode
		{
			get => _IsDebugMode; set
			{
				if (_IsDebugMode != value)
				{
					_IsDebugMode = value;
					this.RaisePropertyChanged();
				}
			}
		}
		private IBrush _SelectCardTextColor = new SolidColorBrush(0xffb9c2c7);
		public IBrush SelectCardTextColor
		{
			get => _SelectCardTextColor; set => this.RaiseAndSetIfChanged(ref _SelectCardTextColor, value);
		}
		private string _SelectCardText = "Select Card in Account";
		public string SelectCardText
		{
			get => _SelectCardText;
			set => this.RaiseAndSetIfChanged(ref _SelectCardText, value); 
		}

		/// <summary>
		/// The A pack starts fully opaque and the B and C packs are dimmed to 0.4.
		/// </summary>
		private double _OpacityAPack = 1;
		public double OpacityAPack
		{
			get => _OpacityAPack; set => this.RaiseAndSetIfChanged(ref _OpacityAPack, value);
		}
		private double _OpacityBPack = 0.4;
		public double OpacityBPack
		{
			get => _OpacityBPack; set => this.RaiseAndSetIfChanged(ref _OpacityBPack, value);
		}
		private double _OpacityCPack = 0.4;
		public double OpacityCPack
		{
			get => _OpacityCPack; set => this.RaiseAndSetIfChanged(ref _OpacityCPack, value);
		}

		/// <summary>
		/// Never returns null. Without a server token it returns a new empty SignInInfo on every
		/// call, so callers can loop over tokens, but anything written to that object is lost.
		/// </summary>
		public SignInInfo Token
		{
			get 
			{ 
				if(WPServer.Instance.Token!=null)
					return WPServer.Instance.Token;
				return new SignInInfo() {tokens=new List<PaymentToken>() };
			}
		}

		private List<CardInfoModel> _CardInfo;
		public List<CardInfoModel> CardInfo
		{
			get => _CardInfo; set => this.RaiseAndSetIfChanged(ref _CardInfo, value);
		}

		public List<ProductItemViewModel> ProductItems;

		private bool _IsVersionButtonVisible;
		public bool IsVersionButtonVisible
		{
            get => _IsVersionButtonVisible; 
			set => this.RaiseAndSetIfChanged(ref _IsVersionButtonVisible, value);
		}

		public PayWithCardViewModel()
		{
			CardNumber = "4242424242424242";
			ExpYear = "2020";
			ExpMonth = "10";

			IsOldMethod = true;
			SelectedPaymentIndex = 0;

			List<CardInfoModel> cardInfo= new List<CardInfoModel>();

			// With no token the list holds only the two trailing entries. With a token, its tokens
			// list must be non-null.
			if (WPServer.Instance.Token != null)
			{
				foreach (var token in WPServer.Instance.Token.tokens)
				{
					cardInfo.Add(new CardInfoModel() { PaymentToken= token, Title = token.ToString() });
				}
			}
			// The setter notifies once, and the two Adds below change the same list without
			// further notification.
			CardInfo = cardInfo;
			// Entries with a null PaymentToken are not cards, and code reading a selection must
			// skip them. With two tokens the list has four entries, and indexes 2 and 3 are these
			// placeholders.
			CardInfo.Add(new CardInfoModel() { PaymentToken = null, Title = "------------"});
			CardInfo.Add(new CardInfoModel() { PaymentToken = null, Title = "Add or Remove Card" });
			
			IsDebugMode = false;

			Instance = this;
		}

        /// <summary>
        /// Price is TotalPrice formatted in invariant culture, so 12.5 becomes "12.5". Description
        /// gets one "Title x Qty" line per cart item. If the company has no cart entry, Description
        /// stays empty and ProductItems stays null.
        /// </summary>
        public PayWithCardViewModel(CompanyViewModel item) : this()
        {
            IsSinglePack = false;

            Image = item.Image;
            Title = item.Name;
            Price = item.TotalPrice.ToString(CultureInfo.InvariantCulture);
            IsVisibleQtyPanel = false;


            if (CartViewModel.Instance.CartItems.TryGetValue(item, out var itemList))
            {
                foreach (var item2 in itemList)
                {
                    // Each += goes through the setter, so notification is raised once per cart
                    // item.
                    Description += item2.Title + " x " + item2.Qty + System.Environment.NewLine;
                }
                //for payment use
                ProductItems = new List<ProductItemViewModel>(itemList);
            }
        }
        /// <summary>
        /// Price carries the single-user suffix while PricePer shows only the dollar amount, and
        /// PacksItem must be non-null for the lines below.
        /// </summary>
        public PayWithCardViewModel(CPItemViewModel item) : this()
		{
			IsSinglePack = true;
			Title = item.Title;
			Description = item.Description;
			Price = Assistant.GetPrice(item.PacksItem) + " (single-user license)";
			ImageUrl = item.ImageUri;
			Image = item.Image;
			SelectedItemID = item.Id;
			PricePer = "$" + Assistant.GetPrice(item.PacksItem);

			PacksItem= item.PacksItem;

			// The version button appears only when the pack has child items, so Child_Items must
			// not be null.
			IsVersionButtonVisible = PacksItem.Child_Items.Count>0;

			//for PSE Mark
			var fullPath = Assistant.GetAssetFullPathFromName(PacksItem.SKU.Split('-')[0] + ".png");
            // The prefix is the SKU text before the first '-'. For example "PSE-001" gives "PSE"
            // and looks for "PSE.png", while a SKU without '-' uses the whole SKU. The mark is set
            // only when the prefix is exactly "PSE" and the file exists, so otherwise
            // CompanyMarkImage stays null.
            if (PacksItem.SKU.Split('-')[0] == "PSE" && System.IO.File.Exists(fullPath))
			{
				CompanyMarkImage = new Avalonia.Media.Imaging.Bitmap(fullPath);
			}
		}

	}
}
