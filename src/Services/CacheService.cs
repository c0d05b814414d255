/*
 * Reports and clears caches. Each service that implements IDataRepository<> is found through
 * reflection and becomes a "Database" entry; its size and count come from calling its GetCacheSize
 * and GetCacheCount methods by name. One "File System" entry is added for the media resize
 * service. Lookup, grouping and clearing all rebuild this list on each call, which queries every
 * repository again. Clearing calls the chosen entry's InitCache(true) by name. The size helpers
 * estimate bytes from JSON text length.
 */
using Microsoft.Extensions.Logging;
using RallaTro.Common.Abstractions;
using RallaTro.IO.Data.Cache;
using RallaTro.IO.Data.Repositories;
using RallaTro.IO.Data.Services;
using RallaTro.IO.Reflection.Services;
using System.Text.Json;

namespace RallaTro.IO.Data.Services;

public class CacheService
{
    private ReflectionService _reflectionService;
    private IMediaResizeService _mediaResizeService;
    private ILogger<CacheService> _logger;

    public CacheService(ReflectionService reflectionService, ILogger<CacheService> logger, IMediaResizeService mediaResizeService)
    {
        _reflectionService = reflectionService;
        _logger = logger;
        _mediaResizeService = mediaResizeService;
    }

    public CacheModel GetCache(string cacheName)
    {
        // Matching is exact and case-sensitive. For a repository the name is its runtime type
        // name, for example "ApiKeyRepository". An unknown name yields null.
        return GetAllDatabaseCaches().Concat([this.GetMediaCache()]).FirstOrDefault(s => s.Name.Equals(cacheName));
    }

    public IEnumerable<CacheModel> GetAllDatabaseCaches()
    {
        return this._reflectionService
            .GetAllServicesImplementingInterfaceAdvanced(typeof(IDataRepository<>))
            .Select(s =>
            {
                // The (long) casts unbox the reflected results, so GetCacheSize and GetCacheCount
                // must return a long. An int or null result would throw here.
                return new CacheModel()
                {
                    Name = s.GetType().Name ?? "",
                    Category = "Database",
                    SortOrder = 0,
                    Cache = s,
                    Size = (long)_reflectionService.GetMethodeResponse(s, "GetCacheSize"),
                    Count = (long)_reflectionService.GetMethodeResponse(s, "GetCacheCount")
                };
            })
            .OrderBy(s => s.SortOrder);
    }

    public CacheModel GetMediaCache()
    {
        return new CacheModel()
        {
            Name = "Media",
            Category = "File System",
            SortOrder = 0,
            Cache = _mediaResizeService,
            Size = _mediaResizeService.GetSize(),
            Count = _mediaResizeService.GetCount()
        };
    }

    /// <summary>
    /// Keys are "Database" and "File System", in first-seen order. "Database" is present only when
    /// at least one repository is found.
    /// </summary>
    public Dictionary<string, List<CacheModel>> GetGroupedAllCaches()
    {
        return GetAllDatabaseCaches().Concat([this.GetMediaCache()])
            .GroupBy(s => s.Category)
            .ToDictionary(x => x.Key, x => x.ToList());
    }

    public bool Clear(string cacheName)
    {
        var cache = this.GetCache(cacheName);
        // An unknown name passes a null target. The (bool) cast then needs a boxed bool back, and
        // a null result would throw on unboxing.
        return (bool)_reflectionService.GetMethodeResponse(cache?.Cache, "InitCache", new object[] { true });
    }

    /// <summary>
    /// Null items add nothing; every other item adds its GetObjectSize estimate.
    /// </summary>
    public long GetSizeOfEnumerable<T>(IEnumerable<T> enumerable)
    {
        long size = 0;
        foreach (var item in enumerable)
        {
            if (item == null)
            {
                continue;
            }

            size += this.GetObjectSize(item);
        }

        return size;
    }

    public long GetObjectSize<T>(T obj)
    {
        if (obj == null)
        {
            return 0;
        }

        // Counts two bytes per UTF-16 character of the serialized text. For example, new { A = 1 }
        // serializes to {"A":1}, which is 7 characters, so the result is 14.
        return JsonSerializer.Serialize(obj).Length * 2;
    }
}
