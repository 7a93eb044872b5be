/*
 * Plain Newtonsoft.Json data classes for Square's location and catalog calls, with no logic of
 * their own: each attribute binds one property to one snake_case JSON field. CatalogObject is the
 * shared envelope, holding a type string beside four typed payloads (item, variation, category,
 * image), and items nest their variations as further CatalogObject instances. Every response class
 * inherits SquareErrorResponse. Some requests carry a paging cursor or an idempotency key.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Api;

public class Location
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("status")]
    public string? Status { get; set; }

    [JsonProperty("currency")]
    public string? Currency { get; set; }

    [JsonProperty("country")]
    public string? Country { get; set; }

    [JsonProperty("timezone")]
    public string? Timezone { get; set; }

    [JsonProperty("type")]
    public string? Type { get; set; }

    [JsonProperty("merchant_id")]
    public string? MerchantId { get; set; }

    [JsonProperty("business_name")]
    public string? BusinessName { get; set; }
}

public class ListLocationsResponse : SquareErrorResponse
{
    [JsonProperty("locations")]
    public List<Location>? Locations { get; set; }
}

/// <summary>
/// Type is a plain string, not an enum, so a catalog kind with no typed payload here still
/// deserializes, and its payload field lands in AdditionalData.
/// </summary>
public class CatalogObject
{
    [JsonProperty("type")]
    public string? Type { get; set; }

    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("updated_at")]
    public string? UpdatedAt { get; set; }

    /// <summary>
    /// Nullable, so a version missing from the JSON stays null rather than reading as 0.
    /// </summary>
    [JsonProperty("version")]
    public long? Version { get; set; }

    [JsonProperty("is_deleted")]
    public bool? IsDeleted { get; set; }

    /// <summary>
    /// Location scope comes from three fields read together: the all-locations flag plus the
    /// present and absent id lists. Each is nullable, so a list absent from the JSON is null, not
    /// empty.
    /// </summary>
    [JsonProperty("present_at_all_locations")]
    public bool? PresentAtAllLocations { get; set; }

    [JsonProperty("present_at_location_ids")]
    public List<string>? PresentAtLocationIds { get; set; }

    [JsonProperty("absent_at_location_ids")]
    public List<string>? AbsentAtLocationIds { get; set; }

    [JsonProperty("item_data")]
    public CatalogItem? ItemData { get; set; }

    [JsonProperty("item_variation_data")]
    public CatalogItemVariation? ItemVariationData { get; set; }

    [JsonProperty("category_data")]
    public CatalogCategory? CategoryData { get; set; }

    [JsonProperty("image_data")]
    public CatalogImage? ImageData { get; set; }

    /// <summary>
    /// Keyed by attribute key. CatalogCustomAttributeValue maps only string_value and has no
    /// extension-data bag, so a value's other fields are not kept through a read-then-write round
    /// trip.
    /// </summary>
    [JsonProperty("custom_attribute_values")]
    public Dictionary<string, CatalogCustomAttributeValue>? CustomAttributeValues { get; set; }

    /// <summary>
    /// Newtonsoft fills this with every JSON property not mapped above when reading, and writes
    /// them back when serializing. A fetched object sent back in an upsert therefore still carries
    /// fields this class does not declare.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JToken>? AdditionalData { get; set; }
}

public class CatalogCustomAttributeValue
{
    [JsonProperty("string_value")]
    public string? StringValue { get; set; }
}

public class CatalogItem
{
    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("description")]
    public string? Description { get; set; }

    [JsonProperty("description_html")]
    public string? DescriptionHtml { get; set; }

    [JsonProperty("description_plaintext")]
    public string? DescriptionPlaintext { get; set; }

    [JsonProperty("is_taxable")]
    public bool? IsTaxable { get; set; }

    [JsonProperty("product_type")]
    public string? ProductType { get; set; }

    /// <summary>
    /// Both category shapes are mapped, the list of id-plus-ordinal references and the single
    /// category_id string, so a reader may meet either in a payload.
    /// </summary>
    [JsonProperty("categories")]
    public List<CatalogObjectCategory>? Categories { get; set; }

    [JsonProperty("reporting_category")]
    public CatalogObjectCategory? ReportingCategory { get; set; }

    [JsonProperty("category_id")]
    public string? CategoryId { get; set; }

    /// <summary>
    /// Full CatalogObject envelopes, not bare variation data: each entry has its own id and
    /// version, and its fields sit in ItemVariationData.
    /// </summary>
    [JsonProperty("variations")]
    public List<CatalogObject>? Variations { get; set; }

    [JsonProperty("image_ids")]
    public List<string>? ImageIds { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken>? AdditionalData { get; set; }
}

public class CatalogObjectCategory
{
    [JsonProperty("id")]
    public string? Id { get; set; }

    [JsonProperty("ordinal")]
    public long? Ordinal { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken>? AdditionalData { get; set; }
}

public class CatalogItemVariation
{
    [JsonProperty("item_id")]
    public string? ItemId { get; set; }

    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("sku")]
    public string? Sku { get; set; }

    [JsonProperty("upc")]
    public string? Upc { get; set; }

    [JsonProperty("ordinal")]
    public int? Ordinal { get; set; }

    [JsonProperty("pricing_type")]
    public string? PricingType { get; set; }

    [JsonProperty("price_money")]
    public Money? PriceMoney { get; set; }

    /// <summary>
    /// Each entry names one LocationId and may set price, pricing type and inventory tracking for
    /// that location only; fields left null in an entry are not overridden by it.
    /// </summary>
    [JsonProperty("location_overrides")]
    public List<ItemVariationLocationOverrides>? LocationOverrides { get; set; }

    [JsonProperty("track_inventory")]
    public bool? TrackInventory { get; set; }

    /// <summary>
    /// Held as a raw JToken, so the option-value structure passes through without a typed model.
    /// </summary>
    [JsonProperty("item_option_values")]
    public JToken? ItemOptionValues { get; set; }

    [JsonProperty("image_ids")]
    public List<string>? ImageIds { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken>? AdditionalData { get; set; }
}

public class ItemVariationLocationOverrides
{
    [JsonProperty("location_id")]
    public string? LocationId { get; set; }

    [JsonProperty("price_money")]
    public Money? PriceMoney { get; set; }

    [JsonProperty("pricing_type")]
    public string? PricingType { get; set; }

    [JsonProperty("track_inventory")]
    public bool? TrackInventory { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken>? AdditionalData { get; set; }
}

public class CatalogCategory
{
    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken>? AdditionalData { get; set; }
}

public class CatalogImage
{
    [JsonProperty("name")]
    public string? Name { get; set; }

    [JsonProperty("url")]
    public string? Url { get; set; }

    [JsonProperty("caption")]
    public string? Caption { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken>? AdditionalData { get; set; }
}

/// <summary>
/// Cursor is null when no further page follows; otherwise it is the value to send for the next
/// page.
/// </summary>
public class ListCatalogResponse : SquareErrorResponse
{
    [JsonProperty("cursor")]
    public string? Cursor { get; set; }

    [JsonProperty("objects")]
    public List<CatalogObject>? Objects { get; set; }
}

public class CatalogQueryExact
{
    [JsonProperty("attribute_name")]
    public string? AttributeName { get; set; }

    [JsonProperty("attribute_value")]
    public string? AttributeValue { get; set; }
}

/// <summary>
/// Only the exact-match form is modeled, matching one attribute name to one string value.
/// </summary>
public class CatalogQuery
{
    [JsonProperty("exact_query")]
    public CatalogQueryExact? ExactQuery { get; set; }
}

public class SearchCatalogObjectsRequest
{
    /// <summary>
    /// Null on a first request; a follow-up request passes the Cursor from the previous
    /// SearchCatalogObjectsResponse.
    /// </summary>
    [JsonProperty("cursor")]
    public string? Cursor { get; set; }

    [JsonProperty("object_types")]
    public List<string>? ObjectTypes { get; set; }

    [JsonProperty("include_deleted_objects")]
    public bool? IncludeDeletedObjects { get; set; }

    [JsonProperty("include_related_objects")]
    public bool? IncludeRelatedObjects { get; set; }

    /// <summary>
    /// Timestamps stay strings in these models; formatting them and parsing LatestTime is left to
    /// callers.
    /// </summary>
    [JsonProperty("begin_time")]
    public string? BeginTime { get; set; }

    [JsonProperty("query")]
    public CatalogQuery? Query { get; set; }

    [JsonProperty("limit")]
    public int? Limit { get; set; }
}

public class SearchCatalogObjectsResponse : SquareErrorResponse
{
    [JsonProperty("cursor")]
    public string? Cursor { get; set; }

    [JsonProperty("objects")]
    public List<CatalogObject>? Objects { get; set; }

    /// <summary>
    /// Kept apart from Objects; it holds referenced objects such as categories or images that were
    /// requested through IncludeRelatedObjects.
    /// </summary>
    [JsonProperty("related_objects")]
    public List<CatalogObject>? RelatedObjects { get; set; }

    [JsonProperty("latest_time")]
    public string? LatestTime { get; set; }
}

public class BatchRetrieveCatalogObjectsRequest
{
    [JsonProperty("object_ids")]
    public List<string>? ObjectIds { get; set; }

    [JsonProperty("include_related_objects")]
    public bool? IncludeRelatedObjects { get; set; }
}

public class BatchRetrieveCatalogObjectsResponse : SquareErrorResponse
{
    [JsonProperty("objects")]
    public List<CatalogObject>? Objects { get; set; }

    [JsonProperty("related_objects")]
    public List<CatalogObject>? RelatedObjects { get; set; }
}

/// <summary>
/// Upserted objects are grouped twice: a request holds a list of batches, and each batch holds its
/// own object list.
/// </summary>
public class CatalogObjectBatch
{
    [JsonProperty("objects")]
    public List<CatalogObject>? Objects { get; set; }
}

public class BatchUpsertCatalogObjectsRequest
{
    /// <summary>
    /// One key covers the whole upsert, so a resend with the same key and batches can be recognized
    /// as a repeat.
    /// </summary>
    [JsonProperty("idempotency_key")]
    public string? IdempotencyKey { get; set; }

    [JsonProperty("batches")]
    public List<CatalogObjectBatch>? Batches { get; set; }
}

public class CatalogIdMapping
{
    [JsonProperty("client_object_id")]
    public string? ClientObjectId { get; set; }

    [JsonProperty("object_id")]
    public string? ObjectId { get; set; }
}

public class BatchUpsertCatalogObjectsResponse : SquareErrorResponse
{
    [JsonProperty("objects")]
    public List<CatalogObject>? Objects { get; set; }

    [JsonProperty("updated_at")]
    public string? UpdatedAt { get; set; }

    /// <summary>
    /// Each entry pairs a client_object_id sent in the request with the object_id the response
    /// assigns.
    /// </summary>
    [JsonProperty("id_mappings")]
    public List<CatalogIdMapping>? IdMappings { get; set; }
}

/// <summary>
/// ObjectId names the catalog object the image attaches to. The image itself travels as a
/// CatalogObject envelope whose ImageData holds name, url and caption.
/// </summary>
public class CreateCatalogImageRequest
{
    [JsonProperty("idempotency_key")]
    public string? IdempotencyKey { get; set; }

    [JsonProperty("object_id")]
    public string? ObjectId { get; set; }

    [JsonProperty("image")]
    public CatalogObject? Image { get; set; }

    [JsonProperty("is_primary")]
    public bool? IsPrimary { get; set; }
}

public class CreateCatalogImageResponse : SquareErrorResponse
{
    [JsonProperty("image")]
    public CatalogObject? Image { get; set; }
}
