/*
 * Manages node versions in the NodeVersions table; each version belongs to a node and a language,
 * and its field rows are kept in step through NodeVersionFieldRepository. Save is the central
 * write: it inserts or updates the version row, clears cache entries under both the node id and
 * the version id, then deletes stored fields missing from the version's Fields list and saves the
 * rest against the version. Reads filter by node, language, deletion and publish flags, and the
 * latest version is the one with the highest VersionNumber. Deletion is soft through RemoveVersion
 * and RestoreVersion, and permanent through DeleteFinal.
 */
using System.Data.SqlTypes;
using Microsoft.Extensions.Configuration;
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Enums;

namespace RallaTro.IO.Data.Repositories;

public class NodeVersionRepository : BaseDataRepository<NodeVersionDataModel>, IDataRepository<NodeVersionDataModel>
{
    /// <summary>
    /// Resolves culture strings and language ids for reads that filter or group by language.
    /// </summary>
    private LanguageRepository _languageRepository;
    /// <summary>
    /// Receives the field rows whenever a version is saved, removed, restored or finally deleted.
    /// </summary>
    private NodeVersionFieldRepository _nodeVersionFieldRepository;

    public NodeVersionRepository(IConfiguration configuration, LanguageRepository languageRepository,
        NodeVersionFieldRepository nodeVersionFieldRepository, IServiceProvider serviceProvider) : base(configuration, serviceProvider)
    {
        _languageRepository = languageRepository;
        _nodeVersionFieldRepository = nodeVersionFieldRepository;
        TableName = "NodeVersions";
    }

    public bool Create(NodeVersionDataModel nodeVersionDataModel)
    {
        var sql = @"INSERT INTO NodeVersions (Id, NodeId, Name, VersionNumber, LastChange, Created, LanguageId, IsPublished, IsDeleted) 
                                    VALUES (@Id, @NodeId, @Name, @VersionNumber, @LastChange, @Created, @LanguageId, @IsPublished, @IsDeleted)";

        // Cache entries under the node id are cleared as well as under the version id, so lookups
        // by NodeId see the new version.
        Create(sql, nodeVersionDataModel, false);
        ClearCacheById(nodeVersionDataModel.NodeId);
        ClearCacheById(nodeVersionDataModel.Id);
        return true;
    }

    public bool CreateOrUpdate(NodeVersionDataModel nodeVersionDataModel)
    {
        // Save inserts a new version or updates a stored one, and stores its fields either way.
        return Save(nodeVersionDataModel);
    }

    public string GetCreateTableSql()
    {
        return @"
                CREATE TABLE NodeVersions (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    NodeId UNIQUEIDENTIFIER NOT NULL,
                    Name NVARCHAR(MAX),
                    VersionNumber int NOT NULL,
                    LastChange DATETIME,
                    Created DATETIME,
                    LanguageId UNIQUEIDENTIFIER NOT NULL,
                    IsPublished bit,
                    IsDeleted bit,
                    DeletedBy UNIQUEIDENTIFIER,
                    DeletedAt DATETIME,
                    CONSTRAINT FK_ContentVersion_ContentId FOREIGN KEY (NodeId) REFERENCES Nodes(Id),
                    CONSTRAINT FK_ContentVersion_LanguageId FOREIGN KEY (LanguageId) REFERENCES Languages(Id),
                );";
    }

    public new NodeVersionDataModel? GetById(Guid id)
    {
        // An empty Guid returns null without a lookup, so Save treats a version whose Id is still
        // empty as new and inserts it.
        if (Guid.Empty.Equals(id))
        {
            return null;
        }

        return base.GetById(id);
    }

    public bool Save(NodeVersionDataModel nodeVersionDataModel)
    {
        var record = GetById(nodeVersionDataModel.Id);
        if (record != null)
        {
            var sql =
                @"UPDATE NodeVersions SET NodeId = @NodeId, Name = @Name, VersionNumber = @VersionNumber, LastChange = @LastChange, Created = @Created, LanguageId = @LanguageId, IsPublished = @IsPublished, IsDeleted = @IsDeleted, DeletedAt = @DeletedAt, DeletedBy = @DeletedBy WHERE Id = @Id";

            // DateTime.MinValue marks an unset deletion time but lies below the DATETIME column's
            // range, so it is replaced with one day past SqlDateTime.MinValue. This also changes
            // the caller's object. It happens only on update, because the insert SQL has no
            // DeletedAt column.
            if (nodeVersionDataModel.DeletedAt.Equals(DateTime.MinValue))
            {
                nodeVersionDataModel.DeletedAt = SqlDateTime.MinValue.Value.AddDays(1);
            }

            record.NodeId = nodeVersionDataModel.NodeId;
            record.Name = nodeVersionDataModel.Name;
            record.VersionNumber = nodeVersionDataModel.VersionNumber;
            record.LastChange = nodeVersionDataModel.LastChange;
            record.Created = nodeVersionDataModel.Created;
            record.LanguageId = nodeVersionDataModel.LanguageId;
            record.IsPublished = nodeVersionDataModel.IsPublished;
            record.IsDeleted = nodeVersionDataModel.IsDeleted;
            record.DeletedAt = nodeVersionDataModel.DeletedAt;
            record.DeletedBy = nodeVersionDataModel.DeletedBy;

            Update(record.Id, sql,
                new
                {
                    record.Id, record.NodeId, record.Name, record.VersionNumber, record.LastChange, record.Created,
                    record.LanguageId, record.IsPublished, record.IsDeleted, record.DeletedAt, record.DeletedBy
                });
            ClearCacheById(record.NodeId);
            ClearCacheById(record.Id);
        }
        else
        {
            Create(nodeVersionDataModel);
            ClearCacheById(nodeVersionDataModel.NodeId);
            ClearCacheById(nodeVersionDataModel.Id);
        }
        // Order matters: stored fields whose Id is not in Fields are deleted first, then each
        // listed field is pointed at this version and upserted. An empty Fields list therefore
        // removes every stored field of the version.
        _nodeVersionFieldRepository.DeleteUnusedFields( nodeVersionDataModel.Fields, nodeVersionDataModel.Id);
        foreach (var field in nodeVersionDataModel.Fields)
        {
            field.VersionId = nodeVersionDataModel.Id;
            _nodeVersionFieldRepository.Save(field);
        }

        return true;
    }

    public NodeVersionDataModel? GetLatestVersion(Guid id, int versionNumber = -1, string culture = "en",
        bool isDeleted = false, bool? isPublished = null)
    {
        // An explicit null culture falls back to the same default as the parameter.
        culture ??= "en";
        var language = _languageRepository.GetByCulture(culture);
        var versions = Enumerable.Empty<NodeVersionDataModel>();

        // A null isPublished leaves the publish flag out of the filter, so published and
        // unpublished versions are both candidates.
        if (isPublished != null)
        {
            var filter = new
            {
                NodeId = id,
                LanguageId = language.Id,
                IsDeleted = isDeleted,
                IsPublished = isPublished
            };

            versions =
                Get(filter, chaining: ChainingEnum.AND,
                    orderByColumn: "Id", amount: -1, useCache: true);
        }
        else
        {
            var filter = new
            {
                NodeId = id,
                LanguageId = language.Id,
                IsDeleted = isDeleted
            };

            versions =
                Get(filter, chaining: ChainingEnum.AND,
                    orderByColumn: "Id", amount: -1, useCache: true);
        }



        // A specific number returns that version as stored, without sorting its fields, or null if
        // no candidate has that number.
        if (versionNumber != -1)
        {
            return versions.FirstOrDefault(v => v.VersionNumber.Equals(versionNumber));
        }

        foreach (var version in versions)
        {
            // The fields of every candidate are sorted by SortOrder before the highest
            // VersionNumber is picked.
            version.Fields = version.Fields.OrderBy(f => f.SortOrder).ToList();
        }

        // Example: versions 1, 2 and 4 return 4; an empty set returns null.
        return versions.MaxBy(v => v.VersionNumber);
    }

    public NodeVersionDataModel Create(NodeDataModel node, string language)
    {
        // A first version always gets VersionNumber 1 and both timestamps from local time; the
        // language id is resolved from the culture string.
        var nodeVersion = new NodeVersionDataModel()
        {
            NodeId = node.Id,
            VersionNumber = 1,
            LanguageId = _languageRepository.GetByCulture(language).Id,
            LastChange = DateTime.Now,
            Created = DateTime.Now,
            Name = node.Name
        };

        Create(nodeVersion);
        return nodeVersion;
    }

    public List<ContentVersionMapDataModel> GetVersionsMap(Guid id)
    {
        var map = new List<ContentVersionMapDataModel>();
        var filter = new { NodeId = id, IsDeleted = false };

        var versions = Get(filter, chaining: ChainingEnum.AND, orderByColumn: "Id", amount: -1, useCache: true);

        // Every language gets an entry, with an empty list when the node has no versions in it.
        // Example: versions 3 and 1 in one language and none in another give [1, 3] and [].
        foreach (var language in _languageRepository.GetAll())
        {
            var data = new ContentVersionMapDataModel()
            {
                Language = language,
            };

            var filteredVersions = versions.Where(v => v.LanguageId.Equals(language.Id)).OrderBy(v => v.VersionNumber);

            data.VersionNumbers.AddRange(filteredVersions.Select(v => v.VersionNumber));

            map.Add(data);
        }

        return map;
    }

    public NodeVersionDataModel RemoveVersion(Guid versionId, Guid userId)
    {
        var version = GetById(versionId);
        // Save deletes any stored field that is not in Fields, so the stored fields are loaded
        // first to keep them through the soft delete.
        version.Fields = _nodeVersionFieldRepository.GetByVersionId(versionId).ToList();

        version.IsDeleted = true;
        version.DeletedAt = DateTime.Now;
        version.DeletedBy = userId;
        Save(version);

        var language = _languageRepository.GetById(version.LanguageId);

        // GetLatestVersion is called with isDeleted false, so the version just removed is
        // excluded. The result is null if no other version is left in that language.
        return GetLatestVersion(version.NodeId, culture: language.Culture);
    }
    /// <summary>
    /// Removes the row and its field rows permanently, unlike RemoveVersion.
    /// </summary>
    public bool DeleteFinal(Guid versionId)
    {
        // Field rows go first because their VersionId has a foreign key to NodeVersions; deleting
        // the version first would break that constraint.
        _nodeVersionFieldRepository.Delete(new { VersionId = versionId });
        var result = Delete(versionId);
        ClearCacheById(versionId);

        return result;
    }

    public new NodeVersionDataModel? RestoreVersion(Guid versionId)
    {
        var version = GetById(versionId);
        // The stored fields are loaded for the same reason as in RemoveVersion, so Save does not
        // drop them.
        version.Fields = _nodeVersionFieldRepository.GetByVersionId(versionId).ToList();
            
        version.IsDeleted = false;
        // Save replaces this DateTime.MinValue with a value the DATETIME column accepts.
        version.DeletedAt = DateTime.MinValue;
        version.DeletedBy = Guid.Empty;
        Save(version);

        // The version is read again after Save, and that fresh copy is returned.
        return GetById(versionId);
    }

    public IEnumerable<NodeVersionDataModel> GetVersions(Guid nodeId, bool? isPublished = null, bool isDeleted = false)
    {
        // Unlike GetLatestVersion, this filter has no language, so versions in all languages are
        // returned.
        if (isPublished != null)
        {
            var filter = new
            {
                NodeId = nodeId,
                IsPublished = isPublished,
                IsDeleted = isDeleted
            };

            return Get(filter, chaining: ChainingEnum.AND, orderByColumn: "Id", amount: -1, useCache: true);
        }
        else
        {
            var filter = new { NodeId = nodeId, IsDeleted = isDeleted };

            return Get(filter, chaining: ChainingEnum.AND, orderByColumn: "Id", amount: -1, useCache: true);
        }
    }

    public IEnumerable<NodeVersionDataModel> GetAllDeleted()
    {
        // Passes useCache false, as GetDeletedCount does, while the other lookups here pass true.
        var filter = new { IsDeleted = true };

        return Get(filter, chaining: ChainingEnum.AND,
            orderByColumn: "Id", amount: -1, useCache: false);
    }

    public int GetDeletedCount()
    {
        var filter = new { IsDeleted = true };

        return Count(filter, chaining: ChainingEnum.AND, useCache: false);
    }
}
