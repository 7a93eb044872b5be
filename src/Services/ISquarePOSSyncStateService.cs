/*
 * Contract for typed, named values per store; storeId defaults to 0, reads take a fallback.
 */
namespace MelveVo.Plugin.Misc.SquarePOSSync.Services;

public interface ISquarePOSSyncStateService
{
    Task<T> GetAsync<T>(string name, T defaultValue = default!, int storeId = 0);

    Task SetAsync<T>(string name, T value, int storeId = 0);
}
