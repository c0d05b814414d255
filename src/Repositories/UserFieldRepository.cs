/*
 * Reads and writes per-user field values in the UserField table through the BaseDataRepository
 * helpers, keyed by the row Id. Create inserts a row, and Update and Save write FieldId, UserId
 * and Value for an existing Id. CreateOrUpdate and Save first look the row up by Id to choose
 * between insert and update. The query methods pass anonymous where-objects to the base Get, and
 * DeleteByUserId clears every row of a user.
 */
using Microsoft.Extensions.Configuration;
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Enums;

namespace RallaTro.IO.Data.Repositories;

/// <summary>
/// Repository for <see cref="UserFieldDataModel"/>
/// </summary>
public class UserFieldRepository : BaseDataRepository<UserFieldDataModel>, IDataRepository<UserFieldDataModel>
{
    public UserFieldRepository(IConfiguration configuration, IServiceProvider serviceProvider) : base(configuration,
        serviceProvider)
    {
        // The base helpers used below (GetById, Get, Delete) work against TableName, so it must be
        // set before any of them is called.
        TableName = "UserField";
    }
    
    public bool Create(UserFieldDataModel userFieldDataModel)
    {
        string sql = @"INSERT INTO UserField (Id, UserId, FieldId, Value) VALUES (@Id, @UserId, @FieldId, @Value)";
        // The result of the base Create is ignored, so this method returns true whatever the
        // insert yields.
        Create(sql, userFieldDataModel, true);
        return true;
    }

    public bool CreateOrUpdate(UserFieldDataModel userFieldDataModel)
    {
        // Costs one read before every write. A missing Id leads to an insert that keeps the
        // model's own Id rather than the column's NEWID() default.
        if (GetById(userFieldDataModel.Id) == null)
        {
            return Create(userFieldDataModel);
        }

        return Update(userFieldDataModel);
    }

    public string GetCreateTableSql() {
        return @"
                CREATE TABLE UserField (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    FieldId UNIQUEIDENTIFIER NOT NULL,
                    UserId UNIQUEIDENTIFIER NOT NULL,
                    Value NVARCHAR(MAX),
                    CONSTRAINT FK_UserField_UserId FOREIGN KEY (UserId) REFERENCES Users(Id)
                );";
    }
    
    public bool Update(UserFieldDataModel userFieldDataModel)
    {
        string sql = @"UPDATE UserField SET 
                     FieldId = @FieldId, 
                     UserId = @UserId, 
                     Value = @Value
                 WHERE Id = @Id";
        // Only these four values are bound, matching the parameter names in the SQL above.
        var parameters = new {userFieldDataModel.Id, userFieldDataModel.FieldId, userFieldDataModel.UserId, userFieldDataModel.Value};
        return Update(userFieldDataModel.Id, sql, parameters);
    }

    public bool Save(UserFieldDataModel userFieldDataModel)
    {
        var existingUserField = GetById(userFieldDataModel.Id);
        if (existingUserField != null)
        {
            // The incoming values are copied onto the loaded row, and that row is what gets
            // written.
            existingUserField.FieldId = userFieldDataModel.FieldId;
            existingUserField.Value = userFieldDataModel.Value;
            existingUserField.UserId = userFieldDataModel.UserId;
            var sql = "UPDATE UserField SET FieldId = @FieldId, Value = @Value, UserId = @UserId WHERE Id = @Id";
            var parameters = new {existingUserField.Id, existingUserField.FieldId, existingUserField.UserId, existingUserField.Value};
            // The Update result is discarded, so Save returns true on both paths.
            Update(existingUserField.Id, sql, parameters);
        }
        else
        {
            Create(userFieldDataModel);
        }

        return true;
    }

    public IEnumerable<UserFieldDataModel> GetByUserId(Guid userId)
    {
        var whereClause = new {UserId = userId };
        return Get(whereClause, ChainingEnum.AND, 0,-1,"Id", false, true);
    }
    
    public IEnumerable<UserFieldDataModel> GetByContainingUUID()
    {
        var whereClause = new {Value = "%____-____-____-____-__________%" };
        return Get(whereClause, ChainingEnum.AND, 0,-1,"Id", false, true);
    }
    
    public IEnumerable<UserFieldDataModel> GetByContainingUUID(Guid userId)
    {
        // With ChainingEnum.AND, a row must match both the UserId and the Value filter.
        var whereClause = new {UserId = userId, Value = "%____-____-____-____-__________%" };
        return Get(whereClause, ChainingEnum.AND, 0,-1,"Id", false, true);
    }

    public bool DeleteByUserId(Guid id) {
        var whereClause = new {UserId = id };
        // The base Delete with a where-clause object removes every field value of the user.
        return Delete(whereClause);
    }
}
