/*
 * Stores node types in the NodeTypes table and drives saving of their groups and fields through
 * the injected NodeTypeGroupRepository. A node type's kind is held in boolean flags that Create
 * sets from a type string, and GetChildren lists the siblings under a ParentId that share the
 * node, reusable, data set and media flags, in SortOrder. Save updates the stored name, asks the
 * group repository to sync the incoming groups and then reloads the row. CreateOrUpdate inserts
 * new rows without writing groups and sends existing ones through Save.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Extensions;
using Microsoft.Data.SqlClient;

namespace RallaTro.IO.Data.Repositories
{
    public class NodeTypeRepository : BaseDataRepository<NodeTypeDataModel>, IDataRepository<NodeTypeDataModel>
    {
        NodeTypeGroupRepository _groupRepository;
        public NodeTypeRepository(IConfiguration configuration,
            NodeTypeGroupRepository groupRepository,
            IServiceProvider serviceProvider) : base(configuration, serviceProvider)
        {
            this.TableName = "NodeTypes";
            this._groupRepository = groupRepository;
        }

        public string GetCreateTableSql()
        {
            // There is no foreign key on ParentId, so the table does not require a parent row to
            // exist.
            return @"
                CREATE TABLE NodeTypes (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    Name NVARCHAR(1024) NOT NULL,
                    LastChange DATETIME,
                    Created DATETIME,
                    IsReusableGroupType bit,
                    IsDataSetType bit,
                    IsNodeType bit,
                    IsMediaType bit,
                    IsFolder bit,
                    ParentId UNIQUEIDENTIFIER NOT NULL,
                    SortOrder int NOT NULL,
                );";
        }

        public bool Create(NodeTypeDataModel nodeTypeDataModel)
        {
            var sql = @"INSERT INTO NodeTypes (Id, ParentId, Name, LastChange, Created, IsReusableGroupType, IsDataSetType, IsNodeType, IsMediaType, IsFolder, SortOrder) 
                    VALUES (@Id, @ParentId, @Name, @LastChange, @Created, @IsReusableGroupType, @IsDataSetType, @IsNodeType, @IsMediaType, @IsFolder, @SortOrder)";
            // The base call's return value is not read, so true comes back unless it throws, and
            // no groups are written here.
            this.Create(sql, nodeTypeDataModel, true);
            return true;
        }

        public bool CreateOrUpdate(NodeTypeDataModel nodeTypeDataModel, bool updateGroups = true)
        {
            if (GetById(nodeTypeDataModel.Id) == null)
            {
                return this.Create(nodeTypeDataModel);
            }
            // For an existing row, success means Save found the row again after its writes, and
            // passing false for updateGroups skips the group and field sync.
            return this.Save(nodeTypeDataModel, updateGroups) != null;
        }
        public List<NodeTypeDataModel> GetAll()
        {
            return this.GetAll(0, -1, "", false).ToList();
        }

        public IEnumerable<NodeTypeDataModel> GetChildren(Guid parentId, bool isNodeType, bool isReusableGroupType, bool isDataSetType, bool isMediaType)
        {
            // IsFolder is not in the filter, so folders and non-folders with the same other flags
            // share one sibling list and one SortOrder sequence.
            return this.Get(new
            {
                ParentId = parentId,
                IsNodeType = isNodeType,
                IsReusableGroupType = isReusableGroupType,
                IsDataSetType = isDataSetType,
                IsMediaType = isMediaType
            }, Enums.ChainingEnum.AND, 0, -1, "Id", false, true).OrderBy(n => n.SortOrder);
        }

        new public NodeTypeDataModel GetById(Guid id)
        {
            // The empty Guid returns null without a query, so CreateOrUpdate treats a model with
            // an empty Id as new.
            if (Guid.Empty.Equals(id))
            {
                return null;
            }
            return base.GetById(id);
        }

        public NodeTypeDataModel Create(string type, string name, Guid parentId, bool isReusable = false, bool isDataSet = false)
        {
            // Comparisons ignore case. "mediaFolder" sets IsMediaType and IsFolder, "folder" sets
            // IsNodeType and IsFolder, and any other string sets none of these; type must be
            // non-null.
            var isMediaType = type.Equals("mediaType", StringComparison.InvariantCultureIgnoreCase) ||
                type.Equals("mediaFolder", StringComparison.InvariantCultureIgnoreCase);
            var isNodeType = type.Equals("contentType", StringComparison.InvariantCultureIgnoreCase) ||
                type.Equals("folder", StringComparison.InvariantCultureIgnoreCase);
            var children = this.GetChildren(parentId, isNodeType, isReusable, isDataSet, isMediaType);
            int sortOrder = 0;
            if (children.Any())
            {
                // The new node type goes after its siblings: existing SortOrder values 0, 2 and 5
                // give 6, and no siblings give 0.
                sortOrder = children.Max(s => s.SortOrder) + 1;
            }

            // Id, Created and LastChange are not set here, so they keep whatever defaults
            // NodeTypeDataModel gives them.
            var newNodeType = new NodeTypeDataModel()
            {
                Name = name,
                ParentId = parentId,
                IsFolder = type.Equals("folder", StringComparison.InvariantCultureIgnoreCase) || type.Equals("mediaFolder", StringComparison.InvariantCultureIgnoreCase),
                IsMediaType = isMediaType,
                IsNodeType = isNodeType,
                IsReusableGroupType = isReusable,
                IsDataSetType = isDataSet,
                SortOrder = sortOrder,
            };
            // The bool from Create is discarded, and the caller gets the same object that was
            // passed to the insert.
            this.Create(newNodeType);
            return newNodeType;
        }

        new public bool Delete(Guid id)
        {
            // Only the NodeTypes row is deleted; groups and fields are removed through
            // NodeTypeGroupRepository.DeleteByNodeId.
            return base.Delete(id);
        }

        public bool Update(NodeTypeDataModel nodeTypeDataModel)
        {
            var sql = @"UPDATE NodeTypes SET 
                     ParentId = @ParentId, 
                     Name = @Name, 
                     IsReusableGroupType = @IsReusableGroupType, 
                     IsDataSetType = @IsDataSetType, 
                     IsNodeType = @IsNodeType, 
                     IsMediaType = @IsMediaType, 
                     IsFolder = @IsFolder, 
                     SortOrder = @SortOrder ,
                     LastChange = @LastChange
                 WHERE Id = @Id";
            // LastChange is stamped with local DateTime.Now in place of the model's value, and an
            // update never writes Created.
            var param = new { nodeTypeDataModel.Id, nodeTypeDataModel.ParentId, nodeTypeDataModel.Name, nodeTypeDataModel.IsReusableGroupType, nodeTypeDataModel.IsDataSetType, nodeTypeDataModel.IsNodeType, nodeTypeDataModel.IsMediaType, nodeTypeDataModel.IsFolder, nodeTypeDataModel.SortOrder, LastChange = DateTime.Now };
            return this.Update(nodeTypeDataModel.Id, sql, param);
        }

        public NodeTypeDataModel Save(NodeTypeDataModel nodeTypeToSave, bool updateGroups = true)
        {
            // GetById returns null for an empty Id, which also skips the update below.
            var nodeType = GetById(nodeTypeToSave.Id);
            if (nodeType != null)
            {
                // Update basic properties
                nodeType.Name = nodeTypeToSave.Name;
                // Only Name is taken from the incoming model; ParentId, SortOrder and the flags
                // keep their stored values, and the Update result is not checked.
                this.Update(nodeType);
            }
            // Groups are synced even when no stored node type was found.
            // A failed group or field step returns null, as a missing row does.
            if (updateGroups && !_groupRepository.Save(nodeTypeToSave))
            {
                return null;
            }
            // The row is read again after the writes, so the caller gets the stored values
            // including the new LastChange, or null when no row has this Id.
            return GetById(nodeTypeToSave.Id);
        }
    }
}
