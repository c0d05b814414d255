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
public class UserTypeGroupRepository : BaseDataRepository<UserTypeGroupDataModel>, IDataRepository<UserTypeGroupDataModel>
{
    private UserTypeFieldRepository _userTypeFieldRepository;
    
    /// <summary>
    /// Depends on the field repository so that groups can cascade deletes and saves to their
    /// fields.
    /// </summary>
    public UserTypeGroupRepository(IConfiguration configuration, UserTypeFieldRepository userTypeFieldRepository, IServiceProvider serviceProvider) : base(configuration, serviceProvider)
    {
        _userTypeFieldRepository = userTypeFieldRepository;
        TableName = "UserTypeGroups";
    }

    public string GetCreateTableSql() {
        // UserTypeId must reference an existing UserTypes row. UserTypeFields, in turn, references
        // this table, so fields must be deleted before groups.
        return @"
                CREATE TABLE UserTypeGroups (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    Name NVARCHAR(256) NOT NULL,
                    Type NVARCHAR(256) NOT NULL,
                    SortOrder int NOT NULL,
                    UserTypeId UNIQUEIDENTIFIER NOT NULL,
                    Value NVARCHAR(256),
                    CONSTRAINT FK_UserTypeGroups_UserTypeId FOREIGN KEY (UserTypeId) REFERENCES UserTypes(Id)
                );";
    }

    public bool Create(UserTypeGroupDataModel userTypeGroupDataModel)
    {
        string sql = @"INSERT INTO UserTypeGroups (Id, Name, Type, SortOrder, UserTypeId, Value) 
                                        VALUES (@Id, @Name, @Type, @SortOrder, @UserTypeId, @Value)";
        Create(sql, userTypeGroupDataModel, true);
        return true;
    }

    public bool CreateOrUpdate(UserTypeGroupDataModel userTypeGroupDataModel)
    {
        if (GetById(userTypeGroupDataModel.Id) == null)
        {
            return Create(userTypeGroupDataModel);
        }

        return Update(userTypeGroupDataModel);
    }

    /// <summary>
    /// Gets all templategroups of a given user type
    /// </summary>
    /// <param name="userTypeId"></param>
    /// <returns></returns>
    public IEnumerable<UserTypeGroupDataModel> GetByUserTypeId(Guid userTypeId)
    {
        var whereClause = new {UserTypeId = userTypeId};
        // Groups are returned in SortOrder order, which is also the order Save later walks over
        // the stored groups.
        return Get(whereClause, ChainingEnum.AND, 0, -1, "Id", false, true).OrderBy(g => g.SortOrder);
    }

    /// <summary>
    /// Deletes all templategroups of a given user type
    /// </summary>
    /// <param name="userTypeId"></param>
    /// <returns></returns>
    public bool DeleteByUserTypeId(Guid userTypeId)
    {
        // Each group's fields are deleted before the group itself, because the foreign key on
        // UserTypeFields.GroupId would otherwise reject the group delete.
        foreach (var group in GetByUserTypeId(userTypeId))
        {
            _userTypeFieldRepository.DeleteByGroupId(group.Id);
            Delete(group.Id);
        }
        return true;
    }

    /// <summary>
    /// Saves the given <see cref="UserTypeDataModel"/>, by setting the correct <see cref="Guid"/> of TemplateGroups and fields,
    /// and performing Update or Create operations as needed. Also deletes groups and their fields that are no longer relevant.
    /// </summary>
    /// <param name="userTypeToSave"></param>
    /// <returns></returns>
    public bool Save(UserTypeDataModel userTypeToSave)
    {
        // Get user type of containing template group, to be able to deduce what has changed
        var currentUserTypeGroups = GetByUserTypeId(userTypeToSave.Id);
        // This query is deferred, but it is enumerated before any inserts, so it only sees the
        // groups that were stored before saving.
        var groupsToDelete = currentUserTypeGroups.Where(c => !userTypeToSave.Groups.Any(f => f.Id.Equals(c.Id)));
        foreach (var groupToDelete in groupsToDelete)
        {
            // The fields are removed first for the same foreign-key reason as in
            // DeleteByUserTypeId.
            _userTypeFieldRepository.DeleteByGroupId(groupToDelete.Id);
            Delete(groupToDelete.Id);
        }
        foreach (var group in userTypeToSave.Groups)
        {
            var existingGroup = currentUserTypeGroups.FirstOrDefault(c => c.Id.Equals(group.Id));
            if (existingGroup != null)
            {
                existingGroup.Name = group.Name;
                existingGroup.SortOrder = group.SortOrder;
                existingGroup.Type = group.Type;
                // Fields are not written by Update. They are copied here so that the field save
                // below receives the incoming list.
                existingGroup.Fields = group.Fields;
                existingGroup.Value = group.Value;
                Update(existingGroup);
            }
            else
            {
                existingGroup = group;
                // A new group gets a fresh Guid and this user type's Id, replacing any Id sent by
                // the caller, before its fields are saved under that new Id.
                existingGroup.Id = Guid.NewGuid();
                existingGroup.UserTypeId = userTypeToSave.Id;
                Create(existingGroup);
            }

            // This runs after the group row exists, because new fields reference the group's Id
            // through the foreign key.
            _userTypeFieldRepository.Save(existingGroup);
        }

        return true;
    }

    /// <summary>
    /// Saves the given <see cref="UserTypeGroupDataModel.Name"/>, <see cref="UserTypeGroupDataModel.SortOrder"/>,<see cref="UserTypeGroupDataModel.UserTypeId"/>,
    /// <see cref="UserTypeGroupDataModel.Type"/>.<br/>
    /// Does not save fields, use <see cref="UserTypeFieldRepository.Save"/>, an then this method. Though the UserTypeUtility should handle this.
    /// </summary>
    /// <param name="userTypeGroupDataModel"></param>
    /// <returns></returns>
    public bool Update(UserTypeGroupDataModel userTypeGroupDataModel)
    {
        string sql = @"UPDATE UserTypeGroups SET 
                     Name = @Name, 
                     Type = @Type, 
                     SortOrder = @SortOrder, 
                     UserTypeId = @UserTypeId, 
                     Value = @Value
                 WHERE Id = @Id";
        // Fields is ignored here. Only the group's own columns are written.
        var parameters = new { userTypeGroupDataModel.Id, userTypeGroupDataModel.Name, userTypeGroupDataModel.Type, userTypeGroupDataModel.UserTypeId, userTypeGroupDataModel.Value, userTypeGroupDataModel.SortOrder};
        return Update(userTypeGroupDataModel.Id, sql, parameters);
    }
}
