/*
 * Newtonsoft.Json shapes for managing Square webhook subscriptions and reading incoming event
 * notifications. One WebhookSubscription class serves both the create request and the responses. A
 * received WebhookEvent keeps its data object as a raw JObject, which callers read according to
 * the event's Type.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Api;

public class WebhookSubscription
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("enabled")]
    public bool? Enabled { get; set; }

    [JsonProperty("event_types")]
    public List<string>? EventTypes { get; set; }

    [JsonProperty("notification_url")]
    public string? NotificationUrl { get; set; }

    [JsonProperty("api_version")]
    public string? ApiVersion { get; set; }

    [JsonProperty("signature_key")]
    public string? SignatureKey { get; set; }
}

public class CreateWebhookSubscriptionRequest
{
    [JsonProperty("idempotency_key")]
    public string? IdempotencyKey { get; set; }

    [JsonProperty("subscription")]
    public WebhookSubscription? Subscription { get; set; }
}

public class WebhookSubscriptionResponse : SquareErrorResponse
{
    [JsonProperty("subscription")]
    public WebhookSubscription? Subscription { get; set; }
}

public class ListWebhookSubscriptionsResponse : SquareErrorResponse
{
    [JsonProperty("subscriptions")]
    public List<WebhookSubscription>? Subscriptions { get; set; }

    /// <summary>
    /// Non-null when more subscriptions remain to be listed.
    /// </summary>
    [JsonProperty("cursor")]
    public string? Cursor { get; set; }
}

public class WebhookEventData
{
    [JsonProperty("type")]
    public string? Type { get; set; }

    [JsonProperty("id")]
    public string? Id { get; set; }

    /// <summary>
    /// Raw JObject, because its shape varies with the event type.
    /// </summary>
    [JsonProperty("object")]
    public JObject? Object { get; set; }
}

public class WebhookEvent
{
    [JsonProperty("merchant_id")]
    public string? MerchantId { get; set; }

    [JsonProperty("type")]
    public string? Type { get; set; }

    [JsonProperty("event_id")]
    public string? EventId { get; set; }

    [JsonProperty("created_at")]
    public string? CreatedAt { get; set; }

    [JsonProperty("data")]
    public WebhookEventData? Data { get; set; }
}
