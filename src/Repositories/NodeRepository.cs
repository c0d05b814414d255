/*
 * Keeps the tree of nodes in the Nodes table. Each node has a parent id, a node type, a sort
 * order, soft-delete columns, and IsMedia and IsDataSet flags that place it in the media, data-set
 * or content branch. Delete(itemId, userId) only marks a node and records who deleted it and when;
 * Restore clears those marks, and DeleteFinal removes the row through the base delete. Save is the
 * common write path: it updates an existing row or inserts a new one, then clears the cached
 * entries for the node and its parent.
 */
using Microsoft.Extensions.Configuration;
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Enums;
using System;
using System.Collections.Generic;
using Dapper.Contrib;
using Dapper;
using System.Linq;

namespace RallaTro.IO.Data.Repositories
{
    public class NodeRepository : BaseDataRepository<NodeDataModel>, IDataRepository<NodeDataModel>
    {
        public NodeRepository(IConfiguration configuration, IServiceProvider serviceProvider) : base(configuration, serviceProvider)
        {
            TableName = "Nodes";
        }
        public bool Create(NodeDataModel nodeDataModel)
        {
            // Define the SQL query
            string sql = @"INSERT INTO Nodes (Id, ParentId, Name, IsMedia, IsDataSet, IsDeleted, NodeTypeId, SortOrder) 
                    VALUES (@Id, @ParentId, @Name, @IsMedia, @IsDataSet, @IsDeleted, @NodeTypeId, @SortOrder)";

            Create(sql, nodeDataModel);

            return true;

        }
        public bool CreateOrUpdate(NodeDataModel nodeDataModel)
        {
            if (GetById(nodeDataModel.Id) == null)
            {
                return Create(nodeDataModel);
            }
            else
            {
                return Save(nodeDataModel);
            }
        }

        public string GetCreateTableSql()
        {
            return @"
                CREATE TABLE Nodes (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    Name NVARCHAR(1024) NOT NULL,
                    IsDeleted bit,
                    IsMedia bit,                  
                    IsDataSet bit,                  
                    ParentId UNIQUEIDENTIFIER NOT NULL,
                    NodeTypeId UNIQUEIDENTIFIER NOT NULL,
                    DeletedBy UNIQUEIDENTIFIER,
                    DeletedAt DATETIME,
                    SortOrder int NOT NULL,
                    CONSTRAINT FK_Nodes_NodeTypeId FOREIGN KEY (NodeTypeId) REFERENCES NodeTypes(Id),
                );";
        }
        public new IEnumerable<NodeDataModel?> GetChildren(Guid parentId, TypeEnum type = TypeEnum.Content)
        {
            // The database query already excludes deleted children. The branch filter and the
            // SortOrder ordering run in memory on the returned rows.
            var children = Get(new { ParentId = parentId, IsDeleted = false }, ChainingEnum.AND, 0, -1, "Id").Where(n => 
            {
                if (type.Equals(TypeEnum.Media))
                {
                    return n.IsMedia;
                }
                else 
                if (type.Equals(TypeEnum.Content))
                {
                    // Content means neither flag is set. For example, a node with IsMedia false
                    // and IsDataSet true is excluded here but returned for TypeEnum.DataSet.
                    return !(n.IsMedia || n.IsDataSet);
                }
                else 
                if (type.Equals(TypeEnum.DataSet))
                {
                    return n.IsDataSet;
                }

                else
                {
                    // Any other TypeEnum value applies no branch filter.
                    return true;
                }
                
            }).OrderBy(n => n.SortOrder);

            return children;
        }
        public new NodeDataModel? GetById(Guid? id)
        {
            // A null or empty id returns null without a query, which sends Save down its insert
            // path for a node with an empty Id.
            if (id == null || Guid.Empty.Equals(id))
            {
                return null;
            }
            return base.GetById(id.Value);
        }
        public IEnumerable<NodeDataModel?> GetByNodeTypeId(Guid? nodeTypeId, bool includeDeleted = false)
        {
            // Returns null rather than an empty sequence for a missing or empty node type id, so
            // callers must check for null before enumerating.
            if (nodeTypeId == null || Guid.Empty.Equals(nodeTypeId))
            {
                return null;
            }
            if (!includeDeleted)
            {
                return Get(new { NodeTypeId = nodeTypeId, IsDeleted = false }, ChainingEnum.AND, 0, -1, "Id");
            }
            else
            {
                return Get(new { NodeTypeId = nodeTypeId }, ChainingEnum.AND, 0, -1, "Id");
            }

        }

        public new bool Save(NodeDataModel node)
        {
            var existingNode = GetById(node.Id);
            if (existingNode != null)
            {
                // DateTime.MinValue, which Restore sets, is before the range of SQL Server
                // DATETIME. It is replaced with the earliest DATETIME value plus one day before
                // being written.
                if(node.DeletedAt.Equals(DateTime.MinValue))
                {
                    node.DeletedAt = System.Data.SqlTypes.SqlDateTime.MinValue.Value.AddDays(1);
                }

                existingNode.Name = node.Name;
                existingNode.IsDeleted = node.IsDeleted;
                existingNode.DeletedAt = node.DeletedAt;
                existingNode.DeletedBy = node.DeletedBy;
                existingNode.IsMedia = node.IsMedia;
                existingNode.ParentId = node.ParentId;
                existingNode.NodeTypeId = node.NodeTypeId;
                existingNode.SortOrder = node.SortOrder;
                // The parameters come from the node passed in, and IsDataSet is written along with
                // the other columns.
                var sql = "UPDATE Nodes SET Name = @Name, IsDeleted = @IsDeleted, DeletedAt = @DeletedAt, DeletedBy = @DeletedBy, IsMedia = @IsMedia, IsDataSet = @IsDataSet, ParentId = @ParentId, NodeTypeId = @NodeTypeId, SortOrder = @SortOrder WHERE Id = @Id";

                // Create an anonymous object containing parameters
                var parameters = new
                {
                    node.Id,
                    node.Name,
                    node.IsDeleted,
                    node.DeletedAt,
                    node.DeletedBy,
                    node.IsMedia,
                    node.IsDataSet,
                    node.ParentId,
                    node.NodeTypeId,
                    node.SortOrder
                };


                Update(node.Id, sql, parameters);
            }
            else
            {
                // A node whose Id has no row, including Guid.Empty, is inserted instead.
                Create(node);
            }
            // Runs after either path, clearing the cached entries for the node and for its current
            // parent.
            ClearCacheById(node.Id);

            ClearCacheById(node.ParentId);

            return true;
        }
        /// <summary>
        /// The type sets the flags: Media sets only IsMedia and DataSet only IsDataSet, while
        /// Content or any other value leaves both false.
        /// </summary>
        public NodeDataModel Create(string name, Guid nodeTypeId, Guid parentId, int sortOrder, TypeEnum type = TypeEnum.Content)
        {
            // Create a new NodeDataModel instance with the provided parameters
            var node = new NodeDataModel
            {
                Name = name,
                NodeTypeId = nodeTypeId,
                ParentId = parentId,
                SortOrder = sortOrder,
                IsMedia = type.Equals(TypeEnum.Media),
                IsDataSet = type.Equals(TypeEnum.DataSet),
            };

            // Add the new node to the repository or database
            Create(node);
            // Only the parent's cached entry is cleared after the insert.
            ClearCacheById(node.ParentId);

            // Return the newly created node
            return node;
        }

        public NodeDataModel Delete(Guid itemId, Guid userId)
        {
            // Soft delete: the node stays in the table with IsDeleted set and is stamped with
            // local time and the user id. Its parent is looked up before the save and returned.
            var node = GetById(itemId);
            var parent = GetById(node.ParentId);

            node.IsDeleted = true;
            node.DeletedAt = DateTime.Now;
            node.DeletedBy = userId;

            Save(node);

            return parent;
        }

        public bool DeleteFinal(Guid itemId)
        {
            // Unlike Delete(itemId, userId), this removes the row through the base delete.
            return Delete(itemId);
        }

        public new IEnumerable<NodeDataModel> GetAll()
        {
            return GetAll(0, -1, "");
        }
        public IEnumerable<NodeDataModel?> GetAllDeleted(int page = 0, int pageSize = -1)
        {
            // The offset is page * pageSize, so the defaults (0, -1) give offset 0 and amount -1;
            // the list spans all three branches.
            return Get(new { IsDeleted = true }, ChainingEnum.AND, page * pageSize, pageSize, "Id", false, false);

        }

        public int GetAllDeletedCount()
        {
            // Counts deleted nodes in every branch, the total for paging GetAllDeleted.
            return Count(new { IsDeleted = true }, ChainingEnum.AND, false);
        }
        public NodeDataModel Restore(Guid id)
        {
            var node = GetById(id);

            // These values mark the node live again. Save then turns DateTime.MinValue into the
            // earliest DATETIME plus one day before writing.
            node.IsDeleted = false;
            node.DeletedAt = DateTime.MinValue;
            node.DeletedBy = Guid.Empty;

            Save(node);

            // Reads the node again by id after the save and returns that result.
            return GetById(id);
        }
    }
}
