/*
 * View model for one catalog item row: it carries display text and the catalog record (PacksItem),
 * loads the item image by SKU on first use, and holds the tag and alert images and the state of
 * the add, relink and update buttons. Properties backed by a field and RaiseAndSetIfChanged notify
 * bound views when changed, while the plain auto-properties and public fields do not. AddToNewDB
 * writes through to PacksItem.add2newdb, and IsAddButtonEnable also sets Opacity. CartViewModel
 * reads PacksItem, Title, Company, Image and IsVersionB to build cart entries.
 */
using Avalonia.Media.Imaging;
using Avalonia.Media;
using PelreRel.Models;
using ReactiveUI;
using System;
using System.Reactive;

namespace PelreRel.ViewModels
{
    public class CPItemViewModel : ReactiveObject
    {
        public CPItemStatus Status;

        /// <summary>
        /// Read from MainWindowViewModel.Instance in the field initializer, so that instance must
        /// exist before any item is constructed, or construction throws NullReferenceException.
        /// </summary>
        private Bitmap _TagImg = MainWindowViewModel.Instance.StatusImg;
        private Bitmap _Image;
        private String _TagTip = "";
        private bool _IsVisibleTagImg = false;
        private String _Tag = "";
        private bool _AddToNewDB = false;

        /// <summary>
        /// When true, CartViewModel adds PacksItem.Child_Items[0] to the cart instead of PacksItem
        /// itself.
        /// </summary>
        public bool IsVersionB = false;

        private bool _IsAddButtonVisible = true;
        private bool _IsAddButtonEnable = true;
        private String _Opacity = "1.0";

        private bool _IsRelinkButtonVisible = false;
        private bool _IsUpdateButtonVisible = false;

        private IBrush _SelectedItemBg = new SolidColorBrush(Color.Parse("#FF22252A"));
        private IBrush _SelectedItemFg = new SolidColorBrush(Color.Parse("#FFB9C2C7"));

        public int Id { get; set; }
        public String ImageUri { get; set; }
        /// <summary>
        /// Loaded once from PacksItem.SKU on the first read and then cached, so PacksItem must be
        /// set before the first read; there is no setter and no change notification.
        /// </summary>
        public Bitmap Image {
            get
            {
                if (_Image == null)
                {
                    _Image = Assistant.GetImage(PacksItem.SKU);
                }
                return _Image;
            }
        }
        public Bitmap AlertImg
        {
            get
            {
                return MainWindowViewModel.Instance.AlertImg;
            }
        }
        public Bitmap TagImg
        {
            get { return _TagImg; }
            set { this.RaiseAndSetIfChanged(ref _TagImg, value); }
        }
        public String TagTip
        {
            get { return _TagTip; }
            set { this.RaiseAndSetIfChanged(ref _TagTip, value); }
        }
        public bool IsVisibleTagImg
        {
            get { return _IsVisibleTagImg; }
            set { this.RaiseAndSetIfChanged(ref _IsVisibleTagImg, value); }
        }
        public String Title { get; set; }
        public String SourceNames { get; set; }
        public String Description { get; set; }
        public String Price { get; set; }
        public String Tag
        {
            get { return _Tag; }
            set { this.RaiseAndSetIfChanged(ref _Tag, value); }
        }
        public String Other { get; set; }
        public String Company { get; set; }
        public String Library_Title { get; set; }
        public String Library_Name { get; set; }
        /// <summary>
        /// Raises no change notification; if PacksItem is still null, only the local value is kept
        /// and is not copied later.
        /// </summary>
        public bool AddToNewDB
        {
            get { return _AddToNewDB; }
            set { 
                _AddToNewDB = value;
                if(PacksItem != null)
                {
                    PacksItem.add2newdb = value;
                }
            }
        }
        public String PromoText { get; set; }
        public BraleViasItem PacksItem { get; set; }


        public bool IsRelinkButtonVisible
        {
            get { return _IsRelinkButtonVisible; }
            set { this.RaiseAndSetIfChanged(ref _IsRelinkButtonVisible, value); }
        }
        public bool IsUpdateButtonVisible
        {
            get { return _IsUpdateButtonVisible; }
            set { this.RaiseAndSetIfChanged(ref _IsUpdateButtonVisible, value); }
        }
        public bool IsAddButtonVisible
        {
            get { return _IsAddButtonVisible; }
            set { this.RaiseAndSetIfChanged(ref _IsAddButtonVisible, value); }
        }
        public bool IsAddButtonEnable
        {
            get { return _IsAddButtonEnable; }
            // Opacity is updated before the flag: true gives "1.0", false gives "0.2", and the
            // string is passed to the view as is.
            set {
                if (value)
                {
                    Opacity = "1.0";
                }
                else
                {
                    Opacity = "0.2";
                }
                this.RaiseAndSetIfChanged(ref _IsAddButtonEnable, value);
            }
        }
        public String Opacity
        {
            get { return _Opacity; }
            set { this.RaiseAndSetIfChanged(ref _Opacity, value); }
        }
        public IBrush SelectedItemBg
        {
            get { return _SelectedItemBg; }
            set { this.RaiseAndSetIfChanged(ref _SelectedItemBg, value); }
        }
        public IBrush SelectedItemFg
        {
            get { return _SelectedItemFg; }
            set { this.RaiseAndSetIfChanged(ref _SelectedItemFg, value); }
        }
    }
}
