// Stand-in for Microsoft SQL Server (see ../../README.md): not the real server. Its entry point: loads the scripts into
// an in-memory database, then serves TDS on a loopback port, one thread and one engine session per connection.
using System.Net;
using System.Net.Sockets;

namespace SqlServerStandIn
{
    public static class Server
    {
        /// <summary>Every call into an engine goes through this lock: the engine is not thread-safe.</summary>
        internal static readonly object EngineLock = new object();
        static readonly List<TcpListener> listeners = new List<TcpListener>();
        static readonly HashSet<TcpClient> clients = new HashSet<TcpClient>();

        /// <summary>Creates a database, runs each script on it (batches split on GO), listens on 127.0.0.1:port (0 for a
        /// free port) and serves connections on background threads. Returns the port bound; does not block.
        /// A relative script path not found from the current directory is looked for in the directories above it.</summary>
        public static int Start(int port, params string[] scriptFiles)
        {
            var database = new Database();
            foreach (var file in scriptFiles ?? Array.Empty<string>())
            {
                string text = File.ReadAllText(FindFile(file));
                lock (EngineLock) database.RunScript(text);
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            lock (listeners) listeners.Add(listener);
            new Thread(() => Accept(listener, database)) { IsBackground = true, Name = "SQL Server stand-in listener" }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>Stops every listener that Start opened and closes their connections.</summary>
        public static void Stop()
        {
            lock (listeners) { foreach (var l in listeners) l.Stop(); listeners.Clear(); }
            lock (clients) { foreach (var c in clients) c.Close(); clients.Clear(); }
        }

        static void Accept(TcpListener listener, Database database)
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException) { return; }
                lock (clients) clients.Add(client);
                new Thread(() =>
                {
                    try { new TdsConnection(client, database, EngineLock).Run(); }
                    catch (Exception e) { Console.Error.WriteLine("SQL Server stand-in: connection failed: " + e); }
                    finally { lock (clients) clients.Remove(client); }
                }) { IsBackground = true, Name = "SQL Server stand-in connection" }.Start();
            }
        }

        static string FindFile(string path)
        {
            if (File.Exists(path) || Path.IsPathRooted(path)) return path;
            foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
                for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                    if (File.Exists(Path.Combine(dir.FullName, path))) return Path.Combine(dir.FullName, path);
            return path;   // File.ReadAllText reports it missing
        }

        /// <summary>dotnet run --project stubs/SqlServer -- [--port N] [script.sql ...]</summary>
        static int Main(string[] args)
        {
            int port = 1433;
            var scripts = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out port)) i++;
                else if (args[i].StartsWith("-"))
                {
                    Console.Error.WriteLine("usage: SqlServer [--port N] [script.sql ...]");
                    return 2;
                }
                else scripts.Add(args[i]);
            }
            try { port = Start(port, scripts.ToArray()); }
            catch (SqlServerError e) { Console.Error.WriteLine($"SQL Server stand-in: Msg {e.Number}: {e.Message}"); return 1; }
            catch (Exception e) when (e is IOException or SocketException) { Console.Error.WriteLine("SQL Server stand-in: " + e.Message); return 1; }
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
