/*
 * Read-only fixed texts for the contact page, with no change notification because the values never
 * change.
 */
using System;

namespace PelreRel.ViewModels
{
    public class ContactViewModel
    {
        public String ContactInfo { get { return "Wanna sell your SFX Packs?"; } }
        public String ContactDetails { get { return "If your interested in selling some BraleVias via ElveZo, LLC... Click the below button to contact us!"; } }
        public String ProblemInfo { get { return "Having BraleVia Issues?"; } }
        public String ProblemDetails { get { return "If you want to report a BraleVia related issue like missing files, missing WF cache files or Playback problems ... Click the below button to fill out a report."; } }
        public String ContactOtherInfo { get { return "Not Seeing your favorite Vendor?"; } }
        public String ContactOtherDetails { get { return "Help us create a better work space for you by reaching out to them letting them know they can be apart of CPM too!\r\nInclude bralevias@vendor.example in your email and we can take it there."; } }
    }
}
