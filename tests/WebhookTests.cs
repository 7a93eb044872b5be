/*
 * Covers registering the Square webhook from the configure page and events arriving at the store's
 * webhook endpoint. The registration test checks that the stored subscription id, signature key
 * and notification URL match Square's subscription list, and that the URL's path routes to the
 * endpoint. The event test exports a product, registers through SquareSyncService, and polls until
 * events Square delivers have changed the product's stock and price. Both tests remove the
 * subscription in finally, so later tests in the shared "Store" collection get no events.
 */
using System.Net;
using System.Text;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using MelveVo.Plugin.Misc.SquarePOSSync.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Xunit;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Tests;

/// <summary>
/// Registering and removing the Square webhook, and the webhook endpoint
/// </summary>
[Collection("Store")]
public class WebhookTests
{
    private const string Configure = "/Admin/SquarePOSSync/Configure";
    private readonly StoreFixture _store;

    public WebhookTests(StoreFixture store)
    {
        _store = store;
    }

    private Task<SquarePOSSyncSettings> SettingsAsync()
    {
        return _store.InScopeAsync(provider => provider.GetRequiredService<ISettingService>().LoadSettingAsync<SquarePOSSyncSettings>());
    }

    private async Task<JArray> SubscriptionsAsync()
    {
        // A reply without a "subscriptions" array gives an empty array, so the Single and
        // DoesNotContain checks still work.
        return (JArray)JObject.Parse(await _store.SquareClient.GetStringAsync("/v2/webhooks/subscriptions"))["subscriptions"] ?? new JArray();
    }

    private async Task<HttpResponseMessage> PostEventAsync(string body, string signature)
    {
        // Posts straight to the plugin's webhook path, with the caller's value in the signature
        // header.
        var request = new HttpRequestMessage(HttpMethod.Post, SquarePOSSyncDefaults.WebhookPath) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        request.Headers.Add(SquarePOSSyncDefaults.SignatureHeader, signature);

        return await _store.Client.SendAsync(request);
    }

    /// <summary>
    /// Polls up to 100 more times, 100 ms apart (about 10 seconds). It returns the last value even
    /// when not done, so the following assertion shows what actually arrived.
    /// </summary>
    private static async Task<T> WaitForAsync<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        var value = await read();
        for (var i = 0; i < 100 && !done(value); i++)
        {
            await Task.Delay(100);
            value = await read();
        }

        return value;
    }

    [Fact]
    public async Task RegisterAndRemoveWebhook()
    {
        await _store.ConnectAsync();

        var html = await _store.PostFormAsync(Configure, ("register-webhook", "register"));
        var settings = await SettingsAsync();
        try
        {
            // The page HTML is the failure message, showing any error the register button
            // reported.
            Assert.False(string.IsNullOrEmpty(settings.WebhookSignatureKey), html);
            var subscription = Assert.Single(await SubscriptionsAsync(), item => (string)item["id"] == settings.WebhookSubscriptionId);
            Assert.Equal(settings.WebhookNotificationUrl, (string)subscription["notification_url"]);
            Assert.Contains(settings.WebhookNotificationUrl, html);

            //the stored URL is one the store routes: a post to its path reaches the webhook (403 for a wrong signature)
            var response = await PostEventAsync("{}", "x");
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
            // The request path must equal the path of the stored notification URL, so Square's
            // deliveries reach the same endpoint.
            Assert.Equal(new Uri(settings.WebhookNotificationUrl).AbsolutePath, response.RequestMessage!.RequestUri!.AbsolutePath);
        }
        finally
        {
            await _store.PostFormAsync(Configure, ("remove-webhook", "remove"));
        }

        var removed = await SettingsAsync();
        // A null setting counts as empty, so both null and "" pass.
        Assert.Empty(removed.WebhookSubscriptionId ?? "");
        Assert.Empty(removed.WebhookSignatureKey ?? "");
        Assert.DoesNotContain(await SubscriptionsAsync(), item => (string)item["id"] == settings.WebhookSubscriptionId);
    }

    [Fact]
    public async Task WebhookPullsStockAndPrices()
    {
        await _store.ConnectAsync(settings =>
        {
            settings.StockSyncMode = StockSyncMode.BothWays;
            settings.PriceMaster = PriceMaster.Square;
        });
        var product = await _store.CreateProductAsync("Webhook mug", "WH-MUG-1", 12.50m, 5);
        var link = await _store.InScopeAsync(async provider =>
        {
            await provider.GetRequiredService<SquareSyncService>().ExportProductAsync(product.Id);
            return (await provider.GetRequiredService<SquareLinkService>().GetLinksByProductAsync(product.Id)).Single();
        });
        // RegisterWebhookAsync returns null when registration succeeds.
        Assert.Null(await _store.InScopeAsync(provider => provider.GetRequiredService<SquareSyncService>().RegisterWebhookAsync()));
        try
        {
            //a wrong signature is refused and changes nothing
            var forged = new JObject
            {
                ["type"] = SquarePOSSyncDefaults.WebhookEventInventory,
                ["event_id"] = Guid.NewGuid().ToString(),
                ["data"] = new JObject { ["object"] = new JObject { ["inventory_counts"] = new JArray(new JObject
                {
                    ["catalog_object_id"] = link.SquareVariationId, ["location_id"] = StoreFixture.LocationId, ["state"] = "IN_STOCK", ["quantity"] = "99"
                }) } }
            }.ToString();
            // The signature is not computed with the stored key, so the endpoint answers 403 and
            // the stock stays at 5.
            Assert.Equal(HttpStatusCode.Forbidden, (await PostEventAsync(forged, Convert.ToBase64String(new byte[32]))).StatusCode);
            Assert.Equal(5, (await ProductAsync(product.Id)).StockQuantity);

            //a count changed at Square reaches the store through the event Square delivers
            await _store.SquarePostAsync("/v2/inventory/changes/batch-create", new JObject
            {
                ["idempotency_key"] = Guid.NewGuid().ToString(),
                ["changes"] = new JArray(new JObject
                {
                    ["type"] = "PHYSICAL_COUNT",
                    ["physical_count"] = new JObject
                    {
                        ["catalog_object_id"] = link.SquareVariationId, ["location_id"] = StoreFixture.LocationId, ["state"] = "IN_STOCK",
                        ["quantity"] = "17", ["occurred_at"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")
                    }
                })
            });
            // The count of 17 is changed only at Square, so it can reach the store only through
            // the delivered inventory event.
            Assert.Equal(17, (await WaitForAsync(() => ProductAsync(product.Id), p => p.StockQuantity == 17)).StockQuantity);

            //a price changed at Square reaches the store through the catalog event
            var item = (await _store.SquarePostAsync("/v2/catalog/batch-retrieve", new JObject { ["object_ids"] = new JArray(link.SquareItemId) }))["objects"]![0]!;
            // 1999 cents on the item's first variation should arrive in the store as a price of
            // 19.99.
            item["item_data"]!["variations"]![0]!["item_variation_data"]!["price_money"]!["amount"] = 1999;
            // The upsert must report no errors, otherwise no catalog event would follow.
            Assert.Null((await _store.SquarePostAsync("/v2/catalog/batch-upsert", new JObject
            {
                ["idempotency_key"] = Guid.NewGuid().ToString(), ["batches"] = new JArray(new JObject { ["objects"] = new JArray(item) })
            }))["errors"]);
            Assert.Equal(19.99m, (await WaitForAsync(() => ProductAsync(product.Id), p => p.Price == 19.99m)).Price);
        }
        finally
        {
            await _store.InScopeAsync(provider => provider.GetRequiredService<SquareSyncService>().RemoveWebhookAsync());
            // Restores the store as price master for the other tests.
            await _store.ConnectAsync(settings => settings.PriceMaster = PriceMaster.NopCommerce);
        }
    }

    private Task<Nop.Core.Domain.Catalog.Product> ProductAsync(int id)
    {
        return _store.InScopeAsync(provider => provider.GetRequiredService<IProductService>().GetProductByIdAsync(id));
    }
}
