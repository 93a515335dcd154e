/*
 * Talks to a WordPress REST namespace on a shop server. SignIn stores a SignInInfo token, and
 * later requests send that token's nonce, and often its user id, as query values. Most calls treat
 * a response as successful when its body lacks marker substrings such as "error", "nouser" or
 * "Missing!!!". Failures are written to the log file and to LastError, and the call returns false,
 * null or an empty default. The singleton shares Token, IsSignIn, Purchased_Items and LastError
 * across callers. The metadata calls decrypt keys for Stripe and Mailjet and dereference Token, so
 * they need a prior successful SignIn.
 */
using PelreRel.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web;

namespace PelreRel.Services
{
    public class WPServer
    {
        // Get BraleVias info
        static readonly string url = (Environment.GetEnvironmentVariable("CPM_SERVER") is string s && s.Trim() != "") ? s.Trim().TrimEnd('/') + "/wp-json/cp" : "https://www.shop-server.example/wp-json/cp";
        const string old_url = "https://www.shop-server.example/wp-json/license";
        /// <summary>
        /// One client is reused for every request, and each call blocks on .Result.
        /// </summary>
        HttpClient httpClient = new HttpClient();
        public SignInInfo Token;
        public bool IsSignIn;
        public string LastError = "";

        public PurchasedItemList Purchased_Items;
        public static WPServer Instance = new WPServer();
        /// <summary>
        /// Makes the local database match the server's purchase list in two passes. The first pass
        /// updates download counts or adds items fetched from BraleViasServer; SKUs it cannot find
        /// there are skipped. The second pass removes local items whose price is not exactly "0"
        /// and that are missing from the list. If the fetch fails or the list is empty, nothing is
        /// changed, so the database is never emptied by an empty server answer.
        /// </summary>
        public void SyncDBWithOnlineDB(string user_id)
        {
            PurchasedItemList item_list = GetPurchasedItmes(user_id);
            if (item_list != null && item_list.bralevias != null && item_list.bralevias.Count > 0)
            {
                //first check each items in item_list
                //if it's not in Downloaded, fetch from this server and add to DB
                //if it is, update its dl_count in DB
                foreach (var ii in item_list.bralevias)
                {
                    var db_item = DatabaseManager.Instance.GetAllItems().Where(x => x.SKU == ii.SKU).FirstOrDefault();
                    if (db_item != null)
                    {
                        db_item.download_count = ii.dl_count;
                        DatabaseManager.Instance.UpdateCPItemInDB(db_item);
                    }
                    else
                    {
                        db_item = BraleViasServer.Instance.FindItem(ii.SKU);
                        if (db_item != null)
                        {
                            db_item.download_count = ii.dl_count;
                            DatabaseManager.Instance.AddCPItemToDB(db_item);
                        }
                    }
                }

                //second, Delete db items not exist in items_list except free items
                foreach (var ii in DatabaseManager.Instance.GetAllItems())
                {
                    // Free items are recognized only by the literal string "0"; an item priced
                    // "0.00" counts as paid and can be removed.
                    if (ii.price != "0" &&
                        item_list.bralevias.Where(x => x.SKU == ii.SKU).FirstOrDefault() == null)
                    {
                        //remove this item from DB.
                        DatabaseManager.Instance.RemoveCPItemFromDB(ii);
                    }
                }
            }
        }
        /// <summary>
        /// Returns "" before sign-in, so such requests go out with an empty nonce.
        /// </summary>
        public string GetNonce()
        {
            if (Token == null) return "";
            return Token.nonce;
        }
        /// <summary>
        /// Reports true when the body contains neither "error" nor "nouser". A rejected response
        /// returns false with LastError cleared, while a thrown exception returns false with
        /// LastError set.
        /// </summary>
        public bool UpdateDownloadPath(string user_id, string sku, string dl_path, string dl_count, string tf_count = "")
        {
            try
            {
                var bytes = System.Text.Encoding.UTF8.GetBytes(dl_path ?? "");
                var _base_dl_path = System.Convert.ToBase64String(bytes);

                Uri endpoint = new Uri(string.Format(url + "/bralevias_p4?user_id={0}&SKU={1}&dl_count={2}&nonce={3}", user_id, sku, dl_count, GetNonce()));
                // .Result wraps failures in an AggregateException, so the logged message is that
                // wrapper's message.
                string _res = httpClient.GetStringAsync(endpoint).Result;
                Assistant.Log(_res);
                if (!_res.Contains("error") && !_res.Contains("nouser"))
                {
                    return true;
                }
                LastError = "";
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
                LastError = ex.Message;
            }
            return false;
        }
        /// <summary>
        /// Records a purchase on the server. On success it also appends the item to the cached
        /// Purchased_Items, but only when that cache belongs to the same user, compared by
        /// id.ToString() against user_id.
        /// </summary>
        public bool InformPurchasedItem(string user_id, string sku, string price, string order_id, string date, int quantity = 1)
        {
            try
            {
                Uri endpoint = new Uri(string.Format(url + "/bralevias_p?user_id={0}&SKU={1}&price={2}&order_id={3}&date={4}&quantity={5}&nonce={6}", user_id, sku, price, order_id, date, quantity, GetNonce()));
                string _res = httpClient.GetStringAsync(endpoint).Result;
                Assistant.Log(_res);
                if (!_res.Contains("error") && !_res.Contains("nouser"))
                {
                    if (Purchased_Items != null)
                    {
                        if (Purchased_Items.id.ToString() == user_id)
                        {
                            Purchased_Items.bralevias.Add(new PurchasedItem { SKU = sku, dl_count = 3, date_purchased = DateTime.Now, price = price, oder_id = order_id, quantity = quantity });
                        }
                    }

                    return true;
                }
                LastError = "";
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
                LastError = ex.Message;
            }
            return false;
        }
        /// <summary>
        /// On success the parsed list replaces the Purchased_Items cache; on failure it returns
        /// null and the previous cache is kept.
        /// </summary>
        public PurchasedItemList GetPurchasedItmes(string user_id)
        {
            try
            {
                Uri endpoint = new Uri(string.Format(url + "/bralevias_g?user_id={0}&nonce={1}", user_id, GetNonce()));
                string _res = httpClient.GetStringAsync(endpoint).Result;
                if (!_res.Contains("error") && !_res.Contains("nouser"))
                {
                    Purchased_Items = JsonConvert.DeserializeObject<PurchasedItemList>(_res);
                    return Purchased_Items;
                }
                LastError = "";
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
                LastError = ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Uses different markers from the other calls ("Missing!!!" and "nouser"). On success it
        /// copies the fetched tokens into the current Token, so a null Token throws and the method
        /// returns null.
        /// </summary>
        public SignInInfo GetCardInfo(string id)
        {
            try
            {
                Uri endpoint = new Uri(string.Format(url + "/getcardinfo?user_id={0}&nonce={1}", id, GetNonce()));
                string _res = httpClient.GetStringAsync(endpoint).Result;
                Assistant.Log(_res);
                if (!_res.Contains("Missing!!!") && !_res.Contains("nouser"))
                {
                    var info_s = JsonConvert.DeserializeObject<SignInInfo>(_res);
                    Token.tokens = info_s.tokens;
                    return info_s;
                }
                LastError = "";
                return null;
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
                LastError = ex.Message;
            }
            return null;
        }
        /// <summary>
        /// Once a Token is cached, it is returned for any email and password without contacting the
        /// server until Logout clears it. A non-2xx status throws inside EnsureSuccessStatusCode
        /// and ends in the catch, with the exception's message in LastError.
        /// </summary>
        public SignInInfo SignIn(string email, string password)
        {
            if (Token != null)// Reuse the existing token to reduce sign-in requests
            {
                IsSignIn = true;
                return Token;
            }
            
            try
            {
                Uri endpoint = new Uri(url + "/gettoken");
                var form = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("username", email), new KeyValuePair<string, string>("password", password) });
                string _res = httpClient.PostAsync(endpoint, form).Result.EnsureSuccessStatusCode().Content.ReadAsStringAsync().Result;
                if (!_res.Contains("Missing!!!"))
                {
                    Token = JsonConvert.DeserializeObject<SignInInfo>(_res);
                    IsSignIn = true;
                    return Token;
                }
                LastError = "This Email/Pass does NOT exist in our System! Are you sure it's correct?";
                return null;
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
                LastError = ex.Message;
            }
            return null;
        }
        
        /// <summary>
        /// Strips every backslash and double quote from the JSON string body, prefixes the result
        /// with "Encrypted - " and decrypts it. Needs Token for its id; when Token is null, or on
        /// any failure, it returns "".
        /// </summary>
        public string GetSTMetadata()
        {
            try
            {
                Uri endpoint = new Uri(string.Format(url + "/getstmetadata?user_id={0}&nonce={1}", Token.id, GetNonce()));
                string _res = httpClient.GetStringAsync(endpoint).Result;
                if (!_res.Contains("nouser"))
                {
                    var json_string = _res.Replace("\\", "").Replace("\"", "");
                    return Encryption.Decrypt("Encrypted - " + json_string, Assistant.GetNeededKey(), true);
                }
                
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
            return "";
        }
        /// <summary>
        /// Starts from a model with blank u and p, and returns that when the request fails or the
        /// user is rejected. On success both fields are decrypted the same way as the Stripe key.
        /// </summary>
        public MailjetModel GetMailjetMetadata()
        {
            MailjetModel res = new MailjetModel { u = "", p = "" };
            try
            {
                Uri endpoint = new Uri(string.Format(url + "/getmailjetmetadata?user_id={0}&nonce={1}", Token.id, GetNonce()));
                string _res = httpClient.GetStringAsync(endpoint).Result;
                if (!_res.Contains("nouser"))
                {
                    var mailjet = JsonConvert.DeserializeObject<MailjetModel>(_res);
                    mailjet.u = Encryption.Decrypt("Encrypted - " + mailjet.u, Assistant.GetNeededKey(), true);
                    mailjet.p = Encryption.Decrypt("Encrypted - " + mailjet.p, Assistant.GetNeededKey(), true);
                    return mailjet;
                }

            }
            catch(Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
            return res;
        }
        /// <summary>
        /// Clearing Token makes the next SignIn contact the server again; Purchased_Items and
        /// LastError are left as they were.
        /// </summary>
        public bool Logout()
        {
            try
            {
                Token = null;
                IsSignIn = false;
                return true;
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
            return false;
        }
    }

}
