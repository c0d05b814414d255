using Dapper;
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
public class UserTypeFieldRepository : BaseDataRepository<UserTypeFieldDataModel>, IDataRepository<UserTypeFieldDataModel>
{
    public UserTypeFieldRepository(IConfiguration configuration, IServiceProvider serviceProvider) : base(configuration, serviceProvider)
    {
        // Maps to UserTypeFields. Each row belongs to a group in UserTypeGroups through GroupId.
        TableName = "UserTypeFields";
    }
    
    public string GetCreateTableSql() {
        // The GroupId foreign key means fields must be removed before their group, which is why
        // the group repository deletes fields first.
        return @"
                CREATE TABLE UserTypeFields (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    GroupId UNIQUEIDENTIFIER NOT NULL,
                    Name NVARCHAR(256) NOT NULL,
                    Type NVARCHAR(256) NOT NULL,
                    SortOrder int NOT NULL,
                    SettingsRaw NVARCHAR(MAX),
                    CONSTRAINT FK_UserTypeFields_GroupId FOREIGN KEY (GroupId) REFERENCES UserTypeGroups(Id)
                );";
    }
    
    public bool Create(UserTypeFieldDataModel userTypeFieldDataModel)
    {
        string sql = @"INSERT INTO UserTypeFields (Id, GroupId, Name, Type, SortOrder, SettingsRaw) VALUES (@Id, @GroupId, @Name, @Type, @SortOrder, @SettingsRaw)";
        Create(sql, userTypeFieldDataModel, true);
        return true;
    }

    public bool CreateOrUpdate(UserTypeFieldDataModel userTypeFieldDataModel)
    {
        if (GetById(userTypeFieldDataModel.Id) == null)
        {
            return Create(userTypeFieldDataModel);
        }

        return Update(userTypeFieldDataModel);
    }

    /// <summary>
    /// Selects an entity by the given <see cref="Guid"/>
    /// </summary>
    /// <param name="id"></param>
    /// <returns>A <see cref="UserTypeFieldDataModel"/> or null if not found</returns>
    public new UserTypeFieldDataModel GetById(Guid id)
    {
        return base.GetById(id);
    }

    /// <summary>
    /// Gets all fields of a given user type
    /// </summary>
    /// <param name="userTypeId"></param>
    /// <returns></returns>
    public IEnumerable<UserTypeFieldDataModel> GetByUserTypeId(Guid userTypeId)
    {
        // Fields belong to groups, and UserTypeGroups holds the UserTypeId.
        var groupIds = new List<Guid>();
        RunSql(connection => groupIds = connection.Query<Guid>("SELECT Id FROM UserTypeGroups WHERE UserTypeId = @UserTypeId", new { UserTypeId = userTypeId }).ToList());
        return groupIds.SelectMany(GetByGroupId).OrderBy(f => f.SortOrder);
    }

    /// <summary>
    /// Deletes all fields of a given user type
    /// </summary>
    /// <param name="userTypeId"></param>
    /// <returns></returns>
    public bool DeleteByUserTypeId(Guid userTypeId)
    {
        // Deletes happen one row at a time, with no transaction, so a failure partway leaves the
        // earlier deletes in place.
        foreach (var field in GetByUserTypeId(userTypeId))
        {
            Delete(field.Id);
        }
        return true;
    }

    /// <summary>
    /// Saves the given <see cref="UserTypeGroupDataModel"/>, by setting the correct TemplateGroupId and Id on fields
    /// and performing Update or Create operations as needed. Also deletes fields that are no longer relevant.
    /// </summary>
    /// <param name="userTypeGroup"></param>
    /// <returns></returns>
    public bool Save(UserTypeGroupDataModel userTypeGroup)
    {
        // Get fields that are to be deleted by checking for the fields in the group
        var currentFields = GetByGroupId(userTypeGroup.Id);
        // Stored fields of the group whose Id is absent from the incoming list are deleted before
        // any updates or inserts are made.
        foreach (var fieldToDelete in currentFields.Where(c => !userTypeGroup.Fields.Any(f => f.Id.Equals(c.Id) )))
        {
            Delete(fieldToDelete.Id);
        }

        foreach (var field in userTypeGroup.Fields)
        {
            // Matching is done by Id against the stored fields. An incoming Id that does not
            // belong to this group is treated as new.
            var existingField = currentFields.FirstOrDefault(c => c.Id.Equals(field.Id));
            if (existingField != null)
            {
                existingField.Name = field.Name;
                existingField.SortOrder = field.SortOrder;
                existingField.Type = field.Type;
                // Settings is assigned here, but Update writes SettingsRaw. The model has to keep
                // the two in step for the change to persist.
                existingField.Settings = field.Settings;
                Update(existingField);
            }
            else
            {
                existingField = field;
                // New fields always get a fresh Guid and this group's Id, so any Id sent by the
                // caller is discarded and the caller's object is mutated.
                existingField.Id = Guid.NewGuid();
                existingField.GroupId = userTypeGroup.Id;
                Create(existingField);
            }
        }
        return true;
    }

    public bool Update(UserTypeFieldDataModel userTypeFieldDataModel)
    {
        string sql = @"UPDATE UserTypeFields SET GroupId = @GroupId, Name = @Name, Type = @Type, SortOrder = @SortOrder, SettingsRaw = @SettingsRaw WHERE Id = @Id";
        var parameters = new {userTypeFieldDataModel.Id, userTypeFieldDataModel.GroupId, userTypeFieldDataModel.Name, userTypeFieldDataModel.Type, userTypeFieldDataModel.SortOrder, userTypeFieldDataModel.SettingsRaw};
        return Update(userTypeFieldDataModel.Id, sql, parameters);
    }
    
    public bool DeleteByGroupId(Guid groupId)
    {
        foreach (var field in GetByGroupId(groupId))
        {
            Delete(field.Id);
        }
        return true;
    }

    /// <summary>
    /// Gets all fields of a given TemplateGroup
    /// </summary>
    /// <param name="groupId"></param>
    /// <returns></returns>
    public IEnumerable<UserTypeFieldDataModel> GetByGroupId(Guid groupId)
    {
        var whereClause = new {GroupId = groupId};
        // Rows are sorted in memory by SortOrder after being read in Id order.
        return Get(whereClause, ChainingEnum.AND, 0, -1, "Id", false, true).OrderBy(f => f.SortOrder);
    }
}
