/*
 * Tests the settings repository against the fixture database. A public and a private setting may
 * share a name, and GetByName's flag reads them apart. The create, update, save and paging calls
 * must keep counts and ids consistent. Counts are measured relative to the starting total, because
 * the table may already hold rows.
 */
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Repositories;

namespace RallaTro.IO.Data.Tests;

public class SettingsTests(DataFixture fixture) : IClassFixture<DataFixture>
{
    private readonly SettingsRepository _settings = fixture.Get<SettingsRepository>();

    [Fact]
    public void PublicAndPrivateSettingsOfOneNameStayApart()
    {
        var open = new SettingsDataModel { Name = "SiteTitle", Value = "Ralla", IsPublic = true };
        var hidden = new SettingsDataModel { Name = "SiteTitle", Value = "internal", IsPublic = false };
        Assert.True(_settings.Create(open));
        // CreateOrUpdate on a new model inserts it, leaving two rows named SiteTitle.
        Assert.True(_settings.CreateOrUpdate(hidden));
        Assert.Equal((open.Id, "Ralla"), (_settings.GetByName("SiteTitle", true)!.Id, _settings.GetByName("SiteTitle", true)!.Value));
        Assert.Equal((hidden.Id, "internal"), (_settings.GetByName("SiteTitle", false)!.Id, _settings.GetByName("SiteTitle", false)!.Value));

        open.Value = "Ralla Tro";
        Assert.True(_settings.Update(open));
        Assert.Equal("Ralla Tro", _settings.GetByName("SiteTitle", true)!.Value);
        Assert.Equal("internal", _settings.GetByName("SiteTitle", false)!.Value);

        Assert.True(_settings.Delete(hidden.Id));
        // Deleting the private row leaves the public one readable by id.
        Assert.Null(_settings.GetByName("SiteTitle", false));
        Assert.Equal("Ralla Tro", _settings.GetById(open.Id)!.Value);
    }

    [Fact]
    public void Settings_SaveCreateOrUpdatePagingAndCount()
    {
        var before = _settings.Count();
        var models = new[] { "page-c", "page-a", "page-b" }
            .Select(n => new SettingsDataModel { Name = n, Value = n, IsPublic = true }).ToList();
        foreach (var model in models)
        {
            Assert.True(_settings.Create(model));
        }

        Assert.Equal(before + 3, _settings.Count());
        // The rows were created as c, a, b but come back as a, b, c, and the (1, 1) call returns
        // only the middle one, page-b.
        Assert.Equal(["page-a", "page-b", "page-c"], _settings.GetPaged(new { Name = "page-%" }, 0, 10).Select(s => s.Name));
        Assert.Equal(["page-b"], _settings.GetPaged(new { Name = "page-%" }, 1, 1).Select(s => s.Name));
        Assert.Superset(models.Select(m => m.Id).ToHashSet(), _settings.GetAll().Select(s => s.Id).ToHashSet());

        models[0].Value = "saved";
        models[0].IsPublic = false;
        // Save writes the IsPublic change, so the row is now found only as private.
        Assert.True(_settings.Save(models[0]));
        Assert.Null(_settings.GetByName("page-c", true));
        Assert.Equal("saved", _settings.GetByName("page-c", false)!.Value);

        models[1].Value = "updated";
        Assert.True(_settings.CreateOrUpdate(models[1]));
        Assert.Equal("updated", _settings.GetById(models[1].Id)!.Value);
        // CreateOrUpdate on an existing id updates the row instead of inserting one.
        Assert.Equal(before + 3, _settings.Count());
    }
}
