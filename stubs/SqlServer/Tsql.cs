// Stand-in for SQL Server (a TDS server that hands the SQL to SQLite).
// This file turns T-SQL text into SQLite statements: GO batches, statement splitting, TOP -> LIMIT,
// SCOPE_IDENTITY(), CREATE TABLE details, and CREATE PROCEDURE parsing.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStub
{
    sealed class Procedure
    {
        public string Name, Body;
    }

    static class Tsql
    {
        const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        static readonly Regex TopRx = new Regex(@"\G\s+TOP\s*\(([^()]*)\)", I);
        static readonly Regex ProcRx = new Regex(
            @"^\s*(?:--[^\n]*\n\s*)*CREATE\s+PROC(?:EDURE)?\s+((?:\[[^\]]+\]|\w+)(?:\s*\.\s*(?:\[[^\]]+\]|\w+))?)(.*?)\bAS\b(.*)$",
            I | RegexOptions.Singleline);

        /// <summary>Splits a script into its batches at lines that are just GO.</summary>
        public static IEnumerable<string> Batches(string script) =>
            Regex.Split(script, @"^[ \t]*GO[ \t]*;?[ \t]*\r?$", I | RegexOptions.Multiline).Where(b => !string.IsNullOrWhiteSpace(b));

        /// <summary>The procedure a batch creates, or null when the batch is no CREATE PROCEDURE.</summary>
        public static Procedure ParseProcedure(string batch)
        {
            var m = ProcRx.Match(batch);
            if (!m.Success) return null;
            var p = new Procedure { Name = Key(m.Groups[1].Value), Body = m.Groups[3].Value };
            var b = Regex.Match(p.Body, @"^\s*BEGIN\b(.*)\bEND\s*;?\s*$", I | RegexOptions.Singleline);
            if (b.Success) p.Body = b.Groups[1].Value;
            return p;
        }

        /// <summary>A procedure's lookup key: the last part of the name, without brackets.</summary>
        public static string Key(string name) => name.Split('.').Last().Trim().Trim('[', ']').ToLowerInvariant();

        /// <summary>Translates a batch and splits it into single statements.</summary>
        public static List<string> Statements(string sql)
        {
            var list = new List<string>();
            var sb = new StringBuilder();
            var limits = new Dictionary<int, string>();
            int depth = 0, i = 0, n = sql.Length;

            void Flush(int d) { if (limits.Remove(d, out var l)) sb.Append(" LIMIT ").Append(l).Append(' '); }
            void End()
            {
                for (int d = depth; d >= 0; d--) Flush(d);
                var s = sb.ToString().Trim();
                if (s.Length > 0) list.Add(s);
                sb.Clear(); limits.Clear(); depth = 0;
            }

            while (i < n)
            {
                char c = sql[i];
                if (c == '\'' || c == '"' || c == '[') { int j = Quoted(sql, i); sb.Append(sql, i, j - i); i = j; continue; }
                if (c == '-' && i + 1 < n && sql[i + 1] == '-') { while (i < n && sql[i] != '\n') i++; sb.Append(' '); continue; }
                if (c == '(') { depth++; sb.Append(c); i++; continue; }
                if (c == ')') { Flush(depth); if (depth > 0) depth--; sb.Append(c); i++; continue; }
                if (c == ';') { End(); i++; continue; }
                if (!(char.IsLetter(c) || c == '_' || c == '@' || c == '#')) { sb.Append(c); i++; continue; }

                int k = i;
                while (k < n && (char.IsLetterOrDigit(sql[k]) || sql[k] == '_' || sql[k] == '@' || sql[k] == '#' || sql[k] == '$')) k++;
                string w = sql.Substring(i, k - i), u = w.ToUpperInvariant();
                i = k;
                bool dotted = sb.Length > 0 && sb[sb.Length - 1] == '.';
                if (dotted) { sb.Append(w); continue; }
                switch (u)
                {
                    case "SELECT":
                        Flush(depth);
                        sb.Append(w);
                        var m = TopRx.Match(sql, i);
                        if (m.Success)
                        {
                            sb.Append(' ');
                            limits[depth] = m.Groups[1].Value.Trim();
                            i += m.Length;
                        }
                        break;
                    case "SCOPE_IDENTITY": sb.Append("last_insert_rowid"); break;
                    default: sb.Append(w); break;
                }
            }
            End();
            return list;
        }

        static int Quoted(string s, int i)
        {
            char close = s[i] == '[' ? ']' : s[i];
            int j = i + 1;
            while (true)
            {
                int k = s.IndexOf(close, j);
                if (k < 0) return s.Length;
                if (k + 1 < s.Length && s[k + 1] == close) { j = k + 2; continue; }
                return k + 1;
            }
        }

        /// <summary>SQL Server's CREATE TABLE in SQLite's words.</summary>
        public static string CreateTable(string sql)
        {
            sql = Regex.Replace(sql, @"^CREATE\s+TABLE\s+(?!IF\b)", "CREATE TABLE IF NOT EXISTS ", I);
            sql = Regex.Replace(sql, @"\b(?:INT|INTEGER|BIGINT)\s+IDENTITY\s*(?:\(\s*\d+\s*,\s*\d+\s*\))?(\s+NOT\s+NULL)?(\s+PRIMARY\s+KEY)?(\s+(?:NON)?CLUSTERED)?",
                "INTEGER PRIMARY KEY AUTOINCREMENT", I);
            // Text compares without regard to case, as under the collation the server announces.
            sql = Regex.Replace(sql, @"\b(N?(?:VAR)?CHAR\s*\([^)]*\))", "$1 COLLATE NOCASE", I);
            return sql;
        }
    }
}
