// Stand-in for SQL Server (a TDS server that hands the SQL to SQLite).
// This file turns T-SQL text into SQLite statements: GO batches, statement splitting, TOP -> LIMIT,
// SCOPE_IDENTITY(), GETDATE(), N'..' literals, CREATE TABLE details, and CREATE PROCEDURE parsing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStub
{
    sealed class Procedure
    {
        public string Name, Body;
        public HashSet<string> Params = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    static class Tsql
    {
        const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        const string Now = "(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))";
        static readonly Regex TopRx = new Regex(@"\G(\s+(?:DISTINCT|ALL)\b)?\s+TOP\s*(?:\(([^()]*)\)|(\d+|@\w+))(\s+PERCENT\b)?", I);
        static readonly Regex EmptyParens = new Regex(@"\G\s*\(\s*\)", I);
        static readonly Regex NoLock = new Regex(@"\G\s*\(\s*NOLOCK\s*\)", I);
        static readonly Regex ProcRx = new Regex(
            @"^\s*(?:--[^\n]*\n\s*)*(?:CREATE\s+OR\s+ALTER|CREATE|ALTER)\s+PROC(?:EDURE)?\s+((?:\[[^\]]+\]|\w+)(?:\s*\.\s*(?:\[[^\]]+\]|\w+))?)(.*?)\bAS\b(.*)$",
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
            foreach (Match a in Regex.Matches(m.Groups[2].Value, @"@\w+")) p.Params.Add(a.Value);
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
            string first = null, prev = null;
            bool hasValues = false;

            void Flush(int d) { if (limits.Remove(d, out var l)) sb.Append(" LIMIT ").Append(l).Append(' '); }
            void End()
            {
                for (int d = depth; d >= 0; d--) Flush(d);
                var s = sb.ToString().Trim();
                if (s.Length > 0) list.Add(s);
                sb.Clear(); limits.Clear(); depth = 0; first = prev = null; hasValues = false;
            }

            while (i < n)
            {
                char c = sql[i];
                if (c == '\'' || c == '"' || c == '[') { int j = Quoted(sql, i); sb.Append(sql, i, j - i); i = j; continue; }
                if (c == '-' && i + 1 < n && sql[i + 1] == '-') { while (i < n && sql[i] != '\n') i++; sb.Append(' '); continue; }
                if (c == '/' && i + 1 < n && sql[i + 1] == '*') { int j = sql.IndexOf("*/", i + 2, StringComparison.Ordinal); i = j < 0 ? n : j + 2; sb.Append(' '); continue; }
                if (c == '(') { depth++; sb.Append(c); i++; continue; }
                if (c == ')') { Flush(depth); if (depth > 0) depth--; sb.Append(c); i++; continue; }
                if (c == ';') { End(); i++; continue; }
                if (!(char.IsLetter(c) || c == '_' || c == '@' || c == '#')) { sb.Append(c); i++; continue; }

                int k = i;
                while (k < n && (char.IsLetterOrDigit(sql[k]) || sql[k] == '_' || sql[k] == '@' || sql[k] == '#' || sql[k] == '$')) k++;
                string w = sql.Substring(i, k - i), u = w.ToUpperInvariant();
                i = k;
                bool dotted = sb.Length > 0 && sb[sb.Length - 1] == '.';
                if (depth == 0 && !dotted && !u.StartsWith("@"))
                {
                    if (first != null && Breaks(u, first, prev, hasValues)) End();
                    first ??= u; prev = u;
                    if (u == "VALUES") hasValues = true;
                }
                if (dotted) { sb.Append(w); continue; }
                switch (u)
                {
                    case "N" when i < n && sql[i] == '\'': break; // N'text' -> 'text'
                    case "SELECT":
                        Flush(depth);
                        sb.Append(w);
                        var m = TopRx.Match(sql, i);
                        if (m.Success)
                        {
                            sb.Append(m.Groups[1].Value).Append(' ');
                            limits[depth] = (m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value).Trim();
                            i += m.Length;
                        }
                        break;
                    case "SCOPE_IDENTITY": sb.Append("last_insert_rowid"); break;
                    case "@@IDENTITY": sb.Append("last_insert_rowid()"); break;
                    case "ISNULL": sb.Append("IFNULL"); break;
                    case "GETDATE":
                    case "SYSDATETIME":
                        var e = EmptyParens.Match(sql, i);
                        if (e.Success) { i += e.Length; sb.Append(Now); } else sb.Append(w);
                        break;
                    case "WITH" when NoLock.IsMatch(sql, i): i += NoLock.Match(sql, i).Length; break;
                    default: sb.Append(w); break;
                }
            }
            End();
            return list;
        }

        /// <summary>Whether a keyword at the top level starts a new statement (T-SQL needs no ';').</summary>
        static bool Breaks(string u, string first, string prev, bool hasValues)
        {
            if (first == "WITH" && u is "INSERT" or "UPDATE" or "DELETE" or "SELECT") return false;
            switch (u)
            {
                case "INSERT": case "CREATE": case "DROP": case "ALTER": case "TRUNCATE": case "EXEC": case "EXECUTE":
                case "DECLARE": case "PRINT": case "USE":
                    return true;
                case "UPDATE": case "DELETE": return prev != "ON";
                case "SET": return first != "UPDATE";
                case "SELECT":
                    if (prev is "UNION" or "ALL" or "EXCEPT" or "INTERSECT") return false;
                    return first is "UPDATE" or "DELETE" or "SET" or "SELECT" or "DROP" or "EXEC" or "TRUNCATE" || (first == "INSERT" && hasValues);
                default: return false;
            }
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

        /// <summary>SQL Server's CREATE TABLE in SQLite's words; tables without a schema go to dbo.</summary>
        public static string CreateTable(string sql)
        {
            sql = Regex.Replace(sql, @"^CREATE\s+TABLE\s+(?!IF\b)", "CREATE TABLE IF NOT EXISTS ", I);
            sql = Regex.Replace(sql, @"^(CREATE TABLE IF NOT EXISTS\s+)(\[[^\]]+\]|\w+)(?=\s*\()", "$1[dbo].$2", I);
            bool pkInline = false;
            sql = Regex.Replace(sql, @"\b(?:INT|INTEGER|BIGINT)\s+IDENTITY\s*(?:\(\s*\d+\s*,\s*\d+\s*\))?(\s+NOT\s+NULL)?(\s+PRIMARY\s+KEY)?(\s+(?:NON)?CLUSTERED)?",
                m => { pkInline |= m.Groups[2].Success; return "INTEGER PRIMARY KEY AUTOINCREMENT"; }, I);
            if (!pkInline && sql.Contains("AUTOINCREMENT"))
                sql = Regex.Replace(sql, @",\s*(?:CONSTRAINT\s+(?:\[[^\]]+\]|\w+)\s+)?PRIMARY\s+KEY\s*(?:(?:NON)?CLUSTERED\s*)?\([^)]*\)", "", I);
            sql = Regex.Replace(sql, @"\b(?:NON)?CLUSTERED\b", "", I);
            sql = Regex.Replace(sql, @"\bREFERENCES\s+(?:\[[^\]]+\]|\w+)\s*\.\s*", "REFERENCES ", I);
            sql = Regex.Replace(sql, @"\)\s*(?:TEXTIMAGE_)?ON\s+\[?PRIMARY\]?", ")", I);
            return sql;
        }
    }
}
