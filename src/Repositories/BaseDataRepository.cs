/*
 * Provides a generic SQL Server repository on Dapper. It builds SELECT, COUNT, DELETE and TRUNCATE
 * statements from TableName, from anonymous parameter objects whose properties become WHERE terms,
 * and from paging and ordering options. Each read is cached in a per-instance MemoryCache under a
 * key built from the call's arguments. Every database call opens a fresh connection inside
 * ExecuteSql or RunSql, which log and swallow exceptions. Reads cache only after a successful
 * query and hand out clones. A dictionary from row Id to cache keys lets Delete, Update and
 * ClearCacheById evict results holding a given row, while Create, Truncate and InitCache drop the
 * whole cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Enums;
using Microsoft.Extensions.Caching.Memory;
using RallaTro.IO.Data.Extensions;
using RallaTro.IO.Data.Services;

namespace RallaTro.IO.Data.Repositories;
/// <summary>
/// T must derive from BaseDataModel, which supplies the Id used by the eviction mapping and the
/// Clone used to copy results out of the cache.
/// </summary>
public abstract class BaseDataRepository<T> where T : BaseDataModel
{
    /// <summary>
    /// This value is concatenated into the SQL as it stands, without QuoteIdentifier, so it must
    /// hold a valid table name before any query runs.
    /// </summary>
    public string TableName { get; set; }
    private readonly string _connectionString;
    /// <summary>
    /// This is a static field of a generic class, so it is one lock per closed type T. Every
    /// repository of the same T shares it, although each one has its own mapping and cache.
    /// </summary>
    private static object _cacheKeyMappingLock =new object();
    /// <summary>
    /// InitMemoryCache replaces this whole object, and the constructor creates the first one, so it
    /// is non-null after construction.
    /// </summary>
    private IMemoryCache? _memoryCache;
    private CacheService? _cacheService;
    private ILogger<BaseDataRepository<T>> _logger;

    /// <summary>
    /// Maps a row Id to the cache keys of every cached GetAll, Get or GetSingle result containing
    /// that row. Guid.Empty collects keys of empty or null results. The inner lists are plain List
    /// instances, so every change to them happens under _cacheKeyMappingLock. Count keys are never
    /// recorded here.
    /// </summary>
    private ConcurrentDictionary<Guid, List<string>> _cacheKeyMapping = new ConcurrentDictionary<Guid, List<string>>();
    public BaseDataRepository(IConfiguration configuration, IServiceProvider serviceProvider)
    {
        // Both services are resolved without null checks. Error logging and cache writes later
        // call them directly, so they must be registered.
        _logger = serviceProvider.GetService(typeof(ILogger<BaseDataRepository<T>>)) as ILogger<BaseDataRepository<T>>;
        _cacheService = serviceProvider.GetService(typeof(CacheService)) as CacheService;
        _connectionString = configuration.GetConnectionString("Master");
        // Creates the first MemoryCache; without this call _memoryCache would be null on the first
        // read.
        InitCache(false);
    }
    /// <summary>
    /// Exceptions are logged and swallowed, so callers see only the default value their lambda left
    /// unchanged: an empty list, null, 0 or false. Returns false then, and the reads hand out that
    /// default without caching it.
    /// </summary>
    private bool ExecuteSql(Action<SqlConnection> func)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            func.Invoke(connection);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message + " " + ex.StackTrace);
            return false;
        }
    }
    
    /// <summary>
    /// Brackets a column name for SQL Server and doubles any closing bracket inside it, e.g. "a]b"
    /// becomes "[a]]b]".
    /// </summary>
    private static string QuoteIdentifier(string name)
    {
        return "[" + name.Replace("]", "]]") + "]";
    }

    /// <summary>
    /// A public counterpart of ExecuteSql that reports nothing: a failure is only logged.
    /// </summary>
    public void RunSql(Action<SqlConnection> func)
    {
        try
        {
            using var connection = new SqlConnection(_connectionString);
            func.Invoke(connection);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message + " " + ex.StackTrace);
        }
    }

    /// <summary>
    /// The whole cache is cleared even when the insert failed, since a new row may belong in any
    /// cached filter, count or empty result. Passing false skips this, so a batch can call
    /// InitCache once at the end.
    /// </summary>
    public void Create(string sql, T t, bool reInitCache = true)
    {
        ExecuteSql(connection =>
        {
            connection.Execute(sql, t);
        });
        if (reInitCache)
        {
            InitCache(false);
        }
    }

    public IEnumerable<T> GetAll(List<string> columns, object parameters = null,ChainingEnum chaining = ChainingEnum.AND, int start = 0, int amount = 10,string orderByColumn = "Id", bool orderByDescending = false)
    {
        // With parameters new { Name = "x" }, columns null and the defaults, the key is
        // GetAll-{"Name":"x"}--AND-0-10-Id-False.
        var cacheKey = $"GetAll-{JsonSerializer.Serialize(parameters)}-{string.Join('-', columns ?? new List<string>())}-{chaining}-{start}-{amount}-{orderByColumn}-{orderByDescending}";
        // A cached null is returned as null. Otherwise each entry is cloned, so callers cannot
        // change the cached objects.
        if (_memoryCache.TryGetValueSafe<IEnumerable<T>>(cacheKey, out var cacheValue))
        {
            if (cacheValue == null)
            {
                return null;
            }
            return cacheValue.Select(c => (T)c.Clone());
        }
        var entries = new List<T>().AsEnumerable();
        string whereString ="";
        if (parameters != null) {
            // Property values go through ToString only to detect '%'; a null property value counts
            // as "". The values themselves are bound as Dapper parameters.
            var propertyNames = parameters.GetType().GetProperties().Select(p => new KeyValuePair<string,string>(p.Name, p.GetValue(parameters)?.ToString() ?? ""));
            // A value holding '%' turns its term into LIKE. Example: new { Name = "Jo%", Age = 3 }
            // with AND gives "Name LIKE @Name AND Age = @Age". Property names are not quoted.
            var whereClause = propertyNames.Select(n => n.Value.Contains('%') ? n.Key + " LIKE @" + n.Key : n.Key + " = @" + n.Key);
            if(whereClause.Any()){
                whereString = " WHERE " + string.Join(" " + chaining + " ", whereClause);
            }
            
        }
        var offset = "";
        var orderBy = "";
        // SQL Server allows OFFSET/FETCH only after ORDER BY, so the paging branch always orders.
        // With start 20 and amount 10 it appends " ORDER BY [Id] ASC OFFSET 20 ROWS FETCH NEXT 10
        // ROWS ONLY". An amount of -1 means no paging, only ordering; orderByColumn must be
        // non-null when paging.
        if (amount > -1)
        {
            offset = offset + " ORDER BY "+QuoteIdentifier(orderByColumn)+" "+(orderByDescending ? "DESC" : "ASC")+" OFFSET " + start.ToString()+" ROWS FETCH NEXT " + amount.ToString() + " ROWS ONLY";
        } else if (!string.IsNullOrEmpty(orderByColumn)) {
            orderBy = " ORDER BY "+QuoteIdentifier(orderByColumn)+" "+(orderByDescending ? "DESC" : "ASC");
        }
        string selectColumns = "*";
        if (columns != null && columns.Any()) {
            selectColumns = string.Join(", ", columns.Select(QuoteIdentifier));
        }
        // Dapper's Query buffers rows by default, so entries is a complete list before the
        // connection is disposed.
        var queried = ExecuteSql(connection =>
        {
            entries = connection.Query<T>("SELECT "+ selectColumns + " FROM " + TableName + whereString + orderBy + offset, parameters);
        });
        // On failure the empty list is returned and nothing is cached.
        if (!queried)
        {
            return entries;
        }
        // Cache write and mapping update sit under one lock, so eviction code holding the lock
        // never sees a cached result whose ids are not yet mapped.
        lock (_cacheKeyMappingLock) {
            if (entries != null && entries.Any())
            {
                // Because InitMemoryCache sets a SizeLimit, MemoryCache requires a Size on every
                // entry; that is why even empty results below pass Size 0.
                _memoryCache.SetSafe(cacheKey, entries, new MemoryCacheEntryOptions()
                {
                    Size = _cacheService.GetSizeOfEnumerable(entries)
                });
                foreach(var entry in entries) {
                    if(_cacheKeyMapping.TryGetValue(entry.Id,out var keys)) {
                        keys.Add(cacheKey);
                        _cacheKeyMapping[entry.Id] = keys;
                    } else {
                        _cacheKeyMapping[entry.Id] = [cacheKey];
                    }
                }
            }
            else
            {
                // Empty results are cached too and filed under Guid.Empty, since they hold no row
                // id to evict them by.
                _memoryCache.SetSafe(cacheKey, entries, new MemoryCacheEntryOptions()
                {
                    Size = 0
                });
                if(_cacheKeyMapping.TryGetValue(Guid.Empty,out var keys)) {
                    _cacheKeyMapping[Guid.Empty].Add(cacheKey);
                } else {
                    _cacheKeyMapping[Guid.Empty] = [cacheKey];
                }
            }
        }
        // Select is lazy, so each enumeration of the returned sequence makes fresh clones.
        return entries.Select(c => (T)c.Clone());
    }
    
    /// <summary>
    /// Matches by equality only, joined with AND, with no LIKE handling. parameters must be
    /// non-null, since GetType is called on it outside ExecuteSql.
    /// </summary>
    public T GetSingle(object parameters, List<string> columns = null)
    {
        var cacheKey = $"GetSingle-" + JsonSerializer.Serialize(parameters) + "-" + string.Join('-', columns ?? new List<string>());
        if (_memoryCache.TryGetValueSafe<T>(cacheKey, out var cacheValue))
        {
            return (T)cacheValue?.Clone();
        }
        T entry= default;
        string selectColumns = "*";
        if (columns != null && columns.Any()) {
            selectColumns = string.Join(", ", columns.Select(QuoteIdentifier));
        }
        var propertyNames = parameters.GetType().GetProperties().Select(p => p.Name);
        var whereClause = propertyNames.Select(n => n+ " = @" + n);
        var queried = ExecuteSql(connection =>
        {
            // QueryFirstOrDefault yields the first matching row, or null when none match; a null
            // result is also cached below.
            entry = connection.QueryFirstOrDefault<T>("SELECT "+ selectColumns+" FROM " + TableName + " WHERE " + string.Join(" AND ", whereClause), parameters);
        });
        if (!queried)
        {
            return entry;
        }
        lock (_cacheKeyMappingLock) {
            if (entry != null)
            {
                _memoryCache.SetSafe(cacheKey, entry, new MemoryCacheEntryOptions()
                {
                    Size = _cacheService.GetObjectSize(entry)
                });
                if(_cacheKeyMapping.TryGetValue(entry.Id,out var keys)) {
                    keys.Add(cacheKey);
                    _cacheKeyMapping[entry.Id] = keys;
                } else {
                    _cacheKeyMapping[entry.Id] = [cacheKey];
                }
            }
            else
            {
                // A miss is cached as null under Guid.Empty, so repeated lookups of a missing row
                // stay off the database until the cache is cleared.
                _memoryCache.SetSafe(cacheKey, entry, new MemoryCacheEntryOptions()
                {
                    Size = 0
                });
                if(_cacheKeyMapping.TryGetValue(Guid.Empty,out var keys)) {
                    _cacheKeyMapping[Guid.Empty].Add(cacheKey);
                } else {
                    _cacheKeyMapping[Guid.Empty] = [cacheKey];
                }
            }
        }
        return (T)entry?.Clone();
    }
    
    /// <summary>
    /// Unlike the paged GetAll, amount defaults to -1, which returns every match. useCache false
    /// skips only the lookup; the fresh result is still stored, replacing the old entry.
    /// </summary>
    public IEnumerable<T> Get(object parameters, ChainingEnum chaining = ChainingEnum.AND, int begin = 0, int amount = -1, string orderByColumn = "Id", bool orderByDescending = false, bool useCache = true)
    {
        var cacheKey = $"Get-{JsonSerializer.Serialize(parameters)}-{chaining}-{begin}-{amount}-{orderByColumn}-{orderByDescending}";
        if (useCache && _memoryCache.TryGetValueSafe<IEnumerable<T>>(cacheKey, out var cacheValue))
        {
            if (cacheValue == null)
            {
                return null;
            }
            return cacheValue.Select(c => (T)c.Clone());
        }
        var entries = new List<T>().AsEnumerable();
        var propertyNames = parameters.GetType().GetProperties().Select(p => new KeyValuePair<string,string>(p.Name, p.GetValue(parameters)?.ToString() ?? ""));
        var whereClause = propertyNames.Select(n => n.Value.Contains('%') ? n.Key + " LIKE @" + n.Key : n.Key + " = @" + n.Key);
        var offset = "";
        var orderBy = "";
        if (amount > -1)
        {
            offset = $"{offset} ORDER BY {QuoteIdentifier(orderByColumn)} {(orderByDescending ? "DESC" : "ASC")} OFFSET " + begin.ToString() + " ROWS FETCH NEXT " + amount.ToString() + " ROWS ONLY";
        } else if (!string.IsNullOrEmpty(orderByColumn)) {
            orderBy = " ORDER BY "+QuoteIdentifier(orderByColumn)+" "+(orderByDescending ? "DESC" : "ASC");
        }
        var queried = ExecuteSql(connection =>
        {
            // Always selects every column, which is why the cache key carries no column list.
            entries = connection.Query<T>("SELECT * FROM " + TableName + " WHERE " + string.Join(" " + chaining + " ", whereClause) + orderBy + offset, parameters);
        });
        if (!queried)
        {
            return entries;
        }
        lock (_cacheKeyMappingLock) {
            if (entries != null && entries.Any())
            {
                _memoryCache.SetSafe(cacheKey, entries, new MemoryCacheEntryOptions()
                {
                    Size = _cacheService.GetSizeOfEnumerable(entries)
                });
                foreach(var entry in entries) {
                    if(_cacheKeyMapping.TryGetValue(entry.Id,out var keys)) {
                        _cacheKeyMapping[entry.Id].Add(cacheKey);
                    } else {
                        _cacheKeyMapping[entry.Id] = [cacheKey];
                    }
                }
            }
            else
            {
                _memoryCache.SetSafe(cacheKey, entries, new MemoryCacheEntryOptions()
                {
                    Size = 0
                });
                if(_cacheKeyMapping.TryGetValue(Guid.Empty,out var keys)) {
                    _cacheKeyMapping[Guid.Empty].Add(cacheKey);
                } else {
                    _cacheKeyMapping[Guid.Empty] = [cacheKey];
                }
            }
        }
        return entries.Select(c => (T)c.Clone());
    }
    /// <summary>
    /// Reads the table without a filter; the default empty orderByColumn leaves the rows unordered.
    /// </summary>
    public IEnumerable<T> GetAll(int begin = 0, int amount = -1, string orderByColumn = "", bool orderByDescending = false)
    {
        var cacheKey = $"GetAll-{begin}-{amount}-{orderByColumn}-{orderByDescending}";
        if (_memoryCache.TryGetValueSafe<IEnumerable<T>>(cacheKey, out var cacheValue))
        {
            if (cacheValue == null)
            {
                return null;
            }
            return cacheValue.Select(c => (T)c.Clone());
        }
        var entries = new List<T>().AsEnumerable();
        var offset = "";
        var orderBy = "";
        if (amount > -1)
        {
            offset = offset + $" OFFSET " + begin.ToString() + " ROWS FETCH NEXT " + amount.ToString() + " ROWS ONLY";
        }

        // orderBy is placed before offset in the query text. With begin 0, amount 5 and "Name" the
        // tail is " ORDER BY [Name] ASC OFFSET 0 ROWS FETCH NEXT 5 ROWS ONLY".
        if (!string.IsNullOrEmpty(orderByColumn))
        {
            orderBy = " ORDER BY "+QuoteIdentifier(orderByColumn)+" "+(orderByDescending ? "DESC" : "ASC");
        }
        var queried = ExecuteSql(connection =>
        {
            entries = connection.Query<T>("SELECT * FROM " + TableName + orderBy + offset);
        });
        if (!queried)
        {
            return entries;
        }
        // Unlike the other reads, an empty result here is cached but not filed under Guid.Empty.
        // Only replacing the memory cache drops it.
        if (entries != null && entries.Any())
        {
            _memoryCache.SetSafe(cacheKey, entries, new MemoryCacheEntryOptions()
            {
                Size = _cacheService.GetSizeOfEnumerable(entries)
            });
            lock (_cacheKeyMappingLock) {
                foreach(var entry in entries) {
                    if(_cacheKeyMapping.TryGetValue(entry.Id,out var keys)) {
                        keys.Add(cacheKey);
                        _cacheKeyMapping[entry.Id] = keys;
                    } else {
                        _cacheKeyMapping[entry.Id] = [cacheKey];
                    }
                }
            }
        }
        else
        {
            _memoryCache.SetSafe(cacheKey, entries, new MemoryCacheEntryOptions()
            {
                Size = 0
            });
        }
        return entries.Select(c => (T)c.Clone());
    }

    /// <summary>
    /// Counts are not in the id mapping; InitCache, InitMemoryCache (also run by both Deletes and
    /// Update), or useCache=false refreshes a cached count.
    /// </summary>
    public int Count(object parameters = null, ChainingEnum chaining = ChainingEnum.AND, bool useCache = true)
    {
        // Example key for no parameters: Count-null-AND.
        var cacheKey = $"Count-{JsonSerializer.Serialize(parameters)}-{chaining}";
        if (useCache && _memoryCache.TryGetValueSafe<int>(cacheKey, out var cacheValue))
        {
            return cacheValue;
        }
        int entries = 0;
        string whereString ="";
        if (parameters != null) {
            var propertyNames = parameters.GetType().GetProperties().Select(p => new KeyValuePair<string,string>(p.Name, p.GetValue(parameters)?.ToString() ?? ""));
            var whereClause = propertyNames.Select(n => n.Value.Contains('%') ? n.Key + " LIKE @" + n.Key : n.Key + " = @" + n.Key);
            if(whereClause.Any()){
                whereString = " WHERE " + string.Join(" " + chaining + " ", whereClause);
            }   
        }
        var queried = ExecuteSql(connection =>
        {
            entries = connection.QuerySingle<int>("SELECT COUNT(*) FROM " + TableName + whereString, parameters);
        });
        if (!queried)
        {
            return entries;
        }
        // Counts are cached but not mapped; see the summary above.
        _memoryCache.SetSafe(cacheKey, entries, new MemoryCacheEntryOptions()
        {
            Size = _cacheService.GetObjectSize(entries)
        });
        return entries;
    }

    /// <summary>
    /// Success means exactly one row was deleted. Zero rows or a failure leave the cache untouched.
    /// </summary>
    public bool Delete(Guid id)
    {
        var success = false;
        ExecuteSql(connection =>
        {
            success = connection.Execute("DELETE FROM " + TableName + " WHERE Id = @Id", new { Id = id }) == 1;
        });
        if (success)
        {
            lock (_cacheKeyMappingLock) {
                if(_cacheKeyMapping.TryGetValue(id,out var keys)) {
                    foreach(var key in keys) {
                        _memoryCache.Remove(key);
                    }
                }
            }
            // The mapping entry for id is kept. After the replacement its keys name nothing, and
            // removing a missing key from MemoryCache does nothing.
            InitMemoryCache();
            
        }
        return success;
    }

    public bool Delete(object parameters)
    {
        // Deletes by equality on every property, joined with AND.
        var propertyNames = parameters.GetType().GetProperties().Select(p => p.Name);
        
        var whereClause = propertyNames.Select(n => n + " = @" + n);
        // Matching rows are read before the delete so their ids are known for eviction; after the
        // delete they could not be found. This read may be answered from cache.
        var entriesToDelete = Get(parameters);
        var success = ExecuteSql(connection =>
        {
            connection.Execute("DELETE FROM " + TableName + " WHERE " + string.Join(" AND ", whereClause), parameters);
        });
        // Eviction runs whether or not the delete succeeded; the lock is taken once per entry.
        foreach(var entry in entriesToDelete) {
            lock (_cacheKeyMappingLock) {
                if(_cacheKeyMapping.TryGetValue(entry.Id,out var keys)) {
                    foreach(var key in keys) {
                        _memoryCache.Remove(key);
                    }
                }
            }
        }
        // The whole memory cache is then replaced, as in Delete(Guid), so counts and empty results
        // that the mapping doesn't reach are dropped too. A delete that matched nothing still
        // returns true; only a failed one returns false.
        InitMemoryCache();
        return success;
    }

    /// <summary>
    /// Goes through GetSingle, so the cache key is GetSingle-{"Id":"&lt;id&gt;"}- and a missing row
    /// is cached as null.
    /// </summary>
    public T GetById(Guid id)
    {
        return GetSingle(new { Id = id});
    }
    /// <summary>
    /// Success requires the SQL to affect exactly one row. The keys mapped to id are evicted, then
    /// the whole memory cache is replaced, as in Delete(Guid), because the changed row may now
    /// enter filtered results and counts.
    /// </summary>
    public bool Update(Guid id, string sql, object parameters)
    {
        var success = false;
        ExecuteSql(connection =>
        {
            success = connection.Execute(sql, parameters) == 1;
        });
        if (success)
        {
            lock (_cacheKeyMappingLock) {
                if(_cacheKeyMapping.TryGetValue(id,out var keys)) {
                    foreach(var key in keys) {
                        // Removing only keys still present leaves the result unchanged, because
                        // InitMemoryCache runs right after.
                        if(_memoryCache.TryGetValue(key, out object value)) {
                            _memoryCache.Remove(key);
                        }
                    }
                }
            }
            InitMemoryCache();
        }
        return success;
    }

    public bool Truncate()
    {
        var success = false;
        ExecuteSql(connection =>
        {
            // Dapper's Execute returns ExecuteNonQuery's row count, which is -1 for statements
            // such as TRUNCATE that report none. Any other value counts as failure.
            success = connection.Execute("TRUNCATE TABLE " + TableName) == -1;
        });
        if (success)
        {
            // Truncating empties every result, so mapping and memory cache are cleared together.
            InitCache(false);
        }
        return success;
    }
    public string GetTableName()
    {
        return TableName;
    }

    /// <summary>
    /// Only builds the script and does not run it. The DROP runs only when dbo holds a user table
    /// ('U') of that name; TableName is not quoted here either.
    /// </summary>
    public string GetDeleteTableSql()
    {
        return $@"IF OBJECT_ID('dbo.{TableName}', 'U') IS NOT NULL
                DROP TABLE {TableName};";
    }

    
    /// <summary>
    /// Clears the mapping under the lock, then replaces the memory cache. Always returns true.
    /// </summary>
    public bool InitCache(bool log = true)
    {
        lock (_cacheKeyMappingLock) {
            _cacheKeyMapping.Clear();
        }
        InitMemoryCache(log);
        if (log)
        {
            _logger.LogInformation("Cleared Cache: " + GetType().Name);
        }

        return true;
    }
    /// <summary>
    /// Disposes the old cache and builds a new one, leaving _cacheKeyMapping as it is. A SizeLimit
    /// of long.MaxValue never evicts by size, but it makes Size mandatory on each entry.
    /// TrackStatistics is required for GetCurrentStatistics to return data.
    /// </summary>
    public bool InitMemoryCache(bool log = true)
    {
        if (_memoryCache != null)
        {
            _memoryCache.Dispose();
        }
        _memoryCache = new MemoryCache(new MemoryCacheOptions()
        {
            SizeLimit = long.MaxValue,
            TrackStatistics = true
        });
        return true;
    }
    /// <summary>
    /// Evicts by the mapping first, then by text. Any cached key whose text contains the id is also
    /// removed, and that key is then stripped from every mapping list.
    /// </summary>
    public bool ClearCacheById(Guid id)
    {
        lock (_cacheKeyMappingLock) {
            if(_cacheKeyMapping.TryGetValue(id,out var keys)) {
                foreach(var key in keys) {
                    try {
                        if(_memoryCache.TryGetValue(key, out object value)) {
                            _memoryCache.Remove(key);
                        }
                    } catch (Exception) {
                    }
                }
            }
            // Example: a GetById for a missing row is keyed GetSingle-{"Id":"<id>"}- but filed
            // under Guid.Empty, so only this text scan finds it.
            var stringListValues = _cacheKeyMapping.Values.Where(v => v != null).SelectMany(v => v).Where(vv => vv?.Contains(id.ToString()) ?? false).Distinct().ToList();
            var keysList  = _cacheKeyMapping.Keys.ToList();
            foreach(var cacheKey in stringListValues) {
                if(_memoryCache.TryGetValue(cacheKey, out var _)) {
                    _memoryCache.Remove(cacheKey);
                }
                // keysList is a snapshot taken before the loop, and each list is rebuilt as a new
                // List rather than edited in place.
                foreach(var key in keysList)
                {
                    _cacheKeyMapping[key] = _cacheKeyMapping[key].Where(v => v != cacheKey).ToList();
                }
            }
        }
        return true;
    }
    public long GetCacheSize()
    {
        // The sum of the Size values given when entries were stored, or 0 when no statistics are
        // available.
        return _memoryCache.GetCurrentStatistics()?.CurrentEstimatedSize ?? 0;
    }
    public long GetCacheCount()
    {
        // The number of live entries, counts and empty results included.
        return _memoryCache.GetCurrentStatistics()?.CurrentEntryCount ?? 0;
    }
    
}
