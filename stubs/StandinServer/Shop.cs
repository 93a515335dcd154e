// Stand-in for the shop REST API (`/wp-json/cp`, as WPServer.cs calls it): users from
// data/users.json, purchases from data/purchases.json kept in a runtime copy in the state folder.
// Failures are a word in the body ("Missing!!!", "nouser", "error"), as WPServer.cs checks them.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace StandinServer
{
    /// <summary>
    /// Serves the /wp-json/cp endpoints from users read once from users.json and a purchases map
    /// loaded from the state folder's purchases.json, which the constructor first copies from the
    /// data folder when it is absent. Requests name a user by user_id plus nonce, and sign-in
    /// matches email or username plus password. Failures come back as a status word in the body.
    /// AddPurchase replaces any earlier entry for the same SKU with dl_count 3, SetDownloadCount
    /// overwrites that count, and both rewrite the whole file under the same gate lock the handlers
    /// take to read the map. The secret endpoints return the Stripe key and mail credentials passed
    /// through Encrypt, which returns the trimmed text unchanged when the key is blank.
    /// </summary>
    public sealed record CardMeta(string last4, string expiry_year, string expiry_month, string card_type);

    public sealed record Card(string token, string gateway_id, CardMeta meta);

    public sealed record User(string id, string username, string email, string password, string first_name,
        string last_name, string business_name, string vat_number, string nonce, string customer, List<Card> tokens);

    public sealed class Purchase
    {
        public string SKU { get; set; } = "";
        public int dl_count { get; set; }
        public string date_purchased { get; set; } = "";
        public string price { get; set; } = "";
        public string oder_id { get; set; } = "";
        public string dl_path { get; set; } = "";
        public int total_files { get; set; }
        public int quantity { get; set; }
    }

    public sealed class Shop
    {
        static readonly JsonSerializerOptions ReadOptions = new() { ReadCommentHandling = JsonCommentHandling.Skip };
        static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

        public readonly List<User> Users;
        public readonly string StripeKey = "sk_test_standin";
        public readonly string MailUser = "standin-mailer";
        public readonly string MailPassword = "standin-mail-pass";
        readonly string key;
        readonly string purchasesPath;
        readonly Dictionary<string, List<Purchase>> purchases;
        readonly object gate = new();

        public Shop(string dataDir, string stateDir, string key)
        {
            this.key = key;
            Users = JsonSerializer.Deserialize<List<User>>(File.ReadAllText(Path.Combine(dataDir, "users.json")), ReadOptions)!;
            purchasesPath = Path.Combine(stateDir, "purchases.json");
            if (!File.Exists(purchasesPath))
            {
                File.Copy(Path.Combine(dataDir, "purchases.json"), purchasesPath);
            }
            purchases = JsonSerializer.Deserialize<Dictionary<string, List<Purchase>>>(File.ReadAllText(purchasesPath), ReadOptions)!;
        }

        public void Map(WebApplication app)
        {
            var cp = app.MapGroup("/wp-json/cp");
            // Sign-in posts its form, so the password stays out of the request line.
            cp.MapPost("/gettoken", async (HttpRequest r) => GetToken(await r.ReadFormAsync()));
            cp.MapGet("/getcardinfo", (HttpRequest r) => GetCardInfo(r.Query));
            cp.MapGet("/bralevias_g", (HttpRequest r) => GetPurchases(r.Query));
            cp.MapGet("/bralevias_p", (HttpRequest r) => AddPurchase(r.Query));
            cp.MapGet("/bralevias_p4", (HttpRequest r) => SetDownloadCount(r.Query));
            // A JSON string, as the program strips backslashes and quotes before decrypting it.
            cp.MapGet("/getstmetadata", (HttpRequest r) => Find(r.Query) == null
                ? Text("nouser") : Text("\"" + Encrypt(StripeKey, key) + "\""));
            cp.MapGet("/getmailjetmetadata", (HttpRequest r) => Find(r.Query) == null
                ? Text("nouser") : Results.Json(new { u = Encrypt(MailUser, key), p = Encrypt(MailPassword, key) }));
        }

        static IResult Text(string body) => Results.Text(body, "application/json");

        User? Find(IQueryCollection q) =>
            Users.FirstOrDefault(u => u.id == q["user_id"] && u.nonce == q["nonce"]);

        object SignInInfo(User u)
        {
            lock (gate)
            {
                return new
                {
                    u.id, u.username, u.email, u.first_name, u.last_name, u.business_name,
                    count = purchases.GetValueOrDefault(u.id)?.Count.ToString() ?? "0",
                    u.vat_number, u.nonce, u.tokens
                };
            }
        }

        IResult GetToken(IFormCollection f)
        {
            string name = f["username"].ToString(), password = f["password"].ToString();
            var user = Users.FirstOrDefault(u => (u.email == name || u.username == name) && u.password == password);
            return user == null ? Text("{\"status\":\"Missing!!! username or password is wrong\"}") : Results.Json(SignInInfo(user));
        }

        IResult GetCardInfo(IQueryCollection q)
        {
            if (string.IsNullOrEmpty(q["user_id"]) || string.IsNullOrEmpty(q["nonce"]))
            {
                return Text("{\"status\":\"Missing!!! user_id or nonce\"}");
            }
            var user = Find(q);
            return user == null ? Text("{\"status\":\"nouser\"}") : Results.Json(SignInInfo(user));
        }

        IResult GetPurchases(IQueryCollection q)
        {
            if (string.IsNullOrEmpty(q["user_id"]))
            {
                return Text("{\"status\":\"error\"}");
            }
            var user = Find(q);
            if (user == null)
            {
                return Text("{\"status\":\"nouser\"}");
            }
            lock (gate)
            {
                var list = purchases.GetValueOrDefault(user.id) ?? new List<Purchase>();
                return Results.Json(new { count = list.Count, id = int.Parse(user.id), user.email, user.username, status = "ok", bralevias = list });
            }
        }

        IResult AddPurchase(IQueryCollection q)
        {
            string sku = q["SKU"].ToString();
            if (sku == "" || !int.TryParse(q["quantity"], out int quantity))
            {
                return Text("{\"status\":\"error\"}");
            }
            var user = Find(q);
            if (user == null)
            {
                return Text("{\"status\":\"nouser\"}");
            }
            lock (gate)
            {
                var list = purchases.TryGetValue(user.id, out var l) ? l : purchases[user.id] = new List<Purchase>();
                list.RemoveAll(p => p.SKU == sku);
                string date = q["date"].ToString();
                list.Add(new Purchase
                {
                    SKU = sku, dl_count = 3, price = q["price"].ToString(), oder_id = q["order_id"].ToString(), quantity = quantity,
                    date_purchased = DateTime.TryParse(date, out var d) ? d.ToString("yyyy-MM-ddTHH:mm:ss") : DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")
                });
                Save();
            }
            return Text("{\"status\":\"ok\"}");
        }

        IResult SetDownloadCount(IQueryCollection q)
        {
            if (!int.TryParse(q["dl_count"], out int count))
            {
                return Text("{\"status\":\"error\"}");
            }
            var user = Find(q);
            if (user == null)
            {
                return Text("{\"status\":\"nouser\"}");
            }
            lock (gate)
            {
                var item = purchases.GetValueOrDefault(user.id)?.FirstOrDefault(p => p.SKU == q["SKU"]);
                if (item == null)
                {
                    return Text("{\"status\":\"error\",\"message\":\"not purchased\"}");
                }
                item.dl_count = count;
                Save();
            }
            return Text("{\"status\":\"ok\"}");
        }

        void Save() => File.WriteAllText(purchasesPath, JsonSerializer.Serialize(purchases, WriteOptions));

        /// <summary>
        /// The program's Encryption.Encrypt(content, password) scheme: AES-CBC, key = SHA-256 of the
        /// reversed password, IV = MD5 of the trimmed password, UTF-8 text, base64 result.
        /// </summary>
        public static string Encrypt(string content, string password)
        {
            content = content.Trim();
            if (string.IsNullOrWhiteSpace(password)) return content;

            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(new string(password.Reverse().ToArray())));
            aes.IV = MD5.HashData(Encoding.UTF8.GetBytes(password.Trim()));
            return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(content), aes.IV));
        }
    }
}
