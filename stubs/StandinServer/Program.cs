// Stand-in for the program's servers, which can't be reached here: one process on 127.0.0.1
// serving the content files, the shop API, the RSS news feed, a Stripe billing stand-in and an
// SMTP relay (port 2525).
using Microsoft.Extensions.FileProviders;
using StandinServer;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
}
builder.Logging.SetMinimumLevel(LogLevel.Warning);
// Property names as written (SKU, dl_count) and no \u002B escapes in the base64 secrets.
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = null;
    o.SerializerOptions.Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
});

// data/ sits beside the project file; the build output is somewhere below it.
string dataDir = "";
for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
{
    if (Directory.Exists(Path.Combine(dir.FullName, "data", "content")))
    {
        dataDir = Path.Combine(dir.FullName, "data");
        break;
    }
}
if (dataDir == "")
{
    Console.Error.WriteLine("data/content not found above " + AppContext.BaseDirectory);
    return 1;
}

string stateDir = Environment.GetEnvironmentVariable("STANDIN_STATE") is { Length: > 0 } s
    ? Path.GetFullPath(s) : Path.Combine(Path.GetTempPath(), "cpm-standin");
Directory.CreateDirectory(Path.Combine(stateDir, "mail"));
string key = Environment.GetEnvironmentVariable("CPM_NEEDED_KEY") ?? "";
if (key == "")
{
    Console.Error.WriteLine("warning: CPM_NEEDED_KEY is not set; secrets are handed out unencrypted");
}

var shop = new Shop(dataDir, stateDir, key);
var stripe = new StripeApi(shop);
var smtp = new SmtpRelay(stateDir, shop.MailUser, shop.MailPassword);

var app = builder.Build();

// One line per request, so a person or test can follow what the program asked for.
app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
});

// Content server: GET and HEAD of the files under data/content, 404 when absent.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(dataDir, "content")),
    ServeUnknownFileTypes = true,
    DefaultContentType = "application/octet-stream"
});

// A news.xml in the state folder replaces the committed feed, so a run can try the kill:,
// download:, update: and store: titles.
app.MapMethods("/RSS/CPM/2023.6.xml", new[] { "GET", "HEAD" }, () => Results.File(
    File.Exists(Path.Combine(stateDir, "news.xml")) ? Path.Combine(stateDir, "news.xml") : Path.Combine(dataDir, "news.xml"),
    "application/rss+xml"));
shop.Map(app);
stripe.Map(app);

_ = smtp.RunAsync(app.Lifetime.ApplicationStopping);
Console.WriteLine("Stand-in data:  " + dataDir);
Console.WriteLine("Stand-in state: " + stateDir + " (mail/, purchases.json, smtp-cert.pem)");
Console.WriteLine("SMTP relay:     127.0.0.1:" + SmtpRelay.Port);
app.Run();
return 0;
