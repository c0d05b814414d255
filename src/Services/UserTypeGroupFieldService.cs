/*
 * Loads a user type's groups and fills in fields for its "DefaultGroup" entries. The Guid overload
 * first resolves the user type, then defers to the model overload.
 */
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaTro.IO.Data.Services;

public class UserTypeGroupFieldService
{
    private UserTypeGroupRepository _groupRepository;
    private UserTypeFieldRepository _fieldRepository;
    private UserTypeRepository _userTypeRepository;

    public UserTypeGroupFieldService(UserTypeGroupRepository groupRepository, UserTypeFieldRepository fieldRepository, UserTypeRepository userTypeRepository)
    {
        _groupRepository = groupRepository;
        _fieldRepository = fieldRepository;
        _userTypeRepository = userTypeRepository;
    }

    public IEnumerable<UserTypeGroupDataModel> ResolveGroups(Guid userTypeId)
    {
        var userType = _userTypeRepository.GetById(userTypeId);
        if (userType == null)
        {
            // An unknown id yields an empty list rather than null.
            return new List<UserTypeGroupDataModel>();
        }

        return ResolveGroups(userType);
    }

    /// <summary>
    /// Load all groups with all fields of user type
    /// </summary>
    /// <param name="userType"></param>
    /// <returns></returns>
    public IEnumerable<UserTypeGroupDataModel> ResolveGroups(UserTypeDataModel userType)
    {
        // ToList fixes the group objects, so the Fields assigned in the loop stay on the objects
        // returned even if the repository gives a deferred sequence.
        var groups = _groupRepository.GetByUserTypeId(userType.Id).ToList();
        foreach (var group in groups.Where(g => g.Type.Equals("DefaultGroup", StringComparison.InvariantCultureIgnoreCase)))
        {
            group.Fields = _fieldRepository.GetByGroupId(group.Id);
        }
        // All groups are returned. Unlike the node-type version, groups of other types stay in the
        // result with their Fields left as loaded.
        return groups;
    }
}
