// Stand-in for SQL Server (a TDS server that hands the SQL to SQLite).
// This file is the SQLite side: one SQLite connection per client connection, each schema an
// attached file (X.db), statements run with their parameters, result sets buffered and typed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStub
{
    enum Kind { Int, Bit, Float, Money, Decimal, DateTime, NVarChar }

    sealed class Column { public string Name; public Kind Kind; public byte Precision = 18, Scale; public bool Max; }

    /// <summary>One statement's outcome: a result set (Columns set) or a row count.</summary>
    sealed class Result
    {
        public Column[] Columns;
        public List<object[]> Rows = new List<object[]>();
        public long Count; public byte Command; public bool HasCount;
    }

    sealed class SqlError : Exception { public SqlError(string message) : base(message) { } }

    sealed class Session : IDisposable
    {
        const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        static readonly Regex DateRx = new Regex(@"^\d{4}-\d{2}-\d{2}([ T]\d{2}:\d{2}(:\d{2}(\.\d+)?)?)?$");
        readonly string folder;
        readonly SqliteConnection conn;
        readonly sqlite3 db;
        readonly HashSet<string> attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public Session(string folder)
        {
            this.folder = folder;
            conn = new SqliteConnection("Data Source=:memory:;Pooling=False;Default Timeout=30");
            conn.Open();
            db = conn.Handle;
            Exec("PRAGMA busy_timeout = 30000");
            Attach("dbo");
            foreach (var f in Directory.GetFiles(folder, "*.db")) Attach(Path.GetFileNameWithoutExtension(f));
        }

        public void Dispose() => conn.Dispose();

        void Exec(string sql) { using (var c = conn.CreateCommand()) { c.CommandText = sql; c.ExecuteNonQuery(); } }

        /// <summary>Attaches schema X as file X.db in the data folder, creating it in WAL mode if new.</summary>
        public void Attach(string schema)
        {
            if (!attached.Add(schema)) return;
            string path = Path.Combine(folder, schema + ".db").Replace("'", "''");
            Exec($"ATTACH DATABASE '{path}' AS [{schema}]");
            Exec($"PRAGMA [{schema}].journal_mode = WAL");
        }

        /// <summary>Runs a batch.</summary>
        public void Run(string sql, IDictionary<string, object> args, List<Result> results)
        {
            foreach (var s in Tsql.Statements(sql)) Statement(s, args, results);
        }

        void Statement(string sql, IDictionary<string, object> args, List<Result> results)
        {
            var m = Regex.Match(sql, @"^CREATE\s+SCHEMA\s+(?:\[([^\]]+)\]|(\w+))", I);
            // Unlike SQL Server, where a schema is a namespace inside one database, each schema
            // here is a separate SQLite file X.db attached under that name, and the statement
            // attaches it instead of running.
            if (m.Success) { Attach(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value); return; }
            if (Regex.IsMatch(sql, @"^CREATE\s+TABLE\b", I)) sql = Tsql.CreateTable(sql);
            string verb = Regex.Match(sql, @"^\w+").Value.ToUpperInvariant();
            byte command = verb switch { "SELECT" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };

            string rest = sql;
            while (!string.IsNullOrWhiteSpace(rest))
            {
                if (raw.sqlite3_prepare_v2(db, rest, out sqlite3_stmt st, out string tail) != raw.SQLITE_OK) throw Error();
                rest = tail;
                using (st)
                {
                    if (st == null || st.IsInvalid) continue;
                    Bind(st, args);
                    int n = raw.sqlite3_column_count(st), before = raw.sqlite3_total_changes(db), rc;
                    var rows = new List<object[]>();
                    while ((rc = raw.sqlite3_step(st)) == raw.SQLITE_ROW)
                    {
                        var row = new object[n];
                        for (int i = 0; i < n; i++) row[i] = Value(st, i);
                        rows.Add(row);
                    }
                    if (rc != raw.SQLITE_DONE) throw Error();
                    if (n > 0)
                    {
                        var cols = Enumerable.Range(0, n).Select(i => Describe(st, i, rows)).ToArray();
                        results.Add(new Result { Columns = cols, Rows = rows, Count = rows.Count, Command = 0xC1, HasCount = true });
                    }
                    else
                        results.Add(new Result { Count = raw.sqlite3_total_changes(db) - before, Command = command, HasCount = command > 0xC1 });
                }
            }
        }

        SqlError Error() => new SqlError(raw.sqlite3_errmsg(db).utf8_to_string());

        static void Bind(sqlite3_stmt st, IDictionary<string, object> args)
        {
            for (int i = 1; i <= raw.sqlite3_bind_parameter_count(st); i++)
            {
                string name = raw.sqlite3_bind_parameter_name(st, i).utf8_to_string();
                if (name == null) continue;
                if (args == null || !args.TryGetValue(name, out object v))
                    throw new SqlError($"Must declare the scalar variable \"{name}\".");
                switch (v)
                {
                    case null: case DBNull _: raw.sqlite3_bind_null(st, i); break;
                    case bool b: raw.sqlite3_bind_int64(st, i, b ? 1 : 0); break;
                    case long l: raw.sqlite3_bind_int64(st, i, l); break;
                    case double d: raw.sqlite3_bind_double(st, i, d); break;
                    case decimal d: raw.sqlite3_bind_double(st, i, (double)d); break;
                    case DateTime t: raw.sqlite3_bind_text(st, i, t.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)); break;
                    default: raw.sqlite3_bind_text(st, i, Convert.ToString(v, CultureInfo.InvariantCulture)); break;
                }
            }
        }

        static object Value(sqlite3_stmt st, int i)
        {
            switch (raw.sqlite3_column_type(st, i))
            {
                case raw.SQLITE_INTEGER: return raw.sqlite3_column_int64(st, i);
                case raw.SQLITE_FLOAT: return raw.sqlite3_column_double(st, i);
                case raw.SQLITE_TEXT: return raw.sqlite3_column_text(st, i).utf8_to_string();
                default: return null;
            }
        }

        /// <summary>A column's SQL Server type: from its declared type, else from its values.</summary>
        static Column Describe(sqlite3_stmt st, int i, List<object[]> rows)
        {
            var c = new Column { Name = raw.sqlite3_column_name(st, i).utf8_to_string() ?? "" };
            string decl = raw.sqlite3_column_decltype(st, i).utf8_to_string()?.ToUpperInvariant();
            var vals = rows.Select(r => r[i]).Where(v => v != null).ToList();
            if (decl == null)
            {
                // With no declared type, as for an expression column, the type comes from the
                // returned values rather than from the expression as in SQL Server: no non-null
                // values gives int, text all shaped like yyyy-mm-dd with an optional time gives
                // datetime, other text gives nvarchar, any double gives float, else int.
                if (vals.Count == 0) c.Kind = Kind.Int;
                else if (vals.Any(v => v is string))
                    c.Kind = vals.All(v => v is string s && DateRx.IsMatch(s)) ? Kind.DateTime : Kind.NVarChar;
                else if (vals.Any(v => v is double)) c.Kind = Kind.Float;
                else c.Kind = Kind.Int;
            }
            else if (decl.Contains("INT")) c.Kind = Kind.Int;
            else if (decl.StartsWith("BIT") || decl.StartsWith("BOOL")) c.Kind = Kind.Bit;
            else if (decl.StartsWith("FLOAT") || decl.StartsWith("REAL") || decl.StartsWith("DOUBLE")) c.Kind = Kind.Float;
            else if (decl.Contains("MONEY")) c.Kind = Kind.Money;
            else if (decl.StartsWith("DECIMAL") || decl.StartsWith("NUMERIC"))
            {
                c.Kind = Kind.Decimal;
                var m = Regex.Match(decl, @"\(\s*(\d+)\s*(?:,\s*(\d+))?");
                if (m.Success) { c.Precision = byte.Parse(m.Groups[1].Value); c.Scale = m.Groups[2].Success ? byte.Parse(m.Groups[2].Value) : (byte)0; }
            }
            else if (decl.Contains("DATE")) c.Kind = Kind.DateTime;
            else c.Kind = Kind.NVarChar;
            // nvarchar(max) is reported only when some returned value exceeds 4000 characters, not
            // from the declared length as SQL Server does.
            if (c.Kind == Kind.NVarChar) c.Max = vals.Any(v => Text(v).Length > 4000);
            return c;
        }

        // Conversions of stored SQLite values to what a column's type needs.
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        public static string Text(object v) => v switch
        {
            string s => s,
            double d => d.ToString("R", Inv),
            _ => Convert.ToString(v, Inv),
        };
        public static long ToLong(object v) => v switch
        {
            long l => l,
            double d => (long)d,
            string s when long.TryParse(s, NumberStyles.Integer, Inv, out var l) => l,
            string s when bool.TryParse(s, out var b) => b ? 1 : 0,
            string s => (long)double.Parse(s, NumberStyles.Float, Inv),
            _ => throw new SqlError("Conversion failed for a value of type " + v.GetType().Name + "."),
        };
        public static double ToDouble(object v) => v switch
        {
            long l => l,
            double d => d,
            string s => double.Parse(s, NumberStyles.Float, Inv),
            _ => throw new SqlError("Conversion failed for a value of type " + v.GetType().Name + "."),
        };
        public static decimal ToDecimal(object v) => v switch
        {
            long l => l,
            double d => (decimal)d,
            string s => decimal.Parse(s, NumberStyles.Float, Inv),
            _ => throw new SqlError("Conversion failed for a value of type " + v.GetType().Name + "."),
        };
        public static DateTime ToDateTime(object v) =>
            v is string s && DateTime.TryParse(s, Inv, DateTimeStyles.None, out var t) ? t
                : throw new SqlError("Conversion failed when converting date and/or time from character string.");
    }
}
