/*
 * Tests the update check against an HttpListener that answers a single request.
 * GarretiaApiService.SearchAsync posts the items and language to /v1/apps/search, then either
 * parses the reply or returns null on an error status. Each exchange is recorded in the static
 * LastExchange string. InstalledAppsMetadataStore keeps hashes, ids and server data per install
 * key in installed_apps_metadata.json, and these survive across instances.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Garretia.Client.Services;
using Xunit;

namespace Garretia.Client.Tests;

public class UpdateCheckTests : TempAppData
{
    /// <summary>
    /// Answers one request on 127.0.0.1 with the given status and body, and hands back the
    /// request's path and body.
    /// </summary>
    private static (string BaseUrl, Task<(string Path, string Body)> Request) ServeOnce(int status, string body)
    {
        // Binding to port 0 lets the OS pick a free port; its number is read and the socket
        // released so HttpListener can claim it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var listener = new HttpListener();
        var baseUrl = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        // The task serves exactly one request and stops the listener in finally, so a test that
        // awaits it gets either the request or the server's exception.
        var request = Task.Run(async () =>
        {
            try
            {
                var context = await listener.GetContextAsync();
                var requestBody = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                context.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
                return (context.Request.Url!.AbsolutePath, requestBody);
            }
            finally
            {
                listener.Stop();
            }
        });
        return (baseUrl, request);
    }

    [Fact]
    public async Task CheckStoresTheServerAnswerForTheMatchingApp()
    {
        // As InstalledAppsWindow.CheckUpdatesAsync joins the store and the API client.
        var store = new InstalledAppsMetadataStore();
        var hash = store.GetOrCreateFor("{7zip}", "7-Zip", "23.01").ClientHash;
        // Nothing has stored an app id for this key yet, so GetAppId gives null and the request
        // sends appId as JSON null.
        var items = new[] { new GarretiaApiService.QueryItem("7-Zip", store.GetAppId("{7zip}"), hash) };
        var (baseUrl, request) = ServeOnce(200,
            "{\"data\":[{\"clientHash\":\"" + hash + "\",\"appID\":101,\"appName\":\"7-Zip\",\"version\":\"24.09\",\"url\":\"https://client.example/es/apps/7-zip\"}]}");

        var api = new GarretiaApiService(null);
        // Here baseUrl ends in a slash, while the error test trims it off, so both forms of base
        // URL are exercised.
        var payload = await api.SearchAsync(items, baseUrl, "es");

        var (path, body) = await request;
        Assert.Equal("/v1/apps/search", path);
        using (var sent = JsonDocument.Parse(body))
        {
            Assert.Equal("es", sent.RootElement.GetProperty("language").GetString());
            var item = Assert.Single(sent.RootElement.GetProperty("items").EnumerateArray());
            Assert.Equal("7-Zip", item.GetProperty("name").GetString());
            Assert.Equal(hash, item.GetProperty("clientHash").GetString());
            Assert.Equal(JsonValueKind.Null, item.GetProperty("appId").ValueKind);
        }

        Assert.Equal(200, api.LastStatusCode);
        var row = Assert.Single(payload!.data!);
        Assert.Equal(hash, row.clientHash);
        Assert.Equal(101, row.appID);
        Assert.Equal("24.09", row.version);

        store.Upsert("{7zip}", m => { m.GarretiaAppId = row.appID; m.LastKnownServerVersion = row.version; m.LastKnownUrl = row.url; });
        // A new store reads only the file, so these checks show that Upsert saved the server's id
        // and version.
        var reloaded = new InstalledAppsMetadataStore();
        Assert.Equal(101, reloaded.GetAppId("{7zip}"));
        Assert.Equal("24.09", reloaded.GetOrCreateFor("{7zip}", "7-Zip", "23.01").LastKnownServerVersion);

        // The API diagnostics window shows this record, whichever instance made the call.
        Assert.Contains(baseUrl + "v1/apps/search", GarretiaApiService.LastExchange);
        // The record holds the exact JSON body that was posted.
        Assert.Contains(body, GarretiaApiService.LastExchange);
        Assert.Contains("24.09", GarretiaApiService.LastExchange);
    }

    [Fact]
    public async Task ErrorStatusGivesNullAndKeepsTheStatus()
    {
        var (baseUrl, request) = ServeOnce(503, "down for maintenance");
        var api = new GarretiaApiService(null);

        // A request is made even with no items, and the 503 body still ends up in the record.
        var payload = await api.SearchAsync(Array.Empty<GarretiaApiService.QueryItem>(), baseUrl.TrimEnd('/'), "en");
        await request;

        Assert.Null(payload);
        Assert.Equal(503, api.LastStatusCode);
        Assert.Contains("HTTP 503", GarretiaApiService.LastExchange);
        Assert.Contains("down for maintenance", GarretiaApiService.LastExchange);
    }

    [Fact]
    public void HashIsComputedOnceAndKeptAcrossReloads()
    {
        var store = new InstalledAppsMetadataStore();
        var hash = store.GetOrCreateFor("KeyA", "App", "1.0").ClientHash;
        var other = store.GetOrCreateFor("KeyB", "App", "1.0").ClientHash;

        // The same name and version under two keys give different hashes, so the install key is
        // part of what is hashed.
        Assert.NotEqual(hash, other);
        // That is 64 lowercase hex digits, or 32 bytes.
        Assert.Matches("^[0-9a-f]{64}$", hash);
        // A newer version of the same install keeps the hash it was first given.
        Assert.Equal(hash, new InstalledAppsMetadataStore().GetOrCreateFor("KeyA", "App", "2.0").ClientHash);
        Assert.Equal(hash, new InstalledAppsMetadataStore().GetClientHash("KeyA"));
        // A hash for the same data from a fresh store (another machine's run) is the same.
        File.Delete(Path.Combine(AppFolder, "installed_apps_metadata.json"));
        Assert.Equal(hash, new InstalledAppsMetadataStore().GetOrCreateFor("KeyA", "App", "1.0").ClientHash);
    }

    [Fact]
    public void UnknownKeysGiveNullAndUpsertCreatesTheEntry()
    {
        var store = new InstalledAppsMetadataStore();
        Assert.Null(store.GetClientHash("missing"));
        Assert.Null(store.GetAppId("missing"));

        // Upsert on an unknown key creates the entry, and the new store below shows that the entry
        // is saved at once.
        store.Upsert("missing", m => m.GarretiaAppId = 42);

        Assert.Equal(42, new InstalledAppsMetadataStore().GetAppId("missing"));
    }
}
