/*
 * Stores node type groups in the NodeTypeGroups table, each tied to a node type through
 * NodeTypeId, and handles their fields through the injected NodeTypeFieldRepository. Save receives
 * a whole node type and syncs its Groups list against the stored rows. Stored groups missing from
 * the list are removed together with their fields, and the rest are updated or inserted. Each
 * group's Fields list is then passed to the field repository's Save. DeleteByNodeId removes every
 * group of a node type in the same fields-then-group order.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RallaTro.IO.Data.DataModels;
using Microsoft.Data.SqlClient;

namespace RallaTro.IO.Data.Repositories
{
    public class NodeTypeGroupRepository : BaseDataRepository<NodeTypeGroupDataModel>, IDataRepository<NodeTypeGroupDataModel>
    {
        NodeTypeFieldRepository _fieldRepository;

        public NodeTypeGroupRepository(IConfiguration configuration, NodeTypeFieldRepository fieldRepository, IServiceProvider serviceProvider) : base(configuration, serviceProvider)
        {
            // The field repository is held so that group deletes and saves can carry through to
            // each group's fields.
            this._fieldRepository = fieldRepository;
            this.TableName = "NodeTypeGroups";
        }

        public string GetCreateTableSql()
        {
            // NodeTypes must exist first because of the foreign key on NodeTypeId.
            return @"
                CREATE TABLE NodeTypeGroups (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    Name NVARCHAR(256) NOT NULL,
                    Type NVARCHAR(256) NOT NULL,
                    SortOrder int NOT NULL,
                    NodeTypeId UNIQUEIDENTIFIER NOT NULL,
                    Value NVARCHAR(256),
                    CONSTRAINT FK_NodeTypeGroups_NodeTypeId FOREIGN KEY (NodeTypeId) REFERENCES NodeTypes(Id)
                );";
        }

        public bool Create(NodeTypeGroupDataModel nodeTypeGroupDataModel)
        {
            var sql = @"INSERT INTO NodeTypeGroups (Id, Name, Type, SortOrder, NodeTypeId, Value) 
                                        VALUES (@Id, @Name, @Type, @SortOrder, @NodeTypeId, @Value)";
            // The base call's return value is not read; true is returned unless it throws.
            this.Create(sql, nodeTypeGroupDataModel, true);
            return true;
        }

        public bool CreateOrUpdate(NodeTypeGroupDataModel nodeTypeGroupDataModel)
        {
            // GetById here is the inherited lookup, since this class does not redefine it.
            if (GetById(nodeTypeGroupDataModel.Id) == null)
            {
                return this.Create(nodeTypeGroupDataModel);
            }
            return this.Update(nodeTypeGroupDataModel);
        }

        public IEnumerable<NodeTypeGroupDataModel> GetByNodeId(Guid nodeTypeId)
        {
            // Ordering by SortOrder happens in memory on the loaded rows.
            return this.Get(new { NodeTypeId = nodeTypeId }, Enums.ChainingEnum.AND, 0, -1, "Id", false, true).OrderBy(g => g.SortOrder);
        }

        public bool DeleteByNodeId(Guid nodeTypeId)
        {
            foreach (var group in this.GetByNodeId(nodeTypeId))
            {
                // Fields go first because NodeTypeFields.GroupId references this group, and
                // deleting the group while fields still point to it would break that foreign key.
                this._fieldRepository.DeleteByGroupId(group.Id);
                this.Delete(group.Id);
            }
            return true;
        }

        public bool Save(NodeTypeDataModel nodeTypeToSave)
        {
            // Once success becomes false, the && short-circuit skips every later delete, update,
            // create and field save, although both loops keep running.
            bool success = true;
            // Get existing groups
            var existingGroups = this.GetByNodeId(nodeTypeToSave.Id);
            // Groups must be non-null, because it is read here and in the loop below without a
            // null check.
            var groupsToDelete = existingGroups
                .Where(c => !nodeTypeToSave.Groups.Any(f => f.Id.Equals(c.Id)))
                .ToList();

            foreach (var g in groupsToDelete)
            {
                success = success && this._fieldRepository.DeleteByGroupId(g.Id);
                success = success && this.Delete(g.Id);
            }
            // Update or add groups
            foreach (var group in nodeTypeToSave.Groups)
            {
                // Lookup is by Id, and a group with no match is treated as new whatever Id it
                // carries.
                var existingGroup = existingGroups.FirstOrDefault(c => c.Id.Equals(group.Id));
                if (existingGroup != null)
                {
                    existingGroup.Name = group.Name;
                    existingGroup.SortOrder = group.SortOrder;
                    existingGroup.Type = group.Type;
                    // The incoming Fields list is moved onto the stored object so the field sync
                    // below uses it under the stored group's Id.
                    existingGroup.Fields = group.Fields;
                    existingGroup.Value = group.Value;
                    success = success && this.Update(existingGroup);
                }
                else
                {
                    // A fresh Id is assigned before both the insert and the field save, so the new
                    // group's fields are created under it.
                    group.Id = Guid.NewGuid();
                    group.NodeTypeId = nodeTypeToSave.Id;
                    // The group row is written before its fields because of the foreign key on
                    // NodeTypeFields.GroupId.
                    success = success && this.Create(group);
                }
                // existingGroup is null only for new groups, so this passes the stored object when
                // one matched and the incoming one otherwise.
                success = success && this._fieldRepository.Save(existingGroup ?? group);
            }
            return success;
        }

        public bool Update(NodeTypeGroupDataModel nodeTypeGroupDataModel)
        {
            var sql = @"UPDATE NodeTypeGroups SET 
                     Name = @Name, 
                     Type = @Type, 
                     SortOrder = @SortOrder, 
                     NodeTypeId = @NodeTypeId, 
                     Value = @Value
                 WHERE Id = @Id";
            var param = new { nodeTypeGroupDataModel.Id, nodeTypeGroupDataModel.Name, nodeTypeGroupDataModel.Type, nodeTypeGroupDataModel.NodeTypeId, nodeTypeGroupDataModel.Value, nodeTypeGroupDataModel.SortOrder };
            return this.Update(nodeTypeGroupDataModel.Id, sql, param);
        }
    }
}
