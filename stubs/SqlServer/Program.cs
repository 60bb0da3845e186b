// Starts the SQL Server stand-in: dotnet run --project stubs/SqlServer -- PORT SCRIPT...
using Stubs.SqlServer;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: SqlServer PORT [SCRIPT...]");
    return 1;
}
using var server = new SqlServerStandIn(port, args[1..]);
Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{server.Port}");
await Task.Delay(Timeout.Infinite);
return 0;
