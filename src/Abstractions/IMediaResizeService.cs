namespace RallaTro.Common.Abstractions;

/// <summary>
/// The host application's cache of resized media, handed in by the host; CacheService lists its
/// figures.
/// </summary>
public interface IMediaResizeService
{
    long GetSize();

    long GetCount();
}
