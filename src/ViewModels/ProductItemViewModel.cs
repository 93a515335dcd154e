/*
 * Represents one product row with its price, quantity and display state. The Price and Qty setters
 * derive Tag and TotalPrice and then fire the plain OnPropertyChanged event, so listeners can
 * recompute totals. Image is loaded lazily from the pack's SKU, and AddToNewDB mirrors its value
 * into the pack.
 */
using System;
using System.Globalization;

using Avalonia.Media;
using Avalonia.Media.Imaging;

using ReactiveUI;
using PelreRel.Models;
using PelreRel.Services;
using PelreRel.Views;


namespace PelreRel.ViewModels
{
	public class ProductItemViewModel : ReactiveObject
	{
		private bool _IsVisibleWhenQty1;
		public string Id { get; set; }

		public string ImageUri { get; set; }

		public bool IsVisibleWhenQty1
		{ get => _IsVisibleWhenQty1;
			set 
			{
				this.RaiseAndSetIfChanged(ref _IsVisibleWhenQty1, value);
			} 
		}
		private Bitmap _Image;
		public Bitmap Image
		{
			get
			{
				// PacksItem must be set before the first read. The image is loaded once here
				// without raising notification.
				if (_Image == null)
					_Image = Assistant.GetImage(PacksItem.SKU);
				return _Image;
			}
			set
			{
				this.RaiseAndSetIfChanged(ref _Image, value);
			}
		}

		public string Title { get; set; }
		public string SourceNames { get; set; }
		public string Description { get; set; }

		private string _Price = "";
		/// <summary>
		/// The Qty setter switches this suffix, and the Price setter uses whichever suffix is
		/// current.
		/// </summary>
		private string priceSuffix = " (single-user license)";
		public string Price
		{
			get => _Price;
			set
			{
				this.RaiseAndSetIfChanged(ref _Price, value);
				// This Tag and total use Price alone without Qty, so a Price "20" set after Qty
				// "3" shows "$20" until Qty is set again.
				Tag = "Price: $" + Price + priceSuffix;
				TotalPrice = "$" + Price;
				// Runs on every set, even when the value did not change, because only
				// RaiseAndSetIfChanged checks for equality.
				OnPropertyChanged?.Invoke();
			}
		}

		private string _Qty = "1";
		public string Qty
		{
			get => _Qty;
			set
			{
				this.RaiseAndSetIfChanged(ref _Qty, value);
				// Only the exact string "1" counts as single-user. Any other text, such as "01" or
				// "", selects the multi-seat suffix and sets IsVisibleWhenQty1 to true.
				if (value == "1")
				{
					priceSuffix = " (single-user license)";
					IsVisibleWhenQty1 = false;
				}
				else
				{
					priceSuffix = " (multi-seat license)";
					IsVisibleWhenQty1 = true;
				}
				Tag = "Price: $" + Price + priceSuffix;
				// Price is read as the server writes it, whatever the culture; a Price or Qty that
				// does not parse counts as 0. For example Price "20" with Qty "3" gives "$60".
				decimal.TryParse(Price, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal price);
				int.TryParse(Qty, out int qty);
				TotalPrice = "$" + (price * qty).ToString(CultureInfo.InvariantCulture);
				OnPropertyChanged?.Invoke();
			}
		}

		private string _TotalPrice = "";
		public string TotalPrice
		{
			get => _TotalPrice;
			set
			{
				this.RaiseAndSetIfChanged(ref _TotalPrice, value);
			}
		}

		public string Other { get; set; }
		public string Company { get; set; }

		public string Library_Title { get; set; }
		public string Library_Name { get; set; }

		public delegate void delegate_OnPropertyChanged();
		/// <summary>
		/// Takes no arguments, so listeners must read Price, Qty or TotalPrice themselves. It fires
		/// after every Price or Qty set.
		/// </summary>
		public event delegate_OnPropertyChanged OnPropertyChanged;

		private bool _AddToNewDB;
		public bool AddToNewDB
		{
			get => _AddToNewDB;
			set
			{
				// Raises no notification, and it copies the value into the pack only when a pack
				// is attached.
				_AddToNewDB = value;
				if (PacksItem != null)
					PacksItem.add2newdb = value;
			}
		}

		public string PromoText { get; set; }
		public BraleViasItem PacksItem { get; set; }
		private string _Opacity = "1.0";

		public string Opacity
		{
			get => _Opacity;
			set
			{
				this.RaiseAndSetIfChanged(ref _Opacity, value);
			}
		}
		private IBrush _SelectedItemBg = new SolidColorBrush(0xff22252a);
		public IBrush SelectedItemBg
		{
			get => _SelectedItemBg;
			set
			{
				this.RaiseAndSetIfChanged(ref _SelectedItemBg, value);
			}
		}

		private string _Tag = "";
		public string Tag
		{
			get => _Tag;
			set
			{
				this.RaiseAndSetIfChanged(ref _Tag, value);
			}
		}
		private IBrush _SelectedItemFg = new SolidColorBrush(0xffb9c2c7);
		public IBrush SelectedItemFg
		{
			get => _SelectedItemFg;
			set
			{
				this.RaiseAndSetIfChanged(ref _SelectedItemFg, value);
			}
		}

		public ProductItemViewModel()
		{
		}
	}
}
