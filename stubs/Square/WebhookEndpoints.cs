// A stand-in for Square's Webhook Subscriptions API (list, create with a signature key, delete) and its event deliveries.
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;

namespace Square.Stub;

internal static class WebhookEndpoints
{
    private const int PageSize = 100;

    public static void Map(WebApplication app)
    {
        app.MapGet("/v2/webhooks/subscriptions", context => SquareStub.RespondAsync(context, null, null, state =>
        {
            var includeDisabled = string.Equals(context.Request.Query["include_disabled"], "true", StringComparison.OrdinalIgnoreCase);
            var subscriptions = state.Subscriptions.Where(subscription => includeDisabled || (bool?)subscription["enabled"] != false).ToList();
            var offset = int.TryParse(context.Request.Query["cursor"], NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 0;

            //the list leaves the signature key out
            var answer = new JObject
            {
                ["subscriptions"] = new JArray(subscriptions.Skip(offset).Take(PageSize).Select(subscription =>
                {
                    var copy = (JObject)subscription.DeepClone();
                    copy.Remove("signature_key");

                    return copy;
                }))
            };
            if (offset + PageSize < subscriptions.Count)
                answer["cursor"] = (offset + PageSize).ToString(CultureInfo.InvariantCulture);

            return (StatusCodes.Status200OK, answer);
        }));

        app.MapPost("/v2/webhooks/subscriptions", context => SquareStub.HandleJsonAsync(context, (state, request) =>
        {
            var subscription = request["subscription"] as JObject;
            if (subscription?["event_types"] is not JArray types || !types.Any())
                return SquareStub.BadRequest("MISSING_REQUIRED_PARAMETER", "Field must be set", "subscription.event_types");

            if (!Uri.TryCreate((string)subscription["notification_url"], UriKind.Absolute, out _))
                return SquareStub.BadRequest("INVALID_VALUE", "The notification URL is not a valid absolute URL.", "subscription.notification_url");

            var now = SquareState.Now();
            var created = new JObject
            {
                ["id"] = "wbhk_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
                ["name"] = subscription["name"],
                ["enabled"] = subscription["enabled"] ?? true,
                ["event_types"] = types.DeepClone(),
                ["notification_url"] = subscription["notification_url"],
                ["api_version"] = subscription["api_version"] ?? context.Request.Headers["Square-Version"].ToString(),
                ["signature_key"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
                ["created_at"] = now,
                ["updated_at"] = now
            };
            state.Subscriptions.Add(created);

            return (StatusCodes.Status200OK, new JObject { ["subscription"] = created.DeepClone() });
        }));

        app.MapDelete("/v2/webhooks/subscriptions/{id}", context => SquareStub.RespondAsync(context, null, null, state =>
            state.Subscriptions.RemoveAll(subscription => (string)subscription["id"] == (string)context.Request.RouteValues["id"]) > 0
                ? (StatusCodes.Status200OK, new JObject())
                : SquareStub.Error("INVALID_REQUEST_ERROR", "NOT_FOUND", "Subscription not found.", status: StatusCodes.Status404NotFound)));
    }
}

/// <summary>
/// Posts the queued event deliveries in the background, a few at a time; a failed delivery is dropped
/// </summary>
internal class WebhookSender(SquareState state) : BackgroundService
{
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly SemaphoreSlim _gate = new(4);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await foreach (var (url, body, signature) in state.Deliveries.Reader.ReadAllAsync(stoppingToken))
            {
                await _gate.WaitAsync(stoppingToken);
                _ = Task.Run(async () =>
                {
                    try
                    {
                        using var content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
                        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
                        request.Headers.Add("X-Square-Hmacsha256-Signature", signature);
                        // The response status is never read, so an error status is treated like a
                        // success and nothing is resent. Square instead retries notifications that
                        // are not answered with a 2xx status.
                        using var response = await _httpClient.SendAsync(request, stoppingToken);
                    }
                    catch (Exception)
                    {
                        //fire and forget
                    }
                    finally
                    {
                        _gate.Release();
                    }
                }, CancellationToken.None);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public override void Dispose()
    {
        _httpClient.Dispose();
        base.Dispose();
    }
}
