// Stand-in for SQL Server (which cannot run here): a small server speaking SQL Server's wire protocol (TDS 7.4)
// on 127.0.0.1, handing the SQL on to SQLite.
//   mono SqlServer.exe <port> <database-file> <schema.sql> [more .sql files…]
// A missing database file is created by running the schema script and then each further script in order.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServerStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: mono SqlServer.exe <port> <database-file> <schema.sql> [more .sql files…]");
                return 2;
            }
            try
            {
                Engine.Init(Path.GetFullPath(args[1]), args.Skip(2));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("database: " + ex.Message);
                return 1;
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            try { listener.Start(); }
            catch (SocketException ex)
            {
                Console.Error.WriteLine($"127.0.0.1:{port}: {ex.Message}");
                return 1;
            }
            Console.WriteLine($"listening on 127.0.0.1:{port}");
            Console.Out.Flush();
            while (true)
            {
                var client = listener.AcceptTcpClient();
                client.NoDelay = true;
                new Thread(new Session(client).Run) { IsBackground = true }.Start();
            }
        }
    }
}
