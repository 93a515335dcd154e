// Billing stand-in for the Stripe calls StripeService.cs makes (sources, payment methods, payment
// intents). Customers and cards come from the users' saved cards. Every payment intent is declined
// (HTTP 402, unpaid) unless a test's own POST /_standin/stripe/pay-next lets the next one succeed.
using System.Collections.Concurrent;

namespace StandinServer
{
    /// <summary>
    /// Maps /v1 endpoints that answer with Stripe-shaped JSON built from the shop's users. Saved
    /// card tokens stand for sources and payment methods; a src_ token is also found under the pm_
    /// id made by swapping its prefix, and POSTed payment methods are kept as customerless clones
    /// in a dictionary. Unlike Stripe, the filter accepts any bearer value starting with sk_
    /// without checking the key, card country and funding are fixed as US and credit, and the
    /// Stripe-Account header is only logged. Payment intents are declined with 402 card_declined
    /// whatever the card, unless POST /_standin/stripe/pay-next has set payNext. Because the amount
    /// and payment-method checks come first, a rejected request does not use up that flag, and the
    /// next accepted intent swaps it back to zero atomically, so each call allows one success.
    /// </summary>
    public sealed class StripeApi
    {
        readonly Shop shop;
        readonly ConcurrentDictionary<string, (string? Customer, CardMeta Meta)> clones = new();
        int payNext;

        public StripeApi(Shop shop)
        {
            this.shop = shop;
        }

        public void Map(WebApplication app)
        {
            var v1 = app.MapGroup("/v1").AddEndpointFilter(async (ctx, next) =>
                ctx.HttpContext.Request.Headers.Authorization.ToString().StartsWith("Bearer sk_")
                    ? await next(ctx)
                    : Error(401, "invalid_request_error", null, "Invalid API Key provided."));

            v1.MapGet("/sources/{id}", (string id) =>
            {
                var (user, card) = FindCard(id);
                if (card == null || !id.StartsWith("src_"))
                {
                    return Error(404, "invalid_request_error", "resource_missing", $"No such source: '{id}'");
                }
                return Results.Json(new
                {
                    id, @object = "source", type = "card", customer = user!.customer, status = "chargeable",
                    usage = "reusable", flow = "none", livemode = false, card = CardJson(card.meta)
                });
            });

            v1.MapGet("/payment_methods", (HttpRequest r) =>
            {
                var user = shop.Users.FirstOrDefault(u => u.customer == r.Query["customer"]);
                var data = user?.tokens.Select(t => PaymentMethod(PmId(t.token), user.customer, t.meta)).ToArray() ?? Array.Empty<object>();
                return Results.Json(new { @object = "list", data, has_more = false, url = "/v1/payment_methods" });
            });

            v1.MapGet("/payment_methods/{id}", (string id) =>
            {
                if (clones.TryGetValue(id, out var clone))
                {
                    return Results.Json(PaymentMethod(id, clone.Customer, clone.Meta));
                }
                var (user, card) = FindCard(id);
                return card == null
                    ? Error(404, "invalid_request_error", "resource_missing", $"No such PaymentMethod: '{id}'")
                    : Results.Json(PaymentMethod(id, user!.customer, card.meta));
            });

            // Cloning a platform card into a connected account (header Stripe-Account): a new id, no customer.
            v1.MapPost("/payment_methods", async (HttpRequest r) =>
            {
                var form = await r.ReadFormAsync();
                var (_, card) = FindCard(form["payment_method"].ToString());
                if (card == null)
                {
                    return Error(404, "invalid_request_error", "resource_missing", $"No such PaymentMethod: '{form["payment_method"]}'");
                }
                string id = NewId("pm");
                clones[id] = (null, card.meta);
                Console.WriteLine($"stripe: cloned {form["payment_method"]} as {id} for account {r.Headers["Stripe-Account"]}");
                return Results.Json(PaymentMethod(id, null, card.meta));
            });

            v1.MapPost("/payment_intents", async (HttpRequest r) =>
            {
                var form = await r.ReadFormAsync();
                string pm = form["payment_method"].ToString();
                if (!long.TryParse(form["amount"], out long amount) || amount <= 0)
                {
                    return Error(400, "invalid_request_error", "parameter_invalid_integer", "Invalid positive integer: amount");
                }
                if (!clones.ContainsKey(pm) && FindCard(pm).Card == null)
                {
                    return Error(400, "invalid_request_error", "resource_missing", $"No such PaymentMethod: '{pm}'");
                }
                if (Interlocked.Exchange(ref payNext, 0) == 0)
                {
                    Console.WriteLine($"stripe: declined {amount} {form["currency"]} with {pm}");
                    return Error(402, "card_error", "card_declined", "Your card was declined.");
                }
                string pi = NewId("pi"), ch = NewId("ch");
                Console.WriteLine($"stripe: succeeded {pi} {amount} {form["currency"]} with {pm}");
                var charge = new { id = ch, @object = "charge", amount, currency = form["currency"].ToString(), paid = true, captured = true, payment_intent = pi, payment_method = pm, status = "succeeded" };
                return Results.Json(new
                {
                    id = pi, @object = "payment_intent", amount, amount_received = amount, currency = form["currency"].ToString(),
                    application_fee_amount = long.TryParse(form["application_fee_amount"], out long fee) ? fee : (long?)null,
                    confirmation_method = form["confirmation_method"].ToString(), description = form["description"].ToString(),
                    receipt_email = form["receipt_email"].ToString(), payment_method = pm, payment_method_types = new[] { "card" },
                    created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), livemode = false, latest_charge = ch, status = "succeeded",
                    charges = new { @object = "list", data = new[] { charge }, has_more = false, url = "/v1/charges?payment_intent=" + pi }
                });
            });

            // Test-only: the next payment intent succeeds, after which declining resumes.
            app.MapPost("/_standin/stripe/pay-next", () =>
            {
                Interlocked.Exchange(ref payNext, 1);
                return Results.Json(new { pay_next = true });
            });
        }

        /// <summary>
        /// A saved card by its token ("src_…" or "pm_…") or by the payment-method id derived from it.
        /// </summary>
        (User? User, Card? Card) FindCard(string id)
        {
            foreach (var user in shop.Users)
            {
                var card = user.tokens.FirstOrDefault(t => t.token == id || PmId(t.token) == id);
                if (card != null) return (user, card);
            }
            return (null, null);
        }

        static string PmId(string token) => token.StartsWith("src_") ? "pm_" + token[4..] : token;

        static string NewId(string prefix) => prefix + "_standin" + Guid.NewGuid().ToString("N")[..14];

        static object CardJson(CardMeta m) => new
        {
            brand = m.card_type.ToLowerInvariant(), last4 = m.last4, exp_month = int.Parse(m.expiry_month),
            exp_year = int.Parse(m.expiry_year), country = "US", funding = "credit"
        };

        static object PaymentMethod(string id, string? customer, CardMeta m) => new
        {
            id, @object = "payment_method", type = "card", customer, livemode = false, created = 1700000000, card = CardJson(m)
        };

        static IResult Error(int status, string type, string? code, string message) =>
            Results.Json(new { error = new { type, code, message } }, statusCode: status);
    }
}
