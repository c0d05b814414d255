/*
 * Maintains membership rows in the UserGroups table, each linking one group id to one user id
 * under foreign keys to Groups and Users. Memberships are created, rewritten and removed by their
 * own Id. They are looked up by group, by user, or by the group-and-user pair through the base
 * repository's filtered queries. CreateOrUpdate chooses between insert and update by first
 * checking whether a row with that Id exists.
 */
using Microsoft.Extensions.Configuration;
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Enums;
using System;
using System.Collections.Generic;
using Dapper.Contrib;
using Dapper;
using static Dapper.Contrib.Extensions.SqlMapperExtensions;

namespace RallaTro.IO.Data.Repositories
{
    public class GroupUserRepository : BaseDataRepository<GroupUserDataModel>, IDataRepository<GroupUserDataModel>
    {
        public GroupUserRepository(IConfiguration configuration, IServiceProvider serviceProvider) : base(configuration, serviceProvider)
        {
            TableName = "UserGroups";
        }
        public bool Create(GroupUserDataModel groupUserDataModel)
        {
            // Define the SQL query
            string sql = @"INSERT INTO UserGroups (Id, GroupId, UserId) VALUES (@Id, @GroupId, @UserId)";

            Create(sql, groupUserDataModel);

            return true;

        }
        public bool CreateOrUpdate(GroupUserDataModel groupUserDataModel)
        {
            // The membership's own Id decides the path, not the group and user pair, so a new Id
            // for an existing pair inserts another row.
            if (GetById(groupUserDataModel.Id) == null)
            {
                return Create(groupUserDataModel);
            }
            else
            {
                Update(groupUserDataModel);
            }

            return true;
        }
        public string GetCreateTableSql()
        {
            // Because of the foreign keys, Groups and Users must exist before this table is
            // created, and the database rejects an insert naming an unknown GroupId or UserId.
            return @"
                CREATE TABLE UserGroups (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    GroupId UNIQUEIDENTIFIER NOT NULL,
                    UserId UNIQUEIDENTIFIER NOT NULL,
                    CONSTRAINT FK_Groups_Id FOREIGN KEY (GroupId) REFERENCES Groups(Id),
                    CONSTRAINT FK_Users_Id FOREIGN KEY (UserId) REFERENCES Users(Id),
                );";
        }
        public bool Update(GroupUserDataModel groupUserDataModel)
        {
            // Both link columns are rewritten, so an update can move a membership to another group
            // or user while keeping its Id.
            var sql = @"UPDATE UserGroups SET 
                     GroupId = @GroupId, 
                     UserId = @UserId
                 WHERE Id = @Id";

            // Create an anonymous object containing parameters
            var parameters = new
            {
                groupUserDataModel.Id,
                groupUserDataModel.GroupId,
                groupUserDataModel.UserId
            };

            return Update(groupUserDataModel.Id, sql, parameters);
        }

        public IEnumerable<GroupUserDataModel?> GetAll()
        {
            return GetAll(0, -1, "");
        }

        public IEnumerable<GroupUserDataModel> GetByGroupId(Guid groupId)
        {
            var parameters = new { GroupId = groupId };
            // Every membership of the group, unpaged, ordered by Id.
            return Get(parameters, ChainingEnum.AND, 0, -1, "Id");
        }

        public GroupUserDataModel GetByGroupAndUserId(Guid groupId, Guid userId)
        {
            var parameters = new { GroupId = groupId, UserId = userId};
            // Both ids go into one parameter object, so the lookup targets the row for that exact
            // pairing; the second argument is passed as null.
            return GetSingle(parameters, null);
        }

        public new GroupUserDataModel GetById(Guid id)
        {
            return base.GetById(id);
        }

        public int Count(object parameters = null)
        {
            return Count(parameters, ChainingEnum.AND);
        }

        public new bool Delete(Guid id)
        {
            return base.Delete(id);

        }

        public IEnumerable<GroupUserDataModel> GetByUserId(Guid userId)
        {
            var parameters = new { UserId = userId };
            // Mirrors GetByGroupId keyed on the user, giving every group link the user has.
            return Get(parameters, ChainingEnum.AND, 0, -1, "Id");
        }
        public IEnumerable<GroupUserDataModel?> GetPaged(Guid groupId, int start = 0, int amount = 10)
        {
            var parameters = new { GroupId = groupId };
            var chainStatements = new List<string>();
            // Paged listing scoped to one group. start is a row offset, not a page number, so the
            // second page of 10 uses start 10.
            return GetAll(chainStatements, parameters, ChainingEnum.AND, start, amount, "Id");
        }

    }
}
