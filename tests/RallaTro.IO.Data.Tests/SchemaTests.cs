/*
 * Puts a row into the language table and drops and recreates every table through DataHost. It then
 * checks that each repository's table, visited in foreign-key order, is empty.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Example;
using RallaTro.IO.Data.Repositories;

namespace RallaTro.IO.Data.Tests;

public class SchemaTests(DataFixture fixture) : IClassFixture<DataFixture>
{
    [Fact]
    public void EveryTableIsCreatedDroppedAndCreatedAgain()
    {
        fixture.Get<LanguageRepository>().Create(new LanguageDataModel { Name = "English", Culture = "en" });

        DataHost.RecreateTables(fixture.Services);

        using var connection = new SqlConnection(fixture.ConnectionString);
        foreach (var type in DataHost.RepositoriesInForeignKeyOrder)
        {
            // The service types differ, so dynamic is used to reach each one's GetTableName.
            var tableName = ((dynamic)fixture.Services.GetService(type)!).GetTableName();
            Assert.Equal(0, connection.QuerySingle<int>($"SELECT COUNT(*) FROM {tableName}"));
        }
    }
}
