// Stand-in for SQL Server (a TDS server that hands the SQL to SQLite).
// Usage: SqlServer <port> <dataFolder> <login> <password>. A data folder without any .db file is
// created from schema.sql and filled from sample.sql (both beside the executable).
using System;
using System.IO;
using System.Threading;

namespace SqlServerStub
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 4 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: SqlServer <port> <dataFolder> <login> <password>");
                return 2;
            }
            string schema = Path.Combine(AppContext.BaseDirectory, "schema.sql");
            Directory.CreateDirectory(args[1]);
            using (var server = new TdsServer(args[1], schema, args[2], args[3]))
            {
                if (Directory.GetFiles(args[1], "*.db").Length == 0)
                {
                    server.LoadData(schema);
                    server.LoadData(Path.Combine(AppContext.BaseDirectory, "sample.sql"));
                }
                server.Start(port);
                Console.WriteLine($"listening on 127.0.0.1,{server.Port}");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
