/*
 * Tests the user and user field repositories against shared tables, adding a random suffix to each
 * name so rows from other tests never match. Reads leave the password hash and salt empty unless
 * their complete flag is set, and locked users are hidden from email and name lookups. One test
 * applies each single-purpose update in turn and compares every column after each step. Another
 * checks field values by field id and removes them before the user.
 */
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Repositories;

namespace RallaTro.IO.Data.Tests;

public class UserTests(DataFixture fixture) : IClassFixture<DataFixture>
{
    private readonly UserRepository _users = fixture.Get<UserRepository>();
    private readonly UserFieldRepository _fields = fixture.Get<UserFieldRepository>();

    /// <summary>
    /// Eight hex characters of a new Guid keep names and emails unique per run.
    /// </summary>
    private static string Tag() => Guid.NewGuid().ToString("N")[..8];

    private static UserDataModel NewUser(Guid type, string name, string? email = null, bool locked = false) => new()
    {
        UserTypeId = type, Name = name, Email = email ?? name + "@x.io", PasswordHash = "hash", PasswordSalt = "salt",
        IsLocked = locked, AccessPermissions = "{}",
    };

    [Fact]
    public void UsersRoundTripAndSecretsOnlyInCompleteRead()
    {
        var (type, tag) = (Guid.NewGuid(), Tag());
        var filter = new { UserTypeId = type };
        var bob = NewUser(type, "bob" + tag);
        var ann = NewUser(type, "ann" + tag);
        var cid = NewUser(type, "cid" + tag);
        Assert.True(_users.Create(bob));
        Assert.True(_users.CreateOrUpdate(ann));
        Assert.True(_users.Create(cid));

        Assert.Equal(3, _users.Count(filter));
        // The three users sort as ann, bob, cid by both name and email. Starting at 0 with two
        // rows gives the first two, and starting at 2 gives only cid.
        Assert.Equal([ann.Email, bob.Email], _users.GetAll(filter, false, 0, 2).Select(u => u.Email));
        Assert.Equal([cid.Email], _users.GetAll(filter, true, 2, 2).Select(u => u.Email));
        // Without the complete flag the secrets stay null, and with it both come back.
        Assert.All(_users.GetAll(filter), u => Assert.Null(u.PasswordHash));
        Assert.All(_users.GetAll(filter, true), u => Assert.Equal(("hash", "salt"), (u.PasswordHash, u.PasswordSalt)));
        Assert.Null(_users.GetByEmail(ann.Email)!.PasswordSalt);
        Assert.Equal("salt", _users.GetByEmail(ann.Email, true)!.PasswordSalt);
        Assert.Null(_users.GetByName(bob.Name)!.PasswordHash);
        Assert.Equal(bob.Id, _users.GetByName(bob.Name, true)!.Id);
        Assert.Equal(3, _users.GetByUserTypeId(type)!.Count());

        var otherType = Guid.NewGuid();
        bob.Name = "rob" + tag;
        Assert.True(_users.CreateOrUpdate(bob));
        bob.UserTypeId = otherType;
        bob.Email = "rob" + tag + "@x.io";
        // The rename went through CreateOrUpdate and the type and email changes through Save.
        // GetById still returns the original hash, so neither call wiped it.
        Assert.True(_users.Save(bob));
        var stored = _users.GetById(bob.Id)!;
        Assert.Equal((bob.Name, bob.Email, otherType, "hash"), (stored.Name, stored.Email, stored.UserTypeId, stored.PasswordHash));
        // Moving the renamed user to another type leaves two users under the first type.
        Assert.Equal(new[] { ann.Id, cid.Id }.Order(), _users.GetByUserTypeId(type)!.Select(u => u.Id).Order());
        Assert.Equal([bob.Id], _users.Search("rob" + tag, -1).Select(u => u.Id));

        Assert.True(_users.Delete(cid.Id));
        Assert.Null(_users.GetById(cid.Id));
        Assert.Equal(1, _users.Count(filter));
    }

    [Fact]
    public void LockedUserIsNotFoundByEmailOrName()
    {
        var user = NewUser(Guid.NewGuid(), "locked" + Tag(), locked: true);
        _users.Create(user);

        // A locked user is not returned by email or name even when secrets are requested, but
        // GetById still finds it.
        Assert.Null(_users.GetByEmail(user.Email));
        Assert.Null(_users.GetByEmail(user.Email, true));
        Assert.Null(_users.GetByName(user.Name));
        Assert.Null(_users.GetByName(user.Name, true));
        Assert.True(_users.GetById(user.Id)!.IsLocked);
    }

    [Fact]
    public void SearchFiltersByUserTypeAndAppliesLimit()
    {
        var (a, b, tag) = (Guid.NewGuid(), Guid.NewGuid(), Tag());
        foreach (var (type, i) in new[] { (a, 1), (a, 2), (a, 3), (b, 4) })
        {
            _users.Create(NewUser(type, $"{tag}-{i}", $"{tag}{i}@x.io"));
        }

        // Four users share the tag, and three of them have type a. A limit of 2 cuts both the
        // filtered and the unfiltered search, while -1 returns every match.
        Assert.Equal(4, _users.Search(tag, -1).Count());
        Assert.Equal(3, _users.Search(tag, -1, [a]).Count());
        Assert.Equal($"{tag}-4", _users.Search(tag, -1, [b]).Single().Name);
        Assert.Equal(4, _users.Search(tag, -1, [a, b]).Count());
        Assert.Equal(2, _users.Search(tag, 2, [a]).Count());
        Assert.Equal(2, _users.Search(tag, 2).Count());
    }

    [Fact]
    public void EachCredentialUpdateWritesOnlyItsOwnColumns()
    {
        var user = NewUser(Guid.NewGuid(), "cred" + Tag());
        _users.Create(user);
        var login = new DateTime(2024, 5, 6, 7, 8, 9);
        // carries a new value for every column, so each update can only be told apart by what it writes
        var changed = new UserDataModel
        {
            Id = user.Id, Name = "new" + Tag(), Email = "new" + Tag() + "@x.io", PasswordHash = "h2", PasswordSalt = "s2",
            LoginCodeHash = "lh", LoginCodeSalt = "ls", LoginCodeExpire = login.AddHours(1),
            ResetPasswordHash = "rh", ResetPasswordSalt = "rs", ResetPasswordExpire = login.AddDays(1),
            AccessPermissions = "{\"isAdministrator\":true}", LastLogin = login,
        };
        // expected starts as the stored row and wanted holds the full set of new values. Each step
        // copies only its own column indices across, so any extra or missing write fails the
        // comparison.
        var expected = Columns(_users.GetById(user.Id)!);
        var wanted = Columns(changed);
        (Func<UserDataModel, bool> Update, int[] Columns)[] steps =
        [
            (_users.UpdateName, [0]), (_users.UpdateEmail, [1]), (_users.UpdatePassword, [2, 3]),
            (_users.UpdateLoginCode, [4, 5, 6]), (_users.UpdateResetPasswordHash, [7, 8, 9]),
            (_users.SaveAccessPermissions, [10]), (u => _users.UpdateLastLoginData(u, login), [11]),
        ];
        foreach (var (update, columns) in steps)
        {
            Assert.True(update(changed));
            foreach (var c in columns)
            {
                expected[c] = wanted[c];
            }
            Assert.Equal(expected, Columns(_users.GetById(user.Id)!));
        }
    }

    /// <summary>
    /// Dates use the sortable s format, so they compare as strings to the second, and a null date
    /// becomes an empty string. The steps refer to each entry by its index in this array.
    /// </summary>
    private static string?[] Columns(UserDataModel u) =>
    [
        u.Name, u.Email, u.PasswordHash, u.PasswordSalt, u.LoginCodeHash, u.LoginCodeSalt, $"{u.LoginCodeExpire:s}",
        u.ResetPasswordHash, u.ResetPasswordSalt, $"{u.ResetPasswordExpire:s}", u.AccessPermissions, $"{u.LastLogin:s}",
    ];

    [Fact]
    public void FieldValuesFoundByFieldIdAndDeletedWithUser()
    {
        var user = NewUser(Guid.NewGuid(), "fields" + Tag());
        _users.Create(user);
        var (title, link, note) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var titleValue = new UserFieldDataModel { UserId = user.Id, FieldId = title, Value = "Dr" };
        var linkValue = new UserFieldDataModel { UserId = user.Id, FieldId = link, Value = "none" };
        var noteValue = new UserFieldDataModel { UserId = user.Id, FieldId = note, Value = "a" };
        Assert.True(_fields.Create(titleValue));
        Assert.True(_fields.CreateOrUpdate(linkValue));
        Assert.True(_fields.Save(noteValue));
        titleValue.Value = "Prof";
        Assert.True(_fields.Update(titleValue));
        linkValue.Value = $"see {Guid.NewGuid()}";
        Assert.True(_fields.CreateOrUpdate(linkValue));
        noteValue.Value = "b";
        Assert.True(_fields.Save(noteValue));

        user.Fields = _fields.GetByUserId(user.Id).ToList();
        Assert.Equal(3, user.Fields.Count);
        // The user indexer looks up by FieldId, which is why the value's own Id finds nothing.
        Assert.Equal(("Prof", linkValue.Value, "b"), (user[title]!.Value, user[link]!.Value, user[note]!.Value));
        Assert.Null(user[titleValue.Id]);
        // Only the link value has a Guid in its text. It alone comes back for this user, and the
        // plain-text title value is absent from the unfiltered call too.
        Assert.Equal([linkValue.Id], _fields.GetByContainingUUID(user.Id).Select(f => f.Id));
        Assert.Contains(_fields.GetByContainingUUID(), f => f.Id == linkValue.Id);
        Assert.DoesNotContain(_fields.GetByContainingUUID(), f => f.Id == titleValue.Id);

        // Field values are removed before the user row itself is deleted.
        Assert.True(_fields.DeleteByUserId(user.Id));
        Assert.Empty(_fields.GetByUserId(user.Id));
        Assert.True(_users.Delete(user.Id));
        Assert.Null(_users.GetById(user.Id));
    }
}
