/*
 * Builds a service provider for the library from a connection string, a media resize cache and a
 * logging setup, then uses the repositories it registers to drop and recreate every table. Build
 * stores the connection string in an in-memory configuration under ConnectionStrings:Master, and
 * RecreateTables reads that key back, so RecreateTables needs a provider made by Build or one with
 * the same key and registrations. Table order comes from RepositoriesInForeignKeyOrder: drops run
 * in reverse, creates run forward.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RallaTro.Common.Abstractions;
using RallaTro.IO.Data.Repositories;
using RallaTro.IO.Data.Services;
using RallaTro.IO.Reflection.Services;
using RallaTro.IO.Security;

namespace RallaTro.IO.Data.Example;

/// <summary>
/// The host's part: registers the library in a service container and sets up its tables.
/// </summary>
public static class DataHost
{
    /// <summary>
    /// Every repository, parents before the tables whose foreign keys point at them.
    /// </summary>
    public static readonly Type[] RepositoriesInForeignKeyOrder =
    [
        typeof(NodeTypeRepository), typeof(NodeTypeGroupRepository), typeof(NodeTypeFieldRepository),
        typeof(NodeRepository), typeof(LanguageRepository), typeof(NodeVersionRepository),
        typeof(NodeVersionFieldRepository), typeof(NodeUrlRepository), typeof(RelationRepository),
        typeof(BlobRepository), typeof(UserTypeRepository), typeof(UserTypeGroupRepository),
        typeof(UserTypeFieldRepository), typeof(UserRepository), typeof(UserFieldRepository),
        typeof(GroupRepository), typeof(GroupUserRepository), typeof(ApiKeyRepository),
        typeof(AccessTokenRepository), typeof(SettingsRepository), typeof(EventRepository),
        typeof(CronJobHistoryRepository),
    ];

    public static ServiceProvider Build(string connectionString, IMediaResizeService mediaResizeService, Action<ILoggingBuilder> logging)
    {
        var services = new ServiceCollection();
        // RecreateTables reads this same "Master" connection string, so the key name must stay in
        // step with it.
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:Master"] = connectionString })
            .Build());
        services.AddLogging(logging);
        services.AddSingleton(mediaResizeService);
        // The container supplies the IServiceProvider that ReflectionService's constructor asks
        // for.
        services.AddSingleton<ReflectionService>();
        services.AddSingleton<PasswordHasher>();
        // Only concrete, non-nested classes in exactly these two namespaces are picked, from the
        // assembly that holds CacheService. Each is registered under its own class type and not
        // under its interfaces, so callers resolve it by class.
        foreach (var type in typeof(CacheService).Assembly.GetTypes().Where(t => t is { IsClass: true, IsAbstract: false, IsNested: false }
                     && t.Namespace is "RallaTro.IO.Data.Repositories" or "RallaTro.IO.Data.Services"))
        {
            services.AddSingleton(type);
        }
        // The caller owns the provider and disposes it; Program does this with a using
        // declaration.
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Drops the old tables, children first, then creates every table, parents first.
    /// </summary>
    public static void RecreateTables(IServiceProvider services)
    {
        // The repositories are bound dynamically, so a listed type without GetDeleteTableSql or
        // GetCreateTableSql fails only at run time. GetRequiredService throws for any listed type
        // that Build did not register.
        var repositories = RepositoriesInForeignKeyOrder.Select(t => (dynamic)services.GetRequiredService(t)).ToList();
        // The connection is never opened here; Dapper's Execute opens a closed connection for each
        // call and closes it again.
        using var connection = new SqlConnection(services.GetRequiredService<IConfiguration>().GetConnectionString("Master"));
        // Children are dropped before the parents their foreign keys point at, so no drop is
        // blocked by a reference.
        foreach (var repository in Enumerable.Reverse(repositories))
        {
            connection.Execute((string)repository.GetDeleteTableSql());
        }
        foreach (var repository in repositories)
        {
            // Parents are created first, so every foreign key's target table already exists.
            connection.Execute((string)repository.GetCreateTableSql());
        }
    }
}
