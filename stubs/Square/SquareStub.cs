// A stand-in for Square's REST API: the entry point, the bearer-token check, locations and the shared JSON plumbing.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Square.Stub;

/// <summary>
/// Builds the stand-in of Square's API. Settings (section "SquareStub"): AccessToken; Locations:n:Id, Name, Currency,
/// MerchantId, Status (ACTIVE when left out), Country, BusinessName; PageSize (catalog list page, 100); WebhookBaseUrl
/// (where event deliveries go, keeping the path of each subscription's notification_url).
/// </summary>
public static class SquareStub
{
    /// <summary>
    /// Builds the server. After StartAsync, app.Urls holds the bound address (port 0 gets a free port).
    /// </summary>
    /// <param name="url">Address to listen on, e.g. http://127.0.0.1:0</param>
    /// <param name="config">Configuration holding the SquareStub section</param>
    public static WebApplication Build(string url, IConfiguration config)
    {
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.Configuration.AddConfiguration(config);
        builder.WebHost.UseKestrelCore().UseUrls(url);
        builder.Services.AddRoutingCore();
        builder.Services.AddSingleton<SquareState>();
        builder.Services.AddHostedService<WebhookSender>();

        var app = builder.Build();
        var state = app.Services.GetRequiredService<SquareState>();

        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/v2") &&
                (string.IsNullOrEmpty(state.AccessToken) || context.Request.Headers.Authorization.ToString() != "Bearer " + state.AccessToken))
            {
                await WriteAsync(context, StatusCodes.Status401Unauthorized,
                    Error("AUTHENTICATION_ERROR", "UNAUTHORIZED", "This request could not be authorized.").Body.ToString(Formatting.None));
                return;
            }

            await next(context);
        });

        app.MapGet("/v2/locations", context => RespondAsync(context, null, null,
            _ => (StatusCodes.Status200OK, new JObject { ["locations"] = new JArray(state.Locations.Select(location => location.DeepClone())) })));

        CatalogEndpoints.Map(app);
        InventoryEndpoints.Map(app);
        WebhookEndpoints.Map(app);

        return app;
    }

    /// <summary>
    /// Parses JSON keeping timestamps as strings; null when the text is not a JSON object
    /// </summary>
    internal static JObject Parse(string text)
    {
        try
        {
            return JsonConvert.DeserializeObject<JToken>(text ?? string.Empty,
                new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }) as JObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Gets Square's error answer (HTTP 400 unless given)
    /// </summary>
    internal static (int Status, JToken Body) Error(string category, string code, string detail, string field = null,
        int status = StatusCodes.Status400BadRequest)
    {
        var error = new JObject { ["category"] = category, ["code"] = code, ["detail"] = detail };
        if (field != null)
            error["field"] = field;

        return (status, new JObject { ["errors"] = new JArray(error) });
    }

    /// <summary>
    /// Gets a 400 INVALID_REQUEST_ERROR answer
    /// </summary>
    internal static (int Status, JToken Body) BadRequest(string code, string detail, string field = null)
    {
        return Error("INVALID_REQUEST_ERROR", code, detail, field);
    }

    /// <summary>
    /// Reads the JSON body and answers it through the handler, under the idempotency key the body names
    /// </summary>
    internal static async Task HandleJsonAsync(HttpContext context, Func<SquareState, JObject, (int Status, JToken Body)> handler)
    {
        using var reader = new StreamReader(context.Request.Body);
        var request = Parse(await reader.ReadToEndAsync());
        if (request == null)
        {
            await WriteAsync(context, StatusCodes.Status400BadRequest,
                BadRequest("BAD_REQUEST", "The request body is not a JSON object.").Body.ToString(Formatting.None));
            return;
        }

        await RespondAsync(context, (string)request["idempotency_key"], request.ToString(Formatting.None), state => handler(state, request));
    }

    /// <summary>
    /// Runs a handler under the state lock and writes its answer. A repeated idempotency key with the same request gets the
    /// stored answer again (nothing is applied twice); with another request it gets IDEMPOTENCY_KEY_REUSED.
    /// </summary>
    internal static Task RespondAsync(HttpContext context, string idempotencyKey, string fingerprint,
        Func<SquareState, (int Status, JToken Body)> handler)
    {
        var state = context.RequestServices.GetRequiredService<SquareState>();
        var key = context.Request.Path + "|" + idempotencyKey;
        int status;
        string body;

        lock (state.Sync)
        {
            if (!string.IsNullOrEmpty(idempotencyKey) && state.Responses.TryGetValue(key, out var stored))
            {
                (status, body) = stored.Fingerprint == fingerprint
                    ? (stored.Status, stored.Body)
                    : (StatusCodes.Status400BadRequest, BadRequest("IDEMPOTENCY_KEY_REUSED",
                        "The idempotency key was already used with a different request.", "idempotency_key").Body.ToString(Formatting.None));
            }
            else
            {
                var answer = handler(state);
                (status, body) = (answer.Status, answer.Body.ToString(Formatting.None));
                if (!string.IsNullOrEmpty(idempotencyKey) && status == StatusCodes.Status200OK)
                    state.Responses[key] = (fingerprint, status, body);
            }
        }

        return WriteAsync(context, status, body);
    }

    private static Task WriteAsync(HttpContext context, int status, string body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";

        return context.Response.WriteAsync(body);
    }
}
