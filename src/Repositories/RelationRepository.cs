/*
 * Stores relations in the Relations table. Each relation links a source and one of its versions to
 * a target through a field, with the source and target types kept as strings. Reads filter by
 * source, by source and version together, or by target, all ordered by Id. Writes are plain
 * inserts and updates, and DeleteAll empties the table through Truncate.
 */
using Microsoft.Extensions.Configuration;
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Enums;

namespace RallaTro.IO.Data.Repositories;

public class RelationRepository : BaseDataRepository<RelationDataModel>, IDataRepository<RelationDataModel>
{
    public RelationRepository(IConfiguration configuration, IServiceProvider serviceProvider) : base(configuration, serviceProvider)
    {
        TableName = "Relations";
    }

    public string GetCreateTableSql()
    {
        return @"
                CREATE TABLE Relations (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    SourceId UNIQUEIDENTIFIER NOT NULL,
                    SourceVersionId UNIQUEIDENTIFIER NOT NULL,
                    SourceType NVARCHAR(MAX) NOT NULL,
                    TargetId UNIQUEIDENTIFIER NOT NULL,
                    TargetType NVARCHAR(MAX) NOT NULL,
                    FieldId UNIQUEIDENTIFIER NOT NULL
                );";
    }

    public IEnumerable<RelationDataModel> GetBySourceId(Guid sourceId)
    {
        var filter = new { SourceId = sourceId };

        return Get(filter, chaining: ChainingEnum.AND, orderByColumn: "Id", amount: -1, useCache: true);
    }

    /// <summary>
    /// Both ids must match, so only the relations recorded for that version of the source are
    /// returned.
    /// </summary>
    public IEnumerable<RelationDataModel> GetBySourceVersion(Guid sourceId, Guid sourceVersionId)
    {
        var filter = new { SourceId = sourceId, SourceVersionId = sourceVersionId };

        return Get(filter, chaining: ChainingEnum.AND, orderByColumn: "Id", amount: -1, useCache: true);
    }

    /// <summary>
    /// Finds relations that point at the target, whichever source or version holds them.
    /// </summary>
    public IEnumerable<RelationDataModel> GetByTargetId(Guid targetId)
    {
        var filter = new { TargetId = targetId };

        return Get(filter, chaining: ChainingEnum.AND, orderByColumn: "Id", amount: -1, useCache: true);
    }

    public new bool Delete(Guid id)
    {
        return base.Delete(id);
    }

    /// <summary>
    /// Removes every relation in one statement rather than row by row.
    /// </summary>
    public bool DeleteAll()
    {
        return Truncate();
    }

    public new RelationDataModel? GetById(Guid id)
    {
        return base.GetById(id);
    }

    public bool Create(RelationDataModel relationDataModel)
    {
        var sql = @"INSERT INTO Relations (Id, SourceId, SourceVersionId, SourceType, TargetId, TargetType, FieldId) 
                        VALUES (@Id, @SourceId, @SourceVersionId, @SourceType, @TargetId, @TargetType, @FieldId)";

        // reInitCache is true, as for field rows.
        Create(sql, relationDataModel, true);

        return true;
    }

    public bool Save(RelationDataModel relationDataModel)
    {
        var sql = @"UPDATE Relations SET SourceId = @SourceId, SourceVersionId = @SourceVersionId, SourceType = @SourceType, TargetId = @TargetId, TargetType = @TargetType, FieldId = @FieldId WHERE Id = @Id";

        // Updates by Id without checking for the row first and returns the result of Update. This
        // differs from the node repositories, whose Save inserts a missing row.
        return Update(relationDataModel.Id, sql,
            new
            {
                relationDataModel.Id, relationDataModel.SourceId, relationDataModel.SourceVersionId,
                relationDataModel.SourceType, relationDataModel.TargetId, relationDataModel.TargetType,
                relationDataModel.FieldId
            });
    }

    public new int Count()
    {
        // A null filter counts every row; useCache is true here, whereas deleted versions are
        // counted with false.
        return Count(null, chaining: ChainingEnum.AND, useCache: true);
    }
}
