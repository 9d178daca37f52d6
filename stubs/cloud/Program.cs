// Stands in for the program's cloud (STANDINS.md section 7): config server, licence server (always refuses),
// statistics, error-report, false-positive and support servers (which record what they receive), the
// connection check page and the update download server.
// Usage: cloud <port> <records folder>
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

if (args.Length != 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: cloud <port> <records folder>");
    return 2;
}

string records = Path.GetFullPath(args[1]);
Directory.CreateDirectory(records);
string log = Path.Combine(records, "requests.log");
string cloud = $"http://127.0.0.1:{port}";
string here = AppContext.BaseDirectory;

// The served setup learns the records folder from its own text; its MD5 is taken over the served bytes.
byte[] setup = File.ReadAllBytes(Path.Combine(here, "setup.sh"));
setup = System.Text.Encoding.UTF8.GetBytes(System.Text.Encoding.UTF8.GetString(setup).Replace("{records}", records.Replace("'", "'\\''")));
string setupMd5 = Convert.ToHexStringLower(MD5.HashData(setup));

string config = File.ReadAllText(Path.Combine(here, "config.json"));
config = config.Substring(config.IndexOf('{')).Replace("{cloud}", cloud).Replace("{setupMd5}", setupMd5);

// The exact line the program's connection check looks for on its connection check URL.
const string pingPage = "<HTML><HEAD><TITLE>Success</TITLE></HEAD><BODY>Watchdog-e23f4d3c-db34-4f4f-8242-4354a4769bbb</BODY></HTML>";

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls(cloud);
var app = builder.Build();
object gate = new();
var jsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

app.MapGet("/config", () => Results.Text(config, "application/json"));
app.MapGet("/license", () => Results.StatusCode(403));
app.MapGet("/ping", () => Results.Text(pingPage, "text/html"));
app.MapGet("/setup/{file}", (string file) => file == "setup.sh" ? Results.Bytes(setup, "application/octet-stream") : Results.NotFound());
foreach (string service in new[] { "stats", "error", "fp", "support" })
{
    app.MapMethods($"/{service}/{{**rest}}", new[] { "GET", "POST" }, Record);
}

Console.WriteLine($"cloud stand-in on {cloud}, records in {records}");
app.Run();
return 0;

// One JSON line per request: what arrived, as it arrived (nothing is decoded or unpacked).
async Task<IResult> Record(HttpRequest request)
{
    var fields = new Dictionary<string, string>();
    var files = new List<object>();
    if (request.HasFormContentType)
    {
        IFormCollection form = await request.ReadFormAsync();
        foreach (var field in form) fields[field.Key] = field.Value.ToString();
        foreach (IFormFile file in form.Files) files.Add(new { name = file.Name, size = file.Length });
    }

    string line = JsonSerializer.Serialize(new { time = DateTime.UtcNow, method = request.Method, path = request.Path.Value, query = request.QueryString.Value, fields, files }, jsonOptions);
    lock (gate) File.AppendAllText(log, line + "\n");
    return Results.Ok();
}
