using RallaTro.Common.Abstractions;

namespace RallaTro.IO.Data.Example;

/// <summary>
/// The host's media resize cache: the resized files in one folder.
/// </summary>
public class MediaCacheFolder : IMediaResizeService
{
    private readonly DirectoryInfo _folder;

    public MediaCacheFolder(string path)
    {
        _folder = Directory.CreateDirectory(path);
    }

    public long GetSize() => _folder.EnumerateFiles().Sum(f => f.Length);

    public long GetCount() => _folder.EnumerateFiles().LongCount();

    /// <summary>
    /// Empties the folder; CacheService.Clear("Media") calls this by name.
    /// </summary>
    public bool InitCache(bool log)
    {
        foreach (var file in _folder.EnumerateFiles())
        {
            file.Delete();
        }
        return true;
    }
}
