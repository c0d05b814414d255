/*
 * Loads the field groups of a node type and attaches their fields. "DefaultGroup" entries belong
 * to the type itself. A "ReusableGroup" entry holds, in Value, the id of another node type whose
 * groups are pulled in. The reusable entries come in two shapes. ResolveReusableGroups returns the
 * referenced type's own groups, each with its fields. ResolveReusableGroupsForBuilder returns the
 * referencing group itself, with all referenced fields merged in and its name replaced by the
 * referenced type's name.
 */
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Repositories;

namespace RallaTro.IO.Data.Services;

public class NodeTypeGroupFieldService
{
    private NodeTypeGroupRepository _groupRepository;
    private NodeTypeFieldRepository _fieldRepository;
    private NodeTypeRepository _nodeTypeRepository;

    public NodeTypeGroupFieldService(NodeTypeGroupRepository groupRepository, NodeTypeFieldRepository fieldRepository, NodeTypeRepository nodeTypeRepository)
    {
        _groupRepository = groupRepository;
        _fieldRepository = fieldRepository;
        _nodeTypeRepository = nodeTypeRepository;
    }

    /// <summary>
    /// Load all groups with all fields of node type
    /// </summary>
    /// <param name="nodeType"></param>
    /// <returns></returns>
    public IEnumerable<NodeTypeGroupDataModel> ResolveGroups(NodeTypeDataModel nodeType)
    {
        // The Type comparison ignores case, and groups of any other Type are dropped from the
        // result. Fields is assigned onto the group objects the repository returned.
        var groups = this._groupRepository.GetByNodeId(nodeType.Id);
        var response = new List<NodeTypeGroupDataModel>();
        foreach (var group in groups.Where(g => g.Type.Equals("DefaultGroup", StringComparison.InvariantCultureIgnoreCase)))
        {
            group.Fields = _fieldRepository.GetByGroupId(group.Id);
            response.Add(group);
        }
        return response;
    }

    /// <summary>
    /// Loads all reusable groups with all fields (Matching the original type for each field of every reusable group)
    /// </summary>
    /// <param name="nodeType"></param>
    /// <returns></returns>
    public IEnumerable<NodeTypeGroupDataModel> ResolveReusableGroups(NodeTypeDataModel nodeType)
    {
        var groups = this._groupRepository.GetByNodeId(nodeType.Id);
        var response = new List<NodeTypeGroupDataModel>();
        foreach (var group in groups.Where(g => g.Type.Equals("ReusableGroup", StringComparison.InvariantCultureIgnoreCase)))
        {
            // A Value that does not parse as a Guid skips the group without error.
            if(Guid.TryParse(group.Value, out var id))
            {
                // Every group of the referenced type is added whatever its Type, and none is
                // expanded further.
                foreach(var reusableGroup in _groupRepository.GetByNodeId(id))
                {
                    reusableGroup.Fields = _fieldRepository.GetByGroupId(reusableGroup.Id);
                    response.Add(reusableGroup);
                }
            }
        }
        return response;
    }

    public IEnumerable<NodeTypeGroupDataModel> ResolveReusableGroupsForBuilder(NodeTypeDataModel nodeType)
    {
        var groups = this._groupRepository.GetByNodeId(nodeType.Id);
        var response = new List<NodeTypeGroupDataModel>();
        foreach (var group in groups.Where(g => g.Type.Equals("ReusableGroup", StringComparison.InvariantCultureIgnoreCase)))
        {
            if (Guid.TryParse(group.Value, out var id))
            {
                // Fields already on the group are kept and the referenced fields are appended. For
                // example, referenced groups holding 2 and 3 fields give one group with 5 more
                // fields.
                foreach (var reusableGroup in _groupRepository.GetByNodeId(id))
                {
                    // Each pass adds the fields of one group of the referenced type.
                    group.Fields = (group.Fields ?? new List<NodeTypeFieldDataModel>()).Concat(_fieldRepository.GetByGroupId(reusableGroup.Id)).ToList();
                }
                // The group's own name is replaced. It becomes empty when the referenced type is
                // not found.
                group.Name = _nodeTypeRepository.GetById(id)?.Name ?? "";
                // The group is returned even when the referenced type has no groups; its Fields
                // then stay as loaded.
                response.Add(group);
            }
        }
        return response;
    }
}
