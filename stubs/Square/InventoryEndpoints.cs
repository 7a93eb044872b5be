// A stand-in for Square's Inventory API: batch-create of physical counts and adjustments, and counts batch-retrieve.
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Square.Stub;

internal static class InventoryEndpoints
{
    /// <summary>
    /// States Square keeps no count of
    /// </summary>
    private static readonly string[] _untrackedStates = ["NONE", "SOLD", "UNLINKED_RETURN"];

    public static void Map(WebApplication app)
    {
        // Only checks that the key is present. A repeated key applies the changes again and gets
        // new change ids, unlike Square, which answers a repeated idempotency key with the first
        // request's result and does not apply the changes twice.
        app.MapPost("/v2/inventory/changes/batch-create", context => SquareStub.HandleJsonAsync(context, BatchCreate));
        app.MapPost("/v2/inventory/counts/batch-retrieve", context => SquareStub.HandleJsonAsync(context, BatchRetrieveCounts));
    }

    private static string Format(decimal quantity) => quantity.ToString("0.#####", CultureInfo.InvariantCulture);

    private static (int, JToken) BatchCreate(SquareState state, JObject request)
    {
        if (string.IsNullOrEmpty((string)request["idempotency_key"]))
            return SquareStub.BadRequest("MISSING_REQUIRED_PARAMETER", "Field must be set", "idempotency_key");

        //each change as (object, location, from state, to state, quantity, physical count); nothing is applied unless all are valid
        var moves = new List<(string ObjectId, string From, string FromLocation, string To, string ToLocation, decimal Quantity, bool Count)>();
        foreach (var change in request["changes"] as JArray ?? [])
        {
            var type = (string)change["type"];
            var body = type == "PHYSICAL_COUNT" ? change["physical_count"] : type == "ADJUSTMENT" ? change["adjustment"] : null;
            if (body == null)
                return SquareStub.BadRequest("INVALID_VALUE", $"Unsupported change type `{type}`.", "type");

            var objectId = (string)body["catalog_object_id"];
            if (objectId == null || !state.Catalog.TryGetValue(objectId, out var item) || (bool?)item["is_deleted"] == true)
                return SquareStub.BadRequest("NOT_FOUND", $"Catalog object `{objectId}` not found.", "catalog_object_id");

            if (!decimal.TryParse((string)body["quantity"], NumberStyles.Number, CultureInfo.InvariantCulture, out var quantity) || quantity < 0)
                return SquareStub.BadRequest("INVALID_VALUE", $"Invalid quantity `{body["quantity"]}`.", "quantity");

            var fromLocation = (string)(body["location_id"] ?? body["from_location_id"]);
            var toLocation = (string)(body["location_id"] ?? body["to_location_id"]);
            if (new[] { fromLocation, toLocation }.Any(location => !state.Locations.Any(known => (string)known["id"] == location)))
                return SquareStub.BadRequest("NOT_FOUND", $"Location `{fromLocation}` not found.", "location_id");

            moves.Add(type == "PHYSICAL_COUNT"
                ? (objectId, null, null, (string)body["state"] ?? "IN_STOCK", toLocation, quantity, true)
                : (objectId, (string)body["from_state"], fromLocation, (string)body["to_state"], toLocation, quantity, false));
        }

        if (!moves.Any())
            return SquareStub.BadRequest("MISSING_REQUIRED_PARAMETER", "Field must be set", "changes");

        var now = SquareState.Now();
        var changed = new List<JObject>();

        void Apply(string objectId, string location, string inventoryState, Func<decimal, decimal> quantity)
        {
            if (inventoryState == null || _untrackedStates.Contains(inventoryState))
                return;

            var key = (objectId, location, inventoryState);
            var count = state.Counts.GetValueOrDefault(key);
            var before = count == null ? (decimal?)null : decimal.Parse((string)count["quantity"], CultureInfo.InvariantCulture);
            var after = quantity(before ?? 0);
            if (after == before && request["ignore_unchanged_counts"]?.Value<bool>() != false)
                return;

            state.Counts[key] = count = new JObject
            {
                ["catalog_object_id"] = objectId,
                ["catalog_object_type"] = state.Catalog[objectId]["type"],
                ["state"] = inventoryState,
                ["location_id"] = location,
                ["quantity"] = Format(after),
                ["calculated_at"] = now
            };
            changed.RemoveAll(item => item["catalog_object_id"].ToString() == objectId && item["location_id"].ToString() == location &&
                item["state"].ToString() == inventoryState);
            changed.Add(count);
        }

        foreach (var move in moves)
        {
            if (move.Count)
            {
                Apply(move.ObjectId, move.ToLocation, move.To, _ => move.Quantity);
                continue;
            }

            Apply(move.ObjectId, move.FromLocation, move.From, value => value - move.Quantity);
            Apply(move.ObjectId, move.ToLocation, move.To, value => value + move.Quantity);
        }

        if (changed.Any())
            state.Publish("inventory.count.updated", "inventory_counts", new JObject { ["inventory_counts"] = new JArray(changed.Select(count => count.DeepClone())) });

        var changes = new JArray((request["changes"] as JArray).Select(change =>
        {
            var copy = change.DeepClone();
            var body = copy["physical_count"] ?? copy["adjustment"];
            body["id"] = SquareState.NewId();
            body["created_at"] = now;

            return copy;
        }));

        return (StatusCodes.Status200OK, new JObject
        {
            ["counts"] = new JArray(changed.Select(count => count.DeepClone())),
            ["changes"] = changes
        });
    }

    private static (int, JToken) BatchRetrieveCounts(SquareState state, JObject request)
    {
        HashSet<string> Filter(string name) => (request[name] as JArray)?.Select(value => (string)value).ToHashSet();

        var objectIds = Filter("catalog_object_ids");
        var locationIds = Filter("location_ids");
        var states = Filter("states");
        var updatedAfter = DateTimeOffset.TryParse((string)request["updated_after"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var after)
            ? after
            : (DateTimeOffset?)null;
        var limit = Math.Clamp((int?)request["limit"] ?? 1000, 1, 1000);
        var offset = int.TryParse((string)request["cursor"], NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 0;

        var counts = state.Counts.Values.Where(count =>
                (objectIds == null || objectIds.Contains((string)count["catalog_object_id"])) &&
                (locationIds == null || locationIds.Contains((string)count["location_id"])) &&
                (states == null || states.Contains((string)count["state"])) &&
                (updatedAfter == null || DateTimeOffset.Parse((string)count["calculated_at"], CultureInfo.InvariantCulture) > updatedAfter))
            .ToList();

        var answer = new JObject { ["counts"] = new JArray(counts.Skip(offset).Take(limit).Select(count => count.DeepClone())) };
        if (offset + limit < counts.Count)
            answer["cursor"] = (offset + limit).ToString(CultureInfo.InvariantCulture);

        return (StatusCodes.Status200OK, answer);
    }
}
