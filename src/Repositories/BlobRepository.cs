/*
 * Stores binary media records in the MediaBlobs table through the shared base repository, which
 * supplies the lookup, delete and listing helpers and the generic create and update helpers.
 * Writes use hand-written parameterized SQL whose @ names match the model's property names.
 * CreateOrUpdate first looks up the id and then picks the insert or the full update. The two flag
 * setters each rewrite a single column, and GetCreateTableSql gives the schema these statements
 * assume.
 */
using Microsoft.Extensions.Configuration;
using RallaTro.IO.Data.DataModels;
using System;
using System.Collections.Generic;

namespace RallaTro.IO.Data.Repositories
{
    public class BlobRepository : BaseDataRepository<BlobDataModel>, IDataRepository<BlobDataModel>
    {
        public BlobRepository(IConfiguration configuration, IServiceProvider serviceProvider) : base(configuration, serviceProvider)
        {
            // TableName is set here so the inherited helpers (GetById, Delete, GetAll) address the
            // MediaBlobs table.
            TableName = "MediaBlobs";
        }
        public new BlobDataModel? GetById(Guid id)
        {
            return base.GetById(id);
        }
        public bool Create(BlobDataModel blobDataModel)
        {
            // Define the SQL query
            string sql = "INSERT INTO MediaBlobs (Id, Name, Data, Type, FileExtension, IsPublic, IsAiGenerated) VALUES (@Id, @Name, @Data, @Type, @FileExtension, @IsPublic, @IsAiGenerated)";

            // The model itself is the parameter source, so each @ placeholder binds to the
            // property of the same name; the method then reports true without inspecting the base
            // call.
            Create(sql, blobDataModel);

            return true;

        }

        public bool CreateOrUpdate(BlobDataModel blobDataModel)
        {
            // An id with no row takes the INSERT path; an existing row is overwritten in full by
            // Update.
            if (GetById(blobDataModel.Id) == null)
            {
                return Create(blobDataModel);
            }
            else
            {
                return Update(blobDataModel);
            }
        }

        /// <summary>
        /// Only data, name, type and extension are filled in, so IsPublic and IsAiGenerated keep
        /// the model's defaults; the returned model is the same instance that was inserted.
        /// </summary>
        public BlobDataModel Store(byte[] data, string fileName, string fileType, string fileExtensions)
        {
            var result = new BlobDataModel
            {
                Data = data,
                Name = fileName,
                Type = fileType,
                FileExtension = fileExtensions,
            };

            Create(result);

            return result;
        }

        public new bool Delete(Guid id)
        {
            return base.Delete(id);
        }

        public string GetCreateTableSql()
        {
            return @"
                CREATE TABLE MediaBlobs (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    Data VARBINARY(MAX) NOT NULL,
                    Name NVARCHAR(MAX) NOT NULL,
                    Type NVARCHAR(256) NOT NULL,
                    FileExtension NVARCHAR(256),
                    IsPublic bit,
                    IsAiGenerated bit
                );";
        }

        public bool Update(BlobDataModel blobDataModel)
        {
            // Every content column is rewritten, so a model loaded without its Data would write
            // that empty value over the stored bytes.
            var sql = @"UPDATE MediaBlobs SET 
                     Data = @Data, 
                     Name = @Name, 
                     Type = @Type, 
                     FileExtension = @FileExtension,
                     IsPublic = @IsPublic,
                     IsAiGenerated = @IsAiGenerated
                 WHERE Id = @Id";

            // Create an anonymous object containing parameters
            var parameters = new
            {
                blobDataModel.Id,
                blobDataModel.Data,
                blobDataModel.Name,
                blobDataModel.Type,
                blobDataModel.FileExtension,
                blobDataModel.IsPublic,
                blobDataModel.IsAiGenerated
            };

            return Update(blobDataModel.Id, sql, parameters);
        }

        public IEnumerable<BlobDataModel?> GetAll()
        {
            // Start 0 and amount -1 with no order column, the same arguments the other
            // repositories pass for an unpaged listing.
            return GetAll(0, -1, "");
        }
        public bool UpdateIsPublic(Guid id, bool state)
        {
            // Touches only IsPublic, leaving the binary data and every other column as stored.
            var sql = @"UPDATE MediaBlobs SET 
                     IsPublic = @IsPublic
                 WHERE Id = @Id";

            // Create an anonymous object containing parameters
            var parameters = new
            {
                Id = id,
                IsPublic = state
            };

            return Update(id, sql, parameters);
        }

        public bool UpdateIsAiGenerated(Guid id, bool state)
        {
            // Same single-column pattern as UpdateIsPublic, for the IsAiGenerated flag.
            var sql = @"UPDATE MediaBlobs SET 
                     IsAiGenerated = @IsAiGenerated
                 WHERE Id = @Id";

            // Create an anonymous object containing parameters
            var parameters = new
            {
                Id = id,
                IsAiGenerated = state
            };

            return Update(id, sql, parameters);
        }
    }
}
