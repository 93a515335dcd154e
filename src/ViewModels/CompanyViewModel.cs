/*
 * View model for one vendor in the cart: it holds the vendor name and SKU prefix and raises change
 * notifications for the item-count tag, total price and pay button text. The icon is loaded once
 * from the SKU prefix and cached.
 */
using System;
using Avalonia.Media.Imaging;
using ReactiveUI;
using System.IO;

namespace PelreRel.ViewModels
{
    public class CompanyViewModel : ReactiveObject
    {
        public int Id { get; set; }
        public String PrefixSKU { get; set; }
        public String Name { get; set; }
        public String Tag
        {
            get { return _Tag; }
            set { this.RaiseAndSetIfChanged(ref _Tag, value); }
        }
        /// <summary>
        /// Tries a .jpg icon for PrefixSKU, then a .png one, then the default image. PrefixSKU must
        /// be set before the first read, and the result is never reloaded.
        /// </summary>
        public Bitmap Image
        {
            get
            {
                if (_Image == null)
                {
                    String imageFile = Assistant.GetIconFullPath(PrefixSKU, ".jpg");
                    if(File.Exists(imageFile))
                    {
                        _Image = new Bitmap(imageFile);
                    }
                    else
                    {
                        imageFile = Assistant.GetIconFullPath(PrefixSKU, ".png");
                        if (File.Exists(imageFile))
                        {
                            _Image = new Bitmap(Assistant.GetIconFullPath(PrefixSKU, ".png"));
                        }
                        else
                        {
                            _Image = new Bitmap(Assistant.GetDefaultImagePath());
                        }
                    }
                }
                return _Image;
            }
        }
        /// <summary>
        /// Dollars and cents, read from the prices as the server writes them.
        /// </summary>
        public decimal TotalPrice
        {
            get { return _TotalPrice; }
            set { this.RaiseAndSetIfChanged(ref _TotalPrice, value); }
        }
        public String PayButtonText
        {
            get { return _PayButtonText; }
            set { this.RaiseAndSetIfChanged(ref _PayButtonText, value); }
        }

        private String _Tag = "";
        private Bitmap _Image;
        private decimal _TotalPrice;
        /// <summary>
        /// Stays "Pay" until the cart writes a text containing the amount.
        /// </summary>
        private String _PayButtonText = "Pay";

    }
}
