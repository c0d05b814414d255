/*
 * Tests user types together with their groups and fields, using the repositories directly and the
 * service that resolves a type's groups. Saving a type with its groups flag brings the stored
 * groups and fields in line with the model, creating, updating and deleting rows as needed.
 * Deleting a type removes its groups and fields as well. Children of a parent come back ordered by
 * SortOrder, and types created by name sort after their highest sibling.
 */
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Repositories;
using RallaTro.IO.Data.Services;

namespace RallaTro.IO.Data.Tests;

public class UserTypeTests(DataFixture fixture) : IClassFixture<DataFixture>
{
    private readonly UserTypeRepository _types = fixture.Get<UserTypeRepository>();
    private readonly UserTypeGroupRepository _groups = fixture.Get<UserTypeGroupRepository>();
    private readonly UserTypeFieldRepository _fields = fixture.Get<UserTypeFieldRepository>();
    private readonly UserTypeGroupFieldService _service = fixture.Get<UserTypeGroupFieldService>();

    private static string Tag() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Builds a group of Text fields whose SortOrder is their position, so the fields keep the
    /// order given.
    /// </summary>
    private static UserTypeGroupDataModel Group(string name, int sortOrder, params string[] fields) => new()
    {
        Name = name, Type = "DefaultGroup", SortOrder = sortOrder,
        Fields = fields.Select((f, i) => new UserTypeFieldDataModel { Name = f, Type = "Text", SortOrder = i }).ToList(),
    };

    [Fact]
    public void UserTypesSortSaveAndDelete()
    {
        var (parent, tag) = (Guid.NewGuid(), Tag());
        var editor = _types.Create("Editor" + tag, parent);
        var admin = new UserTypeDataModel { Name = "Admin" + tag, ParentId = parent, SortOrder = 1 };
        var guest = new UserTypeDataModel { Name = "Guest" + tag, ParentId = parent, SortOrder = 2 };
        Assert.True(_types.Create(admin));
        Assert.True(_types.CreateOrSave(guest));
        // The sort orders are 0, 1 and 2, so the children come back in creation order.
        Assert.Equal([editor.Id, admin.Id, guest.Id], _types.GetChildren(parent).Select(t => t.Id));

        editor.SortOrder = 3;
        Assert.True(_types.Update(editor));
        guest.Name = "Visitor" + tag;
        Assert.True(_types.CreateOrSave(guest));
        admin.Name = "Root" + tag;
        Assert.True(_types.CreateOrUpdate(admin, false));
        // Editor moved to 3, so the order becomes admin (1), guest (2), editor (3), each under its
        // changed name.
        Assert.Equal([admin.Name, guest.Name, editor.Name], _types.GetChildren(parent).Select(t => t.Name));
        var unsaved = new UserTypeDataModel { Name = "Unsaved" + tag, ParentId = parent, SortOrder = 4 };
        Assert.True(_types.Save(unsaved));
        Assert.Equal(unsaved.Name, _types.GetById(unsaved.Id)!.Name);
        // Changing ParentIds on a returned model does not reach the next read, which gets a fresh
        // copy.
        _types.GetById(unsaved.Id)!.ParentIds.Add(parent);
        Assert.Empty(_types.GetById(unsaved.Id)!.ParentIds);

        admin.Name = "Owner" + tag;
        admin.AccessBackend = true;
        admin.Groups = [Group("Main", 0, "Phone")];
        // The overload taking true returns the saved model and also stores the assigned groups, so
        // the Phone field is found by type id.
        var saved = _types.Save(admin, true);
        Assert.Equal((admin.Name, true), (saved.Name, saved.AccessBackend));
        Assert.Equal("Phone", _fields.GetByUserTypeId(admin.Id).Single().Name);
        Assert.Contains(_types.GetAll(), t => t.Id == guest.Id);

        Assert.True(_types.Delete(guest.Id));
        Assert.Null(_types.GetById(guest.Id));
    }

    [Fact]
    public void CreateByNameSortsAfterHighestSibling()
    {
        var parent = Guid.NewGuid();
        // Each new child gets the highest sibling SortOrder plus one, not the sibling count. The
        // first gets 0 and the second 1; after the second is raised to 5, the third gets 6. A type
        // under another parent starts again at 0.
        Assert.Equal(0, _types.Create("First" + Tag(), parent).SortOrder);
        var second = _types.Create("Second" + Tag(), parent);
        Assert.Equal(1, second.SortOrder);
        second.SortOrder = 5;
        _types.Update(second);

        var third = _types.Create("Third" + Tag(), parent);
        Assert.Equal(6, _types.GetById(third.Id)!.SortOrder);
        Assert.Equal(0, _types.Create("Other" + Tag(), Guid.NewGuid()).SortOrder);
    }

    [Fact]
    public void SaveSyncsGroupsAndFieldsAndDeleteRemovesThemFirst()
    {
        var type = _types.Create("Sync" + Tag(), Guid.NewGuid());
        var kept = Group("Main", 0, "Dropped", "Kept");
        var dropped = Group("Extra", 1, "Gone");
        type.Groups = [kept, dropped];
        _types.Save(type, true);
        Assert.Equal(["Main", "Extra"], _groups.GetByUserTypeId(type.Id).Select(g => g.Name));
        Assert.Equal(["Dropped", "Kept"], _fields.GetByGroupId(kept.Id).Select(f => f.Name));
        // The first save set the ids on these models, and both the second save and the checks rely
        // on them.
        var (droppedField, keptField, goneField) = (kept.Fields.First(), kept.Fields.Last(), dropped.Fields.Single());

        keptField.Name = "Renamed";
        kept.Name = "Main2";
        kept.SortOrder = 1;
        // The second save keeps Main under a new name and order, drops its Dropped field, and adds
        // a New field and the Added group. It leaves Extra and its Gone field out of the model.
        kept.Fields = [keptField, new UserTypeFieldDataModel { Name = "New", Type = "Text", SortOrder = 0 }];
        var added = Group("Added", 0, "Fresh");
        type.Groups = [kept, added];
        _types.Save(type, true);

        // Added (0) now comes before Main2 (1). Within Main2, New (0) comes before Renamed, which
        // kept SortOrder 1 from its position.
        Assert.Equal([(added.Id, "Added"), (kept.Id, "Main2")], _groups.GetByUserTypeId(type.Id).Select(g => (g.Id, g.Name)));
        Assert.Equal([("New", kept.Id), ("Renamed", kept.Id)], _fields.GetByGroupId(kept.Id).Select(f => (f.Name, f.GroupId)));
        Assert.Equal("Renamed", _fields.GetById(keptField.Id)!.Name);
        Assert.Equal("Fresh", _fields.GetByGroupId(added.Id).Single().Name);
        // Fields and groups left out of the model were deleted.
        Assert.Null(_fields.GetById(droppedField.Id));
        Assert.Null(_fields.GetById(goneField.Id));
        Assert.Null(_groups.GetById(dropped.Id));

        // Deleting the type removes its groups and fields as well.
        Assert.True(_types.Delete(type.Id));
        Assert.Null(_types.GetById(type.Id));
        Assert.Empty(_groups.GetByUserTypeId(type.Id));
        Assert.Null(_fields.GetById(keptField.Id));
        Assert.Empty(_fields.GetByGroupId(added.Id));
    }

    [Fact]
    public void GroupsAndFieldsOfAUserType()
    {
        var type = _types.Create("Fields" + Tag(), Guid.NewGuid());
        var group = new UserTypeGroupDataModel { Name = "Profile", Type = "DefaultGroup", UserTypeId = type.Id, Value = "v1" };
        var other = new UserTypeGroupDataModel { Name = "Other", Type = "DefaultGroup", UserTypeId = type.Id, SortOrder = 1 };
        Assert.True(_groups.CreateOrUpdate(group));
        Assert.True(_groups.CreateOrUpdate(other));
        group.Value = "v2";
        // Calling CreateOrUpdate again on a saved group updates its Value.
        Assert.True(_groups.CreateOrUpdate(group));
        var age = new UserTypeFieldDataModel { GroupId = group.Id, Name = "Age", Type = "Number", Settings = [new() { Key = "max", Value = 120 }] };
        var bio = new UserTypeFieldDataModel { GroupId = group.Id, Name = "Bio", Type = "Text", SortOrder = 1 };
        var misc = new UserTypeFieldDataModel { GroupId = other.Id, Name = "Misc", Type = "Text" };
        Assert.True(_fields.CreateOrUpdate(age));
        Assert.True(_fields.CreateOrUpdate(bio));
        Assert.True(_fields.CreateOrUpdate(misc));
        age.Name = "Years";
        // The same call on the existing age field renames it.
        Assert.True(_fields.CreateOrUpdate(age));

        _groups.GetByUserTypeId(type.Id).ToList();
        // the second read comes from the cache
        Assert.Equal(["v2", null], _groups.GetByUserTypeId(type.Id).Select(g => g.Value));
        // Fields sort by SortOrder, so Years (0) comes before Bio (1).
        var stored = _fields.GetByGroupId(group.Id).ToList();
        Assert.Equal(["Years", "Bio"], stored.Select(f => f.Name));
        // Comparing the setting value as text keeps the check independent of the type it is read
        // back as.
        Assert.Equal(("max", "120"), (stored[0].Settings.Single().Key, stored[0].Settings.Single().Value.ToString()));
        // By type id, the fields of both groups come back, and sorting the ids ignores their
        // order.
        Assert.Equal(new[] { misc.Id, age.Id, bio.Id }.Order(), _fields.GetByUserTypeId(type.Id).Select(f => f.Id).Order());

        Assert.True(_fields.DeleteByGroupId(other.Id));
        Assert.Equal([age.Id, bio.Id], _fields.GetByUserTypeId(type.Id).Select(f => f.Id));
        Assert.True(_fields.DeleteByUserTypeId(type.Id));
        Assert.Empty(_fields.GetByGroupId(group.Id));
        Assert.True(_groups.DeleteByUserTypeId(type.Id));
        Assert.Empty(_groups.GetByUserTypeId(type.Id));
    }

    [Fact]
    public void ResolveGroupsGivesDefaultGroupsTheirFieldsOnEveryCall()
    {
        var type = _types.Create("Resolve" + Tag(), Guid.NewGuid());
        type.Groups = [Group("Main", 0, "A", "B"), Group("Side", 1, "C")];
        _types.Save(type, true);
        // a plain read fills the cache, so every call below works on cached clones
        _groups.GetByUserTypeId(type.Id).ToList();

        // Two calls by id and one with the model must each give the same groups with their fields
        // exactly once, so repeated resolving neither loses nor repeats a group's fields.
        foreach (var resolve in new Func<IEnumerable<UserTypeGroupDataModel>>[]
                     { () => _service.ResolveGroups(type.Id), () => _service.ResolveGroups(type.Id), () => _service.ResolveGroups(type) })
        {
            var groups = resolve().ToList();
            Assert.Equal(["Main", "Side"], groups.Select(g => g.Name));
            Assert.Equal(["A", "B"], groups[0].Fields.Select(f => f.Name));
            Assert.Equal(["C"], groups[1].Fields.Select(f => f.Name));
        }
        // An unknown type id resolves to no groups.
        Assert.Empty(_service.ResolveGroups(Guid.NewGuid()));
    }
}
