/*
 * Enums for sync status, log filtering, price ownership and stock direction. Values are explicit
 * and gapped, so renumbering changes what any saved integer means.
 */
namespace MelveVo.Plugin.Misc.SquarePOSSync.Domain;

public enum InitialSyncStatus
{
    None = 0,
    ExportQueued = 10,
    ImportQueued = 20,
    Running = 30,
    /// <summary>
    /// At 35 it sits between Running and Done, so a numeric comparison still places it after
    /// Running.
    /// </summary>
    Retrying = 35,
    Done = 40,
    Failed = 50
}

public enum IntegrationLogMode
{
    All = 0,
    WarningsAndErrors = 10,
    ErrorsOnly = 20,
    Summary = 30
}

public enum PriceMaster
{
    NopCommerce = 0,
    Square = 10,
    None = 20
}

public enum SquareLogLevel
{
    Information = 5,
    Success = 10,
    Warning = 20,
    Error = 30
}

public enum SquareLogType
{
    Connection = 10,
    InitialSync = 20,
    Stock = 30,
    Price = 40,
    Webhook = 50,
    Maintenance = 60,
    Warning = 70,
    ProductSynchronization = 80,
    Sync = 90
}

public enum StockChangeType
{
    Adjustment = 0,
    PhysicalCount = 10
}

public enum StockSyncMode
{
    Disabled = 0,
    BothWays = 10,
    NopToSquare = 20,
    SquareToNop = 30
}
