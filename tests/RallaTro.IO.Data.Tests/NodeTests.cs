/*
 * Exercises node storage, sibling ordering, the soft-delete recycle bin, NodePathService paths and
 * ancestry, and the GetNodeType extension. xUnit builds a fresh class instance for each test, so
 * each test creates its own Page node type and its own parent nodes. Child lookups by parent id
 * therefore stay isolated from other tests' nodes in the shared data.
 */
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Enums;
using RallaTro.IO.Data.Extensions;
using RallaTro.IO.Data.Repositories;
using RallaTro.IO.Data.Services;

namespace RallaTro.IO.Data.Tests;

public class NodeTests(DataFixture fixture) : IClassFixture<DataFixture>
{
    private readonly NodeRepository _nodes = fixture.Get<NodeRepository>();
    /// <summary>
    /// Runs once for each test, since xUnit constructs the class anew for every test method.
    /// </summary>
    private readonly Guid _nodeTypeId = fixture.Get<NodeTypeRepository>().Create("contentType", "Page", Guid.Empty).Id;

    [Fact]
    public void ChildrenAreFilteredByTypeAndSortedAndShowASaveAtOnce()
    {
        // Create takes name, node type, parent id and sort order. A Guid.Empty parent makes a
        // top-level node, and the kind defaults to content unless a TypeEnum is passed.
        var root = _nodes.Create("Root", _nodeTypeId, Guid.Empty, 0);
        var second = _nodes.Create("Second", _nodeTypeId, root.Id, 2);
        _nodes.Create("First", _nodeTypeId, root.Id, 1);
        _nodes.Create("Image", _nodeTypeId, root.Id, 0, TypeEnum.Media);
        _nodes.Create("Row", _nodeTypeId, root.Id, 0, TypeEnum.DataSet);

        // Without a TypeEnum, GetChildren lists only content children, sorted by SortOrder: First
        // (1) before Second (2). The media and data-set children are left out.
        Assert.Equal(["First", "Second"], _nodes.GetChildren(root.Id).Select(n => n!.Name));
        Assert.Equal(["Image"], _nodes.GetChildren(root.Id, TypeEnum.Media).Select(n => n!.Name));
        Assert.Equal(["Row"], _nodes.GetChildren(root.Id, TypeEnum.DataSet).Select(n => n!.Name));

        second.Name = "Renamed";
        second.SortOrder = 0;
        // Save writes both the new name and SortOrder 0, so Renamed now sorts ahead of First (1).
        Assert.True(_nodes.Save(second));
        Assert.Equal(["Renamed", "First"], _nodes.GetChildren(root.Id).Select(n => n!.Name));

        var added = new NodeDataModel { Name = "Added", NodeTypeId = _nodeTypeId, ParentId = root.Id, SortOrder = 5 };
        // The first CreateOrUpdate inserts the node, and the second, with the same Id, updates its
        // name.
        Assert.True(_nodes.CreateOrUpdate(added));
        added.Name = "Updated";
        Assert.True(_nodes.CreateOrUpdate(added));
        Assert.Equal("Updated", _nodes.GetById(added.Id)!.Name);
        // Sort orders 0, 1 and 5 give Renamed, First, Updated.
        Assert.Equal(["Renamed", "First", "Updated"], _nodes.GetChildren(root.Id).Select(n => n!.Name));
        Assert.Contains(_nodes.GetByNodeTypeId(_nodeTypeId), n => n!.Id == added.Id);
        Assert.Contains(_nodes.GetAll(), n => n.Id == added.Id);
        // No node has the empty Guid as its id, so the lookup returns null.
        Assert.Null(_nodes.GetById(Guid.Empty));
    }

    [Fact]
    public void SoftDeleteRestoreAndDeleteFinal()
    {
        var parent = _nodes.Create("Parent", _nodeTypeId, Guid.Empty, 0);
        var child = _nodes.Create("Child", _nodeTypeId, parent.Id, 0);
        var deletedBefore = _nodes.GetAllDeletedCount();
        var userId = Guid.NewGuid();

        // Delete soft-deletes the node, records the given user in DeletedBy, and returns the
        // parent node.
        Assert.Equal(parent.Id, _nodes.Delete(child.Id, userId).Id);
        Assert.Empty(_nodes.GetChildren(parent.Id));
        var deleted = Assert.Single(_nodes.GetAllDeleted(), n => n!.Id == child.Id)!;
        Assert.Equal(userId, deleted.DeletedBy);
        Assert.Equal(deletedBefore + 1, _nodes.GetAllDeletedCount());
        // Soft-deleted nodes drop out of GetByNodeTypeId unless includeDeleted is true.
        Assert.DoesNotContain(_nodes.GetByNodeTypeId(_nodeTypeId), n => n!.Id == child.Id);
        Assert.Contains(_nodes.GetByNodeTypeId(_nodeTypeId, includeDeleted: true), n => n!.Id == child.Id);

        // Restore clears both IsDeleted and DeletedBy and puts the node back under its parent.
        var restored = _nodes.Restore(child.Id);
        Assert.False(restored.IsDeleted);
        Assert.Equal(Guid.Empty, restored.DeletedBy);
        Assert.Equal([child.Id], _nodes.GetChildren(parent.Id).Select(n => n!.Id));
        Assert.Equal(deletedBefore, _nodes.GetAllDeletedCount());

        Assert.True(_nodes.DeleteFinal(child.Id));
        Assert.Null(_nodes.GetById(child.Id));
        // DeleteFinal removes the row for good. A second call finds nothing and returns false.
        Assert.False(_nodes.DeleteFinal(child.Id));
    }

    [Fact]
    public void PathsAndAncestry()
    {
        var paths = fixture.Get<NodePathService>();
        var home = _nodes.Create("Home", _nodeTypeId, Guid.Empty, 0);
        var news = _nodes.Create("News", _nodeTypeId, home.Id, 0);
        var item = _nodes.Create("Item", _nodeTypeId, news.Id, 0, TypeEnum.Media);

        // GetPath joins ancestor names from the top-level node down, each prefixed with a slash.
        Assert.Equal("/Home/News/Item", paths.GetPath(item));
        Assert.Equal("/Home/News/Item", item.Path);
        Assert.Equal("/Home", paths.GetPath(home));

        // ParentIds is set by hand here, and the ancestry checks below depend on it.
        item.ParentIds = [home.Id, news.Id];
        // The first argument is the possible ancestor. Home contains Item, a node counts as its
        // own self, and Item does not contain Home.
        Assert.True(paths.NodeIsSelfOrChildOf(home, item));
        Assert.True(paths.NodeIsSelfOrChildOf(item, item));
        Assert.False(paths.NodeIsSelfOrChildOf(item, home));

        // GetNodeType reports the kind a node was created with: Media when TypeEnum.Media was
        // passed, Content by default.
        Assert.Equal(TypeEnum.Media, item.GetNodeType());
        Assert.Equal(TypeEnum.Content, home.GetNodeType());
    }
}
