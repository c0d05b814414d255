using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Repositories;

namespace RallaTro.IO.Data.Services;

/// <summary>
/// Builds slash-separated node type paths by walking parent ids.
/// </summary>
public class NodeTypePathService
{
    private NodeTypeRepository _nodeTypeRepository;

    public NodeTypePathService(NodeTypeRepository nodeTypeRepository)
    {
        _nodeTypeRepository = nodeTypeRepository;
    }

    /// <summary>
    /// Writes the result to node.Path as well as returning it. Example: Base &gt; Page gives
    /// "/Base/Page".
    /// </summary>
    public string GetPath(NodeTypeDataModel node)
    {
        if (node == null)
        {
            return string.Empty;
        }

        var current = node;
        var path = new List<string>();

        // Start from the node and go up the hierarchy
        path.Add(current.Name);
        while (!current.ParentId.Equals(Guid.Empty))
        {
            current = _nodeTypeRepository.GetById(current.ParentId);
            // A missing parent or a type listed as its own parent ends the walk; that type's name
            // is not added. Longer cycles are not detected.
            if (current == null || current.ParentId.Equals(current.Id))
            {
                break;
            }

            path.Add(current.Name);
        }

        path.Reverse();
        node.Path = "/" + string.Join("/", path);

        return node.Path;
    }

    /// <summary>
    /// Only the ids already in child.ParentIds are checked.
    /// </summary>
    public bool NodeIsSelfOrChildOf(NodeTypeDataModel parent, NodeTypeDataModel child)
    {
        if (parent == null || child == null)
        {
            return false;
        }

        if (parent.Id.Equals(child.Id))
        {
            return true;
        }

        if(child.ParentIds.Any(id => parent.Id.Equals(id)))
        {
            return true;
        }

        return false;
    }
}
