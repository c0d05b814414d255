// Stand-in for SQL Server: a small TDS server over SQLite for the tests and the example; it is not
// SQL Server. Usage: dotnet run --project stubs/SqlServer -- PORT DATABASE_FILE
using System.Runtime.InteropServices;
using RallaTro.Stubs.SqlServer;

if (args.Length != 2 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/SqlServer -- PORT DATABASE_FILE");
    return 2;
}

using var server = new SqlServerStandIn(args[1], port);
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port} (database {args[1]})");

using var stop = new ManualResetEventSlim();
using var onInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
using var onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
stop.Wait();
return 0;
