using MelveVo.Plugin.Misc.SquarePOSSync.Domain;
using MelveVo.Plugin.Misc.SquarePOSSync.Logger;
using Nop.Core;
using Nop.Data;
using Nop.Services.Configuration;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Services
{
    /// <summary>
    /// Represents the Square integration log service implementation
    /// </summary>
    public class SquareLogService
    {
        #region Fields

        protected readonly ZENDATRALogger _zendatraLogger;
        protected readonly IRepository<SquareLog> _logRepository;
        protected readonly ISettingService _settingService;

        #endregion

        #region Ctor

        public SquareLogService(ZENDATRALogger zendatraLogger,
            IRepository<SquareLog> logRepository,
            ISettingService settingService)
        {
            _zendatraLogger = zendatraLogger;
            _logRepository = logRepository;
            _settingService = settingService;
        }

        #endregion

        #region Methods

        public static string Truncate(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
            {
                return text;
            }
            return $"{text[..maxLength]}{Environment.NewLine}...[truncated, total {text.Length} chars]";
        }

        /// <summary>
        /// Inserts a log item and, when debug info is enabled, mirrors it to the ZENDATRALogger.
        /// </summary>
        public virtual async Task LogAsync(SquareLogType logType, SquareLogLevel logLevel, string message,
            string? details = null, int productId = 0, string? sku = null)
        {
            try
            {
                var settings = await _settingService.LoadSettingAsync<SquarePOSSyncSettings>();

                if (settings.showDebugInfo)
                {
                    await _zendatraLogger.LogMessageAsync(
                        $"[{logType}/{logLevel}] ProductId={productId} Sku={sku} :: {message}" +
                        (string.IsNullOrEmpty(details) ? string.Empty :
                            $"{Environment.NewLine}{Truncate(details, SquarePOSSyncDefaults.MaxDebugBodyLength)}"));
                }

                var writeToDb = settings.LogMode switch
                {
                    IntegrationLogMode.WarningsAndErrors => logLevel >= SquareLogLevel.Warning,
                    IntegrationLogMode.ErrorsOnly => logLevel >= SquareLogLevel.Error,
                    _ => true
                };
                if (!writeToDb)
                {
                    return;
                }

                await _logRepository.InsertAsync(new SquareLog
                {
                    LogType = logType,
                    LogLevel = logLevel,
                    ProductId = productId,
                    Sku = CommonHelper.EnsureMaximumLength(sku, 400),
                    Message = CommonHelper.EnsureMaximumLength(message, 4000),
                    Details = Truncate(details, SquarePOSSyncDefaults.MaxLoggedBodyLength),
                    CreatedOnUtc = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                // logging must never break the actual integration flow
                await _zendatraLogger.LogMessageAsync($"Square log insert failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets a paged list of log items
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task<IPagedList<SquareLog>> SearchAsync(
            DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
            int? logTypeId = null, int? logLevelId = null, int? productId = null,
            string? searchText = null, int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var query = _logRepository.Table;

            if (createdFromUtc.HasValue)
                query = query.Where(log => log.CreatedOnUtc >= createdFromUtc.Value);
            if (createdToUtc.HasValue)
                query = query.Where(log => log.CreatedOnUtc <= createdToUtc.Value);
            if (logTypeId.HasValue)
                query = query.Where(log => log.LogTypeId == logTypeId.Value);
            if (logLevelId.HasValue)
                query = query.Where(log => log.LogLevelId == logLevelId.Value);
            if (productId.HasValue)
                query = query.Where(log => log.ProductId == productId.Value);
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                var text = searchText.Trim();
                query = query.Where(log => log.Sku.Contains(text) || log.Message.Contains(text));
            }

            query = query.OrderByDescending(log => log.CreatedOnUtc).ThenByDescending(log => log.Id);

            return await query.ToPagedListAsync(pageIndex, pageSize);
        }

        /// <summary>
        /// Gets the number of log items for a product
        /// </summary>
        public virtual async Task<int> CountByProductAsync(int productId)
        {
            return await _logRepository.Table.CountAsync(log => log.ProductId == productId);
        }

        /// <summary>
        /// Gets a log item by the log item identifier
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task<SquareLog?> GetByIdAsync(int id)
        {
            return await _logRepository.GetByIdAsync(id);
        }

        /// <summary>
        /// Deletes a log item
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task DeleteAsync(SquareLog logItem)
        {
            await _logRepository.DeleteAsync(logItem);
        }

        /// <summary>
        /// Deletes log items by identifiers
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task DeleteAsync(int[] ids)
        {
            await _logRepository.DeleteAsync(log => ids.Contains(log.Id));
        }

        /// <summary>
        /// Deletes log items created before the given date
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task<int> DeleteOlderThanAsync(DateTime createdBeforeUtc)
        {
            return await _logRepository.DeleteAsync(log => log.CreatedOnUtc < createdBeforeUtc);
        }

        /// <summary>
        /// Clears the Square log
        /// </summary>
        /// <returns>A task that represents the asynchronous operation</returns>
        public virtual async Task ClearAsync()
        {
            await _logRepository.TruncateAsync();
        }

        #endregion
    }
}
