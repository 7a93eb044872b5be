using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.SquarePOSSync.Logger;

/// <summary>
/// Represents the text file code to log query and data information.
/// </summary>
public class ZENDATRALogger
{
    #region Fields

    private const long MaxLogFileSize = 10 * 1024 * 1024; // 10 MB, then the current file rolls over to .old
    private readonly bool _showDebugInfo;
    private static string _logFilePath;
    private static readonly SemaphoreSlim _lock = new(1, 1);

    #endregion

    #region Ctor

    /// <summary>
    /// Initializes a new instance of the logger.
    /// </summary>
    /// <param name="showDebugInfo">Whether messages are written to the log file.</param>
    public ZENDATRALogger(bool showDebugInfo = false)
    {
        _showDebugInfo = showDebugInfo;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Gets the active log file path, resolving the location on first use. The folder is
    /// the plugin's <see cref="PluginLog.SystemName"/> with the
    /// leading company prefix removed.
    /// </summary>
    /// <returns>The absolute log file path.</returns>
    private static string ResolveLogFilePath()
    {
        if (_logFilePath == null)
        {
            var pluginFolder = PluginLog.SystemName.Replace("MelveVo.", string.Empty);
            if (pluginFolder.Length == 0)
            {
                pluginFolder = "Plugin";
            }

            _logFilePath = EngineContext.Current.Resolve<INopFileProvider>()
                .MapPath($"~/App_Data/{pluginFolder}/q.log");
        }

        return _logFilePath;
    }

    private static string GetArchiveFilePath()
    {
        return Path.ChangeExtension(ResolveLogFilePath(), "old");
    }

    #endregion

    #region Methods

    /// <summary>
    /// Asynchronously logs a message to the active log file.
    /// No-ops unless debug logging was enabled when the logger was constructed.
    /// Every write is wrapped in a try-catch that swallows the exception silently.
    /// </summary>
    /// <param name="message">The message to log.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    public async Task LogMessageAsync(string message)
    {
        try
        {
            // Check if debug logging is enabled
            if (!_showDebugInfo)
                return;

            // Build the message with timestamp
            message = $"{DateTime.Now.ToString(NopLogger.LOGGER_DATETIME_FORMAT)}{Environment.NewLine}{message}";

            await _lock.WaitAsync();
            try
            {
                var logInfo = new FileInfo(ResolveLogFilePath());
                if (logInfo.Exists && logInfo.Length > MaxLogFileSize)
                {
                    File.Move(logInfo.FullName, GetArchiveFilePath(), true);
                }

                Directory.CreateDirectory(logInfo.DirectoryName);
                using var fileStream = new FileStream(logInfo.FullName, FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);
                using var streamWriter = new StreamWriter(fileStream);
                await streamWriter.WriteLineAsync(message);
            }
            finally
            {
                _lock.Release();
            }
        }
        catch
        {
            // Silently swallow any logging errors - never crash the main code
        }
    }

    /// <summary>
    /// Clears the active log file and the rolled-over archive.
    /// Returns an empty string on success, or the exception message on failure.
    /// </summary>
    /// <returns>Empty string on success, exception message on failure.</returns>
    public async Task<string> ClearLogFileAsync()
    {
        await _lock.WaitAsync();
        try
        {
            var logFilePath = ResolveLogFilePath();
            var archiveFilePath = GetArchiveFilePath();

            if (File.Exists(logFilePath))
                File.Delete(logFilePath);

            if (File.Exists(archiveFilePath))
                File.Delete(archiveFilePath);

            return string.Empty;
        }
        catch (Exception ex)
        {
            //return a message
            return ex.Message;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns just the file name (no path) of the current log file.
    /// </summary>
    /// <returns>The log file name.</returns>
    public string GetFileName()
    {
        return Path.GetFileName(ResolveLogFilePath());
    }

    /// <summary>
    /// Returns the full file system path of the current log file.
    /// </summary>
    /// <returns>The absolute log file path.</returns>
    public string GetLogFilePath()
    {
        return ResolveLogFilePath();
    }

    /// <summary>
    /// Reads the entire log file into a byte array for download.
    /// Returns null bytes and empty string if the file doesn't exist.
    /// Returns null bytes and the error message on failure.
    /// </summary>
    /// <returns>A tuple containing the file bytes and an error message (empty on success).</returns>
    public async Task<(byte[] FileBytes, string ErrorMessage)> ReadAllBytesAsync()
    {
        await _lock.WaitAsync();
        try
        {
            var path = ResolveLogFilePath();
            if (!File.Exists(path))
                return (null, string.Empty);

            using var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var memoryStream = new MemoryStream();
            await fileStream.CopyToAsync(memoryStream);
            return (memoryStream.ToArray(), string.Empty);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
        finally
        {
            _lock.Release();
        }
    }

    #endregion
}
