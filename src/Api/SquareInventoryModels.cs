/*
 * Newtonsoft.Json shapes for Square inventory calls: sending stock changes in batches and reading
 * current counts back. An InventoryChange wraps a physical count and an adjustment slot, with Type
 * naming which one applies, and a BatchChangeInventoryRequest sends a list of them under one
 * idempotency key. Quantities and timestamps stay strings here, so parsing and formatting are left
 * to callers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Api;

public class InventoryPhysicalCount
{
    [JsonProperty("reference_id")]
    public string? ReferenceId { get; set; }

    [JsonProperty("catalog_object_id")]
    public string? CatalogObjectId { get; set; }

    [JsonProperty("state")]
    public string? State { get; set; }

    [JsonProperty("location_id")]
    public string? LocationId { get; set; }

    /// <summary>
    /// A decimal count carried as text, for example "5" or "2.5". A string keeps the exact digits
    /// with no floating-point rounding.
    /// </summary>
    [JsonProperty("quantity")]
    public string? Quantity { get; set; }

    [JsonProperty("occurred_at")]
    public string? OccurredAt { get; set; }
}

/// <summary>
/// Moves Quantity from FromState to ToState. Separate from and to location ids let one record span
/// two locations.
/// </summary>
public class InventoryAdjustment
{
    [JsonProperty("reference_id")]
    public string? ReferenceId { get; set; }

    [JsonProperty("from_state")]
    public string? FromState { get; set; }

    [JsonProperty("to_state")]
    public string? ToState { get; set; }

    [JsonProperty("from_location_id")]
    public string? FromLocationId { get; set; }

    [JsonProperty("to_location_id")]
    public string? ToLocationId { get; set; }

    [JsonProperty("catalog_object_id")]
    public string? CatalogObjectId { get; set; }

    [JsonProperty("quantity")]
    public string? Quantity { get; set; }

    [JsonProperty("occurred_at")]
    public string? OccurredAt { get; set; }
}

public class InventoryChange
{
    [JsonProperty("type")]
    public string? Type { get; set; }

    [JsonProperty("physical_count")]
    public InventoryPhysicalCount? PhysicalCount { get; set; }

    [JsonProperty("adjustment")]
    public InventoryAdjustment? Adjustment { get; set; }
}

public class BatchChangeInventoryRequest
{
    [JsonProperty("idempotency_key")]
    public string? IdempotencyKey { get; set; }

    [JsonProperty("changes")]
    public List<InventoryChange>? Changes { get; set; }

    /// <summary>
    /// Nullable, so leaving it unset sends no explicit choice.
    /// </summary>
    [JsonProperty("ignore_unchanged_counts")]
    public bool? IgnoreUnchangedCounts { get; set; }
}

public class InventoryCount
{
    [JsonProperty("catalog_object_id")]
    public string? CatalogObjectId { get; set; }

    [JsonProperty("catalog_object_type")]
    public string? CatalogObjectType { get; set; }

    [JsonProperty("state")]
    public string? State { get; set; }

    [JsonProperty("location_id")]
    public string? LocationId { get; set; }

    [JsonProperty("quantity")]
    public string? Quantity { get; set; }

    [JsonProperty("calculated_at")]
    public string? CalculatedAt { get; set; }
}

public class BatchChangeInventoryResponse : SquareErrorResponse
{
    [JsonProperty("counts")]
    public List<InventoryCount>? Counts { get; set; }

    /// <summary>
    /// Kept as a raw JToken, so the echoed changes are not bound to the typed change classes above.
    /// </summary>
    [JsonProperty("changes")]
    public JToken? Changes { get; set; }
}

/// <summary>
/// Counts can be filtered by object ids, location ids, states and an updated_after time, and are
/// paged with Cursor and Limit.
/// </summary>
public class BatchRetrieveInventoryCountsRequest
{
    [JsonProperty("catalog_object_ids")]
    public List<string>? CatalogObjectIds { get; set; }

    [JsonProperty("location_ids")]
    public List<string>? LocationIds { get; set; }

    [JsonProperty("updated_after")]
    public string? UpdatedAfter { get; set; }

    [JsonProperty("states")]
    public List<string>? States { get; set; }

    [JsonProperty("cursor")]
    public string? Cursor { get; set; }

    [JsonProperty("limit")]
    public int? Limit { get; set; }
}

public class BatchRetrieveInventoryCountsResponse : SquareErrorResponse
{
    [JsonProperty("counts")]
    public List<InventoryCount>? Counts { get; set; }

    [JsonProperty("cursor")]
    public string? Cursor { get; set; }
}
