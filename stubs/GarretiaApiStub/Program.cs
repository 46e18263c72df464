// Stand-in for the product's API server, which can't be had here: it answers the update check's
// search endpoint from catalog.json. Start it with
//   dotnet run --project stubs/GarretiaApiStub -- --urls http://127.0.0.1:5080
// and set apiBaseUrl in %APPDATA%\GarretiaClient\config.json to that address.
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var catalog = JsonSerializer.Deserialize<List<CatalogApp>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "catalog.json")),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<CatalogApp>();

app.MapPost("/v1/apps/search", (SearchRequest request) =>
{
    var language = string.IsNullOrWhiteSpace(request.Language) ? "en" : request.Language;
    var data = new List<object>();
    foreach (var item in request.Items ?? new List<QueryItem>())
    {
        // The catalogue id wins; a name is only matched when the id is unknown here.
        var match = catalog.FirstOrDefault(a => item.AppId.HasValue && a.AppID == item.AppId)
                    ?? catalog.FirstOrDefault(a => string.Equals(a.AppName, item.Name, StringComparison.OrdinalIgnoreCase));
        if (match == null)
            continue;
        data.Add(new
        {
            clientHash = item.ClientHash,
            appID = match.AppID,
            appName = match.AppName,
            version = match.Version,
            url = match.Url.Replace("{lang}", language)
        });
    }
    return Results.Json(new { data });
});

app.Run();

record CatalogApp(int AppID, string AppName, string Version, string Url);
record QueryItem(string? Name, int? AppId, string? ClientHash);
record SearchRequest(List<QueryItem>? Items, string? Language);
