// Stand-in for the maker's cache library, which can't be had here: keeps values in the
// program's IMemoryCache.
using Microsoft.Extensions.Caching.Memory;

namespace GALREVAN.Framework.Cache
{
    public interface ICacheService
    {
        Task Set<T>(string key, T value);
        Task<T?> Get<T>(string key);
    }

    public class MemoryCacheService(IMemoryCache memoryCache) : ICacheService
    {
        public Task Set<T>(string key, T value)
        {
            memoryCache.Set(key, value);
            return Task.CompletedTask;
        }

        public Task<T?> Get<T>(string key)
        {
            return Task.FromResult(memoryCache.Get<T>(key));
        }
    }
}
