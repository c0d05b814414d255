/*
 * Keeps access tokens in the AccessTokens table, each tied to an API key id and an expiry time.
 * Writes pass hand-written SQL to the inherited repository methods. Lookups pass anonymous objects
 * whose property names match the column names. CreateOrUpdate reads by Id first and then chooses
 * between INSERT and UPDATE.
 */
using Microsoft.Extensions.Configuration;
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Enums;
using System;
using System.Collections.Generic;

namespace RallaTro.IO.Data.Repositories;

public class AccessTokenRepository : BaseDataRepository<AccessTokenDataModel>, IDataRepository<AccessTokenDataModel>
{
    public AccessTokenRepository(IConfiguration configuration, IServiceProvider serviceProvider) : base(configuration, serviceProvider)
    {
        TableName = "AccessTokens";
    }

    public string GetCreateTableSql()
    {
        return @"
                CREATE TABLE AccessTokens (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    AccessToken NVARCHAR(256) NOT NULL,
                    ApiKeyId UNIQUEIDENTIFIER NOT NULL,
                    ValidUntil DATETIME NOT NULL
                );";
    }

    /// <summary>
    /// Returns true whenever the base Create call returns without throwing. Its own outcome is not
    /// inspected.
    /// </summary>
    public bool Create(AccessTokenDataModel accessTokenDataModel)
    {
        var sql = "INSERT INTO AccessTokens (Id, AccessToken, ApiKeyId, ValidUntil) VALUES (@Id, @AccessToken, @ApiKeyId, @ValidUntil)";
        this.Create(sql, accessTokenDataModel, reInitCache: true);

        return true;
    }

    /// <summary>
    /// This makes two round trips. GetById returning null means the Id is not stored yet, so the
    /// row is inserted; any found row is overwritten through Save.
    /// </summary>
    public bool CreateOrUpdate(AccessTokenDataModel accessTokenDataModel)
    {
        if (GetById(accessTokenDataModel.Id) == null)
        {
            return Create(accessTokenDataModel);
        }
        else
        {
            return Save(accessTokenDataModel);
        }
    }

    public bool Save(AccessTokenDataModel accessTokenDataModel)
    {
        // Rewrites every column except Id. The anonymous object's members take their names from
        // the model properties, which is how they line up with the @ placeholders.
        var sql = "UPDATE AccessTokens SET AccessToken = @AccessToken, ValidUntil = @ValidUntil, ApiKeyId = @ApiKeyId WHERE Id = @Id";
        var parameters = new
        {
            accessTokenDataModel.Id,
            accessTokenDataModel.AccessToken,
            accessTokenDataModel.ValidUntil,
            accessTokenDataModel.ApiKeyId
        };
        return this.Update(accessTokenDataModel.Id, sql, parameters);
    }

    public AccessTokenDataModel? GetByToken(string accessToken)
    {
        // Matches on the AccessToken column only, so the ValidUntil expiry is not part of this
        // lookup.
        return this.GetSingle(new { AccessToken = accessToken });
    }

    public bool DeleteByApiKey(Guid apiKeyId)
    {
        return this.Delete(new { ApiKeyId = apiKeyId });
    }

    public IEnumerable<AccessTokenDataModel> GetByApiKey(Guid apiKeyId)
    {
        var attributes = new { ApiKeyId = apiKeyId };

        // Filters on ApiKeyId and uses the same 0, -1, "Id" arguments as GetAll below.
        return this.Get(attributes, ChainingEnum.AND, 0, -1, "Id", false, true);
    }

    public IEnumerable<AccessTokenDataModel> GetAll(bool isPublicAccess = false)
    {
        return this.GetAll(0, -1, "Id");
    }
}
