/*
 * Describes a table repository: the SQL to create and delete its table, the table name, and the
 * cache size and count.
 */
namespace RallaTro.IO.Data.Repositories;

public interface IDataRepository<T>
{
    string GetCreateTableSql();

    string GetDeleteTableSql();

    string GetTableName();

    long GetCacheSize();

    long GetCacheCount();
}
