/*
 * Describes one cache entry by name, category, sort order, size and count, and keeps the cached
 * object itself out of JSON output.
 */
using System.Text.Json.Serialization;

namespace RallaTro.IO.Data.Cache;

public class CacheModel
{
    public string Name { get; set; } = null!;
    public string Category { get; set; } = null!;
    public int SortOrder { get; set; }
    public long Size { get; set; }
    public long Count { get; set; }

    [JsonIgnore]
    public object Cache { get; set; } = null!;
}
