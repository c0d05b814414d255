/*
 * Keeps an event log in the Events table, where each row ties a type and a data payload to a node,
 * node type, user and user type, with a timestamp and a Sent flag. Reads filter on Sent or Type
 * and order on the timestamp, and paging goes through the base GetAll. The Update overloads write
 * only Sent. Bulk deletes by age, by Sent, or of the whole table run raw SQL through RunSql and
 * call InitCache(false) only when rows were actually removed.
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
    public class EventRepository : BaseDataRepository<EventDataModel>, IDataRepository<EventDataModel>
    {
        public EventRepository(IConfiguration configuration, IServiceProvider serviceProvider) : base(configuration, serviceProvider)
        {
            TableName = "Events";
        }
        public bool Create(EventDataModel eventDataModel)
        {
            // Define the SQL query
            string sql = @"INSERT INTO Events (Id, NodeId, NodeTypeId, UserId, UserTypeId, TimeStamp, Type, Data, Sent) VALUES (@Id, @NodeId, @NodeTypeId, @UserId, @UserTypeId, @TimeStamp, @Type, @Data, @Sent)";

            Create(sql, eventDataModel);

            return true;
        }

        public string GetCreateTableSql()
        {
            return @"
                CREATE TABLE Events (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    NodeId UNIQUEIDENTIFIER,
                    NodeTypeId UNIQUEIDENTIFIER,
                    UserId UNIQUEIDENTIFIER,
                    UserTypeId UNIQUEIDENTIFIER,
                    Type VARCHAR(MAX),
                    Data VARCHAR(MAX),
                    TimeStamp DATETIME,
                    Sent bit
                );";
        }
        public IEnumerable<EventDataModel> GetLatest(int amount, bool isSent = true)
        {
            // amount caps the rows. With the default isSent = true only events already sent are
            // read, so pass false to read the pending ones.
            return Get(new { Sent = isSent }, ChainingEnum.AND, 0, amount, "Timestamp", true, true);
        }
        public IEnumerable<EventDataModel> GetLatestByType(string type)
        {
            // No limit (-1), so every event of the given type is returned.
            return Get(new { Type = type }, ChainingEnum.AND, 0, -1, "Timestamp", true, true);
        }
        public IEnumerable<EventDataModel> GetPaged(int page, int pageSize)
        {
            // The offset is page * pageSize, so page 2 with pageSize 25 starts at row 50; pages
            // count from zero.
            return GetAll(page * pageSize, pageSize, "TimeStamp", true);
        }

        public bool DeleteAll()
        {
            // Delegates to the base Truncate with no filter, removing every event.
            return Truncate();
        }
        public int Count()
        {
            return Count(null, ChainingEnum.AND, true);
        }
        public bool DeleteOutdated(DateTime timestamp)
        {
            // amount is captured by the closure and read after RunSql returns; it stays 0 unless
            // the lambda assigns it.
            int amount = 0;
            var parameters = new
            {
                TimeStamp = timestamp
            };
            RunSql(connection =>
            {
                // TableName is interpolated while the cutoff is a bound parameter. The comparison
                // is strict, so an event stamped exactly at timestamp is kept.
                amount = connection.Execute($"DELETE FROM {TableName} WHERE TimeStamp < @TimeStamp", parameters);
            });
            // The cache is rebuilt only when rows were removed; the method reports true either
            // way.
            if(amount > 0)
            {
                InitCache(false);
            }
            return true;
        }

        public bool DeleteSent()
        {
            int amount = 0;
            RunSql(connection =>
            {
                // Sent = 1 matches the bit column, so unsent rows and rows with a NULL Sent stay.
                amount = connection.Execute($"DELETE FROM {TableName} WHERE Sent = 1");
            });
            if (amount > 0)
            {
                InitCache(false);
            }
            return true;
        }
        public new bool Delete(Guid id)
        {
            return base.Delete(id);
        }

        public bool Update(EventDataModel eventDataModel)
        {
            // Only Sent changes, so the other columns of an event are never rewritten after
            // insert.
            var sql = @$"UPDATE {TableName} SET 
                     Sent = @Sent 
                 WHERE Id = @Id";

            // Create an anonymous object containing parameters
            var parameters = new
            {
                eventDataModel.Id,
                eventDataModel.Sent
            };

            return Update(eventDataModel.Id, sql, parameters);
        }

        public bool Update(IEnumerable<EventDataModel> eventDataModels)
        {
            var sql = @$"UPDATE {TableName} SET 
                     Sent = @Sent 
                 WHERE Id = @Id";

            // Starts true, so an empty sequence yields true. &= on bools does not short-circuit:
            // every model is still updated after one fails, and the result is false if any update
            // returned false.
            var result = true;
            foreach (var eventDataModel in eventDataModels)
            {
                // Create an anonymous object containing parameters
                var parameters = new
                {
                    eventDataModel.Id,
                    eventDataModel.Sent
                };

                result &= Update(eventDataModel.Id, sql, parameters);
            }
            

            return result;
        }

    }
}
