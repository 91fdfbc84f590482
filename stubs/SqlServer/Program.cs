// Stand-in for SQL Server, used by the agent's tests and for development (not a database server).
// It speaks just enough TDS for System.Data.SqlClient and runs every statement on SQLite:
// database NAME is the file NAME.db in the data folder.
//
//   dotnet run --project stubs/SqlServer -- [--port 14330] [--data ./data] [--login sa] [--password Passw0rd!]
//
// The same settings can come from the environment: SQLSTANDIN_PORT, SQLSTANDIN_DATA, SQLSTANDIN_LOGIN, SQLSTANDIN_PASSWORD.
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace SqlServerStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string port = Environment.GetEnvironmentVariable("SQLSTANDIN_PORT") ?? "14330";
            string data = Environment.GetEnvironmentVariable("SQLSTANDIN_DATA") ?? "data";
            string login = Environment.GetEnvironmentVariable("SQLSTANDIN_LOGIN") ?? "sa";
            string password = Environment.GetEnvironmentVariable("SQLSTANDIN_PASSWORD") ?? "Passw0rd!";
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port":
                        port = value;
                        break;
                    case "--data":
                        data = value;
                        break;
                    case "--login":
                        login = value;
                        break;
                    case "--password":
                        password = value;
                        break;
                    default:
                        Console.Error.WriteLine("usage: SqlServer [--port 14330] [--data ./data] [--login sa] [--password Passw0rd!]");
                        return 2;
                }

                if (value == null)
                {
                    Console.Error.WriteLine("missing value for " + args[i]);
                    return 2;
                }

                i++;
            }

            if (!int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out int portNumber) || portNumber > 65535)
            {
                Console.Error.WriteLine("bad port: " + port);
                return 2;
            }

            using (ManualResetEventSlim stop = new ManualResetEventSlim())
            using (TdsServer server = new TdsServer(portNumber, data, login, password))
            {
                server.Logger = Console.WriteLine;
                Action<PosixSignalContext> onSignal = context =>
                {
                    context.Cancel = true;
                    stop.Set();
                };
                using (PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal))
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal))
                {
                    server.Start();
                    Console.WriteLine("SQL Server stand-in for the agent's tests; login '{0}'. Ctrl+C stops it.", login);
                    stop.Wait();
                }
            }

            return 0;
        }
    }
}
