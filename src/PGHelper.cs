/*
 * Connects to PostgreSQL through an SSH tunnel and restarts each sequence listed in pg_class one
 * past its current last_value. ArgHelper turns colon-separated switches into an ArgSimple for the
 * parameterized constructor, while the parameterless one uses built-in defaults. Each constructor
 * opens the SSH session and the port forward at once, then builds the Npgsql connection string
 * from the tunnel's bound endpoint, so ResequenceTables relies on construction having succeeded.
 */
using System;
using Npgsql;
using Renci.SshNet;
using System.Data;

namespace resequence_pgsql
{
    public class ArgHelper
    {
        /// <summary>
        /// Splits each argument at the first colon only, so "-pwd:a:b" yields the password "a:b";
        /// unknown switches are skipped, a repeated switch keeps its last value, and a recognised
        /// switch with no colon throws IndexOutOfRangeException.
        /// </summary>
        public static ArgSimple GetArgs(string[] args)
        {
            ArgSimple args_simple = new ArgSimple();

            foreach (string arg in args)
            {
                var parts = arg.Split(':', 2);
                switch (parts[0])
                {
                    case "-ip":
                        args_simple.ip = parts[1];
                        break;

                    case "-u":
                        args_simple.un = parts[1];
                        break;

                    case "-pwd":
                        args_simple.pwd = parts[1];
                        break;

                    case "-lip":
                        args_simple.lip = parts[1];
                        break;

                    case "-p":
                        args_simple.port = Convert.ToInt32(parts[1]);
                        break;

                    case "-db":
                        args_simple.db = parts[1];
                        break;
                }
            }

            return args_simple;
        }
    }

    /// <summary>
    /// Fields never set on the command line stay null, and port stays 0.
    /// </summary>
    public class ArgSimple
    {
        public string? ip { get; set; }
        public string? un { get; set; }
        public string? pwd { get; set; }
        public string? lip { get; set; }
        public int port { get; set; }
        public string? db { get; set; }
    }

    public class PGHelper : IDisposable
    {
        private SshClient? _client;
        private ForwardedPortLocal? _tunnel;
        // The environment variable PGHELPER_IP, when set, takes the place of the built-in host.
        private string _ipaddress = Environment.GetEnvironmentVariable("PGHELPER_IP") ?? "192.168.0.108";
        private string _username = "dbadmin";
        private string _pwd = "<password>";
        private string _localip = "127.0.0.1";
        private uint _port = 5432;
        /// <summary>
        /// The constructors overwrite this template with the filled-in string, so it is formatted
        /// once per instance.
        /// </summary>
        private string _connString = "Server={0};Database={1};Port={2};User Id={3};Password={4};";
        private string _db = "cm";

        public PGHelper()
        {
            _client = new SshClient(_ipaddress, _username, _pwd);
            _client.Connect();

            // The three-argument form binds a free local port on _localip and forwards to
            // _localip:_port as resolved on the SSH server, so that address names the database
            // from the server's side.
            _tunnel = new ForwardedPortLocal(_localip, _localip, _port);
            _client.AddForwardedPort(_tunnel);
            _tunnel.Start();

            // Runs after Start so BoundPort holds the port the listener actually took, pointing
            // Npgsql at the local end of the tunnel.
            _connString = string.Format(_connString, _tunnel.BoundHost, _db, _tunnel.BoundPort, _username, _pwd);
        }

        public PGHelper(string ipaddress, string username, string pwd, string localip, int port, string db)
        {
            _ipaddress = ipaddress;
            _username = username;
            _pwd = pwd;
            _localip = localip;
            _port = (uint)port;
            _db = db;

            _client = new SshClient(_ipaddress, _username, _pwd);
            _client.Connect();

            _tunnel = new ForwardedPortLocal(_localip, _localip, _port);
            _client.AddForwardedPort(_tunnel);
            _tunnel.Start();

            _connString = string.Format(_connString, _tunnel.BoundHost, _db, _tunnel.BoundPort, _username, _pwd);
        }

        public void ResequenceTables()
        {
            // Throws rather than reconnecting if the SSH session is no longer up.
            if (_client.IsConnected)
            {
                try
                {
                    using (NpgsqlConnection conn = new NpgsqlConnection(_connString))
                    {
                        conn.Open();

                        NpgsqlCommand cmd = conn.CreateCommand();
                        cmd.CommandType = CommandType.Text;
                        // relkind 'S' selects sequences from every schema, ordered by name.
                        cmd.CommandText = @"SELECT c.relname FROM pg_class c WHERE c.relkind = 'S' order BY c.relname;";

                        DataTable tdt = new DataTable();
                        NpgsqlDataAdapter ada = new NpgsqlDataAdapter(cmd);
                        // Fill buffers every row before the loop, leaving the connection free for
                        // the commands it runs on the same cmd.
                        ada.Fill(tdt);

                        foreach (DataRow dr in tdt.Rows)
                        {
                            // Doubling embedded quotes keeps the name inside the quoted
                            // identifier, e.g. a"b becomes a""b.
                            var seqName = Convert.ToString(dr[0])?.Replace("\"", "\"\"");

                            // The value comes from the sequence's current last_value, so a
                            // sequence that was never called still restarts at last_value + 1.
                            cmd.CommandText = string.Format("SELECT last_value + 1 from \"{0}\"", seqName);
                            var lastid = Convert.ToInt64(cmd.ExecuteScalar());

                            // With last_value 41 the sequence restarts at 42; the SELECT resolves
                            // the bare name through search_path, while this statement targets the
                            // public schema.
                            cmd.CommandText = string.Format("ALTER SEQUENCE public.\"{0}\" RESTART WITH {1};", seqName, lastid);
                            var res = cmd.ExecuteScalar();
                        }
                    }
                }
                catch
                {
                    throw;
                }
            }
            else
            {
                throw new Exception("There was a problem with your ssh connection.");
            }
        }

        protected bool Disposed { get; private set; }
        private bool isDisposed = false;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag turns repeated calls into no-ops, and the SSH client is disposed only when
        /// disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!isDisposed)
            {
                if (disposing)
                {
                    _client?.Dispose();
                }
            }

            isDisposed = true;
        }
    }
}
