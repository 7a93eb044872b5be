/*
 * Runs the scheduled or manual sync pass, previews what a first sync would do, and starts or
 * resets the first-sync state. RunAsync, RunLockedAsync and ResetInitialSyncAsync all take the
 * shared _runLock, so a pass, a manual action and a reset never overlap. Automatic passes give up
 * at once when the lock is busy, while manual callers wait up to ManualRunWait. PreviewAsync only
 * reads: it compares nopCommerce units with a Square snapshot by SKU key and tallies every outcome
 * through AddPreviewRow. StartInitialSyncAsync only writes the queued first-sync state that the
 * pass's first step then works through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using MelveVo.Plugin.Misc.SquarePOSSync.Models;
using Nop.Core.Caching;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

/// <summary>
/// Voert de synchronisatie uit en zegt je precies wat er gebeurd is.
///
/// Alles wat hier gebeurt wordt teruggekoppeld via SquareRunResult.
/// </summary>
public partial class SquareSyncService
{
    #region RunAsync

    /// <summary>
    /// Een volledige beurt: een ding tegelijk, in een vaste volgorde.
    ///
    ///   1. de eerste-keer-synchronisatie
    ///   2. de voorraad naar Square
    ///   3. (optioneel) de prijzen naar Square
    ///   4. (optioneel) de voorraad van Square terug naar nopCommerce
    ///   5. de catalogus van Square
    ///   6. het logboek opschonen
    ///
    /// Is er al een beurt bezig, dan wacht een handmatige run even en gaat een
    /// automatische direct weg; in beide gevallen komt IsBusy terug.
    /// </summary>
    public virtual async Task<SquareRunResult> RunAsync(bool manual = false)
    {
        // The result collects errors and counters from every step and is returned even when
        // nothing runs.
        var result = new SquareRunResult();

        // The licence check comes first and reports its error on automatic runs too, unlike the
        // enabled and connection checks below, which stay silent unless the run is manual.
        var licenseError = await CheckLicenseAsync();
        if (licenseError != null)
        {
            result.Errors.Add(string.Format(await GetResourceAsync("Square.License.Invalid"), licenseError));
            return result;
        }

        var settings = await LoadSettingsAsync();

        if (!settings.Enabled)
        {
            if (manual)
                result.Errors.Add(await GetResourceAsync("Square.Run.NotEnabled"));
            return result;
        }

        var connectionError = await GetConnectionErrorAsync(settings);
        if (connectionError != null)
        {
            if (manual)
                result.Errors.Add(connectionError);
            return result;
        }

        // TimeSpan.Zero makes an automatic run return IsBusy at once instead of waiting behind the
        // current holder; a manual run waits up to ManualRunWait.
        if (!await _runLock.WaitAsync(manual ? SquarePOSSyncDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;
            return result;
        }

        try
        {
            // Set only after the lock is taken and cleared in finally before Release, so the flag
            // never outlives the lock.
            _reentrant.Value = true;

            await RunStepAsync(result, SquareLogType.InitialSync, "Eerste-keer-synchronisatie",
                async () => await RunInitialSyncChunkCoreAsync(settings, result));

            await RunStepAsync(result, SquareLogType.Stock, "Voorraad naar Square",
                async () =>
                {
                    // Reconciliation only enqueues work when nopCommerce drives Square stock, but
                    // the flush runs in either direction and sends whatever is already queued.
                    if (IsNopToSquare(settings))
                        await ReconcileStockCoreAsync();

                    await FlushStockQueueCoreAsync(settings, false, result);
                });

            if (settings.PriceMaster == PriceMaster.NopCommerce)
                await RunStepAsync(result, SquareLogType.Price, "Prijzen naar Square",
                    async () =>
                    {
                        // At most PricePushPerRun dirty links are fetched per pass; links beyond
                        // that are not touched and stay dirty for later passes.
                        var dirty = await _linkService.GetDirtyPriceLinksAsync(
                            SquarePOSSyncDefaults.PricePushPerRun);

                        await PushPricesCoreAsync(settings, dirty, result);
                    });
            else if (settings.PriceMaster == PriceMaster.None)
                //de prijsmarkeringen niet eindeloos laten opstapelen
                await RunStepAsync(result, SquareLogType.Price, null,
                    async () => await _linkService.ClearPriceDirtyAsync());
            //PriceMaster.Square: de prijzen worden niet naar Square geduwd

            if (IsSquareToNop(settings))
                await RunStepAsync(result, SquareLogType.Stock, "Voorraad van Square",
                    async () => await PullSquareStockCoreAsync(settings, null, false, result));

            // The catalogue pull runs on every pass, whatever PriceMaster and the stock direction
            // are.
            await RunStepAsync(result, SquareLogType.Price, "Prijzen van Square",
                async () => await PullSquareCatalogCoreAsync(settings, result));

            // Cleanup runs last and rereads the settings itself inside DeleteOldLogRecordsAsync.
            await RunStepAsync(result, SquareLogType.Maintenance, "Logboek opschonen",
                async () => await DeleteOldLogRecordsAsync());
        }
        finally
        {
            _reentrant.Value = false;
            _runLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Een handmatige actie draaien onder hetzelfde slot als RunAsync.
    ///
    /// Komt het slot niet binnen de wachttijd vrij, dan wordt de actie niet gedraaid en
    /// komt IsBusy terug.
    /// </summary>
    protected async Task<SquareRunResult> RunManualAsync(Func<SquarePOSSyncSettings, SquareRunResult, Task> action)
    {
        // Unlike RunAsync this never checks settings.Enabled, so manual actions still run while
        // the plugin is disabled.
        var result = new SquareRunResult();

        var licenseError = await CheckLicenseAsync();
        if (licenseError != null)
        {
            result.Errors.Add(string.Format(await GetResourceAsync("Square.License.Invalid"), licenseError));
            return result;
        }

        var settings = await LoadSettingsAsync();

        // A connection problem is always reported here, since every caller is manual.
        var connectionError = await GetConnectionErrorAsync(settings);
        if (connectionError != null)
        {
            result.Errors.Add(connectionError);
            return result;
        }

        // Failures are logged under Maintenance; the leading space in the text joins it to
        // SystemName in the system log message.
        return await RunLockedAsync(SquareLogType.Maintenance, " manual run failed: ", settings, result, action);
    }

    /// <summary>
    /// Runs the action under the run lock, waiting at most the manual wait; a failure is logged under the source.
    /// </summary>
    protected async Task<SquareRunResult> RunLockedAsync(SquareLogType source, string failedText, SquarePOSSyncSettings settings,
        SquareRunResult result, Func<SquarePOSSyncSettings, SquareRunResult, Task> action)
    {
        // There is no zero-wait mode here: every caller waits up to ManualRunWait before IsBusy is
        // returned.
        if (!await _runLock.WaitAsync(SquarePOSSyncDefaults.ManualRunWait))
        {
            result.IsBusy = true;
            return result;
        }

        _reentrant.Value = true;

        try
        {
            // Exceptions are caught so the caller always gets a result, with the message added to
            // Errors.
            await action(settings, result);
        }
        catch (Exception ex)
        {
            result.Errors.Add(ex.Message);
            // A SquareSyncException passes its Details to the plugin log; any other exception is
            // also written to the system logger with the exception object attached.
            await _logService.LogAsync(source, SquareLogLevel.Error, ex.Message, (ex as SquareSyncException)?.Details);

            if (ex is not SquareSyncException)
                await _logger.ErrorAsync(SquarePOSSyncDefaults.SystemName + failedText + ex.Message, ex);
        }
        finally
        {
            _reentrant.Value = false;
            _runLock.Release();
        }

        return result;
    }

    /// <summary>
    /// Het logboek opschonen, op basis van de ingestelde bewaartermijn.
    ///
    /// Een termijn van 0 of minder betekent: niets opruimen.
    /// </summary>
    public virtual async Task DeleteOldLogRecordsAsync()
    {
        var settings = await LoadSettingsAsync();
        if (settings.LogRetentionDays <= 0)
            return;

        // e.g. LogRetentionDays 30 deletes every record older than the current UTC time minus 30
        // days.
        await _logService.DeleteOlderThanAsync(DateTime.UtcNow.AddDays(-settings.LogRetentionDays));
    }
    #endregion

    #region PreviewAsync

    /// <summary>
    /// De preview: de catalogus van nopCommerce met die van Square vergelijken en per
    /// regel laten zien wat een eerste synchronisatie zou doen, zonder iets te wijzigen.
    /// </summary>
    public virtual async Task<PreviewModel> PreviewAsync(bool export)
    {
        var settings = await LoadSettingsAsync();

        // Unlike the run methods, a connection problem is thrown as a SquareSyncException instead
        // of being returned in a result.
        var connectionError = await GetConnectionErrorAsync(settings);
        if (connectionError != null)
            throw new SquareSyncException(connectionError, null, false);

        var snapshot = await GetSquareSnapshotAsync(settings);
        // The published-only filter applies only to export previews; import previews always read
        // every unit.
        var units = await ReadNopUnitsAsync(export && settings.ExportOnlyPublished);

        //de SKU-vergelijking kijkt naar de hele catalogus, ongeacht de filters
        var allUnits = units;
        // With the filter on, duplicate-SKU detection still sees unpublished products, so one
        // sharing a SKU with a published unit still blocks that match.
        if (export
            && settings.ExportOnlyPublished)
        {
            allUnits = await ReadNopUnitsAsync(false);
        }

        var nopBySku = GetNopUnitsBySku(allUnits);

        // Import previews need the SKU keys of products with too many combinations, so a Square
        // variation carrying such a SKU is reported as too many combinations rather than proposed
        // for creation; export previews handle those units through their own TooManyCombinations
        // flag and get an empty set.
        ISet<string> tooManySkus = export ? new HashSet<string>() : await GetTooManyCombinationSkuKeysAsync(units);
        // linkedUnits maps (ProductId, CombinationId) to whether that link is active;
        // linkedVariations holds the Square variation ids that are already linked.
        var linkedUnits = await _linkService.GetLinkedUnitsAsync();
        var linkedVariations = await _linkService.GetLinkedVariationIdsAsync();

        var actionLink = await GetResourceAsync("Square.Preview.ActionLink");
        var actionCreate = await GetResourceAsync("Square.Preview.ActionCreate");

        var skip = await GetResourceAsync("Square.Preview.ActionSkip");
        // NopUnits leaves out units flagged TooManyCombinations, while NopProducts counts distinct
        // product ids including them.
        var model = new PreviewModel
        {
            IsExport = export,
            NopProducts = units.Select(unit => unit.ProductId).Distinct().Count(),
            NopUnits = units.Count(unit => !unit.TooManyCombinations),
            SquareItems = snapshot.Items.Count,
            SquareVariations = snapshot.Variations.Count
        };
        var tooMany = string.Format(await GetResourceAsync("Square.Preview.TooManyCombinations"), SquarePOSSyncDefaults.MaxCombinationsPerProduct);

        var noValues = await GetResourceAsync("Square.Preview.NoAttributeValues");
        var excluded = await GetResourceAsync("Square.Preview.Excluded");
        var linkedToOther = await GetResourceAsync("Square.Preview.LinkedToOtherProduct");

        // Export walks nopCommerce units; the checks run in a fixed order and the first one that
        // applies decides the unit's row.
        if (export)
        {
            // Variation ids claimed by earlier units in this preview, so a second unit hitting the
            // same variation is reported as linked to another product.
            var matchedVariations = new HashSet<string>(StringComparer.Ordinal);

            foreach (var unit in units)
            {
                if (unit.TooManyCombinations)
                {
                    AddPreviewRow(model, skip, tooMany, unit.ProductId, unit.ProductName, unit.Sku);
                    continue;
                }
                // Active links only raise AlreadyLinked and add no sample row; inactive links are
                // reported as excluded.
                if (linkedUnits.TryGetValue((unit.ProductId, unit.CombinationId), out var isActive))
                {
                    if (isActive)
                        model.AlreadyLinked++;
                    else
                        AddPreviewRow(model, skip, excluded, unit.ProductId, unit.ProductName, unit.Sku);
                    continue;
                }
                if (!unit.HasAttributes)
                {
                    AddPreviewRow(model, skip, noValues, unit.ProductId, unit.ProductName, unit.Sku);
                    continue;
                }

                // A unit without a SKU key can't be matched and would be created as a new Square
                // item.
                var sku = SquareCatalogBuilder.GetSkuKey(unit.Sku);
                if (string.IsNullOrEmpty(sku))
                {
                    model.ToCreate++;
                    AddPreviewRow(model, actionCreate, null,
                        unit.ProductId,
                        unit.ProductName,
                        unit.Sku,
                        null,
                        null);
                    continue;
                }

                // When two or more nopCommerce units share the key, the match is ambiguous and
                // none of them is linked or created.
                if (nopBySku.TryGetValue(sku, out var sameSku)
                    && sameSku.Count > 1)
                {
                    AddPreviewRow(model, skip,
                        string.Format(await GetResourceAsync("Square.Preview.SameSkuInNop"), unit.Sku, sameSku.Count),
                        unit.ProductId,
                        unit.ProductName,
                        unit.Sku);
                    continue;
                }

                var matches = snapshot.FindBySku(unit.Sku);

                if (matches.Count > 1)
                {
                    AddPreviewRow(model, skip,
                        string.Format(await GetResourceAsync("Square.Preview.SameSkuInSquare"), unit.Sku, matches.Count),
                        unit.ProductId,
                        unit.ProductName,
                        unit.Sku);
                    continue;
                }

                if (matches.Count == 1)
                {
                    var (item, variation) = matches[0];

                    // matchedVariations.Add returns false when an earlier unit already claimed
                    // this variation.
                    if (linkedVariations.Contains(variation.Id)
                        || !matchedVariations.Add(variation.Id))
                    {
                        AddPreviewRow(model, skip, linkedToOther, unit.ProductId, unit.ProductName, unit.Sku, item?.ItemData?.Name, variation.ItemVariationData?.Sku);
                        continue;
                    }

                    model.Matched++;
                    AddPreviewRow(model, actionLink, null, unit.ProductId, unit.ProductName, unit.Sku,
                    item?.ItemData?.Name + " — " + variation.ItemVariationData?.Name, variation.ItemVariationData?.Sku);
                    continue;
                }

                // No Square variation carries this SKU, so the unit would be created.
                model.ToCreate++;
                AddPreviewRow(model,
                        actionCreate,
                        null,
                        unit.ProductId,
                        unit.ProductName,
                        unit.Sku,
                        null,
                        null);
            }

            // Counts Square variations that are neither linked nor matched here; e.g. 10
            // variations, 3 already linked and 4 matched leave 3.
            model.OnlyOnOtherSide = snapshot.Variations.Keys.Count(key => !linkedVariations.Contains(key)
                && !matchedVariations.Contains(key));

            return model;
        }

        // Import walks Square items and their variations; matchedUnits plays the role that
        // matchedVariations plays on export, keyed by nopCommerce unit.
        var matchedUnits = new HashSet<(int ProductId, int CombinationId)>();

        foreach (var item in snapshot.Items.Values)
        {
            var variations = snapshot.GetVariations(item);
            if (!variations.Any())
            {
                // Rows with product id 0 and no nopCommerce name describe entries that exist only
                // in Square.
                AddPreviewRow(model, skip,
                    await GetResourceAsync("Square.Preview.NoVariations"),
                    0, null, null, item.ItemData?.Name);
                continue;
            }

            // hasLinked records whether any variation of this item is already linked or matched in
            // this preview, and decides below what happens to its leftover variations.
            var hasLinked = false;
            var unmatched = new List<CatalogObject>();

            foreach (var variation in variations)
            {
                var data = variation.ItemVariationData;
                var squareName = item.ItemData?.Name + " — " + data?.Name;

                if (linkedVariations.Contains(variation.Id))
                {
                    model.AlreadyLinked++;
                    hasLinked = true;
                    continue;
                }
                var sku = SquareCatalogBuilder.GetSkuKey(data?.Sku);
                if (string.IsNullOrEmpty(sku))
                {
                    unmatched.Add(variation);
                    continue;
                }

                // A key missing from BySku counts as a single Square variation, so only keys
                // shared by several variations are skipped.
                int squareCount = snapshot.BySku.TryGetValue(sku, out var squareMatches) ? squareMatches.Count : 1;
                if (squareCount > 1)
                {
                    AddPreviewRow(model, skip,
                        string.Format(await GetResourceAsync("Square.Preview.SameSkuInSquare"), data.Sku, squareCount),
                        0, null, null, squareName, data.Sku);
                    continue;
                }

                var sameSku = nopBySku.TryGetValue(sku, out var nopMatches)
                    ? nopMatches
                    : new List<NopUnitInfo>();

                if (sameSku.Count > 1)
                {
                    AddPreviewRow(model, skip,
                        string.Format(await GetResourceAsync("Square.Preview.SameSkuInNop"), data.Sku, sameSku.Count),
                        0, null, null, squareName, data.Sku);
                    continue;
                }

                // No nopCommerce unit has this SKU: if it belongs to a product skipped for too
                // many combinations it is reported as such, otherwise the variation becomes a
                // creation candidate.
                if (sameSku.Count == 0)
                {
                    if (tooManySkus.Contains(sku))
                        AddPreviewRow(model, skip, tooMany, 0, null, null, squareName, data.Sku);
                    else
                        unmatched.Add(variation);
                    continue;
                }

                var unit = sameSku[0];

                // A unit that is already linked, or was claimed by an earlier variation in this
                // preview, can't take a second variation.
                if (linkedUnits.ContainsKey((unit.ProductId, unit.CombinationId))
                    || !matchedUnits.Add((unit.ProductId, unit.CombinationId)))
                {
                    AddPreviewRow(model, skip,
                        linkedToOther,
                        unit.ProductId, unit.ProductName, unit.Sku, squareName, data.Sku);
                    continue;
                }

                model.Matched++;
                hasLinked = true;
                AddPreviewRow(model,
                    actionLink, null,
                    unit.ProductId, unit.ProductName, unit.Sku, squareName, data.Sku);
            }

            if (unmatched.Any())
            {
                // Leftover variations of a partly linked item are skipped rather than created, so
                // an item is proposed for creation only when none of its variations links.
                if (hasLinked)
                {
                    foreach (var variation in unmatched)
                        AddPreviewRow(model, skip,
                            await GetResourceAsync("Square.Preview.VariationNoSku"),
                            0, null, null, item.ItemData?.Name + " — " + variation.ItemVariationData?.Name, variation.ItemVariationData?.Sku);
                    continue;
                }

                // e.g. an item with 3 variations, none linked and none matching, adds 3 to
                // ToCreate and 3 create rows.
                model.ToCreate += unmatched.Count;
                foreach (var variation in unmatched)
                    AddPreviewRow(model, actionCreate, null, 0, null, null, item.ItemData?.Name + " — " + variation.ItemVariationData?.Name, variation.ItemVariationData?.Sku);
            }
        }

        // nopCommerce units that are neither over the combination limit, linked nor matched here
        // exist only on the nopCommerce side.
        model.OnlyOnOtherSide = units.Count(unit => !unit.TooManyCombinations
            && !linkedUnits.ContainsKey((unit.ProductId, unit.CombinationId))
            && !matchedUnits.Contains((unit.ProductId, unit.CombinationId)));

        return model;
    }

    /// <summary>
    /// Een regel aan de preview toevoegen. Een regel met een reden wordt overgeslagen: die wordt
    /// geteld en de reden komt één keer in de lijst; alleen de eerste PreviewSampleRows regels
    /// worden als voorbeeld bewaard.
    /// </summary>
    protected static void AddPreviewRow(PreviewModel model, string action, string reason, int productId,
        string nopName, string nopSku, string squareName = null, string squareSku = null)
    {
        // Only rows with a reason count as skipped; link and create rows leave Skipped alone, and
        // their callers raise Matched or ToCreate themselves.
        if (reason != null)
        {
            model.Skipped++;
            // e.g. two rows with the same reason add 2 to Skipped but only one entry to
            // SkipReasons.
            if (!model.SkipReasons.Contains(reason))
                model.SkipReasons.Add(reason);
        }

        // Counters keep counting after the sample list is full; only the detail rows stop being
        // stored.
        if (model.Samples.Count < SquarePOSSyncDefaults.PreviewSampleRows)
            model.Samples.Add(new PreviewRowModel
            {
                Action = action,
                Reason = reason,
                ProductId = productId,
                NopName = nopName,
                NopSku = nopSku,
                SquareName = squareName,
                SquareSku = squareSku
            });
    }
    #endregion

    #region Initial sync

    /// <summary>
    /// De eerste synchronisatie klaarzetten; de beurten van RunAsync voeren hem uit.
    ///
    /// Geeft een melding terug als het niet kan, anders null. Een mislukte eerste
    /// synchronisatie in dezelfde richting wordt hervat in plaats van opnieuw begonnen.
    /// </summary>
    public virtual async Task<string> StartInitialSyncAsync(bool export)
    {
        var licenseError = await CheckLicenseAsync();
        if (licenseError != null)
            return string.Format(await GetResourceAsync("Square.License.Invalid"), licenseError);

        var settings = await LoadSettingsAsync();

        var connectionError = await GetConnectionErrorAsync(settings);
        if (connectionError != null)
            return connectionError;

        var state = await LoadInitialSyncStateAsync();

        // Any queued or running first sync blocks a new start.
        if (InitialSyncStatus.ExportQueued == state.InitialSyncStatus
            || InitialSyncStatus.ImportQueued == state.InitialSyncStatus
            || InitialSyncStatus.Running == state.InitialSyncStatus)
        {
            return await GetResourceAsync("Square.InitialSync.AlreadyRunning");
        }

        // A failed sync in the same direction is queued again with its cursor, last product id and
        // counters kept, and only the message and retry count reset; a failure in the other
        // direction falls through to a fresh start.
        if (InitialSyncStatus.Failed == state.InitialSyncStatus
            && state.InitialSyncIsExport == export)
        {
            state.InitialSyncStatus = export ? InitialSyncStatus.ExportQueued : InitialSyncStatus.ImportQueued;
            state.InitialSyncMessage = string.Empty;
            state.InitialSyncRetries = 0;
            await SaveInitialSyncStateAsync(state);

            await _logService.LogAsync(SquareLogType.InitialSync, SquareLogLevel.Success,
                (export ? "Initiele synchronisatie hervat" : "Initiële import hervat") + ".");

            return null;
        }

        // Fresh start: direction, start time, cursor and all progress counters are reset before
        // saving.
        state.InitialSyncStatus = export ? InitialSyncStatus.ExportQueued : InitialSyncStatus.ImportQueued;
        state.InitialSyncIsExport = export;
        state.InitialSyncStartedUtc = DateTime.UtcNow;
        state.InitialSyncFinishedUtc = null;
        state.InitialSyncCursor = string.Empty;
        state.InitialSyncLastProductId = 0;
        state.InitialSyncProcessed = state.InitialSyncCreated = state.InitialSyncLinked = state.InitialSyncSkipped = state.InitialSyncRetries = 0;
        state.InitialSyncMessage = string.Empty;
        await SaveInitialSyncStateAsync(state);

        // Dropping the cached Square snapshot and categories makes the first sync read current
        // Square data.
        await _staticCacheManager.RemoveAsync(SquarePOSSyncDefaults.SnapshotCacheKey);
        await _staticCacheManager.RemoveAsync(SquarePOSSyncDefaults.CategoriesCacheKey);

        await _logService.LogAsync(SquareLogType.InitialSync, SquareLogLevel.Success,
            export ? "Initiele synchronisatie naar Square gestart." : "Initiële import van Square gestart.");

        return null;
    }

    /// <summary>
    /// De eerste synchronisatie terugzetten naar het begin, ongeacht de toestand.
    ///
    /// Geeft false terug als het slot niet binnen de wachttijd vrijkomt.
    /// </summary>
    public virtual async Task<bool> ResetInitialSyncAsync()
    {
        // The lock keeps the reset from interleaving with a running pass or a manual action.
        if (!await _runLock.WaitAsync(SquarePOSSyncDefaults.ManualRunWait))
            return false;

        try
        {
            var state = await LoadInitialSyncStateAsync();

            // InitialSyncIsExport is left unchanged; only status, times, cursor, progress and
            // message are cleared.
            state.InitialSyncStatus = InitialSyncStatus.None;
            state.InitialSyncStartedUtc = state.InitialSyncFinishedUtc = null;
            state.InitialSyncCursor = string.Empty;
            state.InitialSyncLastProductId = 0;
            state.InitialSyncProcessed = state.InitialSyncCreated = state.InitialSyncLinked = state.InitialSyncSkipped = state.InitialSyncRetries = 0;
            state.InitialSyncMessage = string.Empty;
            await SaveInitialSyncStateAsync(state);

            await _logService.LogAsync(SquareLogType.InitialSync, SquareLogLevel.Success, "Synchronisatie over één lijst gezet.");

            return true;
        }
        finally
        {
            _runLock.Release();
        }
    }
    #endregion
}
