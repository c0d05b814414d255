using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RallaTro.IO.Data.Example;
using RallaTro.Stubs.SqlServer;

namespace RallaTro.IO.Data.Tests;

/// <summary>
/// The SQL Server stand-in on a free loopback port with a fresh database, and the library wired
/// and its tables created as the host does it.
/// </summary>
public sealed class DataFixture : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("rallatro-tests-").FullName;
    private readonly SqlServerStandIn _server;

    public DataFixture()
    {
        _server = new SqlServerStandIn(DatabaseFile);
        ConnectionString = $"Server=127.0.0.1,{_server.Port};Database=RallaTro;User Id=sa;Password=x;Encrypt=False";
        MediaFolder = Path.Combine(_folder, "media");
        Services = DataHost.Build(ConnectionString, new MediaCacheFolder(MediaFolder), logging => logging.AddSimpleConsole().SetMinimumLevel(LogLevel.Error));
        DataHost.RecreateTables(Services);
    }

    public string DatabaseFile => Path.Combine(_folder, "data.db");

    public string ConnectionString { get; }

    public string MediaFolder { get; }

    public ServiceProvider Services { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    public void Dispose()
    {
        Services.Dispose();
        _server.Dispose();
        Directory.Delete(_folder, true);
    }
}
