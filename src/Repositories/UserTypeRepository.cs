using Microsoft.Extensions.Configuration;
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Enums;

namespace RallaTro.IO.Data.Repositories;

/// <summary>
/// Represents a creator for database tables relevant to User types. For instance the users
/// created after registration will relate to a "UserTypes" table, which defines the "User Types" aka
/// Groupings of users, typically for "Editor", "Telephonist", "Writer", or other "Editorial" roles, but they
/// can be used as Member-Groups. The "UserTypes" only define the grouping, not which permissions they end up with. 
///
/// Each "UserType" is made up of "TemplateGroups", which in turn are made up of "TemplateFields". 
/// Fields define key-value properties that can be saved to specific users, and which fields are availabe to the system
/// is set via the "UserTypeTemplateField" type. 
/// </summary>
public partial class UserTypeRepository : BaseDataRepository<UserTypeDataModel>, IDataRepository<UserTypeDataModel>
{
    private UserTypeGroupRepository _userTypeGroupRepository;
    
    public UserTypeRepository(IConfiguration configuration, UserTypeGroupRepository userTypeGroupRepository,
        IServiceProvider serviceProvider) : base(configuration, serviceProvider)
    {
        // Depends on the group repository so that deleting a user type can cascade to its groups
        // and fields.
        _userTypeGroupRepository = userTypeGroupRepository;
        TableName = "UserTypes";
    }

    public bool CreateOrSave(UserTypeDataModel userTypeDataModel)
    {
        if (GetById(userTypeDataModel.Id) == null)
        {
            return Create(userTypeDataModel);
        }

        // Only ParentId, Name, AccessBackend and SortOrder are written. Groups on the model are saved through
        // UserTypeGroupRepository.Save.
        return Update(userTypeDataModel);
    }

    /// <summary>
    /// Deletes the UserType and related data of the given <see cref="Guid"/>, ie. the Id passed. 
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public bool Delete(Guid id)
    {
        // Delete template group fields and related
        _userTypeGroupRepository.DeleteByUserTypeId(id);
        // Runs after the groups and their fields are gone, because the foreign key on
        // UserTypeGroups.UserTypeId blocks deleting a referenced user type.
        return base.Delete(id);
    }

    /// <summary>
    /// Saves information contained in the given <see cref="UserTypeDataModel"/>, which includes <see cref="UserTypeDataModel.Name"/>,
    /// <see cref="UserTypeDataModel.AccessBackend"/>, <see cref="UserTypeDataModel.ParentId"/> and <see cref="UserTypeDataModel.SortOrder"/>
    /// </summary>
    /// <param name="userType"></param>
    /// <returns>True if saved(or created) succesfully</returns>
    public bool Save(UserTypeDataModel userType)
    {
        var whereClause = new {userType.Id};
        var storedUserType = GetSingle(whereClause);
        if (storedUserType == null)
        {
            return Create(userType);
        }
        // The update is skipped when the stored row equals the given model, and then false is
        // returned.
        if (!storedUserType.Equals(userType))
        {
            Update(userType);
            return true;
        }
        return false;
    }
}
