// Stand-in for the web app that the bridge shows (a server that can't be had here): the
// /live-copilot page, the catalogue read from a CSV, a pairing file for the bridge, and the
// statuses that the page receives, printed on this console.
//   dotnet run --project stubs/WebApp -- --urls http://127.0.0.1:5080 [catalog.csv] [--pairing FOLDER]
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var csvPath = Path.GetFullPath(args.FirstOrDefault(arg => arg.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) ?? Path.Combine(AppContext.BaseDirectory, "catalog.csv"));
var builder = WebApplication.CreateBuilder(args.Where(arg => !arg.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)).ToArray());
// Only the statuses and the pairing file's path are this console's business.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var address = (app.Configuration["urls"] ?? "http://localhost:5000").Split(';')[0].TrimEnd('/');

// The pairing file that the bridge's "Associer l'événement" reads: valid 12 hours.
var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
var eventId = "evt-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
const string eventName = "Soirée de test";
var pairingPath = Path.Combine(Path.GetFullPath(app.Configuration["pairing"] ?? "."), "event.daldarix");
File.WriteAllText(pairingPath, JsonSerializer.Serialize(new { version = 1, appUrl = address + "/live-copilot", eventId, eventName, token, expiresAt = DateTimeOffset.UtcNow.AddHours(12).ToString("O") }));
Console.WriteLine($"Fichier d’association : {pairingPath}");

app.MapGet("/live-copilot", () => Results.Content(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "live-copilot.html")), "text/html; charset=utf-8"));

// The demo event needs no token; the paired event answers only its own token.
app.MapGet("/api/catalog", (HttpRequest request, string? demo) =>
{
    var text = File.ReadAllText(csvPath);
    var catalogKey = "csv-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..16].ToLowerInvariant();
    var tracks = Csv(text).Skip(1).Where(row => row.Count >= 3).Select(row => new { id = row[0], title = row[1], artist = row[2] }).ToArray();
    if (demo == "1") return Results.Json(new { eventId = "demo", eventName = "Démo", catalogKey, tracks });
    var given = request.Headers.Authorization.ToString();
    return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(given), Encoding.UTF8.GetBytes("Bearer " + token))
        ? Results.Json(new { eventId, eventName, catalogKey, tracks }) : Results.Unauthorized();
});

app.MapPost("/api/status", (JsonElement status) =>
{
    string Text(string name) => status.TryGetProperty(name, out var value) && value.ValueKind is not JsonValueKind.Null ? value.ToString() : "–";
    Console.WriteLine($"statut {Text("status")} · platine {Text("deck")} · {Text("title")} – {Text("artist")} · {Text("note")}");
    return Results.NoContent();
});

app.Run();

// Rows of comma-separated fields; a quoted field may hold commas and doubled quotes.
static IEnumerable<List<string>> Csv(string text)
{
    foreach (var line in text.Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Length > 0))
    {
        var fields = new List<string>(); var field = new StringBuilder(); var quoted = false;
        for (var index = 0; index < line.Length; index++)
        {
            var character = line[index];
            if (quoted && character == '"' && index + 1 < line.Length && line[index + 1] == '"') { field.Append('"'); index++; }
            else if (character == '"') quoted = !quoted;
            else if (character == ',' && !quoted) { fields.Add(field.ToString()); field.Clear(); }
            else field.Append(character);
        }
        fields.Add(field.ToString());
        yield return fields;
    }
}
