/*
 * Checks that CacheService lists one database cache per repository and one media cache read from
 * the host's media folder. It checks that Clear empties only the cache it names. Repository caches
 * stay empty on writes and fill on reads; their Size must equal the service's own size measures of
 * what was read.
 */
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Example;
using RallaTro.IO.Data.Repositories;
using RallaTro.IO.Data.Services;

namespace RallaTro.IO.Data.Tests;

public class CacheServiceTests(DataFixture fixture) : IClassFixture<DataFixture>
{
    private readonly CacheService _caches = fixture.Get<CacheService>();

    /// <summary>
    /// Both sides are sorted, so the checks do not depend on listing order.
    /// </summary>
    private static IEnumerable<string> RepositoryNames => DataHost.RepositoriesInForeignKeyOrder.Select(t => t.Name).Order();

    [Fact]
    public void RepositoriesAreListedWithSizeAndCountAndClearEmptiesOne()
    {
        Assert.Equal(RepositoryNames, _caches.GetAllDatabaseCaches().Select(c => c.Name).Order());

        var settings = fixture.Get<SettingsRepository>();
        var first = new SettingsDataModel { Name = "CacheA", Value = "1", IsPublic = true };
        Assert.True(settings.Create(first));
        Assert.True(settings.Create(new SettingsDataModel { Name = "CacheB", Value = "2" }));
        var cache = _caches.GetCache("SettingsRepository")!;
        // Two Create calls leave the settings cache at count 0 and size 0; writes do not fill it.
        Assert.Equal((0L, 0L), (cache.Count, cache.Size));

        var all = settings.GetAll().ToList();
        var one = settings.GetById(first.Id)!;
        cache = _caches.GetCache("SettingsRepository")!;
        Assert.Same(settings, cache.Cache);
        Assert.Equal(("Database", 2L), (cache.Category, cache.Count));
        Assert.True(cache.Size > 0);
        // The GetAll result and the GetById result make the two entries, and Size is the sum of
        // their measured sizes.
        Assert.Equal(_caches.GetSizeOfEnumerable(all) + _caches.GetObjectSize(one), cache.Size);

        var languages = fixture.Get<LanguageRepository>();
        languages.Count();
        Assert.True(_caches.Clear("SettingsRepository"));
        cache = _caches.GetCache("SettingsRepository")!;
        Assert.Equal((0L, 0L), (cache.Count, cache.Size));
        Assert.Equal(1L, _caches.GetCache("LanguageRepository")!.Count);
    }

    [Fact]
    public void Cache_MediaComesFromTheHostFolderAndCachesGroupByCategory()
    {
        // Two files of 300 and 200 bytes give the media cache a count of 2 and a size of 500.
        File.WriteAllBytes(Path.Combine(fixture.MediaFolder, "a_100x100.jpg"), new byte[300]);
        File.WriteAllBytes(Path.Combine(fixture.MediaFolder, "b_50x50.jpg"), new byte[200]);

        var media = _caches.GetCache("Media")!;
        Assert.Equal(("File System", 2L, 500L), (media.Category, media.Count, media.Size));
        var grouped = _caches.GetGroupedAllCaches();
        Assert.Equal(["Database", "File System"], grouped.Keys.Order());
        Assert.Equal(["Media"], grouped["File System"].Select(c => c.Name));
        Assert.Equal(RepositoryNames, grouped["Database"].Select(c => c.Name).Order());

        Assert.True(_caches.Clear("Media"));
        // Clearing Media deletes the files from the folder, so a new media cache read then reports
        // zero.
        Assert.Empty(Directory.EnumerateFiles(fixture.MediaFolder));
        media = _caches.GetMediaCache();
        Assert.Equal((0L, 0L), (media.Count, media.Size));
    }
}
