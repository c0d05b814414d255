/*
 * Exercises group storage, group membership and user creation against data shared by the tests of
 * the class. Each test suffixes names with a short random tag, so lookups by name or prefix only
 * see its own rows. Group permissions are kept as a JSON string in AccessPermissions and
 * round-tripped with System.Text.Json. The asserts also fix which columns each save method writes
 * and how paging and search limits behave.
 */
using System.Text.Json;
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.DataModelsInline;
using RallaTro.IO.Data.Repositories;

namespace RallaTro.IO.Data.Tests;

public class GroupTests(DataFixture fixture) : IClassFixture<DataFixture>
{
    private readonly GroupRepository _groups = fixture.Get<GroupRepository>();
    private readonly GroupUserRepository _members = fixture.Get<GroupUserRepository>();
    private readonly UserRepository _users = fixture.Get<UserRepository>();

    /// <summary>
    /// Takes the first 8 hex digits of a Guid in "N" format (32 digits, no hyphens) as a per-test
    /// name suffix.
    /// </summary>
    private static string Tag() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// The null-forgiving operators only silence warnings. A null string makes
    /// JsonSerializer.Deserialize throw.
    /// </summary>
    private static GenericPermissionModel Permissions(string? json) => JsonSerializer.Deserialize<GenericPermissionModel>(json!)!;

    [Fact]
    public void GroupPermissionsRoundTripAsJson()
    {
        var tag = Tag();
        var permissions = new GenericPermissionModel
        {
            BlobAccess = true,
            Content = [new() { Id = Guid.NewGuid(), ItemId = Guid.NewGuid(), Name = "Home", Path = "/Home", Read = true, Publish = true }],
            Media = [new() { Id = Guid.NewGuid(), Create = true, DeleteVersion = true }],
            Areas = [new() { Id = Guid.NewGuid(), Enabled = true }],
        };
        var json = JsonSerializer.Serialize(permissions);
        var group = new GroupDataModel { Name = "Editors" + tag, AccessPermissions = json };
        Assert.True(_groups.CreateOrUpdate(group));
        var stored = _groups.GetById(group.Id);
        // Re-serialising the deserialised stored text and comparing it with the original JSON
        // checks that every permission value survives the round trip.
        Assert.Equal(json, JsonSerializer.Serialize(Permissions(stored.AccessPermissions)));
        Assert.True(Permissions(stored.AccessPermissions).Content.Single().Publish);

        var admins = JsonSerializer.Serialize(new GenericPermissionModel { IsAdministrator = true });
        // CreateOrUpdate with an existing Id updates that group, writing both Name and
        // AccessPermissions.
        Assert.True(_groups.CreateOrUpdate(new GroupDataModel { Id = group.Id, Name = "Writers" + tag, AccessPermissions = admins }));
        Assert.Equal(("Writers" + tag, admins), (_groups.GetById(group.Id).Name, _groups.GetById(group.Id).AccessPermissions));

        // Save writes the name but not the permissions: the "{}" is dropped and the admin JSON
        // stays.
        Assert.True(_groups.Save(new GroupDataModel { Id = group.Id, Name = "Authors" + tag, AccessPermissions = "{}" }));
        Assert.Equal(("Authors" + tag, admins), (_groups.GetById(group.Id).Name, _groups.GetById(group.Id).AccessPermissions));
        // SaveAccessPermissions is the reverse case. It writes only AccessPermissions, so
        // "Ignored" never reaches the stored name.
        Assert.True(_groups.SaveAccessPermissions(new GroupDataModel { Id = group.Id, Name = "Ignored", AccessPermissions = json }));
        Assert.Equal(("Authors" + tag, json), (_groups.GetById(group.Id).Name, _groups.GetById(group.Id).AccessPermissions));
        Assert.Contains(_groups.GetAll(), g => g!.Id == group.Id);

        Assert.True(_groups.Delete(group.Id));
        // After Delete, GetById returns null rather than throwing.
        Assert.Null(_groups.GetById(group.Id));
    }

    [Fact]
    public void GetPagedCountAndSearchByName()
    {
        var tag = Tag();
        // Names are inserted as c, a, b, so any alphabetical result must come from the
        // repository's sort.
        foreach (var name in new[] { "c", "a", "b" })
        {
            _groups.Create(new GroupDataModel { Name = $"{tag}-{name}" });
        }
        // The trailing % acts as a wildcard, so the filter matches every name that starts with
        // this test's tag.
        var filter = new { Name = tag + "%" };

        Assert.Equal(3, _groups.Count(filter));
        // The group results come back sorted by name: a and b first.
        Assert.Equal([$"{tag}-a", $"{tag}-b"], _groups.GetPaged(filter, 0, 2).Select(g => g!.Name));
        // For groups, the second argument is a row offset. Skipping 2 leaves only c, whereas a
        // page index of 2 with size 2 would skip 4 and return nothing.
        Assert.Equal([$"{tag}-c"], _groups.GetPaged(filter, 2, 2).Select(g => g!.Name));
        // A limit of -1 returns all three matches, while a limit of 2 caps the result.
        Assert.Equal(3, _groups.Search(tag, -1).Count());
        Assert.Equal(2, _groups.Search(tag, 2).Count());
    }

    [Fact]
    public void MembershipsFoundFromEitherSide()
    {
        var tag = Tag();
        var (ann, bob) = (NewUser("ann" + tag), NewUser("bob" + tag));
        var (g1, g2) = (new GroupDataModel { Name = "g1" + tag }, new GroupDataModel { Name = "g2" + tag });
        _groups.Create(g1);
        _groups.Create(g2);
        var annG1 = new GroupUserDataModel { GroupId = g1.Id, UserId = ann.Id };
        var bobG1 = new GroupUserDataModel { GroupId = g1.Id, UserId = bob.Id };
        var annG2 = new GroupUserDataModel { GroupId = g2.Id, UserId = ann.Id };
        Assert.True(_members.Create(annG1));
        // CreateOrUpdate on a membership that has not been stored yet inserts it, just as Create
        // does.
        Assert.True(_members.CreateOrUpdate(bobG1));
        Assert.True(_members.CreateOrUpdate(annG2));

        // Membership order is not pinned, so ids are sorted on both sides.
        Assert.Equal(new[] { ann.Id, bob.Id }.Order(), _members.GetByGroupId(g1.Id).Select(m => m.UserId).Order());
        Assert.Equal(new[] { g1.Id, g2.Id }.Order(), _members.GetByUserId(ann.Id).Select(m => m.GroupId).Order());
        Assert.Equal(annG2.Id, _members.GetByGroupAndUserId(g2.Id, ann.Id).Id);
        Assert.Null(_members.GetByGroupAndUserId(g2.Id, bob.Id));
        // Two one-row pages are joined and compared as a set, so together they must cover both
        // memberships of g1 without repeats.
        var pages = _members.GetPaged(g1.Id, 0, 1).Concat(_members.GetPaged(g1.Id, 1, 1)).Select(m => m!.Id);
        Assert.Equal(new[] { annG1.Id, bobG1.Id }.Order(), pages.Order());
        Assert.Equal(2, _members.Count(new { GroupId = g1.Id }));
        // GetAll also returns other tests' memberships, so only ann's two rows and bob's one row
        // are counted: 3.
        Assert.Equal(3, _members.GetAll().Count(m => m!.UserId == ann.Id || m.UserId == bob.Id));

        bobG1.GroupId = g2.Id;
        // Update finds the row by its Id and rewrites GroupId, moving bob from g1 to g2.
        Assert.True(_members.Update(bobG1));
        Assert.Equal(g2.Id, _members.GetById(bobG1.Id).GroupId);
        Assert.Equal([g2.Id], _members.GetByUserId(bob.Id).Select(m => m.GroupId));

        Assert.True(_members.Delete(annG1.Id));
        Assert.Null(_members.GetById(annG1.Id));
        // Deleting ann's g1 membership leaves her g2 membership untouched.
        Assert.Equal([annG2.Id], _members.GetByUserId(ann.Id).Select(m => m.Id));
    }

    /// <summary>
    /// Creates and stores a user whose email is derived from the tagged name. It returns the same
    /// model so callers can use its Id.
    /// </summary>
    private UserDataModel NewUser(string name)
    {
        var user = new UserDataModel { Name = name, Email = name + "@x.io" };
        _users.Create(user);
        return user;
    }
}
