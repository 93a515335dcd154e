/*
 * Decides whether location-gated features may be used, based on the caller's country and a remote
 * switch list. GetGeoLocation fetches an XML description of the caller's IP and DoParseXml fills
 * GeoPlugin from it. Only on success does GetKillSwitches download the text switch list into the
 * static string fields. IsInternetGood ends true only when both fetches succeed, because a failed
 * switch fetch sets it back to false. IsGeoLocationAvailable reads GeoLocationOk and
 * GeoPlugin.CountryCode, so GetGeoLocation must run first.
 */
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Web;
using System.Xml;

namespace PelreRel.Services
{
    public static class GeoLocationService
    {
        /// <summary>
        /// Switch values as read from the list. Each stays empty until its line is parsed, and a
        /// key missing from a later list keeps its earlier value.
        /// </summary>
        public static string GeoLocationOk = "";
        public static string MasterDBOk = "";
        public static string MasterDBMsg = "";
        public static string BBCOk = "";
        public static string StreamingOk = "";
        public static string CPMOk = "";
        public static GeoPlugin GeoPlugin;
        /// <summary>
        /// Set false when a fetch or parse throws; IsGeoLocationAvailable refuses every country
        /// while it is false.
        /// </summary>
        public static bool IsInternetGood = false;

        /// <summary>
        /// Fetches over HTTP and blocks until done. An HTTP error status, a network failure and
        /// malformed XML all throw inside the try, so GeoPlugin keeps its earlier value and the
        /// switch list is not fetched.
        /// </summary>
        public static void GetGeoLocation()
        {
            Assistant.LogToFile("geoLocation Start >>> ");

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://freegeoip.app/xml/");
            try
            {

                using HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                Assistant.LogToFile("geoLocation >>> 01 ");

                using StreamReader reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8);

                string responseFromServer = reader.ReadToEnd();

                Assistant.LogToFile("geoLocation >>> 02 ");

                // DoParseXml returns an object even when the XML has no Response element, so
                // reaching the next lines does not prove that a country code was found.
                GeoPlugin = DoParseXml(responseFromServer);
                reader.Close();
                response.Close();
                Assistant.LogToFile("geoLocation Finished >>> ");
                IsInternetGood = true;
                // Called only after a successful lookup; if it fails, it sets IsInternetGood back
                // to false.
                GetKillSwitches();
            }
            catch (Exception ex)
            {
                Assistant.LogToFile("geoLocation Error >> " + ex.Message);
                IsInternetGood = false;
            }
        }

        /// <summary>
        /// Switch file format: one "key:value" per CRLF line, and the masterdb line also carries a
        /// third ":" field holding a message, which may itself contain ":". Keys match in any case,
        /// unknown keys are ignored, and a line with too few fields throws and ends the parse for
        /// every later line.
        /// </summary>
        private static void GetKillSwitches()
        {
            try
            {
                Assistant.LogToFile("GetKillSwitches Start >>> ");
                using HttpWebResponse response = (HttpWebResponse)((HttpWebRequest)WebRequest.Create("https://downloads.example/RSS/KillSwitches.txt")).GetResponse();

                Assistant.LogToFile("GetKillSwitches >>> 01 ");

                using StreamReader reader = new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8);

                string responseFromServer = reader.ReadToEnd();

                Assistant.LogToFile("GetKillSwitches >>> 02 ");

                // Only CRLF separates lines, so text that uses bare LF arrives as one row.
                // Example: "masterdb:off:Server down: back soon" splits into masterdb, off and
                // "Server down: back soon".
                string[] strRows = responseFromServer.Split(new string[] { "\r\n" },StringSplitOptions.RemoveEmptyEntries);
                foreach (var strRow in strRows)
                {
                    var strCol = strRow.Split(':', 3);
                    // Keys are lowercased only for this match; values are trimmed but keep their
                    // case.
                    switch (strCol[0].ToLower())
                    {
                        case "geook":
                            GeoLocationOk = strCol[1].Trim();
                            break;
                        case "masterdb":
                            MasterDBOk = strCol[1].Trim();
                            MasterDBMsg = strCol[2].Trim();
                            break;
                        case "bbc":
                            BBCOk = strCol[1].Trim();
                            break;
                        case "streaming":
                            StreamingOk = strCol[1].Trim();
                            break;
                        case "cpm":
                            CPMOk = strCol[1].Trim();
                            break;
                        default:
                            break;
                    }
                }
                reader.Close();
                response.Close();
                Assistant.LogToFile("GetKillSwitches Finished >>> ");
                IsInternetGood = true;
            }
            catch (Exception ex)
            {
                // Rows parsed before the failure keep their values, so a list cut short by a bad
                // row applies only its first part.
                Assistant.LogToFile("GetKillSwitches Error >> " + ex.Message);
                IsInternetGood = false;
            }
        }

        /// <summary>
        /// Reads the switch in three forms. If it is empty or starts with "all" in any case, every
        /// country passes; if it starts with "--", it is a blocklist; anything else is an
        /// allowlist. Example: "--cn,ru" gives false for code RU and true for DE, and "us,ca" gives
        /// false for DE.
        /// </summary>
        public static bool IsGeoLocationAvailable()
        {
            // Within this class, IsInternetGood becomes true only after DoParseXml has returned,
            // so GeoPlugin is set once this check passes.
            if (!IsInternetGood)
            {
                return false;
            }

            if (GeoLocationOk == string.Empty || GeoLocationOk.ToLower().StartsWith("all"))
            {
                return true;
            }

            if (GeoLocationOk.StartsWith("--"))
            {
                // The country is matched by substring against the lowercased code. Apart from the
                // "all" check, the switch value is not lowercased, so list entries must be written
                // in lowercase to match. CountryCode is null when the response lacked it, and then
                // no country matches the list.
                if (GeoPlugin.CountryCode != null && GeoLocationOk.Contains(GeoPlugin.CountryCode.ToLower()))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }

            // Allowlist case: a missing country code never matches, so the answer is false.
            if (GeoPlugin.CountryCode != null && GeoLocationOk.Contains(GeoPlugin.CountryCode.ToLower()))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// LoadXml throws on malformed text and is not caught here, so that failure reaches
        /// GetGeoLocation. Only the direct children of the first Response element are read; element
        /// names match case-sensitively and unknown elements are ignored.
        /// </summary>
        private static GeoPlugin DoParseXml(string xml)
        {
            Assistant.LogToFile("geoLocation >>> 03 ");
            GeoPlugin iplocInfo = new GeoPlugin();
            iplocInfo.ReceivedResponse = xml;
            XmlDocument xdoc = new XmlDocument();
            xdoc.LoadXml(xml);

            Assistant.LogToFile("geoLocation >>> 04 ");

            XmlNodeList xnList = xdoc.GetElementsByTagName("Response");

            // With no Response element the object holds only the raw text, and every location
            // field stays null.
            if (xnList.Count == 0)
            {
                Assistant.LogToFile("geoLocation >>> 04a: " + xml);
                return iplocInfo;
            }

            XmlNode node = xnList.Item(0).FirstChild;

            // An exception while walking keeps the fields read so far, and the object is still
            // returned.
            try
            {
                while (node != null)
                {
                    if (node.Name == "IP")
                    {
                        iplocInfo.IP = node.InnerText.ToString();
                    }
                    else if (node.Name == "CountryCode")
                    {
                        iplocInfo.CountryCode = node.InnerText.ToString();
                        Assistant.LogToFile("geoLocation >>> 06 Country Code: " + iplocInfo.CountryCode);
                    }
                    else if (node.Name == "CountryName")
                    {
                        iplocInfo.CountryName = node.InnerText.ToString();
                        Assistant.LogToFile("geoLocation >>> 07 Country Name: " + iplocInfo.CountryName);
                    }
                    else if (node.Name == "RegionCode")
                    {
                        iplocInfo.RegionCode = node.InnerText.ToString();
                        Assistant.LogToFile("geoLocation >>> 08 Region Code: " + iplocInfo.RegionCode);
                    }
                    else if (node.Name == "RegionName")
                    {
                        iplocInfo.RegionName = node.InnerText.ToString();
                        Assistant.LogToFile("geoLocation >>> 09 Region Name: " + iplocInfo.RegionName);
                    }
                    else if (node.Name == "City")
                    {
                        iplocInfo.City = node.InnerText.ToString();
                        Assistant.LogToFile("geoLocation >>> 10 City: " + iplocInfo.City);
                    }
                    else if (node.Name == "ZipCode")
                    {
                        iplocInfo.ZipCode = node.InnerText.ToString();
                    }
                    else if (node.Name == "TimeZone")
                    {
                        iplocInfo.TimeZone = node.InnerText.ToString();
                        Assistant.LogToFile("geoLocation >>> 12 TimeZone: " + iplocInfo.TimeZone);
                    }
                    else if (node.Name == "Latitude")
                    {
                        iplocInfo.Lattitude = node.InnerText.ToString();
                    }
                    else if (node.Name == "Longitude")
                    {
                        iplocInfo.Longitude = node.InnerText.ToString();
                    }
                    else if (node.Name == "MetroCode")
                    {
                        iplocInfo.MetroCode = node.InnerText.ToString();
                    }

                    node = node.NextSibling;
                }
                Assistant.LogToFile("geoLocation Success >>> ");
            }
            catch
            {
                Assistant.LogToFile("geoLocation Failure >>> ");
            }

            return iplocInfo;
        }

    }

    /// <summary>
    /// Holds one lookup. Each field takes the text of the child element with the same name, except
    /// Lattitude, which is filled from Latitude; ReceivedResponse keeps the raw XML.
    /// </summary>
    public class GeoPlugin
    {
        public string IP;
        public string City;
        public string CountryCode;
        public string CountryName;
        public string ZipCode;
        public string TimeZone;
        public string MetroCode;
        public string Lattitude;
        public string Longitude;
        public string RegionCode;
        public string RegionName;
        public string ReceivedResponse;
    }

}
