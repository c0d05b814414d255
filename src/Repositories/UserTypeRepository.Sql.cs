/*
 * Stores user types in a SQL Server UserTypes table by passing hand-written SQL to the base
 * repository. Create(name, parentId) places a new type after its siblings. Save loads the stored
 * row, writes only its name and AccessBackend, then optionally hands the model to the group
 * repository. CreateOrUpdate chooses between Create and Save by whether GetById finds the Id.
 */
using Microsoft.Extensions.Configuration;
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RallaTro.IO.Data.Repositories
{
    public partial class UserTypeRepository : BaseDataRepository<UserTypeDataModel>, IDataRepository<UserTypeDataModel>
    {
        public string GetCreateTableSql()
        {
            return @"
                CREATE TABLE UserTypes (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    Name NVARCHAR(1024) NOT NULL,
                    AccessBackend bit,
                    ParentId UNIQUEIDENTIFIER NOT NULL,
                    SortOrder int NOT NULL,
                );";


        }


        public bool Create(UserTypeDataModel userTypeDataModel)
        {

            // The Id is inserted explicitly, so the table's NEWID() default applies only to
            // inserts that leave Id out.
            var sql = @"INSERT INTO UserTypes (Id, ParentId, Name, SortOrder, AccessBackend) 
                    VALUES (@Id, @ParentId, @Name, @SortOrder, @AccessBackend)";

           this.Create (sql, userTypeDataModel, true);

            return true;

        }

        public bool CreateOrUpdate(UserTypeDataModel userTypeDataModel, bool updateGroups= true)
        {

            // A Guid.Empty Id makes GetById return null, so such a model is inserted rather than
            // saved. The Create path never touches groups.
            var existingUserType = GetById(userTypeDataModel.Id);
            if (existingUserType == null)
            {
                this.Create(userTypeDataModel);
                return true;
            }
            else
            {
                var saved = this.Save(userTypeDataModel, updateGroups);
                return saved != null;
            }
        }

        public List<UserTypeDataModel> GetAll()
        {
            return GetAll(0, -1, "", false).ToList();

        }

        public IEnumerable<UserTypeDataModel> GetChildren(Guid parentId)
        {

            // Sorting by SortOrder happens in memory after the fetch. OrderBy is deferred, so each
            // enumeration of the result sorts again.
            return Get(new { ParentId = parentId }, ChainingEnum.AND, 0, -1, "Id", false, true).OrderBy(n => n.SortOrder);
        }

        public new UserTypeDataModel? GetById(Guid id)
        {
            // Returns null for Guid.Empty without querying. Because the method is declared with
            // new, this check applies only to calls made through UserTypeRepository, not to calls
            // through the base type.
            if (Guid.Empty.Equals(id))
            {
                return null;
            }
            return base.GetById(id);
        }

        public UserTypeDataModel Create(string name, Guid parentId)
        {
            // With no children the first sort order is 0; otherwise it is one past the highest, so
            // siblings at 0, 2 and 5 give 6. children is enumerated twice, once by Any and once by
            // Max.
            var children = this.GetChildren(parentId);
            int sortOrder = 0;
            if (children.Any())
            {
                sortOrder = children.Max(s => s.SortOrder) + 1;
            }

            var model = new UserTypeDataModel()
            {
                Name = name,
                ParentId = parentId,
                SortOrder = sortOrder
            };

            this.Create(model);
            return model;
        }


        public bool Update(UserTypeDataModel userTypeDataModel)
        {
            var sql = @"UPDATE UserTypes SET 
                     ParentId = @ParentId, 
                     Name = @Name, 
                     AccessBackend = @AccessBackend, 
                     SortOrder = @SortOrder 
                 WHERE Id = @Id";
            // The property names of this anonymous object match the @ parameters in the SQL above.
            var parameters = new
            {
                userTypeDataModel.Id,
                userTypeDataModel.ParentId,
                userTypeDataModel.Name,
                userTypeDataModel.AccessBackend,
                userTypeDataModel.SortOrder
            };
            return Update(userTypeDataModel.Id, sql, parameters);
        }



        public UserTypeDataModel Save(UserTypeDataModel userTypeToSave, bool updateGroups = true)
        {
            var existingUserType = this.GetById(userTypeToSave.Id);
            if (existingUserType != null)
            {
                // Only Name and AccessBackend are taken from the incoming model. The stored
                // ParentId and SortOrder are written back unchanged.
                existingUserType.Name = userTypeToSave.Name;
                existingUserType.AccessBackend = userTypeToSave.AccessBackend;

                this.Update(existingUserType);
            }

            if (updateGroups)
            {
                // Runs even when no row exists for the Id, in which case only the groups are
                // saved.
                _userTypeGroupRepository.Save(userTypeToSave);
            }

            // Reloads so the caller gets the stored state; the result is null when no row has this
            // Id.
            return GetById(userTypeToSave.Id);

        }
    }
}
