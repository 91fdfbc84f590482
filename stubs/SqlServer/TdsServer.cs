// Stand-in for SQL Server, used by the agent's tests and for development (not a database server).
// Listens on the loopback addresses and serves each client on its own threads; databases are SQLite files.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// A TDS endpoint that System.Data.SqlClient can log in to; every statement runs on SQLite.
    /// Database NAME is the file NAME.db in the data folder. Host it in-process with Start() and Stop().
    /// </summary>
    public sealed class TdsServer : IDisposable
    {
        private readonly List<TcpListener> listeners = new List<TcpListener>();
        private readonly HashSet<TdsSession> sessions = new HashSet<TdsSession>();
        private readonly object sync = new object();
        private int nextSpid = 51;
        private bool stopped;

        public TdsServer(int port, string dataFolder, string login, string password)
        {
            this.Port = port;
            this.DataFolder = Path.GetFullPath(dataFolder);
            this.Login = login;
            this.Password = password;
        }

        /// <summary>The port; after Start() the one really listened on (useful with port 0).</summary>
        public int Port { get; private set; }

        public string DataFolder { get; }

        public string Login { get; }

        public string Password { get; }

        /// <summary>Where log lines go; nothing is logged when null.</summary>
        public Action<string> Logger { get; set; }

        /// <summary>A connection string for the given database, as the client would use it.</summary>
        public string ConnectionString(string database)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder["Data Source"] = "localhost," + this.Port.ToString(CultureInfo.InvariantCulture);
            builder["Initial Catalog"] = database;
            builder["User ID"] = this.Login;
            builder["Password"] = this.Password;
            builder["Connect Timeout"] = 5;
            return builder.ConnectionString;
        }

        public void Start()
        {
            Directory.CreateDirectory(this.DataFolder);
            TcpListener v4 = new TcpListener(IPAddress.Loopback, this.Port);
            v4.Start();
            this.Port = ((IPEndPoint)v4.LocalEndpoint).Port;
            this.listeners.Add(v4);
            try
            {
                TcpListener v6 = new TcpListener(IPAddress.IPv6Loopback, this.Port);
                v6.Start();
                this.listeners.Add(v6);
            }
            catch (SocketException)
            {
                // No IPv6 loopback here: 127.0.0.1 is enough.
            }

            foreach (TcpListener listener in this.listeners)
            {
                Thread thread = new Thread(() => this.AcceptLoop(listener)) { IsBackground = true, Name = "tds-accept" };
                thread.Start();
            }

            this.Log(string.Format(CultureInfo.InvariantCulture, "listening on localhost,{0}; databases are {1}{2}*.db", this.Port, this.DataFolder, Path.DirectorySeparatorChar));
        }

        public void Stop()
        {
            List<TdsSession> open;
            lock (this.sync)
            {
                if (this.stopped)
                {
                    return;
                }

                this.stopped = true;
                open = new List<TdsSession>(this.sessions);
            }

            foreach (TcpListener listener in this.listeners)
            {
                listener.Stop();
            }

            foreach (TdsSession session in open)
            {
                session.Dispose();
            }

            this.Log("stopped");
        }

        public void Dispose()
        {
            this.Stop();
        }

        internal void Log(string message)
        {
            Action<string> logger = this.Logger;
            if (logger != null)
            {
                logger(DateTime.Now.ToString("HH:mm:ss.fff ", CultureInfo.InvariantCulture) + message);
            }
        }

        internal void Forget(TdsSession session)
        {
            lock (this.sync)
            {
                this.sessions.Remove(session);
            }
        }

        // The database's file, or null when there is none (an empty name means "master": in memory unless master.db exists).
        internal SqliteConnection OpenDatabase(string name)
        {
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.StartsWith(".", StringComparison.Ordinal))
            {
                return null;
            }

            string file = Path.Combine(this.DataFolder, name + ".db");
            SqliteConnectionStringBuilder builder = new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadWrite, Pooling = false };
            if (!File.Exists(file))
            {
                if (!string.Equals(name, "master", StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                builder = new SqliteConnectionStringBuilder { DataSource = ":memory:", Pooling = false };
            }

            SqliteConnection connection = new SqliteConnection(builder.ToString());
            connection.Open();
            return connection;
        }

        private void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = listener.AcceptSocket();
                }
                catch (Exception)
                {
                    return;
                }

                TdsSession session;
                int spid;
                lock (this.sync)
                {
                    if (this.stopped)
                    {
                        socket.Dispose();
                        return;
                    }

                    spid = this.nextSpid++;
                    session = new TdsSession(this, socket, spid);
                    this.sessions.Add(session);
                }

                this.Log(string.Format(CultureInfo.InvariantCulture, "[{0}] connected from {1}", spid, socket.RemoteEndPoint));
                Thread thread = new Thread(session.Run) { IsBackground = true, Name = "tds-session" };
                thread.Start();
            }
        }
    }
}
