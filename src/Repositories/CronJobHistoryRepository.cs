/*
 * Records the outcome of scheduled job runs in the CronJobHistory table, one row per run with the
 * job key, a success flag, a message, a stack trace and a timestamp. Rows are inserted with
 * explicit SQL and read back by job key through the base repository's filtered Get, and the
 * repository has no update path.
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
    public class CronJobHistoryRepository : BaseDataRepository<CronJobHistoryDataModel>, IDataRepository<CronJobHistoryDataModel>
    {
        public CronJobHistoryRepository(IConfiguration configuration, IServiceProvider serviceProvider) : base(configuration, serviceProvider)
        {
            TableName = "CronJobHistory";
        }

        public new CronJobHistoryDataModel GetById(Guid id)
        {
            return base.GetById(id);
        }
        public IEnumerable<CronJobHistoryDataModel> GetByJobKey(string jobKey)
        {
            // Filters on JobKey equality alone, unpaged (start 0, amount -1) and ordered on Id.
            return Get(new { JobKey = jobKey }, ChainingEnum.AND, 0, -1, "Id", false, true);
        }


        public new bool Delete(Guid id)
        {
            return base.Delete(id);
        }

        public bool Create(CronJobHistoryDataModel cronJobHistoryDataModel)
        {
            // Define the SQL query
            string sql = @"INSERT INTO CronJobHistory (Id, JobKey, Success, Message, StackTrace, TimeStamp) VALUES (@Id, @JobKey, @Success, @Message, @StackTrace, @TimeStamp)";

            // Reports true without checking the base call.
            Create(sql, cronJobHistoryDataModel);

            return true;
        }

        public string GetCreateTableSql()
        {
            // Id defaults to NEWID() in the schema, but the INSERT above always supplies Id, so
            // the model's value is what gets stored.
            return @"
                CREATE TABLE CronJobHistory (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    JobKey VARCHAR(MAX),
                    Success BIT,
                    Message VARCHAR(MAX),
                    StackTrace VARCHAR(MAX),
                    TimeStamp DATETIME,
                );";
        }

    }
}
