// Starts the SQL Server stand-in (see TdsServer.cs): SqlServerStandIn [port [data_folder]].
using SqlServerStandIn;

// Runs until Ctrl+C, whose cancelled exit lets the server dispose.
int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
string dataFolder = Path.GetFullPath(args.Length > 1 ? args[1] : Directory.GetCurrentDirectory());

using var server = new TdsServer(port, dataFolder);
server.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1,{server.Port}; databases are SQLite files in {dataFolder}. Ctrl+C stops it.");

using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (sender, e) =>
{
    e.Cancel = true;
    stop.Set();
};
stop.Wait();
