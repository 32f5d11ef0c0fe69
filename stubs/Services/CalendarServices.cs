// Stand-ins for the calendar servers the calendar parts call: the Office 365 calendar API and the
// Google calendar API over HTTP, the Exchange SOAP service over HTTPS, all on 127.0.0.1. They
// answer from a JSON data file given at start (see data.json), filtered by each request's range.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class CalendarServices : IAsyncDisposable
{
    private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
    private const string MessagesNs = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private const string TypesNs = "http://schemas.microsoft.com/exchange/services/2006/types";

    private readonly WebApplication app;
    private readonly JObject data;
    private readonly X509Certificate2 certificate;

    /// <summary>Where the parts' base addresses point.</summary>
    public string Office365Api => HttpAddress + "/v1.0";
    public string GoogleApi => HttpAddress + "/calendar/v3/";
    public string ExchangeUrl => HttpsAddress + "/EWS/Exchange.asmx";
    public string HttpAddress { get; private set; }
    public string HttpsAddress { get; private set; }

    private CalendarServices(JObject data, int httpPort, int httpsPort)
    {
        this.data = data;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        certificate = TrustedCertificate();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, httpPort);
            kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(certificate));
        });
        app = builder.Build();
        app.MapGet("/v1.0/me/calendarview", Office365CalendarView);
        app.MapGet("/v1.0/me/mailboxsettings/timezone", Office365TimeZone);
        app.MapPost("/EWS/Exchange.asmx", ExchangeFindItem);
        app.MapGet("/calendar/v3/users/me/calendarList", GoogleCalendarList);
        app.MapGet("/calendar/v3/calendars/{calendarId}/events", GoogleEvents);
    }

    public static async Task<CalendarServices> StartAsync(string dataFile, int httpPort = 0, int httpsPort = 0)
    {
        var services = new CalendarServices(
            JsonConvert.DeserializeObject<JObject>(File.ReadAllText(dataFile), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }),
            httpPort, httpsPort);
        await services.app.StartAsync();
        services.HttpAddress = services.app.Urls.First(u => u.StartsWith("http:"));
        services.HttpsAddress = services.app.Urls.First(u => u.StartsWith("https:"));
        return services;
    }

    /// <summary>Stops the services and takes their certificate out of the root store; another running stand-in keeps its own.</summary>
    public async ValueTask DisposeAsync()
    {
        await app.DisposeAsync();
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Remove(certificate);
    }

    public static async Task Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: <data.json> [http-port] [https-port]");
            return;
        }
        await using var services = await StartAsync(args[0], args.Length > 1 ? int.Parse(args[1]) : 5080, args.Length > 2 ? int.Parse(args[2]) : 5443);
        Console.WriteLine($"HOST_OFFICE365_API={services.Office365Api}");
        Console.WriteLine($"HOST_GOOGLE_API={services.GoogleApi}");
        Console.WriteLine($"HOST_EXCHANGE_URL={services.ExchangeUrl}");
        await services.app.WaitForShutdownAsync();
    }

    /// <summary>
    /// A self-signed certificate for 127.0.0.1, put in the current user's root store so the .NET
    /// client trusts it while these services run; its own name keeps it apart from another stand-in's.
    /// </summary>
    private static X509Certificate2 TrustedCertificate()
    {
        var subject = $"CN=calendar services stand-in {Guid.NewGuid()}";
        using var key = RSA.Create(2048);
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(X509CertificateLoader.LoadCertificate(certificate.Export(X509ContentType.Cert)));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    private bool HasBearerToken(HttpContext context, string service)
        => context.Request.Headers.Authorization.ToString() == "Bearer " + (string)data[service]["token"];

    private static bool Overlaps(DateTime start, DateTime end, DateTime from, DateTime to) => start < to && end > from;

    /// <summary>GET /me/calendarview?startDateTime&amp;endDateTime: the events overlapping the range, times in UTC.</summary>
    private IResult Office365CalendarView(HttpContext context)
    {
        if (!HasBearerToken(context, "office365"))
            return Results.Unauthorized();
        var from = DateTime.Parse(context.Request.Query["startDateTime"], System.Globalization.CultureInfo.InvariantCulture);
        var to = DateTime.Parse(context.Request.Query["endDateTime"], System.Globalization.CultureInfo.InvariantCulture);
        var events = data["office365"]["events"].Where(e => Overlaps((DateTime)e["start"]["dateTime"], (DateTime)e["end"]["dateTime"], from, to));
        return Results.Text(new JObject { ["value"] = new JArray(events) }.ToString(), "application/json");
    }

    private IResult Office365TimeZone(HttpContext context)
    {
        if (!HasBearerToken(context, "office365"))
            return Results.Unauthorized();
        return Results.Text(new JObject { ["value"] = data["office365"]["timeZone"] }.ToString(), "application/json");
    }

    /// <summary>FindItem with a calendar view: the calendar items in its range, for the user and password of the data file.</summary>
    private async Task ExchangeFindItem(HttpContext context)
    {
        var exchange = data["exchange"];
        var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{exchange["userName"]}:{exchange["password"]}"));
        if (context.Request.Headers.Authorization.ToString() != expected)
        {
            context.Response.StatusCode = 401;
            context.Response.Headers.WWWAuthenticate = "Basic realm=\"Exchange\"";
            return;
        }

        var request = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
        var view = request.Descendants(XName.Get("CalendarView", TypesNs)).Single();
        var from = ((DateTime)view.Attribute("StartDate")).ToUniversalTime();
        var to = ((DateTime)view.Attribute("EndDate")).ToUniversalTime();
        XNamespace m = MessagesNs, t = TypesNs, s = SoapNs;
        var items = exchange["items"]
            .Where(i => Overlaps(((DateTime)i["start"]).ToUniversalTime(), ((DateTime)i["end"]).ToUniversalTime(), from, to))
            .Select(i => new XElement(t + "CalendarItem",
                new XElement(t + "ItemId", new XAttribute("Id", (string)i["id"])),
                new XElement(t + "Subject", (string)i["subject"]),
                new XElement(t + "Categories", i["categories"]?.Select(c => new XElement(t + "String", (string)c))),
                new XElement(t + "Start", ((DateTime)i["start"]).ToUniversalTime()),
                new XElement(t + "End", ((DateTime)i["end"]).ToUniversalTime()),
                new XElement(t + "IsAllDayEvent", (bool?)i["isAllDay"] ?? false),
                new XElement(t + "Location", (string)i["location"])))
            .ToArray();
        var response = new XElement(s + "Envelope", new XAttribute(XNamespace.Xmlns + "s", SoapNs),
            new XElement(s + "Body",
                new XElement(m + "FindItemResponse", new XAttribute(XNamespace.Xmlns + "m", MessagesNs), new XAttribute(XNamespace.Xmlns + "t", TypesNs),
                    new XElement(m + "ResponseMessages",
                        new XElement(m + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                            new XElement(m + "ResponseCode", "NoError"),
                            new XElement(m + "RootFolder", new XAttribute("TotalItemsInView", items.Length), new XAttribute("IncludesLastItemInRange", true),
                                new XElement(t + "Items", items)))))));
        context.Response.ContentType = "text/xml; charset=utf-8";
        await context.Response.WriteAsync(response.ToString(SaveOptions.DisableFormatting));
    }

    private IResult GoogleCalendarList(HttpContext context)
    {
        if (!HasBearerToken(context, "google"))
            return Results.Unauthorized();
        var calendars = data["google"]["calendars"].Select(c => new JObject(((JObject)c).Properties().Where(p => p.Name != "events")));
        return Results.Text(new JObject { ["items"] = new JArray(calendars) }.ToString(), "application/json");
    }

    /// <summary>A calendar's single events overlapping timeMin..timeMax; an all-day event's date counts as its day's midnight in UTC.</summary>
    private IResult GoogleEvents(HttpContext context, string calendarId)
    {
        if (!HasBearerToken(context, "google"))
            return Results.Unauthorized();
        var from = DateTimeOffset.Parse(context.Request.Query["timeMin"]).UtcDateTime;
        var to = DateTimeOffset.Parse(context.Request.Query["timeMax"]).UtcDateTime;
        var calendar = data["google"]["calendars"].SingleOrDefault(c => (string)c["id"] == calendarId);
        if (calendar == null)
            return Results.NotFound();
        DateTime Time(JToken time) => time["dateTime"] != null ? DateTimeOffset.Parse((string)time["dateTime"]).UtcDateTime : DateTime.Parse((string)time["date"]);
        var events = calendar["events"].Where(e => Overlaps(Time(e["start"]), Time(e["end"]), from, to));
        return Results.Text(new JObject { ["items"] = new JArray(events) }.ToString(), "application/json");
    }
}
