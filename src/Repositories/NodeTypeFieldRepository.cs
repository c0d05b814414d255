/*
 * Stores the fields of a node type group in the NodeTypeFields table, each row tied to a group
 * through GroupId. Reads go through GetById and GetByGroupId, which strip newline characters from
 * each loaded field's Name before returning it. Save takes a group and brings its stored fields in
 * line with the group's Fields list by deleting, updating and inserting rows; the group repository
 * calls it once per group. CreateOrUpdate chooses insert or update by whether a row with the
 * model's Id is already stored.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RallaTro.IO.Data.DataModels;

namespace RallaTro.IO.Data.Repositories
{
    public class NodeTypeFieldRepository : BaseDataRepository<NodeTypeFieldDataModel>, IDataRepository<NodeTypeFieldDataModel>
    {
        /// <summary>
        /// This list is never read.
        /// </summary>
        List<NodeTypeFieldDataModel> _fields = new List<NodeTypeFieldDataModel>();

        public NodeTypeFieldRepository(IConfiguration configuration, IServiceProvider serviceProvider) : base(configuration, serviceProvider)
        {
            // The name must match the table that GetCreateTableSql creates.
            this.TableName = "NodeTypeFields";
        }

        public string GetCreateTableSql()
        {
            // Because of the foreign key, NodeTypeGroups must exist before this table is created,
            // and a group row must exist before its fields are inserted.
            return @"
                CREATE TABLE NodeTypeFields (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    GroupId UNIQUEIDENTIFIER NOT NULL,
                    Name NVARCHAR(256) NOT NULL,
                    Type NVARCHAR(256) NOT NULL,
                    SortOrder int NOT NULL,
                    SettingsRaw NVARCHAR(MAX),
                    CONSTRAINT FK_NodeTypeFields_GroupId FOREIGN KEY (GroupId) REFERENCES NodeTypeGroups(Id)
                );";
        }

        public bool Create(NodeTypeFieldDataModel nodeTypeFieldDataModel)
        {
            var sql = "INSERT INTO NodeTypeFields (Id, GroupId, Name, Type, SortOrder, SettingsRaw) VALUES (@Id, @GroupId, @Name, @Type, @SortOrder, @SettingsRaw)";
            // The base call's return value is not read, so this method reports true unless that
            // call throws.
            this.Create(sql, nodeTypeFieldDataModel, true);
            return true;
        }

        public bool CreateOrUpdate(NodeTypeFieldDataModel nodeTypeFieldDataModel)
        {
            // A row counts as present when GetById returns non-null; the newline cleaning GetById
            // also does has no effect on this check.
            if (GetById(nodeTypeFieldDataModel.Id) == null)
            {
                return this.Create(nodeTypeFieldDataModel);
            }
            return this.Update(nodeTypeFieldDataModel);
        }

        new public NodeTypeFieldDataModel GetById(Guid id)
        {
            var field = base.GetById(id);
            // CleanFieldName passes null through, so a missing row still yields null.
            return CleanFieldName(field);
        }

        public IEnumerable<NodeTypeFieldDataModel> GetByGroupId(Guid groupId)
        {
            // ToList fixes the loaded objects, so the names cleaned below are on the objects
            // returned, and the later OrderBy re-sorts this list on each enumeration without
            // loading again.
            var fields = this.Get(new { GroupId = groupId }, Enums.ChainingEnum.AND, 0, -1, "Id", false, true).ToList();
            foreach (var item in fields)
            {
                // The name is changed in place on the loaded object; for example "Line one\nLine
                // two" becomes "Line oneLine two".
                CleanFieldName(item);
            }
            return fields.OrderBy(f => f.SortOrder);
        }

        public bool DeleteByGroupId(Guid groupId)
        {
            // Each field is deleted by its own call and those results are ignored, so true is
            // returned even when a delete reports false.
            foreach (var field in this.GetByGroupId(groupId))
            {
                this.Delete(field.Id);
            }
            return true;
        }

        public bool Save(NodeTypeGroupDataModel group)
        {
            // Get existing fields
            var existingFields = this.GetByGroupId(group.Id);
            // A group without a field list counts as one with no fields.
            var fields = group.Fields ?? new List<NodeTypeFieldDataModel>();
            // Matching is by Id only; for example, stored ids A and B with incoming ids A and X
            // mark only B for deletion.
            var fieldsToDelete = existingFields
                .Where(c => !fields.Any(f => f.Id.Equals(c.Id)))
                .ToList();

            foreach (var f in fieldsToDelete)
            {
                this.Delete(f.Id);
            }

            // Update or add fields
            foreach (var field in fields)
            {
                // existingFields is a sorted view over a list already loaded, so this lookup does
                // not query the database again.
                var existingField = existingFields.FirstOrDefault(c => c.Id.Equals(field.Id));
                if (existingField != null)
                {
                    // Only these four properties are copied; the stored GroupId stays, so an
                    // updated field keeps the group it already had.
                    existingField.Name = field.Name;
                    existingField.SortOrder = field.SortOrder;
                    existingField.Type = field.Type;
                    existingField.Settings = field.Settings;
                    this.Update(existingField);
                }
                else
                {
                    // Any Id the incoming field carried is replaced, so in the example above X is
                    // inserted under a new Guid, and the caller's object now holds that new Id.
                    field.Id = Guid.NewGuid();
                    field.GroupId = group.Id;
                    this.Create(field);
                }
            }
            return true;
        }

        public bool Update(NodeTypeFieldDataModel nodeTypeFieldDataModel)
        {
            var sql = @"UPDATE NodeTypeFields SET GroupId = @GroupId, Name = @Name, Type = @Type, SortOrder = @SortOrder, SettingsRaw = @SettingsRaw WHERE Id = @Id";
            // The parameter object carries exactly the values the SQL names, so this method can
            // move a field to another group, though Save never changes GroupId on update.
            var param = new { nodeTypeFieldDataModel.Id, nodeTypeFieldDataModel.GroupId, nodeTypeFieldDataModel.Name, nodeTypeFieldDataModel.Type, nodeTypeFieldDataModel.SortOrder, nodeTypeFieldDataModel.SettingsRaw };
            return this.Update(nodeTypeFieldDataModel.Id, sql, param);
        }

        private NodeTypeFieldDataModel CleanFieldName(NodeTypeFieldDataModel nodeTypeFieldDataModel)
        {
            // A null model, or one with a null or empty name, comes back unchanged.
            if (string.IsNullOrEmpty(nodeTypeFieldDataModel?.Name))
                return nodeTypeFieldDataModel;

            nodeTypeFieldDataModel.Name = nodeTypeFieldDataModel.Name.Replace("\n", "");
            return nodeTypeFieldDataModel;
        }
    }
}
