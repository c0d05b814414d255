/*
 * Exercises node types together with their field groups and fields, plus the services that build
 * type paths and resolve groups. The type string passed to Create sets the folder, node, media and
 * reusable flags, and sets a starting SortOrder counted among same-kind siblings. Saving a type or
 * a group syncs the stored children with the model's list: it inserts new items, updates kept ones
 * and deletes missing ones. Reusable groups point at another type by putting that type's id in the
 * group's Value.
 */
using System.Text.Json;
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Repositories;
using RallaTro.IO.Data.Services;

namespace RallaTro.IO.Data.Tests;

public class NodeTypeTests(DataFixture fixture) : IClassFixture<DataFixture>
{
    private readonly NodeTypeRepository _types = fixture.Get<NodeTypeRepository>();
    private readonly NodeTypeGroupRepository _groups = fixture.Get<NodeTypeGroupRepository>();
    private readonly NodeTypeFieldRepository _fields = fixture.Get<NodeTypeFieldRepository>();

    /// <summary>
    /// Builds a DefaultGroup whose Text fields take their SortOrder from their position: the first
    /// field gets 0, the second 1.
    /// </summary>
    private static NodeTypeGroupDataModel Group(string name, params string[] fieldNames) => new()
    {
        Name = name, Type = "DefaultGroup",
        Fields = fieldNames.Select((f, i) => new NodeTypeFieldDataModel { Name = f, Type = "Text", SortOrder = i }).ToList(),
    };

    [Fact]
    public void NewTypesSortAfterTheirSiblingsAndSaveSyncsGroups()
    {
        var root = _types.Create("folder", "Base", Guid.Empty);
        var page = _types.Create("contentType", "Page", root.Id);
        var folder = _types.Create("folder", "Folder", root.Id);
        var media = _types.Create("mediaType", "Image", root.Id);
        var reusable = _types.Create("contentType", "Seo", root.Id, isReusable: true);

        // "contentType" yields a node type that is not a folder. Page is the first such child of
        // root, so SortOrder is 0.
        Assert.Equal((true, false, 0), (page.IsNodeType, page.IsFolder, page.SortOrder));
        // "folder" sets both IsNodeType and IsFolder. Folder follows Page under the same parent,
        // so it gets SortOrder 1.
        Assert.Equal((true, true, 1), (folder.IsNodeType, folder.IsFolder, folder.SortOrder));
        // Media and reusable types start again at 0 even though two node types already sit under
        // root, so the count covers only siblings of the same kind.
        Assert.Equal((true, false, 0), (media.IsMediaType, media.IsNodeType, media.SortOrder));
        Assert.Equal((true, 0), (reusable.IsReusableGroupType, reusable.SortOrder));
        // With this flag combination, only the two node types are listed, in SortOrder.
        Assert.Equal(["Page", "Folder"], _types.GetChildren(root.Id, true, false, false, false).Select(t => t.Name));
        Assert.Equal("/Base/Page", fixture.Get<NodeTypePathService>().GetPath(page));
        var ownParent = _types.Create("contentType", "Loop", Guid.Empty);
        // A type whose parent is itself: the path below still comes out as "/Loop", so GetPath
        // ends instead of looping.
        ownParent.ParentId = ownParent.Id;
        Assert.True(_types.Update(ownParent));
        Assert.Equal("/Loop", fixture.Get<NodeTypePathService>().GetPath(ownParent));

        page.Name = "Article";
        page.IsFolder = true;
        Assert.True(_types.Update(page));
        Assert.Equal(("Article", true), (_types.GetById(page.Id).Name, _types.GetById(page.Id).IsFolder));

        // Save returns the stored model. The name changes but IsFolder stays true, so Save does
        // not write IsFolder; it does store the one group with its Title field.
        var saved = _types.Save(new NodeTypeDataModel { Id = page.Id, Name = "Story", IsFolder = false, Groups = [Group("Content", "Title")] });
        Assert.Equal(("Story", true), (saved.Name, saved.IsFolder));
        var group = Assert.Single(_groups.GetByNodeId(page.Id));
        Assert.Equal(["Title"], _fields.GetByGroupId(group.Id).Select(f => f.Name));

        var added = new NodeTypeDataModel { Name = "Added", ParentId = root.Id, IsNodeType = true, SortOrder = 9 };
        Assert.True(_types.CreateOrUpdate(added));
        added.Name = "Renamed";
        // With updateGroups false, the second call updates the type's own columns without syncing
        // groups.
        Assert.True(_types.CreateOrUpdate(added, updateGroups: false));
        Assert.Contains(_types.GetAll(), t => t.Name == "Renamed");

        Assert.True(_types.Delete(media.Id));
        Assert.Null(_types.GetById(media.Id));
    }

    [Fact]
    public void GroupAndFieldSyncDeletesUpdatesAndInserts()
    {
        var type = _types.Create("contentType", "Article", Guid.Empty);
        var kept = Group("Content", "Title", "Teaser");
        var title = kept.Fields.First();
        // The setting value is the integer 80, stored with the field.
        title.Settings = [new NodeTypeFieldSettingsDataModel { Key = "maxLength", Value = 80 }];
        var dropped = Group("Old", "Gone");
        type.Groups = [kept, dropped];
        // Saving through the group repository stores both groups and their fields, filling
        // NodeTypeId and GroupId on each, as the next two asserts show.
        Assert.True(_groups.Save(type));

        Assert.All(_groups.GetByNodeId(type.Id), g => Assert.Equal(type.Id, g.NodeTypeId));
        Assert.All(_fields.GetByGroupId(kept.Id), f => Assert.Equal(kept.Id, f.GroupId));
        var setting = Assert.Single(_fields.GetById(title.Id).Settings);
        // The setting value comes back as a JsonElement rather than an int, so it is read with
        // GetInt32.
        Assert.Equal(("maxLength", 80), (setting.Key, ((JsonElement)setting.Value!).GetInt32()));

        // The id is captured now because the dropped group and its field should be gone after the
        // next save.
        var goneFieldId = dropped.Fields.Single().Id;
        // The name contains a line break, and the expected stored name is "Heading", so saving
        // removes it.
        title.Name = "Head\ning";
        kept.Name = "Main";
        // The new list keeps Title and adds Image, leaving out Teaser, so the save must delete
        // Teaser.
        kept.Fields = [title, new NodeTypeFieldDataModel { Name = "Image", Type = "Media", SortOrder = 1 }];
        var extra = Group("Extra", "Note");
        extra.SortOrder = 1;
        type.Groups = [kept, extra];
        // This second save updates kept, inserts extra, and deletes dropped together with its
        // field.
        Assert.True(_groups.Save(type));

        // Groups come back in SortOrder: Main (0), then Extra (1).
        Assert.Equal(["Main", "Extra"], _groups.GetByNodeId(type.Id).Select(g => g.Name));
        Assert.Equal(["Heading", "Image"], _fields.GetByGroupId(kept.Id).Select(f => f.Name));
        Assert.Null(_groups.GetById(dropped.Id));
        Assert.Null(_fields.GetById(goneFieldId));

        var note = new NodeTypeFieldDataModel { GroupId = extra.Id, Name = "Note 2", Type = "Text" };
        Assert.True(_fields.CreateOrUpdate(note));
        note.Name = "Second note";
        // The first CreateOrUpdate inserted the field, so this one updates it by Id.
        Assert.True(_fields.CreateOrUpdate(note));
        Assert.Equal("Second note", _fields.GetById(note.Id).Name);
        extra.Name = "More";
        Assert.True(_groups.CreateOrUpdate(extra));
        Assert.Equal("More", _groups.GetById(extra.Id).Name);

        // Saving a group model that carries no fields clears every stored field of that group.
        Assert.True(_fields.Save(new NodeTypeGroupDataModel { Id = kept.Id }));
        Assert.Empty(_fields.GetByGroupId(kept.Id));
        Assert.True(_fields.DeleteByGroupId(extra.Id));
        Assert.Empty(_fields.GetByGroupId(extra.Id));
        // Deleting a type's groups also removes their fields, which is why title can no longer be
        // found.
        Assert.True(_groups.DeleteByNodeId(type.Id));
        Assert.Empty(_groups.GetByNodeId(type.Id));
        Assert.Null(_fields.GetById(title.Id));
    }

    [Fact]
    public void ResolveDefaultAndReusableGroups()
    {
        var seo = _types.Create("contentType", "Seo", Guid.Empty, isReusable: true);
        var social = Group("Social", "Image");
        social.SortOrder = 1;
        seo.Groups = [Group("Meta", "Description"), social];
        _types.Save(seo);
        var article = _types.Create("contentType", "Article", Guid.Empty);
        // A ReusableGroup reference names the Seo type by putting its id, as a string, in Value.
        // It carries no fields of its own.
        var reference = new NodeTypeGroupDataModel { Name = "Seo reference", Type = "ReusableGroup", Value = seo.Id.ToString(), Fields = [] };
        article.Groups = [Group("Content", "Title"), reference];
        _types.Save(article);
        var service = fixture.Get<NodeTypeGroupFieldService>();

        // ResolveGroups returns only the article's own default group and skips the reference.
        var content = Assert.Single(service.ResolveGroups(article));
        Assert.Equal("Content: Title", $"{content.Name}: {string.Join(", ", content.Fields.Select(f => f.Name))}");
        // ResolveReusableGroups expands the reference into the Seo type's groups, in SortOrder:
        // Meta (0), then Social (1).
        Assert.Equal(["Meta: Description", "Social: Image"], service.ResolveReusableGroups(article).Select(g => $"{g.Name}: {string.Join(", ", g.Fields.Select(f => f.Name))}"));
        // The builder form returns one group per reference. It keeps the reference's Id but takes
        // the referenced type's name and all its fields, flattened in group order.
        var forBuilder = Assert.Single(service.ResolveReusableGroupsForBuilder(article));
        Assert.Equal(reference.Id, forBuilder.Id);
        Assert.Equal("Seo: Description, Image", $"{forBuilder.Name}: {string.Join(", ", forBuilder.Fields.Select(f => f.Name))}");
    }
}
