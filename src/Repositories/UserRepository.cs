using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using RallaTro.IO.Reflection;
using RallaTro.IO.Security;
using RallaTro.IO.Data.DataModels;
using RallaTro.IO.Data.Enums;

namespace RallaTro.IO.Data.Repositories;

/// <summary>
/// Responsible for managing User entities;
/// </summary>
public class UserRepository : BaseDataRepository<UserDataModel>, IDataRepository<UserDataModel>
{
    private PasswordHasher _passwordHasher;
    
    public UserRepository(IConfiguration configuration, PasswordHasher passwordHasher, IServiceProvider serviceProvider) : base(configuration, serviceProvider)
    {
        _passwordHasher = passwordHasher;
        TableName = "Users";
    }

    public bool Create(UserDataModel userDataModel)
    {
        string sql = @"INSERT INTO Users (Id, UserTypeId, Email, Name, LastLogin, Created, PasswordHash, PasswordSalt, IsLocked, AccessPermissions) 
                        VALUES (@Id, @UserTypeId, @Email, @Name, @LastLogin, @Created, @PasswordHash, @PasswordSalt, @IsLocked, @AccessPermissions)";
        Create(sql, userDataModel, true);
        return true;
    }

    public bool CreateOrUpdate(UserDataModel userDataModel)
    {
        if (GetById(userDataModel.Id) == null)
        {
            return Create(userDataModel);
        }

        // An existing user goes through Save, which writes only Name, Email and UserTypeId.
        // Password, lock state and permissions on the model are not persisted by this path.
        return Save(userDataModel);
    }

    public string GetCreateTableSql() {
        return @"
                CREATE TABLE Users (
                    Id UNIQUEIDENTIFIER PRIMARY KEY DEFAULT NEWID(),
                    UserTypeId UNIQUEIDENTIFIER,
                    Email NVARCHAR(256) NOT NULL,
                    PasswordHash NVARCHAR(MAX),
                    PasswordSalt NVARCHAR(MAX),                    
                    LoginCodeSalt NVARCHAR(MAX),
                    LoginCodeHash NVARCHAR(MAX),
                    LoginCodeExpire DATETIME,
                    ResetPasswordSalt NVARCHAR(MAX),
                    ResetPasswordHash NVARCHAR(MAX),
                    ResetPasswordExpire DATETIME,
                    Created DATETIME,
                    Name NVARCHAR(256) NOT NULL,
                    AccessPermissions NVARCHAR(MAX),
                    LastLogin DATETIME,
                    IsLocked BIT
                );";
    }

    /// <summary>
    /// Either gets all, pass null using "complete" with the default, to only retrieve the following fields.
    /// <see cref="UserDataModel.Id"/>, <see cref="UserDataModel.UserTypeId"/>, <see cref="UserDataModel.Email"/>, <see cref="UserDataModel.Created"/>, <see cref="UserDataModel.Name"/>,
    /// <see cref="UserDataModel.LastLogin"/>, <see cref="UserDataModel.IsLocked"/>, <see cref="UserDataModel.AccessPermissions"/>
    /// 
    /// Supports an object parameter to be passed for filtering, e.g. : {Name = "SomeName"} will search for an exact match usernames
    /// If multiple parameters are passed, then their filters are chained together using the "AND" operator
    /// </summary>
    /// <param name="parameters"></param>
    /// <param name="complete"></param>
    /// <param name="start"></param>
    /// <param name="amount"></param>
    /// <returns></returns>
    public IEnumerable<UserDataModel> GetAll(object parameters = null, bool complete = false, int start = 0, int amount = 10)
    {
        // A complete read returns every column, including the password hash and salt. Without it,
        // only the listed non-secret columns are selected.
        if (complete)
        {
            // Results are sorted by Email and paged by start and amount. The default is the first
            // 10 rows.
            return GetAll(null, parameters, ChainingEnum.AND, start, amount, "Email", false);
        }
        var propertiesToRetrieve = new List<string>()
        {   
            nameof(UserDataModel.Id),
            nameof(UserDataModel.UserTypeId),
            nameof(UserDataModel.Email),
            nameof(UserDataModel.Created),
            nameof(UserDataModel.Name),
            nameof(UserDataModel.LastLogin),
            nameof(UserDataModel.IsLocked),
            nameof(UserDataModel.AccessPermissions)
        };
        return GetAll(propertiesToRetrieve, parameters, ChainingEnum.AND, start, amount, "Email", false);
    }

    /// <summary>
    /// Gets the count of the given Repository-table, using the <see cref="BaseDataRepository{T}.TableName"/> 
    /// </summary>
    /// <returns>A <see cref="int"/> that represents the count.</returns>
    public int Count(object parameters = null)
    {
        // Filter properties are combined with AND, in the same way as in GetAll.
        return Count(parameters, ChainingEnum.AND, true);
    }

    /// <summary>
    /// Selects an entity by the given <see cref="Guid"/>
    /// </summary>
    /// <param name="id"></param>
    /// <returns>An <see cref="UserDataModel"/> or null if not found</returns>
    public new UserDataModel GetById(Guid id)
    {
        return base.GetById(id);
    }

    /// <summary>
    /// Delets a user by id
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public bool Delete(Guid id)
    {
        return base.Delete(id);
    }

    /// <summary>
    /// Saves changes made to a <see cref="UserDataModel"/>, which include <see cref="UserDataModel.Name"/>,
    /// <see cref="UserDataModel.Email"/> and <see cref="UserDataModel.UserTypeId"/>
    /// </summary>
    /// <param name="userDataModel"></param>
    /// <returns></returns>
    public bool Save(UserDataModel userDataModel)
    {
        const string sql = @"UPDATE Users SET Name = @Name, Email = @Email, UserTypeId = @UserTypeId WHERE Id = @Id";
        var parameters = new { userDataModel.Id, userDataModel.UserTypeId, userDataModel.Name, userDataModel.Email };
        return Update(userDataModel.Id, sql, parameters);
    }

    /// <summary>
    /// Utility to change only a login-code hash, its salt and its expiry.
    /// </summary>
    /// <param name="userDataModel"></param>
    /// <returns></returns>
    public bool UpdateLoginCode(UserDataModel userDataModel)
    {
        // The login code's hash, salt and expiry are written in one statement, so they always
        // change as a set.
        const string sql = @"UPDATE Users SET LoginCodeHash = @LoginCodeHash, LoginCodeSalt = @LoginCodeSalt, LoginCodeExpire = @LoginCodeExpire WHERE Id = @Id";
        var parameters = new { userDataModel.Id, userDataModel.LoginCodeHash, userDataModel.LoginCodeSalt, userDataModel.LoginCodeExpire};
        return Update(userDataModel.Id, sql, parameters);
    }

    /// <summary>
    /// Searches via like-comparison against enabled fields : name, email for each indivual part of the given query divided
    /// by whitespace
    /// </summary>
    /// <param name="query"></param>
    /// <param name="limit"></param>
    /// <param name="userTypeIds">A list of user type IDs to filter by. Optional.</param>
    /// <returns></returns>
    public IEnumerable<UserDataModel> Search(string query, int limit, List<Guid> userTypeIds = null)
    {
        var searchResults = Enumerable.Empty<UserDataModel>();
        // The query is wrapped in wildcards and passed as a parameter, so "ann" matches any name
        // or email containing "ann". The whole string is matched as one piece, not split by
        // whitespace.
        var parameters = new
        {
            Query = "%" + query + "%"
        };
        if (userTypeIds == null)
        {
            userTypeIds = new List<Guid>();
        }
        // Name and Email are ORed here and then wrapped by the type filter. For example, two type
        // ids give "(UserTypeId = 'a' OR UserTypeId = 'b') AND (Name like @Query OR Email like
        // @Query)".
        var whereClause = "Name like @Query OR Email like @Query";
        if (userTypeIds.Any())
        {
            // The type ids are formatted straight into the SQL text as quoted Guid strings, not as
            // parameters.
            var userTypeWhereClause = string.Join(" OR ", userTypeIds.Select(n => $"UserTypeId = '{n}'"));
            whereClause = "(" + userTypeWhereClause + ") AND (" + whereClause + ")";
        }
        
        RunSql(connection =>
        {
            // Only Id, Name and Email are selected, so other properties on the results keep their
            // defaults. A limit of -1 returns every row read.
            searchResults = connection.Query<UserDataModel>($"SELECT Id, Name, Email FROM {this.TableName} WHERE {whereClause}", parameters, buffered: true);
        });
        
        return limit > -1 ? searchResults.Take(limit) : searchResults;
    }

    /// <summary>
    /// Used when logging in. Retrieves a user by the given email.
    /// Either gets all the data associated to a user, or just the basic data which is relevant to check the password.
    /// <see cref="UserDataModel.Id"/>, <see cref="UserDataModel.UserTypeId"/>, <see cref="UserDataModel.Email"/>, <see cref="UserDataModel.Created"/>, <see cref="UserDataModel.Name"/>,
    /// <see cref="UserDataModel.LastLogin"/>, <see cref="UserDataModel.IsLocked"/>, <see cref="UserDataModel.AccessPermissions"/>
    /// </summary>
    /// <example>user@example.com</example>
    /// <param name="email"></param>
    /// <param name="complete"></param>
    /// <returns>An <see cref="UserDataModel"/> or null</returns>
    public UserDataModel GetByEmail(string email, bool complete = false)
    {
        // Locked users are excluded, so a locked account returns null just like an unknown email.
        var whereClause = new {Email = email, IsLocked = false};
        if (complete)
        {
            return GetSingle(whereClause);
        }
        var propertiesToRetrieve = new List<string>()
        {   
            nameof(UserDataModel.Id),
            nameof(UserDataModel.UserTypeId),
            nameof(UserDataModel.Email),
            nameof(UserDataModel.Created),
            nameof(UserDataModel.Name),
            nameof(UserDataModel.LastLogin),
            nameof(UserDataModel.IsLocked),
            nameof(UserDataModel.AccessPermissions)
        };
        return GetSingle(whereClause, propertiesToRetrieve);
    }

    /// <summary>
    /// Used when logging in. Retrieves a user by the given name.
    /// Either gets all the data associated to a user, or just the basic data which is relevant to check the password.
    /// <see cref="UserDataModel.Id"/>, <see cref="UserDataModel.UserTypeId"/>, <see cref="UserDataModel.Email"/>, <see cref="UserDataModel.Created"/>, <see cref="UserDataModel.Name"/>,
    /// <see cref="UserDataModel.LastLogin"/>, <see cref="UserDataModel.IsLocked"/>, <see cref="UserDataModel.AccessPermissions"/>
    /// </summary>
    /// <example>user@example.com</example>
    /// <param name="name"></param>
    /// <param name="complete"></param>
    /// <returns>An <see cref="UserDataModel"/> or null</returns>
    public UserDataModel GetByName(string name, bool complete = false)
    {
        // As with GetByEmail, a locked user is never found by name. If more than one user shares
        // the name, the outcome is decided by GetSingle.
        var whereClause = new {IsLocked = false, Name = name};
        if (complete)
        {
            return GetSingle(whereClause);
        }
        var propertiesToRetrieve = new List<string>()
        {   
            nameof(UserDataModel.Id),
            nameof(UserDataModel.UserTypeId),
            nameof(UserDataModel.Email),
            nameof(UserDataModel.Created),
            nameof(UserDataModel.Name),
            nameof(UserDataModel.LastLogin),
            nameof(UserDataModel.IsLocked),
            nameof(UserDataModel.AccessPermissions)
        };
        return GetSingle(whereClause, propertiesToRetrieve);
    }

    /// <summary>
    /// Gets users of a usergroup by the given <see cref="Guid"/>. If null, then no users are returned  
    /// </summary>
    /// <param name="userTypeId"></param>
    /// <returns></returns>
    public IEnumerable<UserDataModel> GetByUserTypeId(Guid? userTypeId)
    {
        // A missing or empty type id returns null, not an empty sequence, so callers must
        // null-check before enumerating.
        if (!userTypeId.HasValue || userTypeId == Guid.Empty)
        {
            return null;
        }
        var whereClause = new {UserTypeId = userTypeId};
        return Get(whereClause, ChainingEnum.AND, 0, -1,"Id", false, true);
    }

    /// <summary>
    /// Save the given <see cref="UserDataModel.Name"/>
    /// </summary>
    /// <param name="userDataModel"></param>
    /// <returns></returns>
    public bool UpdateName(UserDataModel userDataModel)
    {
        const string sql = @"UPDATE Users SET Name = @Name WHERE Id = @Id";
        var parameters = new { userDataModel.Id, userDataModel.Name};
        return Update(userDataModel.Id, sql, parameters);
    }

    /// <summary>
    /// Save the given <see cref="UserDataModel.Email"/>
    /// </summary>
    /// <param name="userDataModel"></param>
    /// <returns></returns>
    public bool UpdateEmail(UserDataModel userDataModel)
    {
        const string sql = @"UPDATE Users SET Email = @Email WHERE Id = @Id";
        var parameters = new { userDataModel.Id, userDataModel.Email};
        return Update(userDataModel.Id, sql, parameters);
    }

    /// <summary>
    /// Save the given <see cref="UserDataModel.ResetPasswordHash"/> and <see cref="UserDataModel.ResetPasswordSalt"/> and <see cref="UserDataModel.ResetPasswordExpire"/>
    /// </summary>
    /// <param name="userDataModel"></param>
    /// <returns></returns>
    public bool UpdateResetPasswordHash(UserDataModel userDataModel)
    {
        // The hash, salt and expiry are written together so that a reset token is never stored
        // without its matching salt and expiry.
        const string sql = @"UPDATE Users SET ResetPasswordHash = @ResetPasswordHash, ResetPasswordSalt = @ResetPasswordSalt, ResetPasswordExpire = @ResetPasswordExpire WHERE Id = @Id";
        var parameters = new { userDataModel.Id, userDataModel.ResetPasswordHash, userDataModel.ResetPasswordSalt, userDataModel.ResetPasswordExpire};
        return Update(userDataModel.Id, sql, parameters);
    }

    /// <summary>
    /// Update <see cref="UserDataModel.PasswordHash"/> and <see cref="UserDataModel.PasswordSalt"/>
    /// </summary>
    /// <param name="userDataModel"></param>
    /// <returns></returns>
    public bool UpdatePassword(UserDataModel userDataModel)
    {
        const string sql = @"UPDATE Users SET PasswordHash = @PasswordHash, PasswordSalt = @PasswordSalt WHERE Id = @Id";
        var parameters = new { userDataModel.Id, userDataModel.PasswordHash, userDataModel.PasswordSalt };
        return Update(userDataModel.Id, sql, parameters);
    }

    /// <summary>
    /// Save the given <see cref="UserDataModel.AccessPermissions"/>
    /// </summary>
    /// <param name="userDataModel"></param>
    /// <returns></returns>
    public bool SaveAccessPermissions(UserDataModel userDataModel)
    {
        const string sql = @"UPDATE Users SET AccessPermissions = @AccessPermissions WHERE Id = @Id";
        var parameters = new { userDataModel.Id, userDataModel.AccessPermissions};
        return Update(userDataModel.Id, sql, parameters);
    }

    /// <summary>
    /// Save the given <see cref="UserDataModel.Id"/> and <see cref="UserDataModel.LastLogin"/> (to the given <see cref="DateTime"/>)
    /// </summary>
    /// <returns></returns>
    public bool UpdateLastLoginData(UserDataModel userDataModel, DateTime date)
    {
        const string sql = @"UPDATE Users SET LastLogin = @LastLogin WHERE Id = @Id";
        // The stored time is the date argument, not the LastLogin property of the model.
        var parameters = new { userDataModel.Id, LastLogin = date };
        return Update(userDataModel.Id, sql, parameters);
    }
}
