/*
 * Builds a slash-separated path of node names by walking ParentId links through NodeRepository,
 * one lookup per ancestor. It also tests ancestry using the node's ParentIds list, without calling
 * the repository.
 */
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Repositories;

namespace RallaTro.IO.Data.Services;

public class NodePathService
{
    private NodeRepository _nodeRepository;

    public NodePathService(NodeRepository nodeRepository)
    {
        _nodeRepository = nodeRepository;
    }

    public string GetPath(NodeDataModel node)
    {
        if (node == null)
        {
            return string.Empty;
        }

        var currentNode = node;
        var path = new List<string>();

        // Start from the node and go up the hierarchy
        path.Add(currentNode.Name);
        while (!currentNode.ParentId.Equals(Guid.Empty))
        {
            currentNode = _nodeRepository.GetById(currentNode.ParentId);
            // A missing parent, or a node listed as its own parent, ends the walk without adding
            // that node's name.
            if (currentNode == null || currentNode.ParentId.Equals(currentNode.Id))
            {
                break;
            }

            path.Add(currentNode.Name);
        }

        // Names are collected child-first, so they are reversed. For example, C with parent B,
        // whose parent A has an empty ParentId, collects [C, B, A] and yields "/A/B/C". The result
        // is also written to node.Path.
        path.Reverse();
        node.Path = "/" + string.Join("/", path);

        return node.Path;
    }

    public bool NodeIsSelfOrChildOf(NodeDataModel parent, NodeDataModel child)
    {
        if (parent == null || child == null)
        {
            return false;
        }

        if (parent.Id.Equals(child.Id))
        {
            return true;
        }

        // Relies on the ParentIds already loaded on the child, so the answer is only as current as
        // that list.
        if(child.ParentIds.Any(id => parent.Id.Equals(id)))
        {
            return true;
        }

        return false;
    }
}
