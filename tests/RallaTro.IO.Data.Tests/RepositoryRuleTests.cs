/*
 * Checks repository behaviour shared across the data layer: the language repository's read cache
 * and how it handles failed reads, and the settings repository's filters, paging and counts. The
 * cache tests change rows with plain SQL that the cache never hears about, so a stale value proves
 * a cache hit and a fresh one proves a table read. The filter tests derive every expected list
 * from four settings that are seeded once per fixture.
 */
using System.Net;
using System.Net.Sockets;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Enums;
using RallaTro.IO.Data.Example;
using RallaTro.IO.Data.Repositories;
using RallaTro.Stubs.SqlServer;

namespace RallaTro.IO.Data.Tests;

public class CacheTests(DataFixture fixture) : IClassFixture<DataFixture>
{
    private readonly LanguageRepository _languages = fixture.Get<LanguageRepository>();

    private LanguageDataModel Add(string culture)
    {
        var language = new LanguageDataModel { Culture = culture, Name = "stored" };
        _languages.Create(language);
        return language;
    }

    /// <summary>
    /// The UPDATE runs as plain SQL through RunSql, so no cache entry is cleared, and later reads
    /// show whether they hit the cache or the table.
    /// </summary>
    private void ChangeBehindTheCache(Guid id, string name) =>
        _languages.RunSql(c => c.Execute("UPDATE Languages SET Name = @Name WHERE Id = @Id", new { Name = name, Id = id }));

    [Fact]
    public void ReadsComeFromTheCacheAsCopiesAndTheFiguresFollowIt()
    {
        var language = Add("cached");
        // Creating a row leaves nothing cached, so the count starts at zero.
        Assert.Equal(0, _languages.GetCacheCount());

        _languages.GetById(language.Id)!.Name = "changed by the caller";
        Assert.Equal(1, _languages.GetCacheCount());
        var size = _languages.GetCacheSize();
        Assert.True(size > 0);
        _languages.GetById(language.Id).Name = "changed by the caller";
        ChangeBehindTheCache(language.Id, "changed in the table");
        // The table now holds a new name, yet the cached "stored" comes back. That is a cache hit,
        // and it also shows that the edits to returned objects never reached the cached entry.
        Assert.Equal("stored", _languages.GetById(language.Id).Name);

        // GetAll keeps its own cache entry, so its first call reads the table and sees the SQL
        // change, and the entry count rises from 1 to 2.
        _languages.GetAll().Single(l => l.Id == language.Id).Name = "changed by the caller";
        Assert.Equal("changed in the table", _languages.GetAll().Single(l => l.Id == language.Id).Name);
        Assert.Equal(2, _languages.GetCacheCount());
        Assert.True(_languages.GetCacheSize() > size);
        // Emptying the cache resets both figures to zero, so the next GetById reads the table.
        Assert.True(_languages.InitCache(false));
        Assert.Equal((0, 0), (_languages.GetCacheCount(), _languages.GetCacheSize()));
        Assert.Equal("changed in the table", _languages.GetById(language.Id).Name);
    }

    [Fact]
    public void EveryWriteMakesTheNextReadShowTheChange()
    {
        var language = Add("written");
        _languages.GetById(language.Id);
        ChangeBehindTheCache(language.Id, "behind");
        // The read above cached the row, so only clearing its entry lets the SQL change show.
        Assert.True(_languages.ClearCacheById(language.Id));
        Assert.Equal("behind", _languages.GetById(language.Id).Name);

        language.Name = "updated";
        Assert.True(_languages.Update(language));
        Assert.Equal("updated", _languages.GetById(language.Id).Name);

        // Create and Delete must drop the cached GetAll result, or these counts would not move.
        var count = _languages.GetAll().Count();
        var other = Add("other");
        Assert.Equal(count + 1, _languages.GetAll().Count());
        Assert.True(_languages.Delete(other.Id));
        Assert.Equal(count, _languages.GetAll().Count());

        Assert.Single(_languages.Get(new { Culture = "written" }));
        // The cast picks the object overload, which deletes by the Culture filter rather than by
        // id.
        Assert.True(_languages.Delete((object)new { Culture = "written" }));
        Assert.Empty(_languages.Get(new { Culture = "written" }));

        Add("truncated");
        Assert.NotEmpty(_languages.GetAll());
        Assert.True(_languages.Truncate());
        Assert.Empty(_languages.GetAll());
    }

    [Fact]
    public void AReadThatFailsIsNotCached()
    {
        var language = Add("reachable");
        // Binding to port 0 makes the system assign a free port, and stopping the listener leaves
        // nothing listening there for the host built below.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var host = DataHost.Build($"Server=127.0.0.1,{port};Database=RallaTro;User Id=sa;Password=x;Encrypt=False;Pooling=False;Connect Timeout=1",
            new MediaCacheFolder(fixture.MediaFolder), logging => { });
        var languages = host.GetRequiredService<LanguageRepository>();

        // With no server, the reads give null and zero instead of throwing.
        Assert.Null(languages.GetByCulture("reachable"));
        Assert.Equal(0, languages.Count());
        // Once a server answers on that port with the fixture's database file, the same repository
        // finds the row, so the failed results were not cached.
        using var server = new SqlServerStandIn(fixture.DatabaseFile, port);
        Assert.Equal(language.Id, languages.GetByCulture("reachable")!.Id);
        Assert.True(languages.Count() > 0);
    }
}

public class FilterAndPagingTests(DataFixture fixture) : IClassFixture<DataFixture>
{
    private readonly SettingsRepository _settings = Seed(fixture.Get<SettingsRepository>());

    /// <summary>
    /// This runs for each test instance but inserts only into an empty table, giving alpha x
    /// public, beta y private, gamma x public and alphabet z private.
    /// </summary>
    private static SettingsRepository Seed(SettingsRepository settings)
    {
        if (settings.Count() == 0)
        {
            foreach (var (name, value, isPublic) in new[] { ("alpha", "x", true), ("beta", "y", false), ("gamma", "x", true), ("alphabet", "z", false) })
            {
                settings.Create(new SettingsDataModel { Name = name, Value = value, IsPublic = isPublic });
            }
        }
        return settings;
    }

    private static string[] Names(IEnumerable<SettingsDataModel?> settings) => settings.Select(s => s!.Name).Order().ToArray();

    [Fact]
    public void PropertiesChainWithAndOrAndPercentTurnsIntoLike()
    {
        // Properties are joined with AND by default, so Value x and public gives alpha and gamma.
        Assert.Equal(["alpha", "gamma"], Names(_settings.Get(new { Value = "x", IsPublic = true })));
        Assert.Equal(["alpha"], Names(_settings.Get(new { Value = "x", Name = "alpha" })));
        Assert.Equal(["alphabet", "beta"], Names(_settings.Get(new { Name = "beta", Value = "z" }, ChainingEnum.OR)));
        // A % turns the comparison into LIKE, so alpha% also matches alphabet, while %a further
        // down matches only names ending in a.
        Assert.Equal(["alpha", "alphabet"], Names(_settings.Get(new { Name = "alpha%" })));
        Assert.Equal(["alpha", "beta", "gamma"], Names(_settings.GetAll([], new { Name = "%a" }, amount: -1)));
        Assert.Equal(["alpha", "beta", "gamma"], Names(_settings.GetAll([], new { Name = "beta", IsPublic = true }, ChainingEnum.OR, amount: -1)));
    }

    [Fact]
    public void PagesFollowTheirOrderColumnAndDirection()
    {
        // Ordered by name the rows are alpha, alphabet, beta, gamma, so skipping one and taking
        // two gives alphabet and beta.
        Assert.Equal(["alphabet", "beta"], _settings.GetAll([], null, start: 1, amount: 2, orderByColumn: "Name").Select(s => s.Name));
        Assert.Equal(["gamma", "beta"], _settings.GetAll([], null, start: 0, amount: 2, orderByColumn: "Name", orderByDescending: true).Select(s => s.Name));
        Assert.Equal(["gamma"], _settings.Get(new { Value = "x" }, begin: 1, amount: 1, orderByColumn: "Name").Select(s => s.Name));
        Assert.Equal(["beta", "alphabet", "alpha"], _settings.GetAll(orderByColumn: "Name", orderByDescending: true).Skip(1).Select(s => s.Name));
        Assert.Equal(["alpha", "gamma"], _settings.GetPaged(new { IsPublic = true }).Select(s => s.Name));

        // Selecting only the Name column leaves Value unread, so it comes back null.
        var named = Assert.Single(_settings.GetAll(["Name"], new { Name = "beta" }));
        Assert.Equal("beta", named.Name);
        Assert.Null(named.Value);
    }

    [Fact]
    public void CountWithAndWithoutAFilter()
    {
        Assert.Equal(4, _settings.Count());
        Assert.Equal(2, _settings.Count(new { Value = "x" }));
        Assert.Equal(2, _settings.Count(new { Name = "alpha%" }));
        // beta matches by name OR alpha and gamma match by Value x, which makes three.
        Assert.Equal(3, _settings.Count(new { Name = "beta", Value = "x" }, ChainingEnum.OR));
    }
}
