/*
 * Checks that a language can be found by culture and that its fallback points at another stored
 * language. It also checks that rename, paging, count and delete see the same two rows; the exact
 * counts rely on this class's fixture holding no other languages.
 */
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Repositories;

namespace RallaTro.IO.Data.Tests;

public class LanguageTests(DataFixture fixture) : IClassFixture<DataFixture>
{
    private readonly LanguageRepository _languages = fixture.Get<LanguageRepository>();

    [Fact]
    public void CultureLookupAndFallbackRoundTrip()
    {
        var english = new LanguageDataModel { Name = "English", Culture = "en" };
        // english.Id is read before english is created. The later fallback lookups only pass if
        // the Id is fixed on the model and kept by Create.
        var german = new LanguageDataModel { Name = "Deutsch", Culture = "de", FallbackLanguageId = english.Id };
        Assert.True(_languages.Create(english));
        Assert.True(_languages.CreateOrUpdate(german));

        var found = _languages.GetByCulture("de")!;
        Assert.Equal(german.Id, found.Id);
        Assert.Equal(english.Id, found.FallbackLanguageId);
        Assert.Equal("English", _languages.GetById(found.FallbackLanguageId).Name);

        german.Name = "German";
        Assert.True(_languages.CreateOrUpdate(german));
        Assert.Equal("German", _languages.GetById(german.Id).Name);
        // Paging with a null filter returns both languages in name order.
        Assert.Equal(["English", "German"], _languages.GetPaged(null, 0, 10).Select(l => l!.Name));
        // Skipping one and taking one leaves only German.
        Assert.Equal(["German"], _languages.GetPaged(null, 1, 1).Select(l => l!.Name));
        Assert.Equal(2, _languages.GetAll().Count());
        Assert.Equal(2, _languages.Count());

        Assert.True(_languages.Delete(german.Id));
        // After the delete, GetByCulture returns null for the removed culture.
        Assert.Null(_languages.GetByCulture("de"));
        Assert.Equal(1, _languages.Count());
    }
}
