/*
 * Exercises per-language node URLs and the relations between sources and targets. The URL test
 * checks lookup by node and language, paging ordered by URL text, and which columns an update
 * writes. The relation test checks lookup from the source side (whole source or one source
 * version) and from the target side, then single and bulk deletes.
 */
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Repositories;

namespace RallaTro.IO.Data.Tests;

public class NodeUrlAndRelationTests(DataFixture fixture) : IClassFixture<DataFixture>
{
    [Fact]
    public void UrlOfANodeInALanguageAndPagesOrderedByUrl()
    {
        var urls = fixture.Get<NodeUrlRepository>();
        var (nodeId, english, german) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var englishUrl = new NodeUrlDataModel { NodeId = nodeId, LanguageId = english, Url = "/b-news" };
        Assert.True(urls.Create(englishUrl));
        Assert.True(urls.CreateOrUpdate(new NodeUrlDataModel { NodeId = nodeId, LanguageId = german, Url = "/a-nachrichten" }));
        // URLs are inserted as b, a, c, so the ordering checked below must come from sorting.
        Assert.True(urls.Create(new NodeUrlDataModel { NodeId = Guid.NewGuid(), LanguageId = english, Url = "/c-home" }));

        // GetBy looks a URL up by the pair of node id and language id.
        Assert.Equal(englishUrl.Id, urls.GetBy(nodeId, english).Id);
        Assert.Equal("/a-nachrichten", urls.GetBy(nodeId, german).Url);
        // With default arguments, GetPaged returns every URL ordered by the URL text.
        Assert.Equal(["/a-nachrichten", "/b-news", "/c-home"], urls.GetPaged().Select(u => u.Url));
        // Skipping one and taking one returns the second URL alphabetically.
        Assert.Equal(["/b-news"], urls.GetPaged(1, 1).Select(u => u.Url));
        Assert.Equal(3, urls.Count());

        englishUrl.Url = "/news";
        englishUrl.NodeId = Guid.NewGuid();
        // The update writes the new Url but keeps the stored NodeId, as the next assert shows, so
        // an existing URL stays tied to its original node.
        Assert.True(urls.CreateOrUpdate(englishUrl));
        Assert.Equal(("/news", nodeId), (urls.GetById(englishUrl.Id).Url, urls.GetById(englishUrl.Id).NodeId));
        englishUrl.Url = "/latest";
        Assert.True(urls.Save(englishUrl));
        // After Save, the URL is still found under the original node id.
        Assert.Equal("/latest", urls.GetBy(nodeId, english).Url);

        Assert.True(urls.Delete(englishUrl.Id));
        Assert.Null(urls.GetBy(nodeId, english));
    }

    [Fact]
    public void RelationsAreFoundFromBothSidesAndDeleteAllEmptiesTheTable()
    {
        var relations = fixture.Get<RelationRepository>();
        var (source, version, target) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // Every relation shares one source. Each gets its own random FieldId, and only the version
        // and target vary between calls.
        RelationDataModel Relation(Guid sourceVersion, Guid targetId) => new()
        {
            SourceId = source, SourceVersionId = sourceVersion, SourceType = "Node",
            TargetId = targetId, TargetType = "Media", FieldId = Guid.NewGuid(),
        };
        var first = Relation(version, target);
        var other = Relation(Guid.NewGuid(), Guid.NewGuid());
        Assert.True(relations.Create(first));
        Assert.True(relations.Create(other));

        Assert.Equal(2, relations.GetBySourceId(source).Count());
        // Only first uses the version id passed to GetBySourceVersion, so other is excluded even
        // though it has the same source.
        Assert.Equal([first.Id], relations.GetBySourceVersion(source, version).Select(r => r.Id));
        Assert.Equal([first.Id], relations.GetByTargetId(target).Select(r => r.Id));
        Assert.Equal(2, relations.Count());

        other.TargetId = target;
        // Save rewrites TargetId, so both relations now point at the same target.
        Assert.True(relations.Save(other));
        Assert.Equal(target, relations.GetById(other.Id)!.TargetId);
        Assert.Equal(2, relations.GetByTargetId(target).Count());

        Assert.True(relations.Delete(first.Id));
        Assert.Equal([other.Id], relations.GetBySourceId(source).Select(r => r.Id));
        // DeleteAll empties the whole relation table, so both the source lookup and Count see
        // nothing.
        Assert.True(relations.DeleteAll());
        Assert.Empty(relations.GetBySourceId(source));
        Assert.Equal(0, relations.Count());
    }
}
