using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Repositories;

namespace RallaTro.IO.Data.Tests;

public class ApiKeyTests(DataFixture fixture) : IClassFixture<DataFixture>
{
    private readonly ApiKeyRepository _keys = fixture.Get<ApiKeyRepository>();
    private readonly AccessTokenRepository _tokens = fixture.Get<AccessTokenRepository>();

    /// <summary>
    /// A fresh Guid in ClientId and ClientSecret on each call keeps lookups from matching rows made
    /// by other tests. The redirect is built from the name, so "beta" and "alpha" differ there too.
    /// </summary>
    private static ApiKeyDataModel NewKey(string name, bool isPublic = false) => new()
    {
        Name = name,
        ClientId = "client-" + Guid.NewGuid(),
        ClientSecret = "secret-" + Guid.NewGuid(),
        ClientRedirectUrl = $"https://{name}.example/callback",
        TokenLifeTime = 3600,
        IsPublicAccess = isPublic,
        AccessPermissions = "[]",
    };

    /// <summary>
    /// ValidUntil has whole seconds, so it survives SQL Server datetime's 1/300-second precision
    /// and the equality checks on it hold exactly.
    /// </summary>
    private static AccessTokenDataModel NewToken(Guid apiKeyId) =>
        new() { AccessToken = "token-" + Guid.NewGuid(), ApiKeyId = apiKeyId, ValidUntil = new DateTime(2030, 1, 2, 3, 4, 5) };

    [Fact]
    public void ClientIsFoundByItsThreeCredentials()
    {
        var key = NewKey("portal");
        Assert.True(_keys.Create(key));
        var found = _keys.Get(key.ClientId!, key.ClientSecret!, key.ClientRedirectUrl!)!;
        // Comparing the tuple checks the id, lifetime and permissions in one assertion.
        Assert.Equal((key.Id, 3600, "[]"), (found.Id, found.TokenLifeTime, found.AccessPermissions));

        // The old redirect is kept to prove below that, after the update, it no longer matches.
        var oldRedirect = key.ClientRedirectUrl!;
        key.Name = "portalnew";
        key.ClientRedirectUrl = "https://portal.example/new";
        Assert.True(_keys.CreateOrUpdate(key));
        key.AccessPermissions = """[{"area":"content"}]""";
        Assert.True(_keys.SaveAccessPermissions(key));
        found = _keys.GetById(key.Id)!;
        Assert.Equal(("portalnew", "https://portal.example/new", key.AccessPermissions), (found.Name, found.ClientRedirectUrl, found.AccessPermissions));
        // The old redirect now returns null even with the right id and secret, so the redirect is
        // part of the match.
        Assert.Null(_keys.Get(key.ClientId!, key.ClientSecret!, oldRedirect));
        Assert.Equal(key.Id, _keys.Get(key.ClientId!, key.ClientSecret!, key.ClientRedirectUrl)!.Id);

        Assert.True(_keys.Delete(key.Id));
        Assert.Null(_keys.GetById(key.Id));
    }

    [Fact]
    public void ApiKey_FoundOnlyByAllThreeCredentials_ListsFilteredByIsPublic()
    {
        // Counts are taken before inserting because other tests in the class may already have
        // added keys.
        var publicBefore = _keys.Count(true);
        var privateBefore = _keys.Count(false);
        var beta = NewKey("beta", true);
        var alpha = NewKey("alpha", true);
        var hidden = NewKey("hidden");
        Assert.True(_keys.Create(beta));
        Assert.True(_keys.Create(alpha));
        Assert.True(_keys.CreateOrUpdate(hidden));

        // Each of these three lookups swaps exactly one credential for beta's or alpha's, so
        // matching two of the three values must not be enough.
        Assert.Null(_keys.Get(alpha.ClientId!, beta.ClientSecret!, alpha.ClientRedirectUrl!));
        Assert.Null(_keys.Get(alpha.ClientId!, alpha.ClientSecret!, beta.ClientRedirectUrl!));
        Assert.Null(_keys.Get(beta.ClientId!, alpha.ClientSecret!, alpha.ClientRedirectUrl!));
        Assert.Equal(alpha.Id, _keys.Get(alpha.ClientId!, alpha.ClientSecret!, alpha.ClientRedirectUrl!)!.Id);

        Assert.Equal(publicBefore + 2, _keys.Count(true));
        Assert.Equal(privateBefore + 1, _keys.Count(false));
        var publicKeys = _keys.GetAll(true).ToList();
        Assert.All(publicKeys, k => Assert.True(k.IsPublicAccess));
        // Superset, not Equal: public keys from other tests may be listed too.
        Assert.Superset(new HashSet<Guid> { alpha.Id, beta.Id }, publicKeys.Select(k => k.Id).ToHashSet());
        Assert.All(_keys.GetAll(false), k => Assert.False(k.IsPublicAccess));
        Assert.Contains(_keys.GetAll(false), k => k.Id == hidden.Id);

        // A page of 100 from the start is compared as sorted ids with the full public list. The
        // next line checks that names come back in ordinal order, e.g. "alpha" before "beta".
        var paged = _keys.GetPaged(0, 100, true).ToList();
        Assert.Equal(publicKeys.Select(k => k.Id).Order(), paged.Select(k => k.Id).Order());
        Assert.Equal(paged.Select(k => k.Name).Order(StringComparer.Ordinal), paged.Select(k => k.Name));
        // With a page size of one, whether the first argument counts pages or rows, it points at
        // the second entry of the ordered list.
        Assert.Equal(paged[1].Id, _keys.GetPaged(1, 1, true).Single().Id);
        Assert.Contains(_keys.GetPaged(0, 100, false), k => k.Id == hidden.Id);
    }

    [Fact]
    public void TokenIsFoundByItsTextAndByItsKey()
    {
        var key = NewKey("tokens");
        Assert.True(_keys.Create(key));
        var token = NewToken(key.Id);
        Assert.True(_tokens.Create(token));

        var found = _tokens.GetByToken(token.AccessToken)!;
        Assert.Equal((token.Id, key.Id, token.ValidUntil), (found.Id, found.ApiKeyId, found.ValidUntil));
        Assert.Equal([token.Id], _tokens.GetByApiKey(key.Id).Select(t => t.Id));

        // One day is added, and CreateOrUpdate on the existing token id must store it, not insert
        // a second row.
        token.ValidUntil = token.ValidUntil.AddDays(1);
        Assert.True(_tokens.CreateOrUpdate(token));
        Assert.Equal(token.ValidUntil, _tokens.GetById(token.Id).ValidUntil);
    }

    [Fact]
    public void AccessToken_GetAllSaveAndDeleteByApiKey()
    {
        // keyA and keyB are new Guids with no API key saved for them; the test still expects these
        // tokens to be created.
        var keyA = Guid.NewGuid();
        var keyB = Guid.NewGuid();
        var a1 = NewToken(keyA);
        var a2 = NewToken(keyA);
        var b1 = NewToken(keyB);
        Assert.True(_tokens.Create(a1));
        Assert.True(_tokens.CreateOrUpdate(a2));
        Assert.True(_tokens.Create(b1));

        // Both sides are sorted because GetByApiKey's order is not part of what is checked.
        Assert.Equal(new[] { a1.Id, a2.Id }.Order(), _tokens.GetByApiKey(keyA).Select(t => t.Id).Order());
        Assert.Superset(new HashSet<Guid> { a1.Id, a2.Id, b1.Id }, _tokens.GetAll().Select(t => t.Id).ToHashSet());

        var oldText = b1.AccessToken;
        Assert.NotNull(_tokens.GetByToken(oldText));
        b1.AccessToken = "token-renewed-" + Guid.NewGuid();
        // Save stores the new token text, so the old text no longer finds b1.
        Assert.True(_tokens.Save(b1));
        Assert.Null(_tokens.GetByToken(oldText));
        Assert.Equal(b1.Id, _tokens.GetByToken(b1.AccessToken)!.Id);

        Assert.NotNull(_tokens.GetByToken(a1.AccessToken));
        // DeleteByApiKey removes keyA's tokens only; b1, under keyB, must remain.
        Assert.True(_tokens.DeleteByApiKey(keyA));
        Assert.Empty(_tokens.GetByApiKey(keyA));
        Assert.Null(_tokens.GetByToken(a1.AccessToken));
        var remaining = _tokens.GetAll().Select(t => t.Id).ToList();
        Assert.Contains(b1.Id, remaining);
        Assert.DoesNotContain(a1.Id, remaining);
        Assert.DoesNotContain(a2.Id, remaining);
    }
}
