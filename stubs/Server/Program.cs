// Stand-in for the transport company's server: the REST API under /api/ and the photos under /photos/ that the app reads.
using System.Net;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using DrariRix.Server;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);

var serverUrl = Environment.GetEnvironmentVariable("DRARIRIX_SERVER");
if (string.IsNullOrEmpty(serverUrl))
    serverUrl = "http://localhost:5080/";

builder.WebHost.UseUrls(builder.Configuration["urls"] ?? serverUrl);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

var dataFile = builder.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
var api = new Api(JsonNode.Parse(File.ReadAllText(dataFile)).AsObject());
Console.WriteLine($"Data from {Path.GetFullPath(dataFile)}");

var app = builder.Build();

var photos = Path.Combine(AppContext.BaseDirectory, "photos");
Directory.CreateDirectory(photos);
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(photos), RequestPath = "/photos" });

var handlers = new Dictionary<string, Func<Fields, JsonObject>>
{
    ["login"] = api.Login,
    ["profile"] = api.Profile,
    ["logout"] = api.Logout,
    ["register_device"] = api.RegisterDevice,
    ["save_settings"] = api.SaveSettings,
    ["feedback"] = api.Feedback,
    ["fleetview_v1"] = api.FleetView,
    ["parent_location"] = api.ParentLocation,
    ["student_attendance"] = api.StudentAttendance,
    ["transport_info"] = api.TransportInfo,
    ["school_noticeboard"] = api.Noticeboard,
    ["parent_notification_history"] = api.NotificationHistory,
    ["about_us"] = api.AboutUs,
    ["application_terms_policy"] = api.TermsPolicy,
    ["parent_profile_update"] = api.ParentProfileUpdate,
    ["student_profile_update"] = api.StudentProfileUpdate,
    ["mark_attendance"] = api.MarkAttendance,
    ["bus_location"] = api.BusLocation
};

var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

foreach (var (name, handler) in handlers)
{
    app.MapPost("/api/" + name, async (HttpRequest request) =>
    {
        var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
        return Results.Content(api.Run(handler, new Fields(form, request.Query)).ToJsonString(json), "application/json");
    });
}

app.MapGet("/api/app_faq", (HttpRequest request) => Results.Content(api.Run(api.Faq, new Fields(null, request.Query)).ToJsonString(json), "application/json"));

ListenOnPort443(new Uri(serverUrl).Host);

app.Run();

// The app checks that its server is reachable by connecting to port 443 of the server's host: accept and close.
static void ListenOnPort443(string host)
{
    IPAddress[] addresses;
    try
    {
        addresses = host == "localhost" ? new[] { IPAddress.Loopback, IPAddress.IPv6Loopback } : Dns.GetHostAddresses(host);
    }
    catch (Exception ex)
    {
        Console.WriteLine($"Port 443 not opened: {host}: {ex.Message}");
        return;
    }

    foreach (var address in addresses)
    {
        try
        {
            var listener = new TcpListener(address, 443);
            listener.Start();
            Console.WriteLine($"Reachability check listening on {address}:443");
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var client = await listener.AcceptTcpClientAsync();
                }
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Port 443 not opened on {address}: {ex.Message}");
        }
    }
}
