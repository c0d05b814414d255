/*
 * Manages user groups in the Groups table, each with a name and an AccessPermissions text column.
 * Neither the insert nor the name update writes AccessPermissions, so CreateOrUpdate follows
 * either one with SaveAccessPermissions, a separate UPDATE of that column. Listing, paging,
 * counting and the substring name search go through the base repository's query helpers.
 */
using Microsoft.Extensions.Configuration;
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Enums;
using System;
using System.Collections.Generic;
using Dapper.Contrib;
using Dapper;

namespace RallaTro.IO.Data.Repositories
{
    public class GroupRepository : BaseDataRepository<GroupDataModel>, IDataRepository<GroupDataModel>
    {
        public GroupRepository(IConfiguration configuration, IServiceProvider serviceProvider) : base(configuration, serviceProvider)
        {
            TableName = "Groups";
        }
        public bool Create(GroupDataModel groupDataModel)
        {
            // Define the SQL query
            string sql = @"INSERT INTO Groups (Id, Name) VALUES (@Id, @Name)";

            Create(sql, groupDataModel);

            return true;

        }
        public bool CreateOrUpdate(GroupDataModel groupDataModel)
        {
            if (GetById(groupDataModel.Id) == null)
            {
                // With &&, the permissions update runs only when the insert reports true, and
                // Create as written always does.
                return Create(groupDataModel) && SaveAccessPermissions(groupDataModel);
            }
            else
            {
                // An existing group gets its name and then its permissions written as two separate
                // UPDATE statements.
                return Save(groupDataModel) && SaveAccessPermissions(groupDataModel);
            }
        }

        public string GetCreateTableSql()
        {
            return @"
                CREATE TABLE Groups (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    Name NVARCHAR(256) NOT NULL,
                    AccessPermissions NVARCHAR(MAX)
                );";
        }
        public IEnumerable<GroupDataModel?> GetPaged(object parameters = null, int start = 0, int amount = 10)
        {
            // The chain-statement list is empty, so only the parameters object filters. start is a
            // row offset, and results are ordered by Name.
            var chainStatements = new List<string>();
            return GetAll(chainStatements, parameters, ChainingEnum.AND, start, amount, "Name");
        }
        public IEnumerable<GroupDataModel?> GetAll()
        {
            return GetAll(0, -1, "");
        }
        public int Count(object parameters = null)
        {
            return Count(parameters, ChainingEnum.AND);
        }

        public new GroupDataModel GetById(Guid id)
        {
            return base.GetById(id);
        }
        public new bool Delete(Guid id)
        {
            return base.Delete(id);
        }
        public bool Save(GroupDataModel groupDataModel)
        {
            // Writes Name only; AccessPermissions is left to SaveAccessPermissions.
            var sql = "UPDATE Groups SET Name = @Name WHERE Id = @Id";

            // Create an anonymous object containing parameters
            var parameters = new
            {
                groupDataModel.Id,
                groupDataModel.Name
            };

            return Update(groupDataModel.Id, sql, parameters);
        }

        /// <summary>
        /// The query is wrapped in % wildcards for a substring match. With an empty query, every
        /// group matches. A limit of -1 returns all matches.
        /// </summary>
        public IEnumerable<GroupDataModel> Search(string query, int limit)
        {
            var parameters = new { Name = "%" + query + "%" };
            // Only one condition is built, so the OR chaining has nothing to join; matches are
            // ordered by Id.
            return Get(parameters, ChainingEnum.OR, 0, limit, "Id", false, true);
        }

        public bool SaveAccessPermissions(GroupDataModel groupDataModel)
        {
            // The counterpart of Save for the permissions column, keyed on the same Id.
            var sql = "UPDATE Groups SET AccessPermissions = @AccessPermissions WHERE Id = @Id";

            // Create an anonymous object containing parameters
            var parameters = new
            {
                groupDataModel.Id,
                groupDataModel.AccessPermissions
            };

            return Update(groupDataModel.Id, sql, parameters);
        }

    }
}
