/*
 * Holds the data carriers and two small helpers shared by the Square sync. Result and counter
 * objects are filled by the sync flows. SquareSyncException's Transient flag decides whether a
 * failed initial-sync chunk is retried or marked failed. SquareCatalogSnapshot.Build turns a flat
 * list of catalog objects into lookups by item id, by variation id and by SKU key, using
 * SquareCatalogBuilder for location presence and SKU keys. SquareSyncTask checks that the plugin
 * is installed and then hands control to SquareSyncService.RunAsync.
 */
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Localization;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

/// <summary>
/// Tally of one sync run. The counters start at zero, and RunInitialSyncChunkCoreAsync appends its
/// failure messages to Errors; the flags are plain switches set by whoever runs the sync.
/// </summary>
public class SquareRunResult
{
    public IList<string> Errors { get; } = new List<string>();
    public bool IsBusy { get; set; }
    public bool RateLimited { get; set; }
    public bool OutcomeUnknown { get; set; }
    public int Processed { get; set; }
    public int Succeeded { get; set; }
    public int Failed { get; set; }
    public int Skipped { get; set; }
}

public class ExportCounters
{
    public int Processed { get; set; }
    public int Created { get; set; }
    public int Linked { get; set; }
    public int Skipped { get; set; }
    public int Failed { get; set; }
    public int Retry { get; set; }
    public int? RetryFromProductId { get; set; }

    /// <summary>
    /// Merges another counter into this one. The six totals are summed, and RetryFromProductId
    /// keeps the smaller of the two ids. For example, 40 merged with 25 gives 25, and null merged
    /// with 25 gives 25. A null in other leaves this value untouched.
    /// </summary>
    public void Add(ExportCounters other)
    {
        Processed += other.Processed;
        Created += other.Created;
        Linked += other.Linked;
        Skipped += other.Skipped;
        Failed += other.Failed;
        Retry += other.Retry;
        if (other.RetryFromProductId.HasValue)
            RetryFromProductId = Math.Min(RetryFromProductId ?? other.RetryFromProductId.Value,
                other.RetryFromProductId.Value);
    }
}

/// <summary>
/// Filled by TestConnectionAsync, which sets at most one of Error and Success. Warnings can
/// accompany either, or stand alone when the configured location is missing. Locations holds the
/// active locations whenever the list request succeeded.
/// </summary>
public class SquareConnectionResult
{
    public string Error { get; set; }
    public string Success { get; set; }
    public IList<string> Warnings { get; } = new List<string>();
    public Location Location { get; set; }
    public IList<Location> Locations { get; set; } = new List<Location>();
}

/// <summary>
/// Failure raised by sync steps. Details is passed as the log entry's details text. Transient set
/// to true makes RunInitialSyncChunkCoreAsync store Retrying instead of Failed.
/// </summary>
public class SquareSyncException : Exception
{
    public SquareSyncException(string message, string details = null, bool transient = false)
        : base(message)
    {
        Details = details;
        Transient = transient;
    }

    public string Details { get; }
    public bool Transient { get; }
}

/// <summary>
/// TooManyCombinations marks the units whose SKU GetTooManyCombinationSkuKeysAsync collects. That
/// method also adds every combination SKU of the same product.
/// </summary>
public class NopUnitInfo
{
    public int ProductId { get; set; }
    public string ProductName { get; set; }
    public int CombinationId { get; set; }
    public string AttributesXml { get; set; }
    public string Sku { get; set; }
    public bool HasAttributes { get; set; }
    public bool TooManyCombinations { get; set; }
}

public class SquarePendingChanges
{
    public List<SquareStockChange> Rows { get; set; }
    public List<SquareStockChange> WaitingForResolutionRows { get; set; }
    public int TotalPendingCount { get; set; }
}

/// <summary>
/// Indexed view of the catalog entries that exist at one location, so the match
/// stage can look items up by SKU and by id instead of scanning the whole catalog
/// for every nop attribute combination.
/// </summary>
public class SquareCatalogSnapshot
{
    /// <summary>
    /// Scans the objects once and fills three indexes: Items by item id, Variations by variation id
    /// together with the parent item, and BySku from SKU key to variation ids. An object is left
    /// out, together with its variations, if it is not of the item type, is deleted, has no id, or
    /// is not present at locationId. A later object whose id was already seen overwrites the
    /// earlier entry.
    /// </summary>
    public static SquareCatalogSnapshot Build(IEnumerable<CatalogObject> objects, string locationId)
    {
        var snapshot = new SquareCatalogSnapshot();
        foreach (var item in objects.Where(item =>
                     item.Type == SquarePOSSyncDefaults.ObjectTypeItem
                     && item.IsDeleted != true
                     && !string.IsNullOrEmpty(item.Id)))
        {
            if (!SquareCatalogBuilder.IsPresentAt(item, locationId))
                continue;

            snapshot.Items[item.Id] = item;
            // locationId is passed explicitly because LocationId is assigned only at the end of
            // Build. Without the argument, GetVariations would fall back to a value that is still
            // null.
            foreach (var variation in snapshot.GetVariations(item, locationId))
            {
                snapshot.Variations[variation.Id] = (item, variation);
                var sku = SquareCatalogBuilder.GetSkuKey(variation.ItemVariationData?.Sku);
                // A variation without a SKU key is still stored in Variations but cannot be found
                // through FindBySku.
                if (string.IsNullOrEmpty(sku))
                    continue;
                // Each SKU key holds a list so that variations sharing a SKU all stay visible. For
                // example, key X with ids v1 and v2 makes FindBySku return two pairs.
                if (!snapshot.BySku.TryGetValue(sku, out var ids))
                    snapshot.BySku[sku] = ids = new List<string>();
                ids.Add(variation.Id);
            }
        }

        snapshot.LocationId = locationId;
        return snapshot;
    }

    public string LocationId { get; private set; }
    public Dictionary<string, CatalogObject> Items { get; } = new(StringComparer.Ordinal);

    public Dictionary<string, (CatalogObject item, CatalogObject variation)> Variations { get; } =
        new(StringComparer.Ordinal);

    public Dictionary<string, List<string>> BySku { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Variations of a catalog item that are present at the location, in Square display order.
    /// </summary>
    /// <param name="item">Catalog item.</param>
    /// <param name="locationId">Location id override; this snapshot's location when omitted.</param>
    public IList<CatalogObject> GetVariations(CatalogObject item, string locationId = null)
    {
        // ??= replaces only null. An empty string is passed through as given.
        locationId ??= LocationId;
        // An item without ItemData or without variations yields an empty list. Deleted variations,
        // variations without an id and those absent at the location are dropped. OrderBy sorts by
        // Ordinal, counting a missing one as 0; the sort is stable, so equal ordinals keep their
        // stored order.
        return (item.ItemData?.Variations ?? new List<CatalogObject>())
            .Where(variation =>
                variation.IsDeleted != true
                && !string.IsNullOrEmpty(variation.Id)
                && SquareCatalogBuilder.IsPresentAt(variation, locationId))
            .OrderBy(variation => variation.ItemVariationData?.Ordinal ?? 0)
            .ToList();
    }

    /// <summary>
    /// All variations whose SKU matches.
    /// </summary>
    /// <param name="sku">Sku to look up.</param>
    public IList<(CatalogObject item, CatalogObject variation)> FindBySku(string sku)
    {
        // The SKU is passed through the same GetSkuKey used in Build, so the lookup matches what
        // was indexed. An empty key or an unknown SKU returns a new empty list, never null.
        var key = SquareCatalogBuilder.GetSkuKey(sku);
        if (string.IsNullOrEmpty(key) || !BySku.TryGetValue(key, out var ids))
            return new List<(CatalogObject, CatalogObject)>();

        // Each id is checked against Variations before the lookup. An id left in the public BySku
        // lists without a matching Variations entry is skipped instead of throwing
        // KeyNotFoundException.
        return ids.Where(Variations.ContainsKey)
            .Select(id => Variations[id])
            .ToList();
    }
}

public class SquareSyncTask : IScheduleTask
{
    protected readonly ILogger _logger;
    protected readonly IPluginService _pluginService;
    protected readonly SquareSyncService _syncService;

    public SquareSyncTask(ILogger logger, IPluginService pluginService, SquareSyncService syncService)
    {
        _logger = logger;
        _pluginService = pluginService;
        _syncService = syncService;
    }

    public async Task ExecuteAsync()
    {
        var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(
            SquarePOSSyncDefaults.SystemName, LoadPluginsMode.InstalledOnly);
        // Only installed plugins are searched. When the descriptor is missing or not installed,
        // the task returns without running a sync.
        if (descriptor?.Installed != true)
            return;
        // Any exception from the run is written to the nopCommerce log with the exception attached
        // and then swallowed, so no exception leaves ExecuteAsync.
        try
        {
            await _syncService.RunAsync(false);
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync(
                SquarePOSSyncDefaults.SystemName + " schedule task failed: " + exception.Message,
                exception);
        }
    }
}
