/*
 * Stores the field values of node versions in the NodeVersionField table, one row per field with
 * its value, sort order and an optional data-set row. Writes go through Save, which reads the row
 * by Id and either updates it or falls back to Create, so both CreateOrUpdate and Save insert when
 * the Id is unknown. DeleteUnusedFields and Save together let a caller replace a version's whole
 * field set: rows missing from the incoming list are deleted, and the rest are upserted.
 * GetUUIDsByVersion collects rows whose values match a wildcard pattern, taken from the newest
 * published and the newest unpublished version of each node.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Enums;
using Dapper;

namespace RallaTro.IO.Data.Repositories;

public class NodeVersionFieldRepository : BaseDataRepository<NodeFieldDataModel>, IDataRepository<NodeFieldDataModel>
{
    public NodeVersionFieldRepository(IConfiguration configuration, IServiceProvider serviceProvider) : base(configuration, serviceProvider)
    {
        TableName = "NodeVersionField";
    }

    public bool Create(NodeFieldDataModel nodeFieldDataModel)
    {
        var sql =
            @"INSERT INTO NodeVersionField (Id, VersionId, FieldId, Value, SortOrder, DataSetRowId) VALUES (@Id, @VersionId, @FieldId, @Value, @SortOrder, @DataSetRowId)";

        // reInitCache is true here, so a new field drops this repository's whole cache; versions
        // pass false and clear only the ids they touch.
        Create(sql, nodeFieldDataModel, true);
        return true;
    }

    public bool CreateOrUpdate(NodeFieldDataModel nodeFieldDataModel)
    {
        // A row unknown by Id is inserted; a known one goes through Save, which copies every
        // column onto the stored record.
        if (GetById(nodeFieldDataModel.Id) == null)
        {
            return Create(nodeFieldDataModel);
        }

        return Save(nodeFieldDataModel);
    }

    public string GetCreateTableSql()
    {
        // Only VersionId carries a foreign key. FieldId and DataSetRowId are unconstrained, and
        // DataSetRowId and Value may be null.
        return @"
                CREATE TABLE NodeVersionField (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    FieldId UNIQUEIDENTIFIER NOT NULL,
                    DataSetRowId UNIQUEIDENTIFIER,
                    VersionId UNIQUEIDENTIFIER NOT NULL,
                    Value NVARCHAR(MAX),
                    SortOrder INT NOT NULL,
                    CONSTRAINT FK_NodeVersionField_VersionId FOREIGN KEY (VersionId) REFERENCES NodeVersions(Id)
                );";
    }

    public bool Save(NodeFieldDataModel nodeFieldDataModel)
    {
        var record = GetById(nodeFieldDataModel.Id);
        if (record != null)
        {
            // The incoming values are copied onto the fetched record, and the update parameters
            // are built from that record. All five columns are overwritten, including a null Value
            // or DataSetRowId.
            record.FieldId = nodeFieldDataModel.FieldId;
            record.Value = nodeFieldDataModel.Value;
            record.VersionId = nodeFieldDataModel.VersionId;
            record.DataSetRowId = nodeFieldDataModel.DataSetRowId;
            record.SortOrder = nodeFieldDataModel.SortOrder;

            var sql =
                @"UPDATE NodeVersionField SET FieldId = @FieldId, Value = @Value, VersionId = @VersionId, SortOrder = @SortOrder, DataSetRowId = @DataSetRowId WHERE Id = @Id";

            Update(record.Id, sql, new
                { record.Id, record.FieldId, record.VersionId, record.Value, record.SortOrder, record.DataSetRowId });
        }
        else
        {
            // An Id with no row is inserted instead, so Save never reports a missing record; it
            // returns true either way.
            Create(nodeFieldDataModel);
        }

        return true;
    }

    /// <summary>
    /// Removes stored fields of the version that have no match in the incoming list; the match
    /// compares each incoming field's Id with the stored row Id.
    /// </summary>
    public bool DeleteUnusedFields(List<NodeFieldDataModel> fieldDataModels, Guid versionId)
    {
        // Each stored row is checked against the whole incoming list. With an empty list, All is
        // true for every row, so every field of the version is deleted. Example: stored A, B, C
        // and incoming A, C leave only B to delete.
        var unusedFields =
            GetByVersionId(versionId).Where(storedField => fieldDataModels.All(f => f.Id != storedField.Id))
                .ToList();

        foreach (var unusedField in unusedFields)
        {
            // Rows are removed one at a time through Delete by Id.
            Delete(unusedField.Id);
        }

        return true;
    }

    public IEnumerable<NodeFieldDataModel> GetByFieldId(Guid fieldId)
    {
        // Matches rows from every version that use this field, ordered by Id.
        var filter = new { FieldId = fieldId };

        return Get(filter, chaining: ChainingEnum.AND, orderByColumn: "Id", amount: -1, useCache: true);
    }

    public IEnumerable<NodeFieldDataModel> GetByVersionId(Guid versionId)
    {
        var filter = new { VersionId = versionId };

        return Get(filter, chaining: ChainingEnum.AND, orderByColumn: "SortOrder", amount: -1, useCache: true);
    }

    public IEnumerable<NodeFieldDataModel> GetUUIDsByVersion()
    {
        var publishedFieldDatas = Enumerable.Empty<NodeFieldDataModel>();
        var unpublishedFieldDatas = Enumerable.Empty<NodeFieldDataModel>();

        RunSql(connection =>
        {
            // The inner join keeps only rows of each node's highest published VersionNumber whose
            // value matches the wildcard pattern. VersionNumber, IsPublished and NodeId are filled
            // from the joined tables.
            publishedFieldDatas = connection.Query<NodeFieldDataModel>(@"SELECT nvf.*,
       nv.VersionNumber,
       nv.IsPublished,
       n.Id AS 'NodeId'
FROM [NodeVersionField] AS nvf
LEFT JOIN [NodeVersions] AS nv ON nv.Id = nvf.VersionId
LEFT JOIN [Nodes] AS n ON n.Id = nv.NodeId
INNER JOIN (
    
    SELECT nv.NodeId, MAX(nv.VersionNumber) AS MaxVersionNumber
    FROM [NodeVersions] AS nv
    WHERE nv.IsPublished = 1
    GROUP BY nv.NodeId
) AS MaxVersions ON nv.NodeId = MaxVersions.NodeId AND nv.VersionNumber = MaxVersions.MaxVersionNumber
WHERE nvf.Value LIKE '%____-____-____-____-__________%' AND nv.IsPublished = 1;");

            // Runs the same query for unpublished versions, returning the rows of each node's
            // highest unpublished version.
            unpublishedFieldDatas = connection.Query<NodeFieldDataModel>(@"SELECT nvf.*,
       nv.VersionNumber,
       nv.IsPublished,
       n.Id AS 'NodeId'
FROM [NodeVersionField] AS nvf
LEFT JOIN [NodeVersions] AS nv ON nv.Id = nvf.VersionId
LEFT JOIN [Nodes] AS n ON n.Id = nv.NodeId
INNER JOIN (
   
    SELECT nv.NodeId, MAX(nv.VersionNumber) AS MaxVersionNumber
    FROM [NodeVersions] AS nv
    WHERE nv.IsPublished = 0
    GROUP BY nv.NodeId
) AS MaxVersions ON nv.NodeId = MaxVersions.NodeId AND nv.VersionNumber = MaxVersions.MaxVersionNumber
WHERE nvf.Value LIKE '%____-____-____-____-__________%' AND nv.IsPublished = 0;");
        });

        // All published rows stay in the result; unpublished rows can only be added, never swapped
        // in.
        var result = publishedFieldDatas.ToList();
        foreach (var unpublishedFieldData in unpublishedFieldDatas)
        {
            // A published row of the same node and field is the match; without one the unpublished
            // row is added.
            var matching = publishedFieldDatas
                ?.FirstOrDefault(f =>
                    f.NodeId == unpublishedFieldData.NodeId && f.FieldId == unpublishedFieldData.FieldId);
            if (matching != null)
            {
                // Example: field F of node N published at version 3 and unpublished at version 5
                // keeps both rows. If the unpublished version is 2, or an equal 3, the unpublished
                // row is dropped.
                if (matching.VersionNumber < unpublishedFieldData.VersionNumber)
                {
                    result.Add(unpublishedFieldData);
                }
            }
            else
            {
                result.Add(unpublishedFieldData);
            }
        }

        return result;
    }

    public IEnumerable<NodeFieldDataModel> GetUUIDsByVersion(Guid versionId)
    {
        // Value carries the same wildcard pattern as the raw queries above and is combined with
        // VersionId by AND. Unlike them, this goes through this repository's Get with caching.
        var filter = new { VersionId = versionId, Value = "%____-____-____-____-__________%" };

        return Get(filter, chaining: ChainingEnum.AND, orderByColumn: "SortOrder", amount: -1, useCache: true);
    }

    public IEnumerable<NodeFieldDataModel> GetByContainingUUID(Guid lookup)
    {
        // A Guid interpolates in its default form of 32 hex digits with hyphens, here wrapped in %
        // on both sides.
        var filter = new { Value = $"%{lookup}%" };

        return Get(filter, chaining: ChainingEnum.AND, orderByColumn: "Id", amount: -1, useCache: true);
    }

    /// <summary>
    /// Exposes the base delete by Id as a public member.
    /// </summary>
    public new bool Delete(Guid id)
    {
        return base.Delete(id);
    }
}
