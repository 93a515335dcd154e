/*
 * Data classes for items keyed by SKU. SaleItem pairs a SKU with sale start and end dates.
 * BraleViasItem holds an item's text fields, counts and download details, with Child_Items for
 * nested items of the same type. Its copy constructor carries over the descriptive and download
 * fields and resets the rest.
 */
using System.Collections.Generic;
using Avalonia.Media.Imaging;

namespace PelreRel.Models
{
    public class SaleItem
    {
        public string SKU { get; set; }

        public System.DateTime sale_start_date { get; set; }

        public System.DateTime sale_end_date { get; set; }
    }

    public class BraleViasItem {
        public int Id { get; set; }
        public string SKU { get; set; }
        public string company { get; set; }
        public string library_name { get; set; }
        public string short_description { get; set; }
        public string library_title { get; set; }
        public string price { get; set; }
        public string sale { get; set; }
        public string promo_text { get; set; }
        public string sound_count { get; set; }
        public string format { get; set; }
        public string sample_rate { get; set; }
        public string date_added { get; set; }
        public string has_extras { get; set; }
        public string has_alt_version { get; set; }
        public string category { get; set; }
        public string keywords { get; set; }
        public string details_short { get; set; }
        public string details_long { get; set; }
        public string path { get; set; }
        public string emails { get; set; }
        public string splits { get; set; }
        public bool add2newdb { get; set; }

        public string downloadpath { get; set; }
        public string image_uri { get; set; }

        public int total_file_count { get; set; }

        public int download_count { get; set; }

        public string stripeID { get; set; }

        /// <summary>
        /// A public field, not a property, set to a new empty list on every construction, copies
        /// included; a copy does not take the source's children.
        /// </summary>
        public List<BraleViasItem> Child_Items = new List<BraleViasItem>();

        public BraleViasItem() { }
        /// <summary>
        /// Copies the descriptive, path and download fields. Id stays 0 and Child_Items starts
        /// empty.
        /// </summary>
        public BraleViasItem(BraleViasItem item)
        {
            SKU = item.SKU;
            company = item.company;
            library_name = item.library_name;
            short_description = item.short_description;
            library_title = item.library_title;
            sound_count = item.sound_count;
            format = item.format;
            sample_rate = item.sample_rate;
            date_added = item.date_added;
            has_extras = item.has_extras;
            has_alt_version = item.has_alt_version;
            category = item.category;
            keywords = item.keywords;
            details_short = item.details_short;
            details_long = item.details_long;
            path = item.path;
            total_file_count = item.total_file_count;
            image_uri = item.image_uri;

            downloadpath = item.downloadpath;
            download_count = item.download_count;

            // price becomes a flag. "0" stays "0", and any other text, such as "4.99", "0.00" or
            // null, becomes "1".
            price = "0";
            if (item.price != "0")
            {
                price = "1";
            }
            
            // These fields are cleared rather than copied, so the copy carries none of the
            // source's promo_text, emails, splits, stripeID, sale or add2newdb values.
            promo_text = "";
            emails = "";
            splits = "";
            stripeID = "";
            sale = "";
            add2newdb = false;

        }
    }
}
