/*
 * Keeps nopCommerce and Square in step from store-side events and from inbound Square webhooks. A
 * stock change enqueues and flushes a push right away under a process-wide run lock, while
 * product, attribute-value and combination updates only mark links price-dirty, and deletions
 * deactivate links. Registering a webhook creates the new subscription first, saves its id, key
 * and URL, and then deletes the older ones. HandleWebhookAsync checks the signature, drops
 * repeated event ids, and pulls stock or catalog under the same run lock. While that lock is held,
 * the AsyncLocal reentrancy flag makes any stock events raised by the run's own writes return
 * early.
 */
using System.Collections.Concurrent;
using MelveVo.Plugin.Misc.SquarePOSSync.Api;
using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

public partial class SquareSyncService {
    //run lock shared by the scheduled task, manual runs, event handlers and webhooks
    private static readonly SemaphoreSlim _runLock = new(1, 1);
    private static readonly SemaphoreSlim _webhookLock = new(1, 1);
    //set while a run holds the run lock, so store-side events it causes are not sent back
    private static readonly AsyncLocal<bool> _reentrant = new();
    /// <summary>
    /// Maps each Square event id to the UTC time it was first seen. It is static, so it is shared
    /// by every service instance in the process, and entries older than the dedup window are pruned
    /// on each webhook call.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> _webhookEventIds = new(StringComparer.Ordinal);

    public virtual async Task HandleStockChangeAsync(int productId, int combinationId) {
      // True only on the async flow of a run that holds the run lock, so a pull or flush that
      // changes store stock does not trigger a push back to Square.
      if (_reentrant.Value) {
        return;
      }

      SquarePOSSyncSettings settings = await LoadSettingsAsync();
      if (!settings.Enabled || !IsNopToSquare(settings) || !HasConnection(settings)) {
        return;
      }

      SquareLink link = await _linkService.GetLinkAsync(productId, combinationId);
      if (link == null || !link.Active || !link.SyncStock) {
        return;
      }

      (Product product, ProductAttributeCombination combination) = await GetLinkEntitiesAsync(link);
      // && binds tighter than ||, so this reads product == null || (combination == null &&
      // product.UseMultipleWarehouses). A product-level link on a multi-warehouse product is never
      // pushed from an event.
      if (product == null || combination == null && product.UseMultipleWarehouses) {
        return;
      }

      if (await CheckLicenseAsync() != null) {
        return;
      }

      // The ticks field is shared across threads, so it is read with Interlocked to get an atomic
      // 64-bit value.
      if (DateTime.UtcNow.Ticks < Interlocked.Read(ref _eventBackoffUntilTicks)) {
        return; // A previous drain reported an unknown outcome; defer shared-item writes briefly.
      }

      HttpContext httpContext = _httpContextAccessor.HttpContext;
      // The counter lives in HttpContext.Items, so it counts sends within one request only.
      // Without an HTTP context it always starts at 0 and is never stored. Once it reaches
      // MaxEventSendsPerRequest, later events in that request return without sending.
      int sends = httpContext?.Items.TryGetValue(SquarePOSSyncDefaults.EventSendsItemKey, out object sendsValue) == true && sendsValue is int stored ? stored : 0;
      if (sends >= SquarePOSSyncDefaults.MaxEventSendsPerRequest) {
        return;
      }

      // Waits at most EventLockWait. On a timeout it sets the backoff, so the next events in that
      // window return at the time check above instead of queueing on the lock.
      if (!await _runLock.WaitAsync(SquarePOSSyncDefaults.EventLockWait)) {
        Interlocked.Exchange(ref _eventBackoffUntilTicks, (DateTime.UtcNow + SquarePOSSyncDefaults.EventBackoff).Ticks);
        return;
      }

      // The flag is set only after the lock is acquired, and the finally block always clears it
      // before releasing the lock, so the flag never outlives the lock.
      _reentrant.Value = true;
      try {
        // Re-reads the link and its entities after the lock is taken, because another run may have
        // changed or deactivated them while this call waited. The checks made before the lock only
        // filter cheaply.
        link = await _linkService.GetLinkByIdAsync(link.Id);
        if (link == null || !link.Active || !link.SyncStock) {
          return;
        }

        (product, combination) = await GetLinkEntitiesAsync(link);
        if (product == null) {
          return;
        }

        IList<SquareStockChange> existing = await _linkService.GetStockChangesByLinksAsync(new List<int> { link.Id });
        // Only when something was actually enqueued does this count a send against the request cap
        // and flush.
        if (await EnqueueForLinkCoreAsync(link, product, combination, existing)) {
          if (httpContext != null) {
            httpContext.Items[SquarePOSSyncDefaults.EventSendsItemKey] = sends + 1;
          }
          SquareRunResult runResult = new();
          // The flush is limited to this link through eventLinkId. An unknown outcome, where the
          // write may or may not have reached Square, starts the same backoff as a lock timeout.
          await FlushStockQueueCoreAsync(settings, true, runResult, eventLinkId: link.Id);
          if (runResult.OutcomeUnknown) {
            Interlocked.Exchange(ref _eventBackoffUntilTicks, (DateTime.UtcNow + SquarePOSSyncDefaults.EventBackoff).Ticks);
          }
        }
      } finally {
        _reentrant.Value = false;
        _runLock.Release();
      }
    }

    /// <summary>
    /// Only marks links price-dirty; it never calls Square and takes no lock. Links already dirty
    /// are filtered out first, so they are not marked twice. Settings are read only when at least
    /// one link qualifies.
    /// </summary>
    public virtual async Task HandleProductUpdatedAsync(Product product) {
      IList<SquareLink> links = (await _linkService.GetLinksByProductAsync(product.Id))
        .Where(link => link.Active && link.SyncPrice && !link.PriceDirty).ToList();
      if (!links.Any()) {
        return;
      }

      SquarePOSSyncSettings settings = await LoadSettingsAsync();
      if (!settings.Enabled || settings.PriceMaster != PriceMaster.NopCommerce) {
        return;
      }

      foreach (SquareLink link in links) {
        ProductAttributeCombination combination = link.CombinationId > 0
            ? await _productAttributeService.GetProductAttributeCombinationByIdAsync(link.CombinationId) : null;
        // Parsed as (CombinationId > 0 && combination == null) || combination?.OverriddenPrice !=
        // null. A product-level link has a null combination and always passes.
        if (link.CombinationId > 0 && combination == null || combination?.OverriddenPrice != null) {
          continue; // missing row or own override -> no pending push
        }

        decimal current = await _linkService.GetLinkPriceAsync(product, combination);
        // Compares against the last synced price. For example, synced 9.99 and current 10.49 marks
        // the link dirty, while a price edited back to 9.99 marks nothing. A null SyncedPrice
        // always differs, so it is always marked.
        if (current != link.SyncedPrice) {
          await _linkService.MarkPriceDirtyAsync(link.Id);
        }
      }
    }

    /// <summary>
    /// Resolves the value through its mapping to the owning product and reruns the product check
    /// for all of that product's links. A missing mapping or a deleted product stops here.
    /// </summary>
    public virtual async Task HandleAttributeValueUpdatedAsync(ProductAttributeValue value) {
      ProductAttributeMapping mapping = await _productAttributeService.GetProductAttributeMappingByIdAsync(value.ProductAttributeMappingId);
      if (mapping == null) {
        return;
      }

      Product product = await _productService.GetProductByIdAsync(mapping.ProductId);
      if (product == null || product.Deleted) {
        return;
      }

      await HandleProductUpdatedAsync(product);
    }

    public virtual async Task HandleCombinationUpdatedAsync(ProductAttributeCombination combination) {
      // Checks the single link for this combination with the same rules as the product handler,
      // but does not skip combinations that have their own overridden price.
      SquareLink link = await _linkService.GetLinkAsync(combination.ProductId, combination.Id);
      if (link == null || !link.Active || !link.SyncPrice || link.PriceDirty) {
        return;
      }

      SquarePOSSyncSettings settings = await LoadSettingsAsync();
      if (!settings.Enabled || settings.PriceMaster != PriceMaster.NopCommerce) {
        return;
      }

      Product product = await _productService.GetProductByIdAsync(combination.ProductId);
      if (product == null) {
        return;
      }

      decimal current = await _linkService.GetLinkPriceAsync(product, combination);
      if (current != link.SyncedPrice) {
        await _linkService.MarkPriceDirtyAsync(link.Id);
      }
    }

    // Soft-deactivate links instead of hard delete.
    public virtual async Task HandleDeletedAsync(int productId, int? combinationId) {
      // A null combinationId deactivates every active link of the product; a value deactivates
      // only the link for that combination. Clearing PriceDirty and deleting unsent stock changes
      // leaves nothing pending for the dead link.
      IList<SquareLink> links = (await _linkService.GetLinksByProductAsync(productId))
        .Where(link => link.Active && (!combinationId.HasValue || link.CombinationId == combinationId.Value)).ToList();
      foreach (SquareLink link in links) {
        link.Active = false;
        link.PriceDirty = false;
        link.LastError = "The nopCommerce item or variation was deleted.";
        await _linkService.UpdateLinkStateAsync(link);
        await _linkService.DeleteUnsentStockChangesByLinkAsync(link.Id);

        await _logService.LogAsync(SquareLogType.Maintenance, SquareLogLevel.Warning,
            "Deactivated the link to Square variation " + link.SquareVariationId + " because the nopCommerce item was deleted.",
            sku: link.Sku, productId: productId);
      }
    }

    /// <summary>
    /// Returns null on success, otherwise a message for the caller to show.
    /// </summary>
    public virtual async Task<string> RegisterWebhookAsync() {
      SquarePOSSyncSettings settings = await LoadSettingsAsync();
      string connectionError = await GetConnectionErrorAsync(settings);
      if (connectionError != null) {
        return connectionError;
      }

      if (!IsPublicHttpsStore()) {
        return await GetResourceAsync("MelveVo.SquarePOSSync.Webhook.Unavailable");
      }

      string url = GetWebhookUrl();

      // Collect all subscription ids pointing at this endpoint (paginated, at most 100 pages)
      // so the new subscription is created first and the old ones are deleted afterwards.
      (List<string> oldSubscriptionIds, string listError) = await ListWebhookSubscriptionIdsAsync(subscription => subscription.NotificationUrl == url);
      // If listing fails, nothing has been created or changed yet, and the error is returned.
      if (oldSubscriptionIds == null) {
        return listError;
      }

      SquareResponse<WebhookSubscriptionResponse> response = await CreateWebhookSubscriptionAsync(url);
      bool oldDeleted = false;
      // The fallback runs only when creation definitely failed (not an unknown outcome) and
      // matching subscriptions exist. It deletes every plug-in subscription, including the stored
      // one, then retries creation once. After an unknown outcome nothing is deleted, because the
      // subscription may already exist.
      if (!IsWebhookCreated(response) && !response.OutcomeUnknown && oldSubscriptionIds.Any()) {
        // Creation definitively failed; the safe single fallback is to clear and retry.
        await DeleteSubscriptionsAsync(null);
        oldDeleted = true;
        response = await CreateWebhookSubscriptionAsync(url);
      }

      if (!IsWebhookCreated(response)) {
        await _logService.LogAsync(SquareLogType.Webhook, SquareLogLevel.Error,
            "Failed to register the Square webhook subscription: " + response.Error,
            details: response.FormatDetails());
        if (oldDeleted) {
          // The saved id may have just been deleted by the fallback, so the stored webhook state
          // is cleared instead of pointing at a removed subscription.
          settings.WebhookSubscriptionId = settings.WebhookSignatureKey = settings.WebhookNotificationUrl = string.Empty;
          await SaveWebhookStateAsync(settings);
        }

        return response.Error ?? "Unknown error";
      }

      // Switch settings.WebhookSubscriptionId to the new subscription before deleting the old ones.
      string newSubscriptionId = response.Data.Subscription.Id;
      settings.WebhookSubscriptionId = newSubscriptionId;
      settings.WebhookSignatureKey = response.Data.Subscription.SignatureKey ?? string.Empty;
      settings.WebhookNotificationUrl = url;
      await SaveWebhookStateAsync(settings);

      await _logService.LogAsync(SquareLogType.Webhook, SquareLogLevel.Success,
          "Registered the Square webhook subscription for " + url, details: response.FormatDetails());

      // Everything of this plug-in except the new subscription is deleted, including the
      // previously stored one. Failures here are only logged and do not change the success result.
      await DeleteSubscriptionsAsync(newSubscriptionId);

      return null;
    }

    public virtual async Task<string> RemoveWebhookAsync() {
      SquarePOSSyncSettings settings = await LoadSettingsAsync();
      // With no stored id or no access token, Square is not called and only the local state is
      // cleared.
      if (!string.IsNullOrEmpty(settings.WebhookSubscriptionId) && !string.IsNullOrWhiteSpace(settings.AccessToken)) {
        SquareResponse<SquareErrorResponse> response = await _httpClient.DeleteWebhookSubscriptionAsync(settings.WebhookSubscriptionId);
        // A 404 counts as already removed. Any other failure returns before the state is cleared,
        // so the stored id stays and the removal can be tried again.
        if (!response.IsSuccess && response.StatusCode != StatusCodes.Status404NotFound) {
          await _logService.LogAsync(SquareLogType.Webhook, SquareLogLevel.Error,
              "Failed to delete the Square webhook subscription " + settings.WebhookSubscriptionId + ": " + response.Error,
              details: response.FormatDetails());
          return response.Error;
        }
      }

      settings.WebhookSubscriptionId = settings.WebhookSignatureKey = settings.WebhookNotificationUrl = string.Empty;
      await SaveWebhookStateAsync(settings);

      await _logService.LogAsync(SquareLogType.Webhook, SquareLogLevel.Success, "Removed the Square webhook subscription.");

      return null;
    }

    protected virtual async Task<SquareResponse<WebhookSubscriptionResponse>> CreateWebhookSubscriptionAsync(string url) {
      // A fresh idempotency key per call makes the retry in RegisterWebhookAsync a new request
      // rather than a replay of the failed one.
      return await _httpClient.CreateWebhookSubscriptionAsync(new CreateWebhookSubscriptionRequest {
        IdempotencyKey = SquareHttpClient.NewIdempotencyKey(),
        Subscription = new WebhookSubscription {
          Name = SquarePOSSyncDefaults.WebhookSubscriptionName,
          Enabled = true,
          EventTypes = SquarePOSSyncDefaults.WebhookEventTypes.ToList(),
          NotificationUrl = url,
          ApiVersion = SquarePOSSyncDefaults.ApiVersion
        }
      });
    }

    // Lists the ids of the subscriptions that match, over all pages (at most 100); a failed page is logged
    // and gives null ids with its error.
    protected virtual async Task<(List<string> Ids, string Error)> ListWebhookSubscriptionIdsAsync(Func<WebhookSubscription, bool> match) {
      List<string> ids = new();
      string cursor = null;
      int pages = 0;
      // Stops at an empty cursor or after 100 pages; matches on later pages are not returned. A
      // page with no data counts as an empty page.
      do {
        SquareResponse<ListWebhookSubscriptionsResponse> list = await _httpClient.ListWebhookSubscriptionsAsync(cursor);
        if (!list.IsSuccess) {
          await _logService.LogAsync(SquareLogType.Webhook, SquareLogLevel.Error,
              "Failed to list the Square webhook subscriptions: " + list.Error,
              details: list.FormatDetails());
          return (null, list.Error);
        }

        ids.AddRange((list.Data?.Subscriptions ?? new List<WebhookSubscription>()).Where(match).Select(subscription => subscription.Id));
        cursor = list.Data?.Cursor;
        pages++;
      } while (!string.IsNullOrEmpty(cursor) && pages < 100);

      return (ids, null);
    }

    // Deletes every subscription of this plug-in (by its name or this store's endpoint) except keepId.
    // All pages are listed first so that deleting does not move the cursor.
    protected virtual async Task DeleteSubscriptionsAsync(string keepId) {
      // A null keepId excludes no subscription. If listing fails, the error is already logged by
      // the list call, so this returns without deleting anything.
      string url = GetWebhookUrl();
      (List<string> ids, _) = await ListWebhookSubscriptionIdsAsync(subscription => subscription.Id != keepId
          && (subscription.Name == SquarePOSSyncDefaults.WebhookSubscriptionName || subscription.NotificationUrl == url));
      if (ids == null) {
        return;
      }

      foreach (string id in ids) {
        SquareResponse<SquareErrorResponse> response = await _httpClient.DeleteWebhookSubscriptionAsync(id);
        if (!response.IsSuccess && response.StatusCode != StatusCodes.Status404NotFound) {
          await _logService.LogAsync(SquareLogType.Webhook, SquareLogLevel.Warning,
              "Failed to delete the Square webhook subscription " + id + ": " + response.Error,
              details: response.FormatDetails());
        }
      }
    }

    /// <summary>
    /// Saves the three webhook settings for store 0 with clearCache false, then clears the settings
    /// cache once after all three writes.
    /// </summary>
    protected virtual async Task SaveWebhookStateAsync(SquarePOSSyncSettings settings) {
      await _settingService.SaveSettingAsync(settings, x => x.WebhookSubscriptionId, 0, false);
      await _settingService.SaveSettingAsync(settings, x => x.WebhookSignatureKey, 0, false);
      await _settingService.SaveSettingAsync(settings, x => x.WebhookNotificationUrl, 0, false);
      await ClearSettingsCacheAsync();
    }

    // Returns the HTTP status code for the controller to send back:
    //   200 - accepted (or safely ignored),
    //   403 - invalid signature.
    public virtual async Task<int> HandleWebhookAsync(string body, string signature) {
      SquarePOSSyncSettings settings = await LoadSettingsAsync();
      // When the plug-in is disabled or has no signature key, this answers 200 without checking
      // the signature.
      if (!settings.Enabled || string.IsNullOrEmpty(settings.WebhookSignatureKey)) {
        return StatusCodes.Status200OK;
      }

      // The signature is computed over the stored notification URL when there is one, because a
      // changed store URL would otherwise make every signature fail.
      string url = string.IsNullOrEmpty(settings.WebhookNotificationUrl) ? GetWebhookUrl() : settings.WebhookNotificationUrl;
      if (!SquareHttpClient.IsValidWebhookSignature(body, signature, settings.WebhookSignatureKey, url)) {
        // Anything that can reach the endpoint can send fake signatures; rate-limit this
        // warning so it can't flood the log table.
        long nowTicks = DateTime.UtcNow.Ticks;
        long lastTicks = Interlocked.Read(ref _lastInvalidSignatureLogTicks);
        // The CompareExchange lets only one of several concurrent callers that see the same old
        // timestamp log a warning and advance it.
        if (nowTicks - lastTicks >= 600000000L && Interlocked.CompareExchange(ref _lastInvalidSignatureLogTicks, nowTicks, lastTicks) == lastTicks) {
          await _logService.LogAsync(SquareLogType.Webhook, SquareLogLevel.Warning,
              "A Square event notification has an invalid signature. Received: " + SquareHttpClient.MaskToken(signature) + " - if you recently changed the Plugin's Public store URL, re-register the webhook. Further occurrences are suppressed for 10 minutes.");
        }

        return StatusCodes.Status403Forbidden;
      }

      // A null body yields no event and an empty 200.
      WebhookEvent webhookEvent = body == null ? null : JsonConvert.DeserializeObject<WebhookEvent>(body, SquareHttpClient.SerializerSettings);
      if (webhookEvent == null) {
        return StatusCodes.Status200OK;
      }

      // Square re-sends an event (same event_id) if a delivery attempt times out. Dedupe on a
      // best-effort basis - this store is process-local.
      DateTime now = DateTime.UtcNow;
      // Expired ids are removed before the new one is added, with one scan of the whole map per
      // call.
      foreach (string key in _webhookEventIds.Where(entry => entry.Value < now - SquarePOSSyncDefaults.WebhookEventDedupWindow).Select(entry => entry.Key).ToList()) {
        _webhookEventIds.TryRemove(key, out _);
      }

      // TryAdd is atomic, so two simultaneous deliveries of one id run only once. The id is
      // recorded before any pull, so a redelivery after a failed pull is also dropped. Events
      // without an id are never deduped.
      if (!string.IsNullOrEmpty(webhookEvent.EventId) && !_webhookEventIds.TryAdd(webhookEvent.EventId, now)) {
        return StatusCodes.Status200OK;
      }

      await LogDebugAsync(settings, $"Received {webhookEvent.Type} event {webhookEvent.EventId}{Environment.NewLine}" +
          SquareLogService.Truncate(body, SquarePOSSyncDefaults.MaxDebugBodyLength));

      // A missing license or connection still answers 200, after the event id has been recorded.
      bool canPull = await CheckLicenseAsync() == null && await GetConnectionErrorAsync(settings) == null;
      if (!canPull) {
        return StatusCodes.Status200OK;
      }

      if (webhookEvent.Type == SquarePOSSyncDefaults.WebhookEventInventory && IsSquareToNop(settings)) {
        // Takes the distinct catalog object ids of counts at the configured location. If none of
        // them has an active link, nothing is pulled.
        List<string> ids = (webhookEvent.Data?.Object?["inventory_counts"]?.ToObject<List<InventoryCount>>() ?? new List<InventoryCount>())
            .Where(count => count.LocationId == settings.LocationId && !string.IsNullOrEmpty(count.CatalogObjectId)).Select(count => count.CatalogObjectId).Distinct().ToList();
        if (!ids.Any() || !(await _linkService.GetActiveLinksByVariationIdsAsync(ids)).Any()) {
          return StatusCodes.Status200OK;
        }

        if (!await _runLock.WaitAsync(SquarePOSSyncDefaults.WebhookLockWait)) {
          return StatusCodes.Status200OK; // another drain is running and will cover this change
        }

        _reentrant.Value = true;
        try {
          try {
            // Exceptions are caught and logged, so the endpoint still answers 200 and the lock is
            // released in the outer finally.
            await PullSquareStockCoreAsync(settings, ids, false, new SquareRunResult());
          } catch (Exception exception) {
            await _logService.LogAsync(SquareLogType.Webhook, SquareLogLevel.Error, "Pulling stock after a Square webhook failed: " + exception.Message, ((exception as SquareSyncException)?.Details));
          }
        } finally {
          _reentrant.Value = false;
          _runLock.Release();
        }
      } else if (webhookEvent.Type == SquarePOSSyncDefaults.WebhookEventCatalog && settings.PriceMaster == PriceMaster.Square) {
        if (!await _runLock.WaitAsync(SquarePOSSyncDefaults.WebhookLockWait)) {
          return StatusCodes.Status200OK;
        }

        _reentrant.Value = true;
        try {
          try {
            await PullSquareCatalogCoreAsync(settings, new SquareRunResult());
          } catch (Exception exception) {
            await _logService.LogAsync(SquareLogType.Webhook, SquareLogLevel.Error, "Pulling prices after a Square webhook failed: " + exception.Message, ((exception as SquareSyncException)?.Details));
          }
        } finally {
          _reentrant.Value = false;
          _runLock.Release();
        }
      }

      return StatusCodes.Status200OK;
    }
  }
