using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LanraTec.Tests
{
    /// <summary>Starts a stand-in program on 127.0.0.1 and stops it when disposed.</summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process _process;
        public int Port { get; }

        public StandIn(string project, params string[] args)
        {
            // The port is chosen before the process starts because it is passed on the command
            // line, and the stub binds to it itself.
            Port = FreePort();
            string exe = Path.Combine(Root, "stubs", project, "bin", "Debug", "net48", project + ".exe");
            // Every extra argument is wrapped in double quotes so that paths with spaces reach the
            // stub as single arguments; the port always comes first.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + Port + " " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            _process = Process.Start(psi);
            var ready = new ManualResetEventSlim();
            _process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("listening")) ready.Set(); };
            // Stderr is also redirected, so it is read and discarded to keep its pipe drained
            // while the stub runs.
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Waits up to 60 seconds for the readiness line; if the stub never prints it, the
            // constructor throws.
            if (!ready.Wait(TimeSpan.FromSeconds(60)))
                throw new InvalidOperationException(project + " non avviato");
        }

        public static string Root
        {
            get
            {
                // Walks up from the test output folder until it finds the folder holding
                // LanraTec.slnx, which the stub and schema paths are built from.
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "LanraTec.slnx"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        /// <summary>A file of the test data folder (Data/ beside the test assembly).</summary>
        public static string Data(string file) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", file);

        public static string TempDir()
        {
            // A GUID in "N" form gives a unique name with no dashes, so each call gets its own
            // folder.
            string d = Path.Combine(Path.GetTempPath(), "lanratec-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the system pick an unused loopback port, which is read back
            // and then released for the stub to take.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Kills the stub only if it is still running, and any error while killing is ignored
            // so that disposal does not throw.
            try { if (!_process.HasExited) _process.Kill(); } catch { }
        }
    }

    /// <summary>A fresh database behind the SQL Server stand-in, built from the schema script and the base data.</summary>
    public sealed class Db : IDisposable
    {
        private readonly StandIn _server;
        public string ConnectionString { get; }

        public Db()
        {
            string dir = StandIn.TempDir();
            _server = new StandIn("SqlServer", Path.Combine(dir, "due.db"),
                Path.Combine(StandIn.Root, "LanraTec", "data", "schema.sql"),
                StandIn.Data("base.sql"));
            ConnectionString = "Data Source=127.0.0.1," + _server.Port + ";Initial Catalog=DUE;User ID=sa;Password=x;Encrypt=False;Connect Timeout=20";
        }

        public int Exec(string sql, params object[] values) => Esegui(sql, values, cmd => cmd.ExecuteNonQuery());

        public object Scalar(string sql, params object[] values) => Esegui(sql, values, cmd => cmd.ExecuteScalar());

        /// <summary>Each row of the query as its columns joined by "|".</summary>
        public List<string> Righe(string sql) => Esegui(sql, new object[0], cmd =>
        {
            var righe = new List<string>();
            using (var r = cmd.ExecuteReader())
                while (r.Read())
                {
                    // Each row's values are joined with "|" in column order; a NULL column comes
                    // back as DBNull and joins as an empty string.
                    var valori = new object[r.FieldCount];
                    r.GetValues(valori);
                    righe.Add(string.Join("|", valori));
                }
            return righe;
        });

        private T Esegui<T>(string sql, object[] values, Func<SqlCommand, T> esegui)
        {
            using (var cn = new SqlConnection(ConnectionString))
            using (var cmd = new SqlCommand(sql, cn))
            {
                cn.Open();
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                return esegui(cmd);
            }
        }

        public void Dispose() => _server.Dispose();
    }
}
