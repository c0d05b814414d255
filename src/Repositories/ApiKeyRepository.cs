/*
 * Keeps API client records in the ApiKeys table: name, client id and secret, redirect URL, token
 * lifetime, public-access flag and permissions. Listing and counting filter on IsPublicAccess. A
 * client is looked up by matching its id, secret and redirect URL together. Updates are split:
 * Save writes only Name and ClientRedirectUrl, and SaveAccessPermissions writes only
 * AccessPermissions, so the remaining columns are set only at Create.
 */
using Microsoft.Extensions.Configuration;
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Enums;
using System;
using System.Collections.Generic;

namespace RallaTro.IO.Data.Repositories;

public class ApiKeyRepository : BaseDataRepository<ApiKeyDataModel>, IDataRepository<ApiKeyDataModel>
{
    public ApiKeyRepository(IConfiguration configuration, IServiceProvider serviceProvider) : base(configuration, serviceProvider)
    {
        TableName = "ApiKeys";
    }

    /// <summary>
    /// With an empty search-field list, only the IsPublicAccess condition narrows the rows. Start
    /// and amount page the result, which by default is the first 10 ordered by Name.
    /// </summary>
    public IEnumerable<ApiKeyDataModel> GetPaged(int start = 0, int amount = 10, bool isPublicAccess = false)
    {
        var searchFields = new List<string>() { };
        var additionalWhere = new { IsPublicAccess = isPublicAccess };
        return GetAll(searchFields, additionalWhere, ChainingEnum.AND, start, amount, "Name");
    }

    /// <summary>
    /// Because the default is false, a bare GetAll() asks for rows with IsPublicAccess = false, not
    /// for every key.
    /// </summary>
    public IEnumerable<ApiKeyDataModel> GetAll(bool isPublicAccess = false)
    {
        var attributes = new { IsPublicAccess = isPublicAccess };

        return this.Get(attributes, ChainingEnum.AND, 0, -1, "Id", false, true);
    }

    public int Count(bool isPublicAccess = false)
    {
        var attributes = new { IsPublicAccess = isPublicAccess };
        // Uses the same IsPublicAccess filter as GetAll, so the count matches that list for the
        // same flag.
        return this.Count(attributes, ChainingEnum.AND, useCache: true);
    }
    /// <summary>
    /// The new modifier hides the inherited member, and this method simply forwards to it.
    /// CreateOrUpdate below resolves to this version.
    /// </summary>
    public new ApiKeyDataModel? GetById(Guid id)
    {
        return base.GetById(id);
    }

    public new bool Delete(Guid id)
    {
        return base.Delete(id);
    }

    public bool Create(ApiKeyDataModel apiKeyDataModel)
    {
        // Every column is listed, including Id, so the model must carry its own Id. The table's
        // NEWID() default is not used here.
        var sql = "INSERT INTO ApiKeys (Id, Name, ClientId, ClientSecret, ClientRedirectUrl, TokenLifeTime, IsPublicAccess, AccessPermissions) " +
            "VALUES (@Id, @Name, @ClientId, @ClientSecret, @ClientRedirectUrl, @TokenLifeTime, @IsPublicAccess, @AccessPermissions)";
        this.Create(sql, apiKeyDataModel, reInitCache: true);
        return true;
    }

    public bool CreateOrUpdate(ApiKeyDataModel apiKeyDataModel)
    {
        if (GetById(apiKeyDataModel.Id) == null)
        {
            return Create(apiKeyDataModel);
        }
        else
        {
            return Save(apiKeyDataModel);
        }
    }

    /// <summary>
    /// Only Name is NOT NULL, so client credentials, lifetime, flag and permissions may all be
    /// stored empty.
    /// </summary>
    public new string GetCreateTableSql()
    {
        return @"
                CREATE TABLE ApiKeys (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    Name NVARCHAR(256) NOT NULL,
                    ClientId NVARCHAR(256),
                    ClientSecret NVARCHAR(256),
                    ClientRedirectUrl NVARCHAR(256),
                    TokenLifeTime int,
                    IsPublicAccess bit,
                    AccessPermissions NVARCHAR(MAX)
                );";
    }

    /// <summary>
    /// All three values must match a single row. A caller with the right id and secret but a
    /// different redirect URL gets no match.
    /// </summary>
    public ApiKeyDataModel? Get(string clientId, string clientSecret, string redirectUri)
    {
        var attributes = new 
        { 
            ClientId = clientId,
            ClientSecret = clientSecret,
            ClientRedirectUrl = redirectUri
        };

        return this.GetSingle(attributes);
    }

    public bool Save(ApiKeyDataModel apiKey)
    {
        // ClientId, ClientSecret, TokenLifeTime, IsPublicAccess and AccessPermissions keep their
        // stored values, whatever the passed model holds.
        var sql = "UPDATE ApiKeys SET ClientRedirectUrl = @ClientRedirectUrl, Name = @Name WHERE Id = @Id";
        var parameters = new
        {
            apiKey.Id,
            apiKey.Name,
            apiKey.ClientRedirectUrl
        };
        return this.Update(apiKey.Id, sql, parameters);
    }

    /// <summary>
    /// Updates only the permissions column, so a permissions edit cannot overwrite the name or the
    /// redirect URL.
    /// </summary>
    public bool SaveAccessPermissions(ApiKeyDataModel apiKey)
    {
        var sql = "UPDATE ApiKeys SET AccessPermissions = @AccessPermissions WHERE Id = @Id";
        var parameters = new
        {
            Id = apiKey.Id,
            AccessPermissions = apiKey.AccessPermissions
        };
        return this.Update(apiKey.Id, sql, parameters);
    }
}
