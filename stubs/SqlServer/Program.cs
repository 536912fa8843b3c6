// Stand-in for SQL Server, for tests and tries: not SQL Server. See SqlServerStandIn.cs.
using System;
using System.Threading;

namespace BackEnd.Stubs.SqlServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: SqlServerStandIn.exe <port> <data file>");
                return 1;
            }
            SqlServerStandIn server = new SqlServerStandIn(args[1]);
            server.Start(int.Parse(args[0]));
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, data file {1}", server.Port, args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
