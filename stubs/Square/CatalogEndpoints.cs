// A stand-in for Square's Catalog API: list, search, batch-retrieve, batch-upsert and image upload over the in-memory catalog.
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Square.Stub;

internal static class CatalogEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/v2/catalog/list", context => SquareStub.RespondAsync(context, null, null,
            state => List(state, context.Request.Query["types"], context.Request.Query["cursor"])));
        app.MapPost("/v2/catalog/search", context => SquareStub.HandleJsonAsync(context, Search));
        app.MapPost("/v2/catalog/batch-retrieve", context => SquareStub.HandleJsonAsync(context, BatchRetrieve));
        app.MapPost("/v2/catalog/batch-upsert", context => SquareStub.HandleJsonAsync(context, BatchUpsert));
        app.MapPost("/v2/catalog/images", CreateImageAsync);
        // The stub serves image files itself under /images/{id} on its own host. Square instead
        // returns URLs on its own image hosting.
        app.MapGet("/images/{id}", context =>
        {
            var state = context.RequestServices.GetRequiredService<SquareState>();
            (byte[] Data, string MimeType) image;
            lock (state.Sync)
            {
                if (!state.Images.TryGetValue((string)context.Request.RouteValues["id"], out image))
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return Task.CompletedTask;
                }
            }

            context.Response.ContentType = image.MimeType;

            return context.Response.Body.WriteAsync(image.Data).AsTask();
        });
    }

    #region Reading

    private static bool IsDeleted(JObject item) => (bool?)item["is_deleted"] == true;

    /// <summary>
    /// Gets the name of an object's data block, e.g. item_variation_data
    /// </summary>
    private static string DataName(JObject item) => ((string)item["type"])?.ToLowerInvariant() + "_data";

    /// <summary>
    /// Gets a function that copies a stored object for an answer, putting an item's live variations back into it
    /// </summary>
    private static Func<JObject, JObject> Composer(SquareState state)
    {
        var variations = state.Catalog.Values
            .Where(item => (string)item["type"] == "ITEM_VARIATION" && !IsDeleted(item))
            .ToLookup(item => (string)item["item_variation_data"]?["item_id"]);

        return stored =>
        {
            var copy = (JObject)stored.DeepClone();
            if ((string)stored["type"] == "ITEM" && copy["item_data"] is JObject data && variations.Contains((string)stored["id"]))
            {
                data["variations"] = new JArray(variations[(string)stored["id"]]
                    .OrderBy(item => (int?)item["item_variation_data"]?["ordinal"] ?? 0)
                    .Select(item => item.DeepClone()));
            }

            return copy;
        };
    }

    /// <summary>
    /// Gets the live objects an answer's objects refer to: parent items, categories and images
    /// </summary>
    private static JArray Related(SquareState state, List<JObject> objects, Func<JObject, JObject> compose)
    {
        var ids = objects.SelectMany(item => new[]
            {
                item["item_variation_data"]?["item_id"], item["item_data"]?["category_id"], item["item_data"]?["reporting_category"]?["id"]
            }
            .Concat(item["item_data"]?["categories"]?.Select(category => category["id"]) ?? [])
            .Concat(item[DataName(item)]?["image_ids"] ?? new JArray()))
            .Select(id => (string)id)
            .Where(id => !string.IsNullOrEmpty(id))
            .Except(objects.Select(item => (string)item["id"]))
            .Distinct();

        return new JArray(ids.Select(id => state.Catalog.GetValueOrDefault(id))
            .Where(item => item != null && !IsDeleted(item))
            .Select(compose));
    }

    private static int Offset(string cursor)
    {
        return int.TryParse(cursor, NumberStyles.None, CultureInfo.InvariantCulture, out var offset) ? offset : 0;
    }

    /// <summary>
    /// Adds one page of the objects and the cursor of the next page to the answer
    /// </summary>
    private static JObject Page(JObject answer, List<JObject> objects, string cursor, int limit, Func<JObject, JObject> compose)
    {
        // The cursor is just the decimal offset of the next page. For example, offset 100 with
        // limit 100 over 250 objects gives cursor "200", and the last page then has no cursor. A
        // cursor that is not a plain number restarts at offset 0. Square's cursors are opaque
        // strings.
        var offset = Offset(cursor);
        answer["objects"] = new JArray(objects.Skip(offset).Take(limit).Select(compose));
        if (offset + limit < objects.Count)
            answer["cursor"] = (offset + limit).ToString(CultureInfo.InvariantCulture);

        return answer;
    }

    private static (int, JToken) List(SquareState state, string types, string cursor)
    {
        var typeSet = (types ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(type => type.ToUpperInvariant()).ToHashSet();
        var objects = state.Catalog.Values
            .Where(item => !IsDeleted(item) && (typeSet.Count == 0 ? (string)item["type"] != "ITEM_VARIATION" : typeSet.Contains((string)item["type"])))
            .ToList();

        return (StatusCodes.Status200OK, Page(new JObject(), objects, cursor, state.PageSize, Composer(state)));
    }

    private static (int, JToken) Search(SquareState state, JObject request)
    {
        var types = request["object_types"]?.Select(type => (string)type).ToHashSet();
        var includeDeleted = (bool?)request["include_deleted_objects"] == true;
        var beginTime = DateTimeOffset.TryParse((string)request["begin_time"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var begin)
            ? begin
            : (DateTimeOffset?)null;
        // Only exact_query is honoured. Any other query kind that Square supports, such as prefix,
        // text or range queries, is ignored here, so such a search matches every object of the
        // requested types.
        var exact = request["query"]?["exact_query"];
        var attribute = (string)exact?["attribute_name"];
        var value = (string)exact?["attribute_value"];

        var objects = state.Catalog.Values.Where(item =>
                (types == null || types.Count == 0 || types.Contains((string)item["type"])) &&
                (includeDeleted || !IsDeleted(item)) &&
                (beginTime == null || DateTimeOffset.Parse((string)item["updated_at"], CultureInfo.InvariantCulture) > beginTime) &&
                (attribute == null || string.Equals((string)item[DataName(item)]?[attribute], value, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        var compose = Composer(state);
        var answer = Page(new JObject(), objects, (string)request["cursor"], Math.Clamp((int?)request["limit"] ?? 100, 1, 1000), compose);
        if ((bool?)request["include_related_objects"] == true)
            answer["related_objects"] = Related(state, answer["objects"].Cast<JObject>().ToList(), compose);
        answer["latest_time"] = state.Catalog.Values.Select(item => (string)item["updated_at"]).DefaultIfEmpty(SquareState.Now()).Max(StringComparer.Ordinal);

        return (StatusCodes.Status200OK, answer);
    }

    private static (int, JToken) BatchRetrieve(SquareState state, JObject request)
    {
        if (request["object_ids"] is not JArray ids || !ids.Any())
            return SquareStub.BadRequest("MISSING_REQUIRED_PARAMETER", "Field must be set", "object_ids");

        var compose = Composer(state);
        var objects = ids.Select(id => state.Catalog.GetValueOrDefault((string)id))
            .Where(item => item != null && !IsDeleted(item))
            .Select(compose)
            .ToList();

        var answer = new JObject { ["objects"] = new JArray(objects) };
        if ((bool?)request["include_related_objects"] == true)
            answer["related_objects"] = Related(state, objects, compose);

        return (StatusCodes.Status200OK, answer);
    }

    #endregion

    #region Writing

    /// <summary>
    /// Stores an object at a new version
    /// </summary>
    private static void Store(SquareState state, JObject item, long version, string now)
    {
        item["version"] = version;
        item["updated_at"] = now;
        item["is_deleted"] ??= false;
        state.Catalog[(string)item["id"]] = item;
    }

    /// <summary>
    /// Deletes the live variations of an item that are not kept
    /// </summary>
    private static void DeleteVariations(SquareState state, string itemId, ISet<string> keep, long version, string now)
    {
        foreach (var variation in state.Catalog.Values.Where(item => (string)item["type"] == "ITEM_VARIATION" && !IsDeleted(item) &&
            (string)item["item_variation_data"]?["item_id"] == itemId && !keep.Contains((string)item["id"])).ToList())
        {
            variation["is_deleted"] = true;
            Store(state, variation, version, now);
        }
    }

    private static (int, JToken) BatchUpsert(SquareState state, JObject request)
    {
        if (string.IsNullOrEmpty((string)request["idempotency_key"]))
            return SquareStub.BadRequest("MISSING_REQUIRED_PARAMETER", "Field must be set", "idempotency_key");

        var objects = (request["batches"] as JArray ?? [])
            .SelectMany(batch => batch["objects"] as JArray ?? [])
            .OfType<JObject>()
            .Select(item => (JObject)item.DeepClone())
            .ToList();
        if (!objects.Any())
            return SquareStub.BadRequest("MISSING_REQUIRED_PARAMETER", "Field must be set", "batches");

        //every object, an item's variations included: "#" ids get new ids, the others must exist at the version sent
        var mappings = new Dictionary<string, string>();
        // Every object in every batch is checked before anything is stored, so a single bad object
        // rejects the whole request. Square instead fails only the batch that holds it.
        foreach (var item in objects.Concat(objects.SelectMany(item => item["item_data"]?["variations"]?.OfType<JObject>() ?? [])))
        {
            var id = (string)item["id"];
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty((string)item["type"]))
                return SquareStub.BadRequest("MISSING_REQUIRED_PARAMETER", "Every object needs an id and a type", "id");

            if (id.StartsWith('#'))
            {
                mappings.TryAdd(id, SquareState.NewId());
                continue;
            }

            if (!state.Catalog.TryGetValue(id, out var stored))
                return SquareStub.BadRequest("NOT_FOUND", $"Object `{id}` not found.", "id");

            if (item["version"] != null && (long)item["version"] != (long)stored["version"])
                return SquareStub.BadRequest("VERSION_MISMATCH", $"Object version does not match for object: {id}", "version");
        }

        //a temporary id refers to its object wherever it is used (item_id of a variation, a new category of an item)
        foreach (var text in objects.SelectMany(item => item.DescendantsAndSelf()).OfType<JValue>()
            .Where(text => text.Type == JTokenType.String && mappings.ContainsKey((string)text)).ToList())
            text.Value = mappings[(string)text];

        var version = state.NextVersion();
        var now = SquareState.Now();
        foreach (var item in objects)
        {
            var id = (string)item["id"];
            var variations = (item["item_data"] as JObject)?.Property("variations")?.Value as JArray;
            if ((string)item["type"] == "ITEM")
                (item["item_data"] as JObject)?.Remove("variations");

            Store(state, item, version, now);

            if (variations != null)
            {
                foreach (var variation in variations.OfType<JObject>())
                {
                    variation["item_variation_data"] ??= new JObject();
                    variation["item_variation_data"]["item_id"] = id;
                    Store(state, variation, version, now);
                }
            }

            //an item's variation list replaces the one stored; a deleted item takes its variations along
            if ((string)item["type"] == "ITEM" && (variations != null || IsDeleted(item)))
                DeleteVariations(state, id, IsDeleted(item) ? new HashSet<string>() : variations.Select(variation => (string)variation["id"]).ToHashSet(), version, now);
        }

        state.Publish("catalog.version.updated", "catalog_version", new JObject { ["catalog_version"] = new JObject { ["updated_at"] = now } });

        var compose = Composer(state);

        return (StatusCodes.Status200OK, new JObject
        {
            ["objects"] = new JArray(objects.Select(item => compose(state.Catalog[(string)item["id"]]))),
            ["updated_at"] = now,
            ["id_mappings"] = new JArray(mappings.Select(pair => new JObject { ["client_object_id"] = pair.Key, ["object_id"] = pair.Value }))
        });
    }

    /// <summary>
    /// Creates an image object from a multipart request (a "request" JSON part and an "image_file" part) and attaches it
    /// </summary>
    private static async Task CreateImageAsync(HttpContext context)
    {
        var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
        var request = SquareStub.Parse(form?["request"]);
        var file = form?.Files["image_file"];
        if (request == null || file == null)
        {
            await SquareStub.RespondAsync(context, null, null,
                _ => SquareStub.BadRequest("BAD_REQUEST", "Expected a multipart request with a request part and an image_file part."));
            return;
        }

        using var stream = new MemoryStream();
        await file.CopyToAsync(stream);
        var bytes = stream.ToArray();
        var url = $"{context.Request.Scheme}://{context.Request.Host}/images/";

        await SquareStub.RespondAsync(context, (string)request["idempotency_key"],
            request.ToString(Formatting.None) + Convert.ToHexString(SHA256.HashData(bytes)), state =>
            {
                var objectId = (string)request["object_id"];
                JObject target = null;
                if (!string.IsNullOrEmpty(objectId) && (!state.Catalog.TryGetValue(objectId, out target) || IsDeleted(target)))
                    return SquareStub.BadRequest("NOT_FOUND", $"Object `{objectId}` not found.", "object_id");

                var image = request["image"]?.DeepClone() as JObject ?? new JObject();
                var id = SquareState.NewId();
                var data = image["image_data"] as JObject ?? new JObject();
                data["name"] ??= file.FileName;
                data["url"] = url + id;
                image["type"] = "IMAGE";
                image["id"] = id;
                image["image_data"] = data;

                var version = state.NextVersion();
                var now = SquareState.Now();
                Store(state, image, version, now);
                state.Images[id] = (bytes, file.ContentType);

                if (target != null)
                {
                    var block = target[DataName(target)] as JObject ?? new JObject();
                    var imageIds = block["image_ids"] as JArray ?? new JArray();
                    if ((bool?)request["is_primary"] == true)
                        imageIds.Insert(0, id);
                    else
                        imageIds.Add(id);
                    block["image_ids"] = imageIds;
                    target[DataName(target)] = block;
                    Store(state, target, version, now);
                }

                state.Publish("catalog.version.updated", "catalog_version", new JObject { ["catalog_version"] = new JObject { ["updated_at"] = now } });

                return (StatusCodes.Status200OK, new JObject { ["image"] = image.DeepClone() });
            });
    }

    #endregion
}
