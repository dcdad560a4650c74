// Stand-in SQL Server (test double) for the tests and the example: speaks TDS 7.4 (with MARS) to
// Microsoft.Data.SqlClient and runs the T-SQL on SQLite. Usage: SqlServer <port, 0 = any free one> <sqlite-db-file>
using System.Net;
using System.Net.Sockets;
using SqlServerStandIn;

var engine = new SqliteEngine(args[1]);
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"LISTENING {((IPEndPoint)listener.LocalEndpoint).Port}");
Console.Out.Flush();
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new TdsConnection(client, engine).Run()) { IsBackground = true }.Start();
}
