/*
 * Listens for nopCommerce entity events on stock history, products, attribute combinations and
 * attribute values, and passes each to the matching SquareSyncService handler. Every handler
 * returns early on a null entity, then calls the service inside a try/catch, so a sync failure is
 * logged instead of reaching the code that raised the event. LogErrorAsync also swallows its own
 * exceptions, so a failing logger never throws out of a handler.
 */
using System;
using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Services.Logging;
using Nop.Core.Events;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

public class EventConsumers : IConsumer<EntityInsertedEvent<StockQuantityHistory>>,
    IConsumer<EntityUpdatedEvent<Product>>,
    IConsumer<EntityUpdatedEvent<ProductAttributeCombination>>,
    IConsumer<EntityUpdatedEvent<ProductAttributeValue>>,
    IConsumer<EntityDeletedEvent<Product>>,
    IConsumer<EntityDeletedEvent<ProductAttributeCombination>>
{
    protected readonly ILogger _logger;
    protected readonly SquareSyncService _syncService;

    public EventConsumers(ILogger logger, SquareSyncService syncService)
    {
        _logger = logger;
        _syncService = syncService;
    }

    /// <summary>
    /// Builds the log text from the plugin system name, the given message and the exception
    /// message, and passes the full exception along as well.
    /// </summary>
    protected async Task LogErrorAsync(string message, Exception exception)
    {
        try
        {
            await _logger.ErrorAsync($"{SquarePOSSyncDefaults.SystemName}: {message}: {exception.Message}", exception);
        }
        catch
        {
        }
    }

    public async Task HandleEventAsync(EntityInsertedEvent<StockQuantityHistory> eventMessage)
    {
        var history = eventMessage.Entity;
        // A zero adjustment means no stock moved, so nothing is sent.
        if (history == null || history.QuantityAdjustment == 0)
            return;

        // Entries whose message begins with HistoryMessagePrefix are ignored. Because of the "==
        // true" test, a null Message counts as no match, and that entry is still synced.
        if (history.Message?.StartsWith(SquarePOSSyncDefaults.HistoryMessagePrefix, StringComparison.InvariantCulture) == true)
            return;

        try
        {
            // A stock change on the base product has no CombinationId, and it is sent as 0.
            await _syncService.HandleStockChangeAsync(history.ProductId, history.CombinationId ?? 0);
        }
        catch (Exception ex)
        {
            await LogErrorAsync($"Error syncing product {history.ProductId} to Square", ex);
        }
    }

    public async Task HandleEventAsync(EntityUpdatedEvent<Product> eventMessage)
    {
        var product = eventMessage.Entity;
        // A product with its Deleted flag set is not pushed as an update.
        if (product == null || product.Deleted) return;
        try
        {
            await _syncService.HandleProductUpdatedAsync(product);
        }
        catch (Exception ex)
        {
            await LogErrorAsync($"Error syncing product {product.Id} to Square", ex);
        }
    }

    public async Task HandleEventAsync(EntityUpdatedEvent<ProductAttributeCombination> eventMessage)
    {
        var combination = eventMessage.Entity;
        if (combination == null) return;
        try
        {
            await _syncService.HandleCombinationUpdatedAsync(combination);
        }
        catch (Exception ex)
        {
            await LogErrorAsync($"Error syncing attribute combination {combination.Id} to Square", ex);
        }
    }

    public async Task HandleEventAsync(EntityUpdatedEvent<ProductAttributeValue> eventMessage)
    {
        var value = eventMessage.Entity;
        if (value == null) return;
        try
        {
            await _syncService.HandleAttributeValueUpdatedAsync(value);
        }
        catch (Exception ex)
        {
            await LogErrorAsync($"Error syncing attribute value {value.Id} to Square", ex);
        }
    }

    public async Task HandleEventAsync(EntityDeletedEvent<Product> eventMessage)
    {
        var product = eventMessage.Entity;
        if (product == null) return;
        try
        {
            // Passing null as the combination id means the whole product is archived, not one
            // combination.
            await _syncService.HandleDeletedAsync(product.Id, null);
        }
        catch (Exception ex)
        {
            await LogErrorAsync($"Error archiving product {product.Id} in Square", ex);
        }
    }

    public async Task HandleEventAsync(EntityDeletedEvent<ProductAttributeCombination> eventMessage)
    {
        var combination = eventMessage.Entity;
        if (combination == null) return;
        try
        {
            // A deleted combination is archived under its parent ProductId together with its own
            // Id.
            await _syncService.HandleDeletedAsync(combination.ProductId, combination.Id);
        }
        catch (Exception ex)
        {
            await LogErrorAsync($"Error archiving attribute combination {combination.Id} in Square", ex);
        }
    }
}
