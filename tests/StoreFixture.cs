/*
 * Hosts everything the tests call in one process: a local server answering Square's API paths, a
 * licence server, and the nopCommerce store with the plug-in loaded. Each runs on its own loopback
 * port, and the store keeps its SQLite database in a new temporary folder. xunit creates the
 * fixture once for the "Store" collection, and parallel runs are off for the assembly, so every
 * test shares one database and one Square account. Helpers run code in a service scope as a
 * request would, save connection settings, create products, and post to the store or to Square.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using LicenseServer.Stub;
using MelveVo.Plugin.Misc.SquarePOSSync;
using MelveVo.Plugin.Misc.SquarePOSSync.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Web;
using Square.Stub;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Misc.SquarePOSSync.Tests;

/// <summary>
/// Ties the "Store" collection name that the test classes use to one shared StoreFixture instance.
/// </summary>
[CollectionDefinition("Store")]
public class StoreCollection : ICollectionFixture<StoreFixture>
{
}

/// <summary>
/// Starts the Square and licence server stand-ins and the nopCommerce stand-in with the plug-in, as the example does,
/// on 127.0.0.1 and a new SQLite database.
/// </summary>
public sealed class StoreFixture : IAsyncLifetime
{
    /// <summary>
    /// Configured as the token Square's server accepts, and also saved in the plug-in settings and
    /// sent by SquareClient, so both sides' requests are authorized.
    /// </summary>
    public const string Token = "test-access-token";
    /// <summary>
    /// The location the plug-in is connected to, and the location that Square count lookups ask
    /// about.
    /// </summary>
    public const string LocationId = "LOC-1";
    /// <summary>
    /// Set as Store:Url; the webhook test signs a URL on the same host.
    /// </summary>
    public const string StoreUrl = "https://shop.example.test/";

    /// <summary>
    /// A new folder per fixture that serves as the store's content root and holds nop.db; it is
    /// deleted at disposal.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "squaresync-" + Guid.NewGuid().ToString("N"));
    public WebApplication Square { get; private set; }
    public WebApplication LicenseServer { get; private set; }
    public WebApplication Store { get; private set; }
    public HttpClient Client { get; private set; }
    public HttpClient SquareClient { get; private set; }
    /// <summary>
    /// Kept so that restarting the store applies the same configuration.
    /// </summary>
    private Dictionary<string, string> _settings;

    /// <summary>
    /// Binding to port 0 lets the operating system choose a free port, which is read and then
    /// released for a server to bind.
    /// </summary>
    private static string FreeAddress()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "http://127.0.0.1:" + port;
    }

    public async Task InitializeAsync()
    {
        Directory.CreateDirectory(Folder);
        string storeAddress = FreeAddress(), squareAddress = FreeAddress(), licenseAddress = FreeAddress();
        // Square's webhook base URL is the store's own address, so Square's server posts
        // notifications to the running store; it offers a USD and an EUR location under one
        // merchant.
        var settings = new Dictionary<string, string>
        {
            ["Urls"] = storeAddress,
            ["ConnectionStrings:Nop"] = "Data Source=" + Path.Combine(Folder, "nop.db"),
            ["Store:Url"] = StoreUrl,
            ["Square:ProxyUrl"] = squareAddress,
            ["SquarePOSSync:LicenseServerUrl"] = licenseAddress,
            ["SquareStub:AccessToken"] = Token,
            ["SquareStub:WebhookBaseUrl"] = storeAddress,
            ["SquareStub:Locations:0:Id"] = LocationId,
            ["SquareStub:Locations:0:Name"] = "Main street",
            ["SquareStub:Locations:0:Currency"] = "USD",
            ["SquareStub:Locations:0:MerchantId"] = "MERCHANT-1",
            ["SquareStub:Locations:1:Id"] = "LOC-EUR",
            ["SquareStub:Locations:1:Name"] = "Euro shop",
            ["SquareStub:Locations:1:Currency"] = "EUR",
            ["SquareStub:Locations:1:MerchantId"] = "MERCHANT-1"
        };
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();

        // Square's server and the licence server are started before the store, so they already
        // answer when the store and plug-in start.
        Square = SquareStub.Build(squareAddress, configuration);
        LicenseServer = LicenseServerStub.Build(licenseAddress);
        _settings = settings;
        await Square.StartAsync();
        await LicenseServer.StartAsync();
        await StartStoreAsync();

        // Redirects are not followed, so tests can assert on a 302 answer.
        Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(storeAddress) };
        SquareClient = new HttpClient { BaseAddress = new Uri(squareAddress) };
        // Requests to Square carry the bearer token that its server was configured to accept.
        SquareClient.DefaultRequestHeaders.Authorization = new("Bearer", Token);
    }

    /// <summary>
    /// Starts the store on the fixture's folder, as a new start of the example does.
    /// </summary>
    public async Task StartStoreAsync()
    {
        // The fixture's folder is the content root and the shared settings are added to the
        // store's configuration, so calling this again starts a store on the same database, as a
        // restart would.
        Store = NopHost.Build(new[] { "--contentRoot", Folder }, typeof(SquarePOSSyncPlugin).Assembly,
            builder => builder.Configuration.AddInMemoryCollection(_settings));
        await Store.StartAsync();
    }

    public async Task DisposeAsync()
    {
        // The store stops first, then the servers it calls.
        await Store.StopAsync();
        await Square.StopAsync();
        await LicenseServer.StopAsync();
        try
        {
            // An IOException is ignored, so a file still held open leaves the folder behind
            // instead of failing the run.
            Directory.Delete(Folder, true);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Runs the action in a new scope, as a request of the store would.
    /// </summary>
    public async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        // The scope is disposed once the action's task completes, so scoped services live exactly
        // as long as the action.
        await using var scope = Store.Services.CreateAsyncScope();
        return await action(scope.ServiceProvider);
    }

    public Task InScopeAsync(Func<IServiceProvider, Task> action)
    {
        // Wraps the action with a true result so the generic overload can be reused.
        return InScopeAsync(async provider =>
        {
            await action(provider);
            return true;
        });
    }

    /// <summary>
    /// Saves the connection settings the sync needs: the token and the location, as "test connection" stores them.
    /// </summary>
    public async Task ConnectAsync(Action<SquarePOSSyncSettings> change = null)
    {
        await InScopeAsync(async provider =>
        {
            var settingService = provider.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<SquarePOSSyncSettings>();
            // Every call enables the plug-in and sets the token and location; the change runs
            // after that, so it can override them, and before the save.
            settings.Enabled = true;
            settings.AccessToken = Token;
            settings.LocationId = LocationId;
            change?.Invoke(settings);
            await settingService.SaveSettingAsync(settings);
            // The connection is tested after saving; the SKU test relies on this call to clear the
            // cached Square catalog.
            await provider.GetRequiredService<SquareSyncService>().TestConnectionAsync();
        });
    }

    /// <summary>
    /// Creates a simple product through the product service, as the host's product page does.
    /// </summary>
    public async Task<Product> CreateProductAsync(string name, string sku, decimal price, int stock)
    {
        return await InScopeAsync(async provider =>
        {
            // A published simple product with managed stock, so stock changes go through the
            // host's inventory handling.
            var product = new Product
            {
                Name = name,
                Sku = sku,
                Price = price,
                StockQuantity = stock,
                Published = true,
                ProductTypeId = (int)ProductType.SimpleProduct,
                ManageInventoryMethodId = (int)ManageInventoryMethod.ManageStock,
                CreatedOnUtc = DateTime.UtcNow,
                UpdatedOnUtc = DateTime.UtcNow
            };
            await provider.GetRequiredService<IProductService>().InsertProductAsync(product);
            return product;
        });
    }

    /// <summary>
    /// Posts JSON to the Square stand-in, as Square's dashboard would read or change the account.
    /// </summary>
    public async Task<JObject> SquarePostAsync(string path, object body)
    {
        // The body is serialized through JObject.FromObject, so anonymous objects with snake_case
        // property names map directly to Square's field names.
        var response = await SquareClient.PostAsync(path, new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json"));
        var json = JObject.Parse(await response.Content.ReadAsStringAsync());
        // A failing status fails the test, with Square's JSON answer as the message.
        Assert.True(response.IsSuccessStatusCode, json.ToString());
        return json;
    }

    /// <summary>
    /// Gets the variation's IN_STOCK count at Square.
    /// </summary>
    public async Task<decimal?> SquareCountAsync(string variationId)
    {
        var answer = await SquarePostAsync("/v2/inventory/counts/batch-retrieve", new
        {
            catalog_object_ids = new[] { variationId },
            location_ids = new[] { LocationId },
            states = new[] { "IN_STOCK" }
        });
        // Gives null when the answer has no counts array; SingleOrDefault gives null for an empty
        // list and throws if there is more than one count.
        return (answer["counts"] as JArray)?.Select(count => (decimal?)count["quantity"]).SingleOrDefault();
    }

    public async Task<string> PostFormAsync(string url, params (string Name, string Value)[] fields)
    {
        // Each field becomes a form-url-encoded pair, and repeated names are sent as repeated
        // pairs, which is how DeleteSelected receives a list of ids.
        var response = await Client.PostAsync(url, new FormUrlEncodedContent(fields.Select(field => new KeyValuePair<string, string>(field.Name, field.Value))));
        // The body is returned whatever the status code.
        return await response.Content.ReadAsStringAsync();
    }
}
