// Stand-in for SQL Server: a small TDS server over SQLite for the tests and the example; it is not
// SQL Server. This file rewrites the T-SQL forms that SQLite spells differently; everything else is
// handed on unchanged, so SQLite does the real work and reports its own errors.
namespace RallaTro.Stubs.SqlServer;

/// <summary>An error the stand-in raises itself, with the SQL Server error number it stands for.</summary>
sealed class TSqlException(int number, string message) : Exception(message)
{
    public int Number { get; } = number;
}

enum StatementKind { Other, Dml, Truncate }

/// <param name="Sql">The SQLite text of one statement.</param>
/// <param name="Condition">For T-SQL's IF: a SQLite query giving 1 when the statement is to run.</param>
sealed record Statement(string Sql, StatementKind Kind, string? Condition = null);

static class SqlTranslator
{
    enum K { Word, Ident, Str, Num, Param, Sym, Space }

    readonly record struct Tok(K Kind, string Text)
    {
        public bool Is(string word) => Kind == K.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
        public bool IsSym(char c) => Kind == K.Sym && Text.Length == 1 && Text[0] == c;
    }

    static readonly Tok Blank = new(K.Space, " ");
    static readonly StringComparer NoCase = StringComparer.OrdinalIgnoreCase;
    static readonly HashSet<string> TextTypes = new(NoCase)
        { "NVARCHAR", "VARCHAR", "NCHAR", "CHAR", "NTEXT", "TEXT", "UNIQUEIDENTIFIER", "SYSNAME" };
    static readonly HashSet<string> TableConstraints = new(NoCase)
        { "CONSTRAINT", "PRIMARY", "FOREIGN", "UNIQUE", "CHECK", "INDEX" };
    static readonly HashSet<string> StatementStarts = new(NoCase)
        { "SELECT", "INSERT", "UPDATE", "DELETE", "DROP", "CREATE", "ALTER", "TRUNCATE", "WITH" };

    /// <summary>Splits a batch at its semicolons and translates each statement.</summary>
    public static List<Statement> Translate(string batch)
    {
        var result = new List<Statement>();
        // Statements are separated only at semicolons; SQL Server also accepts statements one
        // after another without them, but here such statements stay joined as one.
        foreach (var toks in Split(Tokenize(batch)))
        {
            if (!toks[0].Is("IF"))
            {
                result.Add(TranslateOne(toks));
                continue;
            }
            // IF <condition> <statement>: the condition runs first as a SELECT of its own.
            int depth = 0, body = -1;
            for (int i = 1; i < toks.Count && body < 0; i++)
            {
                if (toks[i].IsSym('(')) depth++;
                else if (toks[i].IsSym(')')) depth--;
                else if (depth == 0 && toks[i].Kind == K.Word && StatementStarts.Contains(toks[i].Text)) body = i;
            }
            if (body < 0) throw new TSqlException(102, "Incorrect syntax near 'IF'.");
            var condition = Join(Rewrite(toks.GetRange(1, body - 1)));
            result.Add(TranslateOne(toks.GetRange(body, toks.Count - body)) with
            {
                Condition = $"SELECT CASE WHEN {condition} THEN 1 ELSE 0 END"
            });
        }
        return result;
    }

    static Statement TranslateOne(List<Tok> toks)
    {
        var kind = StatementKind.Other;
        if (toks[0].Is("TRUNCATE") && Next(toks, 0) is var t && t < toks.Count && toks[t].Is("TABLE"))
        {
            // TRUNCATE TABLE T empties T like DELETE FROM T, but reports no row count.
            toks = [new Tok(K.Word, "DELETE"), Blank, new Tok(K.Word, "FROM"), .. toks.Skip(t + 1)];
            kind = StatementKind.Truncate;
        }
        else if (toks[0].Kind == K.Word && toks[0].Text.ToUpperInvariant() is "INSERT" or "UPDATE" or "DELETE" or "REPLACE")
        {
            kind = StatementKind.Dml;
        }
        toks = Rewrite(toks);
        if (toks[0].Is("CREATE") && Next(toks, 0) is var n && n < toks.Count && toks[n].Is("TABLE")) toks = CreateTable(toks);
        return new Statement(Join(toks), kind);
    }

    /// <summary>Rewrites that apply to any statement: names, literals, functions and paging.</summary>
    static List<Tok> Rewrite(List<Tok> t)
    {
        var o = new List<Tok>();
        var orderBy = new Stack<bool>([false]);    // per parenthesis level: ORDER BY seen
        for (int i = 0; i < t.Count; i++)
        {
            var k = t[i];
            int n = Next(t, i);
            bool nextIsParen = n < t.Count && t[n].IsSym('(');
            if (k.IsSym('('))
            {
                orderBy.Push(false);
            }
            else if (k.IsSym(')') && orderBy.Count > 1)
            {
                orderBy.Pop();
            }
            else if (k.Is("ORDER") && n < t.Count && t[n].Is("BY"))
            {
                orderBy.Pop();
                orderBy.Push(true);
            }
            else if ((k.Is("dbo") || k.Text == "\"dbo\"") && n < t.Count && t[n].IsSym('.'))
            {
                // Only the dbo schema is dropped; any other schema prefix reaches SQLite
                // unchanged.
                i = n;   // dbo.T -> T: SQLite would read dbo as an attached database
                continue;
            }
            else if (k.Is("AS") && n < t.Count && t[n].Kind == K.Str)
            {
                o.AddRange([k, Blank, Ident(Unquote(t[n].Text))]);   // AS 'NodeId' -> AS "NodeId"
                i = n;
                continue;
            }
            else if (k.Is("OBJECT_ID") && nextIsParen)
            {
                int close = Close(t, n);
                var args = t.Skip(n + 1).Take(close - n - 1).Where(a => a.Kind == K.Str).Select(a => Unquote(a.Text)).ToList();
                if (args.Count == 0) throw new TSqlException(102, "Incorrect syntax near 'OBJECT_ID'.");
                // Unlike SQL Server's OBJECT_ID, this yields the rowid of the sqlite_master entry,
                // and ObjectIdQuery keeps only the last dot-separated part of the name, so any
                // schema or database part is ignored.
                o.Add(new Tok(K.Sym, ObjectIdQuery(args[0], args.ElementAtOrDefault(1))));
                i = close;
                continue;
            }
            else if (k.Is("MAX") && Prev(o, 0) is { } p && p.IsSym('(') && Prev(o, 1)?.Kind == K.Word && n < t.Count && t[n].IsSym(')'))
            {
                k = new Tok(K.Num, "-1");   // NVARCHAR(MAX) -> NVARCHAR(-1): a type name SQLite takes
            }
            else if (k.Is("DEFAULT") && n < t.Count && t[n].Kind == K.Word && Next(t, n) is var f && f < t.Count && t[f].IsSym('('))
            {
                // SQLite wants a function call as a default in parentheses: DEFAULT (NEWID()).
                int close = Close(t, f);
                o.AddRange([k, Blank, new Tok(K.Sym, "("), .. Rewrite(t.GetRange(n, close - n + 1)), new Tok(K.Sym, ")")]);
                i = close;
                continue;
            }
            else if (k.Is("OFFSET"))
            {
                // ORDER BY ... OFFSET n ROWS [FETCH NEXT m ROWS ONLY] -> LIMIT m OFFSET n.
                if (!orderBy.Peek()) throw new TSqlException(102, "Incorrect syntax near 'OFFSET'.");
                int rows = UntilRows(t, i + 1);
                string offset = Join(t.GetRange(i + 1, rows - i - 1)).Trim(), fetch = "-1";
                i = rows;
                int fe = Next(t, rows);
                if (fe < t.Count && t[fe].Is("FETCH"))
                {
                    int first = Next(t, Next(t, fe));   // after NEXT or FIRST
                    rows = UntilRows(t, first);
                    fetch = Join(t.GetRange(first, rows - first)).Trim();
                    i = Next(t, rows);
                    if (i >= t.Count || !t[i].Is("ONLY")) throw new TSqlException(102, "Incorrect syntax near 'FETCH'.");
                }
                o.Add(new Tok(K.Sym, $"LIMIT {fetch} OFFSET {offset}"));
                continue;
            }
            o.Add(k);
        }
        return o;
    }

    /// <summary>CREATE TABLE: drops a trailing comma and makes text and Guid columns compare ignoring
    /// case, as SQL Server's default collation does.</summary>
    static List<Tok> CreateTable(List<Tok> t)
    {
        var drop = new HashSet<int>();
        var collateAfter = new HashSet<int>();
        int depth = 0;
        for (int i = 0; i < t.Count; i++)
        {
            // A column or table constraint starts after the list's '(' and after each ',' in it.
            if (t[i].IsSym(')')) depth--;
            bool starts = (t[i].IsSym('(') && ++depth == 1) || (t[i].IsSym(',') && depth == 1);
            if (!starts) continue;
            int name = Next(t, i);
            if (name >= t.Count) break;
            if (t[i].IsSym(',') && t[name].IsSym(')')) drop.Add(i);
            if (t[name].Kind is not (K.Word or K.Ident) || TableConstraints.Contains(t[name].Text)) continue;
            int type = Next(t, name);
            if (type >= t.Count || !TextTypes.Contains(t[type].Text)) continue;
            int typeEnd = Next(t, type) is var sz && sz < t.Count && t[sz].IsSym('(') ? Close(t, sz) : type;
            bool hasCollate = false;
            for (int j = typeEnd + 1, d = 0; j < t.Count && !(d == 0 && (t[j].IsSym(',') || t[j].IsSym(')'))); j++)
            {
                if (t[j].IsSym('(')) d++;
                else if (t[j].IsSym(')')) d--;
                hasCollate |= t[j].Is("COLLATE");
            }
            if (!hasCollate) collateAfter.Add(typeEnd);
        }
        var o = new List<Tok>();
        for (int i = 0; i < t.Count; i++)
        {
            if (drop.Contains(i)) continue;
            o.Add(t[i]);
            // SQLite's NOCASE folds only ASCII letters, so non-ASCII text still compares by case,
            // unlike SQL Server's case-insensitive default collation.
            if (collateAfter.Contains(i)) o.Add(new Tok(K.Word, " COLLATE NOCASE"));
        }
        return o;
    }

    static string ObjectIdQuery(string name, string? type)
    {
        name = name.Split('.')[^1].Trim('[', ']', '"').Replace("'", "''");
        string types = type?.Trim().ToUpperInvariant() switch
        {
            "U" => "'table'",
            "V" => "'view'",
            _ => "'table', 'view', 'index', 'trigger'",
        };
        return $"(SELECT rowid FROM sqlite_master WHERE type IN ({types}) AND name = '{name}' COLLATE NOCASE)";
    }

    static int UntilRows(List<Tok> t, int from)
    {
        for (int d = 0; from < t.Count; from++)
        {
            if (t[from].IsSym('(')) d++;
            else if (t[from].IsSym(')')) d--;
            else if (d == 0 && (t[from].Is("ROWS") || t[from].Is("ROW"))) return from;
        }
        throw new TSqlException(102, "Incorrect syntax near 'OFFSET'.");
    }

    static int Next(List<Tok> t, int i)
    {
        do i++; while (i < t.Count && t[i].Kind == K.Space);
        return i;
    }

    static Tok? Prev(List<Tok> o, int skip)
    {
        for (int i = o.Count - 1; i >= 0; i--)
            if (o[i].Kind != K.Space && skip-- == 0) return o[i];
        return null;
    }

    static int Close(List<Tok> t, int open)
    {
        for (int i = open, d = 0; i < t.Count; i++)
        {
            if (t[i].IsSym('(')) d++;
            else if (t[i].IsSym(')') && --d == 0) return i;
        }
        throw new TSqlException(102, "Incorrect syntax: a parenthesis is not closed.");
    }

    static Tok Ident(string name) => new(K.Ident, "\"" + name.Replace("\"", "\"\"") + "\"");
    static string Unquote(string s) => s[1..^1].Replace("''", "'");
    static string Join(IEnumerable<Tok> t) => string.Concat(t.Select(x => x.Text));

    static List<List<Tok>> Split(List<Tok> toks)
    {
        var result = new List<List<Tok>>();
        var current = new List<Tok>();
        foreach (var t in toks.Append(new Tok(K.Sym, ";")))
        {
            if (!t.IsSym(';'))
            {
                if (t.Kind != K.Space || current.Count > 0) current.Add(t);
                continue;
            }
            while (current.Count > 0 && current[^1].Kind == K.Space) current.RemoveAt(current.Count - 1);
            if (current.Count > 0) result.Add(current);
            current = [];
        }
        return result;
    }

    /// <summary>Splits T-SQL into tokens: comments become blanks, [x] becomes "x", N'x' becomes 'x'.</summary>
    static List<Tok> Tokenize(string s)
    {
        var toks = new List<Tok>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            int start = i;
            if (char.IsWhiteSpace(c))
            {
                while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                toks.Add(new Tok(K.Space, s[start..i]));
            }
            else if (c == '-' && i + 1 < s.Length && s[i + 1] == '-')
            {
                while (i < s.Length && s[i] != '\n') i++;
                toks.Add(Blank);
            }
            else if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
            {
                // SQL Server allows block comments to nest; here a comment ends at the first
                // closing mark.
                int end = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = end < 0 ? s.Length : end + 2;
                toks.Add(Blank);
            }
            else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\''))
            {
                if (c != '\'') start = ++i;
                i = Quoted(s, i, '\'');
                toks.Add(new Tok(K.Str, s[start..i]));
            }
            else if (c == '[')
            {
                i = Quoted(s, i, ']');
                toks.Add(Ident(s[(start + 1)..(i - 1)].Replace("]]", "]")));
            }
            else if (c == '"')
            {
                i = Quoted(s, i, '"');
                toks.Add(new Tok(K.Ident, s[start..i]));
            }
            else if (char.IsLetterOrDigit(c) || c is '_' or '@' or '#')
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '@' or '#' or '$' || (char.IsDigit(c) && s[i] == '.'))) i++;
                toks.Add(new Tok(c == '@' ? K.Param : char.IsDigit(c) ? K.Num : K.Word, s[start..i]));
            }
            else
            {
                toks.Add(new Tok(K.Sym, c.ToString()));
                i++;
            }
        }
        return toks;
    }

    /// <summary>Returns the index after a quoted run that starts at open; a doubled close is an escape.</summary>
    static int Quoted(string s, int open, char close)
    {
        for (int i = open + 1; i < s.Length; i++)
        {
            if (s[i] != close) continue;
            if (i + 1 < s.Length && s[i + 1] == close) i++;
            else return i + 1;
        }
        throw new TSqlException(105, $"Unclosed quotation mark after the character string '{s[open..]}'.");
    }
}
