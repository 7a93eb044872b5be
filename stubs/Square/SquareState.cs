// A stand-in for Square's REST API: the in-memory merchant account (locations, catalog, counts, subscriptions, idempotency keys).
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Square.Stub;

/// <summary>
/// The data of the stand-in's merchant account; every change happens under <see cref="Sync"/>
/// </summary>
public class SquareState
{
    private const string IdAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    private long _version;

    public SquareState(IConfiguration configuration)
    {
        var section = configuration.GetSection("SquareStub");
        AccessToken = section["AccessToken"];
        PageSize = section.GetValue("PageSize", 100);
        WebhookBaseUrl = section["WebhookBaseUrl"];

        Locations = section.GetSection("Locations").GetChildren().Select(location => JObject.FromObject(new Dictionary<string, string>
        {
            ["id"] = location["Id"],
            ["name"] = location["Name"],
            ["business_name"] = location["BusinessName"] ?? location["Name"],
            ["status"] = location["Status"] ?? "ACTIVE",
            ["currency"] = location["Currency"],
            ["country"] = location["Country"],
            ["merchant_id"] = location["MerchantId"],
            ["type"] = "PHYSICAL"
        }.Where(pair => pair.Value != null).ToDictionary())).ToList();
    }

    public object Sync { get; } = new();

    public string AccessToken { get; }

    public int PageSize { get; }

    public string WebhookBaseUrl { get; }

    public List<JObject> Locations { get; }

    /// <summary>Catalog objects by id, in creation order; items are kept without their variations</summary>
    public OrderedDictionary<string, JObject> Catalog { get; } = new();

    /// <summary>Uploaded image files by image object id</summary>
    public Dictionary<string, (byte[] Data, string MimeType)> Images { get; } = new();

    /// <summary>Inventory counts (Square's InventoryCount shape) by catalog object, location and state</summary>
    public OrderedDictionary<(string ObjectId, string LocationId, string State), JObject> Counts { get; } = new();

    public List<JObject> Subscriptions { get; } = new();

    /// <summary>Stored answers by endpoint and idempotency key</summary>
    public Dictionary<string, (string Fingerprint, int Status, string Body)> Responses { get; } = new();

    /// <summary>Signed event deliveries waiting for <see cref="WebhookSender"/>; the oldest are dropped when full</summary>
    public Channel<(string Url, string Body, string Signature)> Deliveries { get; } =
        Channel.CreateBounded<(string, string, string)>(new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.DropOldest });

    /// <summary>
    /// Gets a new catalog version: a growing number based on the time in milliseconds
    /// </summary>
    public long NextVersion()
    {
        return _version = Math.Max(_version + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public static string Now()
    {
        return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Gets a random id in Square's style (upper-case letters and digits)
    /// </summary>
    public static string NewId(int length = 24)
    {
        return string.Concat(RandomNumberGenerator.GetBytes(length).Select(value => IdAlphabet[value % IdAlphabet.Length]));
    }

    public static string Sign(string key, string notificationUrl, string body)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));

        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(notificationUrl + body)));
    }

    /// <summary>
    /// Queues a signed event for every enabled subscription to its type
    /// </summary>
    /// <param name="eventType">Event type, e.g. inventory.count.updated</param>
    /// <param name="dataType">Type of the event data, e.g. inventory_counts</param>
    /// <param name="data">The event's data object</param>
    public void Publish(string eventType, string dataType, JObject data)
    {
        var body = new JObject
        {
            ["merchant_id"] = Locations.Select(location => (string)location["merchant_id"]).FirstOrDefault(id => id != null),
            ["type"] = eventType,
            ["event_id"] = Guid.NewGuid().ToString(),
            ["created_at"] = Now(),
            ["data"] = new JObject { ["type"] = dataType, ["id"] = Guid.NewGuid().ToString(), ["object"] = data }
        }.ToString(Formatting.None);

        foreach (var subscription in Subscriptions.Where(subscription => (bool?)subscription["enabled"] != false &&
            subscription["event_types"] is JArray types && types.Any(type => (string)type == eventType)))
        {
            var notificationUrl = (string)subscription["notification_url"];
            var target = string.IsNullOrEmpty(WebhookBaseUrl)
                ? notificationUrl
                : WebhookBaseUrl.TrimEnd('/') + new Uri(notificationUrl).PathAndQuery;

            Deliveries.Writer.TryWrite((target, body, Sign((string)subscription["signature_key"], notificationUrl, body)));
        }
    }
}
