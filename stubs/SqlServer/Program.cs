// Stand-in for SQL Server (not SQL Server): listens on loopback and answers the TDS requests that
// MQTTBridge's SqlClient calls send, storing the data in SQLite.
// Usage: SqlServerStandIn [port (default 1433)] [SQLite file (default: in memory)]
using SqlServerStandIn;

var port = args.Length > 0 ? int.Parse(args[0]) : 1433;
var dataSource = args.Length > 1 ? args[1] : null;
using var server = new TdsServer(port, dataSource, Console.Out);
server.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}, data in {dataSource ?? "memory"}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
