// Stand-in for SQL Server used to run the service here: translates the T-SQL that the
// service sends (and the schema/data files) into PostgreSQL statements, one statement at a time.
// Token level, not a full parser: it covers the T-SQL listed in README.md.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Npgsql;

namespace SqlServerStandIn
{
    /// <summary>
    /// Each batch is tokenized, split into statements at top-level keywords, and each statement is
    /// rewritten token by token into PostgreSQL text with $n parameters. Table variables and #temp
    /// tables become temp tables and bit columns become boolean. Any T-SQL that no rewrite below
    /// covers is passed to PostgreSQL as written, so PostgreSQL rules apply to it.
    /// </summary>
    enum K { Word, Quoted, Str, Num, Sym }

    record Tok(K Kind, string Text)
    {
        public bool Is(string s) => (Kind == K.Word || Kind == K.Sym) && string.Equals(Text, s, StringComparison.OrdinalIgnoreCase);
        public bool IsName => Kind == K.Word || Kind == K.Quoted;
        public string Lower => Text.ToLowerInvariant();
    }

    class Stmt
    {
        public string Sql;             // PostgreSQL text, parameters as $1..$n
        public List<string> Params = new List<string>(); // T-SQL parameter names (lower case, with @) for $1..$n
        public string Kind;            // select, insert, update, delete or other
    }

    class Batch
    {
        public List<Stmt> Stmts = new List<Stmt>();
        public List<string> Drops = new List<string>();   // temp tables standing for table variables
        public Dictionary<string, string> Names = new Dictionary<string, string>(); // lower -> spelling in the query
    }

    class TranslateException : Exception { public TranslateException(string m) : base(m) { } }

    static class Translator
    {
        // Per database ("db.name", lower case): known bit columns and each table's columns, filled from
        // CREATE TABLE / DECLARE TABLE and from the catalog (Learn).
        static readonly ConcurrentDictionary<string, bool> BitCols = new ConcurrentDictionary<string, bool>();
        static readonly ConcurrentDictionary<string, List<string>> TableCols = new ConcurrentDictionary<string, List<string>>();
        static readonly ConcurrentDictionary<string, bool> Learned = new ConcurrentDictionary<string, bool>();
        public static readonly ConcurrentDictionary<string, string> SchemaNames = new ConcurrentDictionary<string, string>();
        public const string Collation = "tds_ci"; // case-insensitive, like SQL Server's default collation

        static readonly string[] Starters = { "select", "insert", "update", "delete", "declare", "set", "create", "drop", "alter", "truncate", "exec", "execute", "if", "begin", "commit", "rollback", "print", "return", "merge", "while" };
        static readonly string[] Hints = { "nolock", "rowlock", "updlock", "readpast", "holdlock", "readuncommitted", "tablock", "xlock", "paglock" };

        // Reads boolean columns and column lists of an existing database (once per database).
        public static void Learn(NpgsqlConnection c, string db)
        {
            db = db.ToLowerInvariant();
            if (!Learned.TryAdd(db, true)) return;
            using var cmd = new NpgsqlCommand("select table_name, column_name, data_type, is_identity from information_schema.columns where table_schema not in ('pg_catalog', 'information_schema') and table_schema not like 'pg\\_temp%' order by table_schema, table_name, ordinal_position", c);
            using var r = cmd.ExecuteReader();
            var cols = new Dictionary<string, List<string>>();
            while (r.Read())
            {
                string t = db + "." + r.GetString(0), col = r.GetString(1);
                if (!cols.ContainsKey(t)) cols[t] = new List<string>();
                if (r.GetString(3) != "YES") cols[t].Add(col);
                if (r.GetString(2) == "boolean") BitCols[db + "." + col] = true;
            }
            foreach (var kv in cols) TableCols.TryAdd(kv.Key, kv.Value);
        }

        public static Batch Translate(string sql, string db)
        {
            var toks = Tokenize(sql);
            var b = new Batch();
            foreach (var t in toks.Where(t => t.Kind == K.Quoted)) b.Names.TryAdd(t.Lower, t.Text);
            foreach (var t in toks.Where(t => t.Kind == K.Word && !t.Text.StartsWith("@"))) b.Names.TryAdd(t.Lower, t.Text);
            var tableVars = new Dictionary<string, string>();
            foreach (var st in Split(toks))
            {
                var s = TranslateStatement(st, tableVars, db.ToLowerInvariant());
                if (s != null) b.Stmts.Add(s);
            }
            b.Drops.AddRange(tableVars.Values);
            return b;
        }

        // ---------- tokens ----------
        public static List<Tok> Tokenize(string s)
        {
            var r = new List<Tok>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && At(s, i + 1) == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
                if (c == '/' && At(s, i + 1) == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? s.Length : e + 2; continue; }
                if (c == '\'' || ((c == 'N' || c == 'n') && At(s, i + 1) == '\''))
                {
                    if (c != '\'') i++;
                    var sb = new StringBuilder(); i++;
                    while (i < s.Length) { if (s[i] == '\'') { if (At(s, i + 1) == '\'') { sb.Append('\''); i += 2; continue; } i++; break; } sb.Append(s[i++]); }
                    r.Add(new Tok(K.Str, sb.ToString())); continue;
                }
                if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"'; var sb = new StringBuilder(); i++;
                    while (i < s.Length) { if (s[i] == close) { if (At(s, i + 1) == close) { sb.Append(close); i += 2; continue; } i++; break; } sb.Append(s[i++]); }
                    r.Add(new Tok(K.Quoted, sb.ToString())); continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    int st = i; while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#' || s[i] == '$')) i++;
                    r.Add(new Tok(K.Word, s.Substring(st, i - st))); continue;
                }
                if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(s, i + 1))))
                {
                    int st = i; while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    if (i < s.Length && (s[i] == 'e' || s[i] == 'E')) { i++; if (At(s, i) == '+' || At(s, i) == '-') i++; while (i < s.Length && char.IsDigit(s[i])) i++; }
                    r.Add(new Tok(K.Num, s.Substring(st, i - st))); continue;
                }
                string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                if (two == "<>" || two == "!=" || two == "<=" || two == ">=" || two == "::") { r.Add(new Tok(K.Sym, two)); i += 2; continue; }
                r.Add(new Tok(K.Sym, c.ToString())); i++;
            }
            return r;
        }

        static char At(string s, int i) => i < s.Length ? s[i] : '\0';

        // Splits a batch into statements: T-SQL needs no separator, so a statement starts at a
        // top-level keyword such as select/insert/update, except where that keyword continues the
        // current statement (insert ... select, update ... set, union select).
        static List<List<Tok>> Split(List<Tok> toks)
        {
            // table hints first: with(nolock) would look like a CTE start otherwise
            var t = new List<Tok>();
            for (int i = 0; i < toks.Count; i++)
            {
                if (toks[i].Is("with") && i + 2 < toks.Count && toks[i + 1].Is("(") && Hints.Any(h => toks[i + 2].Is(h)))
                { int d = 0; for (; i < toks.Count; i++) { if (toks[i].Is("(")) d++; else if (toks[i].Is(")") && --d == 0) break; } continue; }
                t.Add(toks[i]);
            }
            var res = new List<List<Tok>>(); var cur = new List<Tok>(); int depth = 0;
            foreach (var tk in t)
            {
                if (tk.Is("(")) depth++;
                if (tk.Is(")")) depth--;
                if (depth == 0 && tk.Is(";")) { if (cur.Count > 0) res.Add(cur); cur = new List<Tok>(); continue; }
                if (depth == 0 && cur.Count > 0 && tk.Kind == K.Word && Starters.Any(tk.Is))
                {
                    var first = cur[0]; var prev = cur[cur.Count - 1];
                    bool cont = false;
                    if (tk.Is("select")) cont = prev.Is("union") || prev.Is("all") || prev.Is("except") || prev.Is("intersect") || prev.Is("as")
                                          || (first.Is("insert") && !TopLevel(cur).Any(x => x.Is("select") || x.Is("values")));
                    if (tk.Is("set")) cont = first.Is("update") && !TopLevel(cur).Any(x => x.Is("set"));
                    if (tk.Is("delete") || tk.Is("update")) cont = prev.Is("on") || prev.Is("for");
                    if (!cont) { res.Add(cur); cur = new List<Tok>(); }
                }
                cur.Add(tk);
            }
            if (cur.Count > 0) res.Add(cur);
            return res;
        }

        static IEnumerable<Tok> TopLevel(List<Tok> toks)
        {
            int d = 0;
            foreach (var t in toks) { if (t.Is("(")) d++; else if (t.Is(")")) d--; else if (d == 0) yield return t; }
        }

        static int Close(List<Tok> t, int open)
        {
            int d = 0;
            for (int i = open; i < t.Count; i++) { if (t[i].Is("(")) d++; else if (t[i].Is(")") && --d == 0) return i; }
            throw new TranslateException("unbalanced parentheses");
        }

        static List<List<Tok>> SplitCommas(List<Tok> t)
        {
            var r = new List<List<Tok>> { new List<Tok>() }; int d = 0;
            foreach (var x in t)
            {
                if (x.Is("(")) d++; else if (x.Is(")")) d--;
                if (d == 0 && x.Is(",")) r.Add(new List<Tok>()); else r[r.Count - 1].Add(x);
            }
            return r;
        }

        // ---------- statements ----------
        class Ctx
        {
            public Dictionary<string, string> TableVars; public Stmt Stmt; public bool Ddl; public string Db;
            public bool IsBitCol(Tok t) => t.IsName && BitCols.ContainsKey(Db + "." + t.Lower);
        }

        static Stmt TranslateStatement(List<Tok> t, Dictionary<string, string> tableVars, string db)
        {
            var ctx = new Ctx { TableVars = tableVars, Stmt = new Stmt { Kind = "other" }, Db = db };
            string w0 = t[0].Lower, w1 = t.Count > 1 ? t[1].Lower : "";
            if (w0 == "set")
            {
                // SET IDENTITY_INSERT ON has no effect: identity columns defined through this
                // translator are generated by default and accept explicit values at any time,
                // while SQL Server rejects them unless the option is ON. OFF instead moves every
                // identity sequence of the database past its table's largest id.
                if (w1 == "identity_insert" && t[t.Count - 1].Is("off")) { ctx.Stmt.Sql = ResyncIdentities; return ctx.Stmt; }
                // SET @variable throws here, while SQL Server assigns the variable. All other SET
                // options are silently ignored, so settings such as DATEFORMAT or NOCOUNT change
                // nothing.
                if (t.Count > 1 && t[1].Text.StartsWith("@")) throw new TranslateException("SET @variable is not supported by the stand-in");
                return null; // session options: dateformat, nocount, language, ansi_*, identity_insert on...
            }
            // PRINT and BEGIN/COMMIT/ROLLBACK TRAN throw here, although SQL Server runs them
            // inside a batch.
            if (w0 == "print" || ((w0 == "begin" || w0 == "commit" || w0 == "rollback") && (w1 == "tran" || w1 == "transaction")))
                throw new TranslateException($"'{w0}' is not supported in a batch by the stand-in (use the client's transactions)");
            if (w0 == "declare")
            {
                if (t.Count > 2 && t[2].Is("table") && t[1].Text.StartsWith("@"))
                {
                    string name = "tv_" + t[1].Text.Substring(1).ToLowerInvariant();
                    tableVars[t[1].Lower] = name;
                    int open = t.FindIndex(x => x.Is("("));
                    ctx.Stmt.Sql = $"create temp table {name} (" + ColumnDefs(t.GetRange(open + 1, Close(t, open) - open - 1), name, ctx) + ")";
                    return ctx.Stmt;
                }
                throw new TranslateException("only DECLARE @name TABLE (...) is supported by the stand-in");
            }
            if (w0 == "create" && w1 == "table")
            {
                int open = t.FindIndex(x => x.Is("("));
                var nameToks = t.GetRange(2, open - 2);
                string plain = nameToks[nameToks.Count - 1].Text;
                bool temp = plain.StartsWith("#");
                string name = temp ? "tt_" + plain.Substring(1).ToLowerInvariant() : Join(Rewrite(nameToks, ctx));
                SchemaNames.TryAdd(plain.ToLowerInvariant(), plain);
                ctx.Stmt.Sql = $"create {(temp ? "temp " : "")}table {name} (" + ColumnDefs(t.GetRange(open + 1, Close(t, open) - open - 1), plain.TrimStart('#').ToLowerInvariant(), ctx) + ")";
                return ctx.Stmt;
            }
            if (w0 == "exec" || w0 == "execute" || w0 == "if" || w0 == "while" || w0 == "merge" || w0 == "begin")
                throw new TranslateException($"'{w0}' is not supported by the stand-in");
            if (w0 == "select" || w0 == "insert" || w0 == "update" || w0 == "delete") ctx.Stmt.Kind = w0;
            if (w0 == "create" || w0 == "alter" || w0 == "drop") ctx.Ddl = true;

            // OUTPUT INSERTED.x, ... -> RETURNING x, ...
            List<Tok> returning = null;
            if (w0 == "insert" || w0 == "update" || w0 == "delete")
            {
                int d = 0, start = -1;
                for (int i = 0; i < t.Count; i++)
                {
                    if (t[i].Is("(")) d++; else if (t[i].Is(")")) d--;
                    else if (d == 0 && start < 0 && t[i].Is("output")) start = i;
                    else if (d == 0 && start >= 0 && (t[i].Is("where") || t[i].Is("from") || t[i].Is("values") || t[i].Is("select") || t[i].Is("default")))
                    { returning = t.GetRange(start + 1, i - start - 1); t = t.Take(start).Concat(t.Skip(i)).ToList(); break; }
                }
                if (start >= 0 && returning == null) { returning = t.Skip(start + 1).ToList(); t = t.Take(start).ToList(); }
                if (returning != null) // drop the INSERTED. / DELETED. prefixes
                {
                    var r = returning; bool Prefix(int i) => i >= 0 && i + 1 < r.Count && (r[i].Is("inserted") || r[i].Is("deleted")) && r[i + 1].Is(".");
                    // The INSERTED./DELETED. prefixes are simply dropped, so UPDATE ... OUTPUT
                    // DELETED.x returns the new value through RETURNING, where SQL Server returns
                    // the value from before the update.
                    returning = r.Where((x, i) => !Prefix(i) && !Prefix(i - 1)).ToList();
                }
            }
            if (w0 == "insert") t = InsertBits(t, ctx);
            var outp = Rewrite(t, ctx);
            if (returning != null) { outp.Add(new Tok(K.Word, "returning")); outp.AddRange(Rewrite(returning, ctx)); }
            ctx.Stmt.Sql = Join(outp);
            return ctx.Stmt;
        }

        // Column definitions of CREATE TABLE / DECLARE @t TABLE; records bit columns.
        static string ColumnDefs(List<Tok> body, string table, Ctx ctx)
        {
            var parts = new List<string>(); var cols = new List<string>();
            ctx.Ddl = true;
            foreach (var item in SplitCommas(body))
            {
                if (item.Count == 0) continue;
                if (!item[0].IsName || new[] { "constraint", "primary", "unique", "foreign", "check", "index" }.Any(item[0].Is))
                { parts.Add(Join(Rewrite(item, ctx))); continue; }
                string col = item[0].Text;
                if (!item.Any(x => x.Is("identity"))) cols.Add(col.ToLowerInvariant()); // no column list: identity columns skipped
                SchemaNames.TryAdd(col.ToLowerInvariant(), col);
                int i = 1;
                string type = MapType(item, ref i, true);
                bool bit = type == "boolean";
                if (bit) BitCols[ctx.Db + "." + col.ToLowerInvariant()] = true;
                var rest = item.Skip(i).ToList();
                for (int j = 0; j < rest.Count; j++) // bit defaults: default 0 / default (1)
                    if (bit && rest[j].Kind == K.Num && (rest[j].Text == "0" || rest[j].Text == "1") && j > 0 && (rest[j - 1].Is("default") || (rest[j - 1].Is("(") && j > 1 && rest[j - 2].Is("default"))))
                        rest[j] = new Tok(K.Word, rest[j].Text == "1" ? "true" : "false");
                parts.Add((Join(new List<Tok> { new Tok(K.Quoted, col) }) + " " + type + " " + Join(Rewrite(rest, ctx))).TrimEnd());
            }
            TableCols[ctx.Db + "." + table] = cols;
            return string.Join(", ", parts);
        }

        // Maps a T-SQL type starting at t[i] (with its (n) or (max)); advances i.
        static string MapType(List<Tok> t, ref int i, bool collate)
        {
            string name = t[i].Lower; i++;
            string args = "";
            if (i < t.Count && t[i].Is("(")) { int c = Close(t, i); args = string.Join("", t.GetRange(i + 1, c - i - 1).Select(x => x.Text)).ToLowerInvariant(); i = c + 1; }
            string coll = collate ? " collate " + Collation : "";
            switch (name)
            {
                case "bit": return "boolean";
                // smallint accepts negative values and values above 255, which SQL Server's
                // tinyint rejects.
                case "tinyint": return "smallint";
                case "int": case "integer": case "bigint": case "smallint": case "date": case "time": case "real": return name;
                case "datetime": return "timestamp(3)";
                // smalldatetime keeps seconds here, while SQL Server rounds it to the minute.
                case "smalldatetime": return "timestamp(0)";
                case "datetime2": return "timestamp";
                case "money": return "numeric(19,4)";
                case "smallmoney": return "numeric(10,4)";
                // The (n) argument is ignored, so float(24) or less, which SQL Server stores as a
                // 4-byte real, becomes double precision here.
                case "float": return "double precision";
                case "decimal": case "numeric": return name + (args != "" ? "(" + args + ")" : "(18,0)");
                case "uniqueidentifier": return "uuid";
                case "varbinary": case "binary": case "image": return "bytea";
                case "varchar": case "nvarchar": case "char": case "nchar":
                    if (args == "max") return "text" + coll;
                    // A varchar or char with no length becomes length 1 here even inside CAST and
                    // CONVERT, where SQL Server uses 30.
                    return (name.EndsWith("varchar") ? "varchar" : "char") + "(" + (args == "" ? "1" : args) + ")" + coll;
                case "text": case "ntext": case "xml": case "sysname": return "text" + coll;
                default: throw new TranslateException("type not supported by the stand-in: " + name);
            }
        }

        // insert into t (a, b) values (0, 1): 0/1 written into bit columns become false/true.
        static List<Tok> InsertBits(List<Tok> t, Ctx ctx)
        {
            int v = t.FindIndex(x => x.Is("values"));
            if (v < 0) return t;
            List<string> cols = null;
            int open = t.FindIndex(x => x.Is("("));
            if (open >= 0 && open < v) cols = SplitCommas(t.GetRange(open + 1, Close(t, open) - open - 1)).Select(c => c.Count > 0 ? c[c.Count - 1].Lower : "").ToList();
            else
            {
                int into = t[1].Is("into") ? 2 : 1; var name = t.Skip(into).Take(v - into).LastOrDefault(x => x.IsName);
                if (name != null) TableCols.TryGetValue(ctx.Db + "." + (name.Text.StartsWith("@") ? "tv_" + name.Lower.Substring(1) : name.Lower.TrimStart('#')), out cols);
                if (cols == null) return t;
                t = t.Take(v).Append(new Tok(K.Sym, "(")).Concat(cols.SelectMany((c, k) => k == 0 ? new[] { new Tok(K.Quoted, c) } : new[] { new Tok(K.Sym, ","), new Tok(K.Quoted, c) }))
                     .Append(new Tok(K.Sym, ")")).Concat(t.Skip(v)).ToList();
                v = t.FindIndex(x => x.Is("values"));
            }
            if (cols == null) return t;
            var r = t.Take(v + 1).ToList();
            for (int i = v + 1; i < t.Count; i++)
            {
                if (!t[i].Is("(")) { r.Add(t[i]); continue; }
                int c = Close(t, i);
                var vals = SplitCommas(t.GetRange(i + 1, c - i - 1));
                r.Add(t[i]);
                for (int k = 0; k < vals.Count; k++)
                {
                    if (k > 0) r.Add(new Tok(K.Sym, ","));
                    // Only the literals 0 and 1 become false/true. SQL Server also stores any
                    // other nonzero number in a bit column as 1. Parameters or expressions given
                    // for a bit column are passed on unchanged.
                    if (k < cols.Count && BitCols.ContainsKey(ctx.Db + "." + cols[k]) && vals[k].Count == 1 && (vals[k][0].Text == "0" || vals[k][0].Text == "1") && vals[k][0].Kind == K.Num)
                        r.Add(new Tok(K.Word, vals[k][0].Text == "1" ? "true" : "false"));
                    else r.AddRange(vals[k]);
                }
                r.Add(t[c]); i = c;
            }
            return r;
        }

        // a column reference (c or t.c) to a bit column; EndsWithBitRef: the last tokens are one
        static bool IsBitRef(List<Tok> e, Ctx c) => (e.Count == 1 || (e.Count == 3 && e[1].Is("."))) && EndsWithBitRef(e, c);
        static bool EndsWithBitRef(List<Tok> e, Ctx c) => e.Count > 0 && c.IsBitCol(e[e.Count - 1]);
        static bool IsBitLit(List<Tok> e) => e.Count == 1 && e[0].Kind == K.Num && (e[0].Text == "0" || e[0].Text == "1");
        static Tok Bool(Tok n) => new Tok(K.Word, n.Text == "1" ? "true" : "false");

        // Expression-level rewrites, recursive over parentheses.
        static List<Tok> Rewrite(List<Tok> t, Ctx ctx)
        {
            var o = new List<Tok>(); string limit = null;
            for (int i = 0; i < t.Count; i++)
            {
                var x = t[i]; bool call = i + 1 < t.Count && t[i + 1].Is("(");
                if (x.Kind == K.Word && call)
                {
                    int c = Close(t, i + 1);
                    var args = SplitCommas(t.GetRange(i + 2, c - i - 2));
                    List<Tok> A(int k) => Rewrite(args[k], ctx);
                    string fn = x.Lower; string rep = null;
                    switch (fn)
                    {
                        case "isnull":
                            var second = IsBitRef(args[0], ctx) && IsBitLit(args[1]) ? new List<Tok> { Bool(args[1][0]) } : A(1);
                            rep = $"coalesce({Join(A(0))}, {Join(second)})"; break;
                        // localtimestamp, like now() below, is the start time of the current
                        // PostgreSQL transaction, so repeated calls in one transaction give the
                        // same value, unlike GETDATE in SQL Server.
                        case "getdate": case "sysdatetime": case "current_timestamp": rep = "localtimestamp"; break;
                        case "getutcdate": case "sysutcdatetime": rep = "(now() at time zone 'utc')"; break;
                        case "newid": rep = "gen_random_uuid()"; break;
                        // lastval() returns the last value taken from any sequence in the session,
                        // not only an identity inserted in the current scope as SCOPE_IDENTITY
                        // does.
                        case "scope_identity": rep = "lastval()"; break;
                        // length counts trailing spaces of varchar and text values, which LEN in
                        // SQL Server leaves out.
                        case "len": rep = $"length({Join(A(0))})"; break;
                        case "count": rep = $"cast(count({Join(A(0))}) as int)"; break;
                        case "dateadd": rep = $"({Join(A(2))} + ({Join(A(1))}) * interval '1 {DatePart(args[0])}')"; break;
                        // A third CONVERT argument (the style) is ignored, so formatting styles
                        // that SQL Server applies have no effect here.
                        case "convert": { int k = 0; rep = $"cast({Join(A(1))} as {MapType(args[0], ref k, false)})"; break; }
                    }
                    if (rep != null) { o.Add(new Tok(K.Word, rep)); i = c; continue; }
                }
                if (x.Is("("))
                {
                    int c = Close(t, i);
                    o.Add(x); o.AddRange(Rewrite(t.GetRange(i + 1, c - i - 1), ctx)); o.Add(t[c]); i = c; continue;
                }
                // cast(x as varchar(10)): the type is the last thing inside the parentheses
                if (x.Is("as") && i + 1 < t.Count && t[i + 1].Kind == K.Word && !ctx.Ddl && i > 0)
                {
                    int k = i + 1; string mapped = null;
                    try { mapped = MapType(t, ref k, false); } catch (TranslateException) { }
                    if (mapped != null && k == t.Count) { o.Add(x); o.Add(new Tok(K.Word, mapped)); i = k - 1; continue; }
                }
                if (x.Is("top") && o.Count > 0 && (o[o.Count - 1].Is("select") || o[o.Count - 1].Is("distinct")))
                {
                    if (i + 1 < t.Count && t[i + 1].Is("(")) { int c = Close(t, i + 1); limit = Join(Rewrite(t.GetRange(i + 2, c - i - 2), ctx)); i = c; }
                    else { limit = t[i + 1].Text; i++; }
                    continue;
                }
                if (x.IsName && x.Lower == "dbo" && i + 1 < t.Count && t[i + 1].Is(".")) { i++; continue; }
                if (x.Is("identity") && ctx.Ddl)
                {
                    if (call) i = Close(t, i + 1);
                    o.Add(new Tok(K.Word, "generated by default as identity")); continue;
                }
                if ((x.Is("clustered") || x.Is("nonclustered")) && ctx.Ddl) continue;
                if (x.Is("collate") && i + 1 < t.Count) { o.Add(x); o.Add(new Tok(K.Word, Collation)); i++; continue; }
                if (x.Is("like"))
                {
                    int at = o.Count > 0 && o[o.Count - 1].Is("not") ? o.Count - 1 : o.Count;
                    o.Insert(at, new Tok(K.Word, "collate \"default\"")); o.Add(new Tok(K.Word, "ilike")); continue;
                }
                if ((x.Is("=") || x.Is("<>") || x.Is("!=")) && i + 1 < t.Count && IsBitLit(t.GetRange(i + 1, 1)) && EndsWithBitRef(o, ctx)
                    && !(i + 2 < t.Count && (t[i + 2].Kind == K.Sym && !t[i + 2].Is(",") && !t[i + 2].Is(")"))))
                { o.Add(x); o.Add(Bool(t[i + 1])); i++; continue; }
                if (x.Kind == K.Word && x.Text.StartsWith("@"))
                {
                    if (x.Lower == "@@identity") { o.Add(new Tok(K.Word, "lastval()")); continue; }
                    if (ctx.TableVars.TryGetValue(x.Lower, out var tv)) { o.Add(new Tok(K.Word, tv)); continue; }
                    if (x.Text.StartsWith("@@")) throw new TranslateException("not supported by the stand-in: " + x.Text);
                    int n = ctx.Stmt.Params.IndexOf(x.Lower);
                    if (n < 0) { ctx.Stmt.Params.Add(x.Lower); n = ctx.Stmt.Params.Count - 1; }
                    o.Add(new Tok(K.Word, "$" + (n + 1))); continue;
                }
                if (x.Kind == K.Word && x.Text.StartsWith("#")) { o.Add(new Tok(K.Word, "tt_" + x.Text.Substring(1).ToLowerInvariant())); continue; }
                o.Add(x);
            }
            if (limit != null) { o.Add(new Tok(K.Word, "limit")); o.Add(new Tok(K.Word, limit)); }
            return o;
        }

        static string DatePart(List<Tok> p)
        {
            switch (p.Count == 1 ? p[0].Lower : "")
            {
                case "yy": case "yyyy": case "year": return "year";
                case "mm": case "m": case "month": return "month";
                case "wk": case "ww": case "week": return "week";
                case "dd": case "d": case "day": case "dy": case "y": case "dayofyear": return "day";
                case "hh": case "hour": return "hour";
                case "mi": case "n": case "minute": return "minute";
                case "ss": case "s": case "second": return "second";
                case "ms": case "millisecond": return "millisecond";
                default: throw new TranslateException("dateadd part not supported: " + string.Join(" ", p.Select(x => x.Text)));
            }
        }

        static string Join(List<Tok> t)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < t.Count; i++)
            {
                var x = t[i];
                bool glue = i > 0 && (x.Is(".") || t[i - 1].Is(".") || x.Is(",") || x.Is(")") || t[i - 1].Is("(") || x.Is("::") || t[i - 1].Is("::"));
                if (i > 0 && !glue) sb.Append(' ');
                switch (x.Kind)
                {
                    case K.Quoted: sb.Append('"').Append(x.Text.ToLowerInvariant().Replace("\"", "\"\"")).Append('"'); break;
                    case K.Str: sb.Append('\'').Append(x.Text.Replace("'", "''")).Append('\''); break;
                    default: sb.Append(x.Text); break;
                }
            }
            return sb.ToString();
        }

        // Sets every identity sequence past the largest id in its table (after explicit ids).
        public const string ResyncIdentities = @"do $$ declare r record; begin
  for r in select n.nspname, c.relname, a.attname from pg_attribute a join pg_class c on c.oid = a.attrelid
           join pg_namespace n on n.oid = c.relnamespace where a.attidentity <> '' and c.relkind = 'r' and n.nspname not like 'pg\_%' loop
    execute format('select setval(pg_get_serial_sequence(%L, %L), coalesce((select max(%I) from %I.%I), 0) + 1, false)',
                   quote_ident(r.nspname) || '.' || quote_ident(r.relname), r.attname, r.attname, r.nspname, r.relname);
  end loop; end $$";
    }
}
