// Stand-in for SQL Server (none runs on these machines): a TDS listener on 127.0.0.1 that Mono's
// SqlClient logs in to, and that hands each SQL batch and stored-procedure call to PostgreSQL
// through Npgsql. Written from what XStream's CxtbllAccess sends; it is no part of XStream.
//   dotnet SqlServer.dll <port> "<Npgsql connection string>"
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: SqlServer <port> <npgsql connection string>");
                return 2;
            }
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                var session = new Session(client, args[1]);
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }
}
