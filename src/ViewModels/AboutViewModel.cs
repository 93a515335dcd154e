/*
 * Supplies the About page's content: bitmaps loaded from asset files, fixed text grouped by
 * section, and a version line built from the running assembly's file. Two click handlers pass
 * fixed web addresses to Assistant.OpenUrl. Nothing is cached or shared, since every property read
 * builds its value anew. The class holds no state, so its members can be read or called in any
 * order.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using Avalonia.Controls;

namespace PelreRel.ViewModels
{
    public class AboutViewModel : ReactiveObject
    {
        public AboutViewModel()
        {
        }


        /// <summary>
        /// Each read constructs a new Bitmap from the path that Assistant.GetAssetFullPathFromName
        /// resolves for the asset name. The manager and license images work the same way, so a
        /// missing or unreadable file surfaces when the view reads the property, not when the view
        /// model is constructed.
        /// </summary>
        public Avalonia.Media.Imaging.Bitmap BraleViaImage
        {
            get { return new Avalonia.Media.Imaging.Bitmap(Assistant.GetAssetFullPathFromName("BH-BraleViaIconLarge.png")); }
        }

        public Avalonia.Media.Imaging.Bitmap ManagerImage
        {
            get { return new Avalonia.Media.Imaging.Bitmap(Assistant.GetAssetFullPathFromName("manager.png")); }
        }

        public Avalonia.Media.Imaging.Bitmap LicenseImage
        {
            get { return new Avalonia.Media.Imaging.Bitmap(Assistant.GetAssetFullPathFromName("license.png")); }
        }


        /// <summary>
        /// Handlers for the two learn-more buttons; each passes one fixed address to
        /// Assistant.OpenUrl and returns nothing.
        /// </summary>
        public void OnLearnMore1Clicked()
        {
            Assistant.OpenUrl("https://bralevia.example/bralevia-manager/");
        }
        public void OnLearnMore2Clicked()
        {
            Assistant.OpenUrl("https://bralevia.example/knowledge-base/bralevia-manager-marketplace/");
        }

        // Cloud Packs
        public string BraleViaDetails1
        {
            get {
                return "BraleVias are SFX that stream from the cloud. Many free packs are already in the Manager Page and retail packs are now available from the top SFX manufactures in the industry on the 'Store Page'.";
            }
        }

        public string BraleViaDetails2
        {
            get {
                return "Purchased packs will stream if your Maintenance Period is active. If not you will have 7 days to stream them before you will need to Download them.";
            }
        }

        // Manager
        public string ManagerInfo
        {
            get { return "The Manager"; }
        }
        public string ManagerDetails1
        {
            get {
                return "A Centralized place to manage all your SFX purchased thru the store.  'Add' them to ElveZo or 'Localize' them.  Whatever works best for you to 'Keep Your Flow Going!'";
            }
        }
        public string ManagerDetails2
        {
            get {
                return "Most all features of the BraleVia Manager can still be used if you are a not a ElveZo user, but why would you want to be... 8)";
            }
        }

        // License
        public string LicenseInfo
        {
            get { return "License Info"; }
        }
        /// <summary>
        /// The blank line before the IMPORTANT paragraph comes from the doubled \r\n pair inside
        /// the literal, so the paragraph layout depends on the view rendering these line breaks as
        /// written.
        /// </summary>
        public string LicenseDetails1
        {
            get {
                return "Each vendor's EULA will be displayed at the time of purchase should be followed. \r\n\r\nIMPORTANT: If more than one user will be accessing the purchased BraleVia simultaneously, more than one copy (license) will need to be purchased.\r\nExample: If there are 5 sound designers using a BraleVia in the same facility, 5 copies (licenses) of the retail BraleVia will need to be purchased";
            }
        }
        public string LicenseDetails2
        {
            get {
                return "Need a ‘Formal Quote’ for a multi-seat license for your Facility? Click the button below.";
            }
        }

        // version
        public string Version
        {
            // Recomputed on every read; the file's version resource is opened again each time the
            // view asks for it.
            get
            {
                // ProductVersion is read from the version resource of the executing assembly's
                // file. A ProductVersion of "1.0" yields "BraleVia Manager version 1.0".
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                string version = "BraleVia Manager version " + versionInfo.ProductVersion;
                return version;
            }
        }
    }
}
