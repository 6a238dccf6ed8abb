// Stand-in for SQL Server (a TDS server that hands the SQL to SQLite).
// This file is the network side: TDS 7.4 packets on 127.0.0.1, PRELOGIN without TLS, LOGIN7 with
// one accepted login, SQL batches, RPC (sp_executesql and the schema file's procedures), and the
// COLMETADATA/ROW/DONE/ERROR tokens SqlClient reads.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStub
{
    /// <summary>
    /// Accepts loopback TCP connections and gives each one its own thread and session. It reads
    /// whole multi-packet client messages and answers each with a token stream split into packets
    /// of the negotiated size. Start seeds an empty data folder from the schema script, or
    /// otherwise only re-registers that script's procedures. Serve then dispatches prelogin, login,
    /// SQL batch, RPC and attention messages, and Execute turns any exception into an error token
    /// with a failed completion status.
    /// </summary>
    public sealed class TdsServer : IDisposable
    {
        readonly string dataFolder, schemaFile, login, password;
        readonly ConcurrentDictionary<string, Procedure> procedures = new ConcurrentDictionary<string, Procedure>();
        readonly List<TcpClient> clients = new List<TcpClient>();
        TcpListener listener;
        volatile bool stopped;
        int nextSpid = 51;

        static TdsServer() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        public TdsServer(string dataFolder, string schemaFile, string login, string password)
        {
            this.dataFolder = Path.GetFullPath(dataFolder);
            this.schemaFile = schemaFile;
            this.login = login;
            this.password = password;
        }

        public int Port { get; private set; }

        /// <summary>Listens on 127.0.0.1 (port 0 picks a free one). A data folder without any .db
        /// file is first created from the schema file; its procedures are read on every start.</summary>
        public void Start(int port)
        {
            Directory.CreateDirectory(dataFolder);
            if (Directory.GetFiles(dataFolder, "*.db").Length == 0) LoadData(schemaFile);
            else if (File.Exists(schemaFile)) foreach (var batch in Tsql.Batches(File.ReadAllText(schemaFile))) Register(batch);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true, Name = "tds-accept" }.Start();
        }

        /// <summary>Runs a T-SQL script (batches split by GO lines) against the data folder.</summary>
        public void LoadData(string sqlFile)
        {
            Directory.CreateDirectory(dataFolder);
            using (var session = new Session(dataFolder))
                foreach (var batch in Tsql.Batches(File.ReadAllText(sqlFile)))
                    if (!Register(batch)) session.Run(batch, null, new List<Result>());
        }

        bool Register(string batch)
        {
            var p = Tsql.ParseProcedure(batch);
            if (p != null) procedures[p.Name] = p;
            return p != null;
        }

        public void Dispose()
        {
            stopped = true;
            try { listener?.Stop(); } catch (SocketException) { }
            lock (clients) { foreach (var c in clients) c.Close(); clients.Clear(); }
        }

        void Accept()
        {
            while (!stopped)
            {
                TcpClient c;
                try { c = listener.AcceptTcpClient(); } catch (Exception) { return; }
                lock (clients) { if (stopped) { c.Close(); return; } clients.Add(c); }
                new Thread(() => Serve(c)) { IsBackground = true, Name = "tds-conn" }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            var conn = new Connection { Stream = client.GetStream(), Spid = Interlocked.Increment(ref nextSpid) };
            try
            {
                while (!stopped)
                {
                    var msg = conn.Read(out byte type);
                    if (msg == null) break;
                    var w = new TokenWriter();
                    switch (type)
                    {
                        case 0x12: conn.Send(PreLogin(conn.Spid)); continue;
                        case 0x10: if (!Login(conn, msg)) return; continue;
                        case 0x06: w.Done(0xFD, 0x20, 0, 0); break;
                        case 0x01:
                            var r = new Reader(msg);
                            r.SkipAllHeaders();
                            string sql = r.Unicode((msg.Length - r.Pos) / 2);
                            Execute(w, false, results => conn.Session.Run(sql, null, results));
                            break;
                        case 0x03: Rpc(conn, msg, w); break;
                        default:
                            w.Error(40000, 16, $"TDS message type 0x{type:X2} is not supported by this server.");
                            w.Done(0xFD, 0x02, 0, 0);
                            break;
                    }
                    conn.Send(w.ToArray());
                }
            }
            catch (Exception) { /* connection dropped or server stopped */ }
            finally
            {
                conn.Session?.Dispose();
                lock (clients) clients.Remove(client);
                client.Close();
            }
        }

        /// <summary>
        /// Encryption is always announced as unsupported, unlike SQL Server, which offers TLS, so a
        /// client that insists on encryption cannot connect.
        /// </summary>
        static byte[] PreLogin(int spid)
        {
            // Options VERSION, ENCRYPTION (NOT_SUP: no TLS), INSTOPT, THREADID, MARS, then data.
            var data = new byte[][] { new byte[] { 16, 0, 0x03, 0xE8, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, BitConverter.GetBytes(spid), new byte[] { 0 } };
            var ms = new MemoryStream();
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++)
            {
                ms.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)data[i].Length });
                offset += data[i].Length;
            }
            ms.WriteByte(0xFF);
            foreach (var d in data) ms.Write(d);
            return ms.ToArray();
        }

        bool Login(Connection conn, byte[] d)
        {
            var r = new Reader(d);
            string Field(int at) { r.Pos = at; int off = r.U16(), len = r.U16(); r.Pos = off; return r.Unicode(len); }
            int size = BitConverter.ToInt32(d, 8);
            string user = Field(40), database = Field(68);
            r.Pos = 44;
            int poff = r.U16(), plen = r.U16();
            var pw = new byte[plen * 2];
            for (int i = 0; i < pw.Length; i++) { int b = d[poff + i] ^ 0xA5; pw[i] = (byte)(((b & 0x0F) << 4) | (b >> 4)); }
            var w = new TokenWriter();
            // Only the one configured login and password are accepted, unlike SQL Server with its
            // many logins.
            if (!string.Equals(user, login, StringComparison.OrdinalIgnoreCase) || Encoding.Unicode.GetString(pw) != password)
            {
                w.Error(18456, 14, $"Login failed for user '{user}'.", 1);
                w.Done(0xFD, 0x02, 0, 0);
                conn.Send(w.ToArray());
                return false;
            }
            conn.Session = new Session(dataFolder);
            size = size >= 512 && size <= 32767 ? size : 4096;
            if (database.Length == 0) database = "master";
            // The requested database is only echoed back here, while every session opens the same
            // data folder, unlike SQL Server, which switches to that database.
            w.EnvChange(1, database, "master");
            int m = w.Begin(0xE3); w.U8(7); w.U8(5); w.Bytes(TokenWriter.Collation); w.U8(0); w.End(m);
            w.EnvChange(2, "us_english", "");
            m = w.Begin(0xAD); w.U8(1); w.Bytes(new byte[] { 0x74, 0, 0, 0x04 }); w.BVarChar("Microsoft SQL Server"); w.Bytes(new byte[] { 16, 0, 0x03, 0xE8 }); w.End(m);
            w.EnvChange(4, size.ToString(), "4096");
            w.Done(0xFD, 0, 0, 0);
            conn.Send(w.ToArray());
            conn.PacketSize = size;
            return true;
        }

        void Rpc(Connection conn, byte[] msg, TokenWriter w)
        {
            var r = new Reader(msg);
            r.SkipAllHeaders();
            int nameLen = r.U16();
            string name = nameLen == 0xFFFF ? "sp_executesql" : r.Unicode(nameLen);
            if (nameLen == 0xFFFF) r.U16(); // its procedure id, 10
            r.U16(); // option flags
            var ps = new List<KeyValuePair<string, object>>();
            string error = null;
            try { while (r.Pos < msg.Length && msg[r.Pos] != 0xFF && msg[r.Pos] != 0x80) ps.Add(r.Param()); }
            catch (Exception e) { error = e.Message; }
            var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            bool executeSql = Tsql.Key(name) == "sp_executesql";
            for (int i = executeSql ? 2 : 0; i < ps.Count; i++)
            {
                string key = ps[i].Key.StartsWith("@") ? ps[i].Key : "@" + ps[i].Key;
                args[key] = ps[i].Value;
            }
            Execute(w, true, results =>
            {
                if (error != null) throw new SqlError(error);
                if (executeSql) conn.Session.Run(ps.Count > 0 ? Convert.ToString(ps[0].Value) : "", args, results);
                else if (procedures.TryGetValue(Tsql.Key(name), out var p)) conn.Session.Run(p.Body, args, results);
                else throw new SqlError($"Could not find stored procedure '{name}'.");
            });
        }

        /// <summary>Runs a request and writes its results; an error ends it with an ERROR token.</summary>
        static void Execute(TokenWriter w, bool rpc, Action<List<Result>> run)
        {
            var results = new List<Result>();
            string error = null;
            try { run(results); } catch (Exception e) { error = e.Message; }
            foreach (var res in results)
            {
                long mark = w.Length;
                try { w.Result(res, rpc); }
                catch (Exception e) { w.Length = mark; error ??= e.Message; break; }
            }
            // Every execution failure is reported as error 50000 with severity 16, rather than SQL
            // Server's own error number for that failure.
            if (error != null) w.Error(50000, 16, error);
            byte status = (byte)(error != null ? 0x02 : 0);
            if (rpc) { w.U8(0x79); w.I32(error != null ? -6 : 0); w.Done(0xFE, status, 0, 0); }
            else w.Done(0xFD, status, 0, 0);
        }

        sealed class Connection
        {
            public NetworkStream Stream;
            public Session Session;
            public int Spid, PacketSize = 4096;
            readonly byte[] header = new byte[8];

            /// <summary>Reads one message (all packets up to EOM); null when the client is gone.</summary>
            public byte[] Read(out byte type)
            {
                var ms = new MemoryStream();
                type = 0;
                while (true)
                {
                    if (!Fill(header, 8)) return null;
                    type = header[0];
                    var body = new byte[((header[2] << 8) | header[3]) - 8];
                    if (!Fill(body, body.Length)) return null;
                    ms.Write(body);
                    if ((header[1] & 0x01) != 0) return ms.ToArray();
                }
            }

            bool Fill(byte[] buf, int n)
            {
                for (int off = 0; off < n;)
                {
                    int got = Stream.Read(buf, off, n - off);
                    if (got <= 0) return false;
                    off += got;
                }
                return true;
            }

            /// <summary>Sends a reply (type 0x04) split into packets of the negotiated size.</summary>
            public void Send(byte[] payload)
            {
                var ms = new MemoryStream();
                int max = PacketSize - 8, off = 0;
                byte id = 1;
                do
                {
                    int n = Math.Min(max, payload.Length - off), len = n + 8;
                    bool last = off + n >= payload.Length;
                    ms.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)(len >> 8), (byte)len, (byte)(Spid >> 8), (byte)Spid, id++, 0 });
                    ms.Write(payload, off, n);
                    off += n;
                } while (off < payload.Length);
                Stream.Write(ms.GetBuffer(), 0, (int)ms.Length);
            }
        }
    }
}
