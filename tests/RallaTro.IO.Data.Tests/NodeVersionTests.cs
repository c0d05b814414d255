/*
 * Exercises node versions per language, their field values, and the version recycle bin. xUnit
 * runs the constructor before every test, so each test gets a fresh node. The en and de languages
 * are created only if missing, because the data persists across the tests of the class. Version
 * lookups filter by culture, published state, version number and deleted state, and saving a
 * version syncs its field list.
 */
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Repositories;

namespace RallaTro.IO.Data.Tests;

public class NodeVersionTests : IClassFixture<DataFixture>
{
    private readonly NodeVersionRepository _versions;
    private readonly NodeVersionFieldRepository _fields;
    private readonly NodeDataModel _node;

    public NodeVersionTests(DataFixture fixture)
    {
        _versions = fixture.Get<NodeVersionRepository>();
        _fields = fixture.Get<NodeVersionFieldRepository>();
        var languages = fixture.Get<LanguageRepository>();
        // The class fixture keeps data between tests while this constructor runs before each one,
        // so a language is created only if its culture is missing; otherwise a second test would
        // add duplicates.
        foreach (var culture in new[] { "en", "de" }.Where(c => languages.GetByCulture(c) == null))
        {
            languages.Create(new LanguageDataModel { Name = culture, Culture = culture });
        }
        var nodeTypeId = fixture.Get<NodeTypeRepository>().Create("contentType", "Page", Guid.Empty).Id;
        // A new node for each test keeps all version queries scoped to versions that this test
        // creates.
        _node = fixture.Get<NodeRepository>().Create("Page", nodeTypeId, Guid.Empty, 0);
    }

    /// <summary>
    /// Creates a version for the node in the given culture, then overwrites the number and
    /// published state and saves it again. This lets the tests choose the version numbers.
    /// </summary>
    private NodeVersionDataModel AddVersion(int number, bool isPublished, string culture = "en")
    {
        var version = _versions.Create(_node, culture);
        version.VersionNumber = number;
        version.IsPublished = isPublished;
        _versions.Save(version);
        return version;
    }

    [Fact]
    public void LatestVersionPerLanguageAndStateAndSavedFields()
    {
        var first = AddVersion(1, isPublished: true);
        var second = AddVersion(2, isPublished: false);
        var german = AddVersion(1, isPublished: true, "de");

        // With no filters the newest version is second (number 2), even though it is unpublished.
        Assert.Equal(second.Id, _versions.GetLatestVersion(_node.Id)!.Id);
        Assert.Equal(first.Id, _versions.GetLatestVersion(_node.Id, isPublished: true)!.Id);
        // Two versions carry number 1 (first in en, german in de), and the expected answer is the
        // English one.
        Assert.Equal(first.Id, _versions.GetLatestVersion(_node.Id, versionNumber: 1)!.Id);
        Assert.Equal(german.Id, _versions.GetLatestVersion(_node.Id, culture: "de")!.Id);
        // The only de version is published, so asking for an unpublished one returns null.
        Assert.Null(_versions.GetLatestVersion(_node.Id, culture: "de", isPublished: false));
        Assert.Equal(3, _versions.GetVersions(_node.Id).Count());
        Assert.Equal([second.Id], _versions.GetVersions(_node.Id, isPublished: false).Select(v => v.Id));
        // GetVersionsMap groups version numbers by language: en has 1 and 2, and de has 1.
        var map = _versions.GetVersionsMap(_node.Id);
        Assert.Equal([1, 2], map.Single(m => m.Language.Culture == "en").VersionNumbers);
        Assert.Equal([1], map.Single(m => m.Language.Culture == "de").VersionNumbers);

        var title = new NodeFieldDataModel { FieldId = Guid.NewGuid(), Value = "Title", SortOrder = 0 };
        var body = new NodeFieldDataModel { FieldId = Guid.NewGuid(), Value = "Body", SortOrder = 1 };
        second.Fields = [title, body];
        Assert.True(_versions.Save(second));
        // Fields come back in SortOrder: Title (0), then Body (1).
        Assert.Equal(["Title", "Body"], _fields.GetByVersionId(second.Id).Select(f => f.Value));

        title.Value = "New title";
        second.Fields = [title];
        second.Name = "Renamed";
        // The field list now holds only title, so the update also removes the stored Body field.
        Assert.True(_versions.CreateOrUpdate(second));
        Assert.Equal(["New title"], _fields.GetByVersionId(second.Id).Select(f => f.Value));
        Assert.Equal("Renamed", _versions.GetById(second.Id)!.Name);

        var third = new NodeVersionDataModel { NodeId = _node.Id, VersionNumber = 3, LanguageId = second.LanguageId };
        third.Fields = [new NodeFieldDataModel { FieldId = Guid.NewGuid(), Value = "Third" }];
        // third was never created, so CreateOrUpdate inserts it along with its field.
        Assert.True(_versions.CreateOrUpdate(third));
        Assert.Equal(third.Id, _versions.GetById(third.Id)!.Id);
        Assert.Equal(["Third"], _fields.GetByVersionId(third.Id).Select(f => f.Value));
    }

    [Fact]
    public void VersionRecycleBin()
    {
        var kept = AddVersion(1, isPublished: true);
        var removed = AddVersion(2, isPublished: true);
        removed.Fields = [new() { FieldId = Guid.NewGuid(), Value = "Title" }, new() { FieldId = Guid.NewGuid(), Value = "Body", SortOrder = 1 }];
        _versions.Save(removed);
        // The deleted count is read first because other tests may leave deleted versions in the
        // shared data.
        var deletedBefore = _versions.GetDeletedCount();

        // RemoveVersion soft-deletes the version and returns the node's remaining latest version,
        // kept.
        Assert.Equal(kept.Id, _versions.RemoveVersion(removed.Id, Guid.NewGuid()).Id);
        Assert.Contains(_versions.GetAllDeleted(), v => v.Id == removed.Id);
        Assert.Equal(deletedBefore + 1, _versions.GetDeletedCount());
        Assert.Equal([kept.Id], _versions.GetVersions(_node.Id).Select(v => v.Id));
        // The removed version now appears only when isDeleted is true.
        Assert.Equal([removed.Id], _versions.GetVersions(_node.Id, isPublished: true, isDeleted: true).Select(v => v.Id));

        Assert.False(_versions.RestoreVersion(removed.Id)!.IsDeleted);
        // Once restored, version 2 is again the latest.
        Assert.Equal(removed.Id, _versions.GetLatestVersion(_node.Id)!.Id);
        Assert.Equal(deletedBefore, _versions.GetDeletedCount());
        // Soft delete and restore keep the version's fields.
        Assert.Equal(["Title", "Body"], _fields.GetByVersionId(removed.Id).Select(f => f.Value));

        Assert.True(_versions.DeleteFinal(removed.Id));
        Assert.Null(_versions.GetById(removed.Id));
        // DeleteFinal removes the version together with its fields.
        Assert.Empty(_fields.GetByVersionId(removed.Id));
        Assert.Equal(kept.Id, _versions.GetLatestVersion(_node.Id)!.Id);
    }

    [Fact]
    public void FieldValuesAndGuidLookups()
    {
        var (oldGuid, publishedGuid, draftGuid) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var fieldId = Guid.NewGuid();
        // Every field here shares one FieldId, so lookups by FieldId span all versions made in
        // this test.
        NodeFieldDataModel AddField(NodeVersionDataModel version, string value)
        {
            var field = new NodeFieldDataModel { FieldId = fieldId, VersionId = version.Id, Value = value };
            Assert.True(_fields.Create(field));
            return field;
        }
        AddField(AddVersion(1, isPublished: false), $"link:{oldGuid}");
        var published = AddVersion(2, isPublished: true);
        var publishedLink = AddField(published, $"link:{publishedGuid}");
        AddField(published, "plain text");
        // The draft field holds only the bare Guid text, with no prefix.
        var draftLink = AddField(AddVersion(3, isPublished: false), draftGuid.ToString());

        // Results are filtered by this test's FieldId because the shared data holds other fields.
        // Only the published version's link and the draft's Guid come back; version 1's link and
        // the plain text are left out.
        var uuids = _fields.GetUUIDsByVersion().Where(f => f.FieldId == fieldId).ToList();
        Assert.Equal(new[] { publishedLink.Id, draftLink.Id }.Order(), uuids.Select(f => f.Id).Order());
        Assert.All(uuids, f => Assert.Equal(_node.Id, f.NodeId));
        // Passing a version id limits the Guid lookup to that version.
        Assert.Equal([publishedLink.Id], _fields.GetUUIDsByVersion(published.Id).Select(f => f.Id));
        // GetByContainingUUID matches a field whose value includes the Guid's text, here inside
        // "link:...".
        Assert.Equal([publishedLink.Id], _fields.GetByContainingUUID(publishedGuid).Select(f => f.Id));
        // All four fields share the FieldId, so GetByFieldId counts the plain-text field too.
        Assert.Equal(4, _fields.GetByFieldId(fieldId).Count());

        var dataSetRowId = Guid.NewGuid();
        publishedLink.DataSetRowId = dataSetRowId;
        publishedLink.Value = "changed";
        Assert.True(_fields.CreateOrUpdate(publishedLink));
        var stored = _fields.GetById(publishedLink.Id);
        Assert.Equal(("changed", dataSetRowId), (stored.Value, stored.DataSetRowId));

        // DeleteUnusedFields deletes the version's fields that are not in the given list, so only
        // publishedLink survives.
        Assert.True(_fields.DeleteUnusedFields([publishedLink], published.Id));
        Assert.Equal([publishedLink.Id], _fields.GetByVersionId(published.Id).Select(f => f.Id));
        // An empty list deletes every field of the version.
        Assert.True(_fields.DeleteUnusedFields([], published.Id));
        Assert.Empty(_fields.GetByVersionId(published.Id));
    }
}
