/*
 * Stores languages in the Languages table, each with a name, a culture code and an optional
 * fallback language id that refers to another language row. Lookups go by Id, where Guid.Empty
 * returns null at once, or by culture through the base GetSingle. CreateOrUpdate relies on the Id
 * lookup to choose between the INSERT and the full UPDATE.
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
    public class LanguageRepository : BaseDataRepository<LanguageDataModel>, IDataRepository<LanguageDataModel>
    {
        public LanguageRepository(IConfiguration configuration, IServiceProvider serviceProvider) : base(configuration, serviceProvider)
        {
            TableName = "Languages";
        }

        public new LanguageDataModel GetById(Guid id)
        {
            // Guid.Empty returns null without a query, so CreateOrUpdate treats a model with an
            // empty Id as new and inserts it.
            if (Guid.Empty.Equals(id))
            {
                return null;
            }
            return base.GetById(id);
        }

        public LanguageDataModel? GetByCulture(string culture)
        {
            // Matches on culture equality. The schema does not make Culture unique, so duplicate
            // cultures are not prevented by the table.
            return GetSingle(new { Culture = culture });
        }

        public IEnumerable<LanguageDataModel?> GetPaged(object parameters = null, int start = 0, int amount = 10)
        {
            var chainStatements = new List<string>();

            // The chain-statement list is empty, so rows are filtered only by parameters and
            // sorted by Name; start is a row offset.
            return GetAll(chainStatements, parameters, ChainingEnum.AND, start, amount, "Name");
        }
        public IEnumerable<LanguageDataModel?> GetAll()
        {
            return GetAll(0, -1, "");
        }
        public int Count()
        {
            // A null parameters object, so every language row is counted.
            return Count(null, ChainingEnum.AND);
        }

        public bool Create(LanguageDataModel languageDataModel)
        {
            // Define the SQL query
            string sql = @"INSERT INTO Languages (Id, Name, Culture, FallbackLanguageId) VALUES (@Id, @Name, @Culture, @FallbackLanguageId)";

            Create(sql, languageDataModel);

            return true;

        }
        public bool CreateOrUpdate(LanguageDataModel languageDataModel)
        {
            if (GetById(languageDataModel.Id) == null)
            {
                return Create(languageDataModel);
            }
            else
            {
                return Update(languageDataModel);
            }
        }

        public string GetCreateTableSql()
        {
            // FallbackLanguageId is nullable and has no foreign key, so the database does not
            // check that it names an existing language.
            return @"
                CREATE TABLE Languages (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    Culture NVARCHAR(256) NOT NULL,
                    FallbackLanguageId UNIQUEIDENTIFIER,
                    Name NVARCHAR(256) NOT NULL
                );";
        }
        public bool Update(LanguageDataModel languageDataModel)
        {
            // Rewrites culture, name and fallback together. Dapper binds parameters by name, so
            // the order of the anonymous object's properties does not matter.
            var sql = @"UPDATE Languages SET 
                     Culture = @Culture, 
                     Name = @Name,
                     FallbackLanguageId = @FallbackLanguageId
                 WHERE Id = @Id";

            // Create an anonymous object containing parameters
            var parameters = new
            {
                languageDataModel.Id,
                languageDataModel.Culture,
                languageDataModel.FallbackLanguageId,
                languageDataModel.Name
            };

            return Update(languageDataModel.Id, sql, parameters);
        }

        public new bool Delete(Guid id)
        {
            return base.Delete(id);
        }

    }
}
