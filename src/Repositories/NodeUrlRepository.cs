/*
 * Maps node and language pairs to URLs in the NodeUrls table. Rows are created with all four
 * columns. Save, which CreateOrUpdate uses for rows that already exist, rewrites only the Url.
 * GetPaged and Count pass no filter to the base queries.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RallaTro.IO.Data.DataModels;

namespace RallaTro.IO.Data.Repositories
{
    public class NodeUrlRepository : BaseDataRepository<NodeUrlDataModel>, IDataRepository<NodeUrlDataModel>
    {
        public NodeUrlRepository(IConfiguration configuration, IServiceProvider serviceProvider) : base(configuration, serviceProvider)
        {
            this.TableName = "NodeUrls";
        }

        /// <summary>
        /// The query is ordered by "Url", and start and amount page the results. The defaults
        /// return the first 10.
        /// </summary>
        public IEnumerable<NodeUrlDataModel> GetPaged(int start = 0, int amount = 10)
        {
            var restrictedFields = new List<string>();
            return this.GetAll(restrictedFields, null, Enums.ChainingEnum.AND, start, amount, "Url", false);
        }

        public int Count()
        {
            return this.Count(null, Enums.ChainingEnum.AND, true);
        }

        public NodeUrlDataModel GetById(Guid id)
        {
            return base.GetById(id);
        }

        public NodeUrlDataModel GetBy(Guid nodeId, Guid languageId)
        {
            // Both ids are passed together as one filter object to GetSingle.
            return this.GetSingle(new { nodeId, languageId }, null);
        }

        public bool Delete(Guid id)
        {
            return base.Delete(id);
        }

        public bool Create(NodeUrlDataModel nodeUrlDataModel)
        {
            var sql = "INSERT INTO NodeUrls (Id, LanguageId, NodeId, Url) VALUES (@Id, @LanguageId, @NodeId, @Url)";
            // The base call's return value is not read; true is returned unless it throws.
            this.Create(sql, nodeUrlDataModel, true);
            return true;
        }

        public bool CreateOrUpdate(NodeUrlDataModel nodeUrlDataModel)
        {
            // Existence is decided by Id alone, not by the NodeId and LanguageId pair.
            if (GetById(nodeUrlDataModel.Id) == null)
            {
                return this.Create(nodeUrlDataModel);
            }
            return this.Save(nodeUrlDataModel);
        }

        public string GetCreateTableSql()
        {
            // No unique or foreign key constraint covers LanguageId and NodeId, so the table
            // itself allows several rows for one pair.
            return @"
                CREATE TABLE NodeUrls (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    LanguageId UNIQUEIDENTIFIER NOT NULL,
                    NodeId UNIQUEIDENTIFIER NOT NULL,
                    Url NVARCHAR(2048)
                );";
        }

        public NodeUrlDataModel Get(string clientId, string clientSecret, string redirectUri)
        {
            return this.GetSingle(new { clientId, clientSecret, redirectUri }, null);
        }

        public bool Save(NodeUrlDataModel nodeUrlDataModel)
        {
            var sql = @"UPDATE NodeUrls SET Url = @Url WHERE Id = @Id";
            // Only Id and Url are bound, so an update never moves a URL to another node or
            // language.
            var param = new { nodeUrlDataModel.Id, nodeUrlDataModel.Url};
            return this.Update(nodeUrlDataModel.Id, sql, param);
        }
    }
}
