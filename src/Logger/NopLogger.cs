namespace MelveVo.Plugin.Misc.SquarePOSSync.Logger;

/// <summary>
/// Represents the formats of the text file log.
/// </summary>
public static class NopLogger
{
    /// <summary>
    /// Gets the format of the time stamp written before each message.
    /// </summary>
    public const string LOGGER_DATETIME_FORMAT = "yyyy-MM-dd HH:mm:ss.fff";
}
