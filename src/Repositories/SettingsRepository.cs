/*
 * Keeps named settings in the Settings table, each with a value and an IsPublic flag.
 * CreateOrUpdate inserts a setting whose Id is unknown and otherwise updates it, and Update and
 * Save run the same UPDATE statement. Reads cover paging ordered by name, fetching all rows, and a
 * single lookup by name and visibility.
 */
using Microsoft.Extensions.Configuration;
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Enums;

namespace RallaTro.IO.Data.Repositories;

public class SettingsRepository : BaseDataRepository<SettingsDataModel>, IDataRepository<SettingsDataModel>
{
    public SettingsRepository(IConfiguration configuration, IServiceProvider serviceProvider) : base(configuration, serviceProvider)
    {
        TableName = "Settings";
    }

    public bool Create(SettingsDataModel settingsDataModel)
    {
        var sql = @"INSERT INTO Settings (Id, Name, Value, IsPublic) 
                        VALUES (@Id, @Name, @Value, @IsPublic)";

        Create(sql, settingsDataModel, true);

        return true;
    } 
    public bool CreateOrUpdate(SettingsDataModel settingsDataModel)
    {
        if (GetById(settingsDataModel.Id) == null)
        {
            return Create(settingsDataModel);
        }

        // Update and Save issue the same statement with the same parameters, so either works for
        // an existing row; neither inserts a missing one.
        return Update(settingsDataModel);
    }

    public bool Update(SettingsDataModel settingsDataModel)
    {
        var sql = @"UPDATE Settings SET 
                     Name = @Name, 
                     Value = @Value,
                     IsPublic = @IsPublic
                 WHERE Id = @Id";

        return Update(settingsDataModel.Id, sql,
            new { settingsDataModel.Id, settingsDataModel.Name, settingsDataModel.Value, settingsDataModel.IsPublic });
    }

    public string GetCreateTableSql()
    {
        return @"
                CREATE TABLE Settings (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    Name NVARCHAR(MAX),
                    Value NVARCHAR(MAX),
                    IsPublic bit
                );";
    }

    public IEnumerable<SettingsDataModel> GetPaged(object? parameters = null, int start = 0, int amount = 10)
    {
        var filters = new List<string>();
        // Passes an empty filter list together with the caller's parameters; with the defaults,
        // the first ten settings sorted by Name are returned.
        return GetAll(filters, parameters, chaining: ChainingEnum.AND, start: start, amount: amount, orderByColumn: "Name");
    }

    public IEnumerable<SettingsDataModel> GetAll()
    {
        // Unlike GetPaged, no order column is given, with amount -1 and a start of 0.
        return GetAll(begin: 0, amount: -1, orderByColumn: "");
    }

    public SettingsDataModel? GetByName(string name, bool isPublic)
    {
        // Both Name and IsPublic must match, so a public lookup does not return a private setting
        // of the same name.
        var filter = new { Name = name, IsPublic = isPublic };

        return GetSingle(filter);
    }

    public new int Count()
    {
        return Count(null, chaining: ChainingEnum.AND, useCache: true);
    }

    public new bool Delete(Guid id)
    {
        return base.Delete(id);
    }

    public new SettingsDataModel? GetById(Guid id)
    {
        return base.GetById(id);
    }

    public bool Save(SettingsDataModel settingsDataModel)
    {
        var sql = @"UPDATE Settings SET Name = @Name, Value = @Value, IsPublic = @IsPublic WHERE Id = @Id";

        return Update(settingsDataModel.Id, sql,
            new
            {
                settingsDataModel.Id, settingsDataModel.Name, settingsDataModel.Value, settingsDataModel.IsPublic
            });
    }
}
