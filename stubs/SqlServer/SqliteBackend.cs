// Stand-in for SQL Server: a small TDS server over SQLite for the tests and the example; it is not
// SQL Server. This file runs the translated statements on SQLite (Microsoft.Data.Sqlite) and writes
// their outcome as TDS tokens: COLMETADATA, ROW, DONE/DONEINPROC/DONEPROC, RETURNSTATUS, ERROR.
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace RallaTro.Stubs.SqlServer;

/// <summary>One SQLite connection shared by every client; requests run one at a time.</summary>
sealed class SqliteBackend : IDisposable
{
    /// <summary>How datetime values are stored: as text that sorts and compares in time order.</summary>
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
    readonly SqliteConnection _db;
    readonly Lock _gate = new();

    public SqliteBackend(string databaseFile)
    {
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databaseFile, Pooling = false }.ToString());
        _db.Open();
        _db.CreateFunction("NEWID", () => Guid.NewGuid().ToString(), isDeterministic: false);
        using var pragma = _db.CreateCommand();
        pragma.CommandText = "PRAGMA foreign_keys=ON";
        pragma.ExecuteNonQuery();
    }

    public void Dispose()
    {
        lock (_gate) _db.Dispose();
    }

    /// <summary>Runs a batch, or with inProc the @stmt of sp_executesql, and returns the token stream.</summary>
    public byte[] Run(string sql, IReadOnlyList<(string Name, object? Value)> args, bool inProc)
    {
        var w = new TokenWriter();
        bool failed = false;
        lock (_gate)
        {
            try
            {
                var statements = SqlTranslator.Translate(sql);
                for (int i = 0; i < statements.Count; i++)
                {
                    var (tokens, count) = Execute(statements[i], args);
                    w.Append(tokens);
                    bool more = inProc || i < statements.Count - 1;
                    w.Done(inProc ? 0xFF : 0xFD, (more ? 0x01 : 0) | (count.HasValue ? 0x10 : 0), count ?? 0);
                }
                if (statements.Count == 0 && !inProc) w.Done(0xFD, 0, 0);
            }
            catch (Exception e)
            {
                failed = true;
                var (number, message) = Describe(e);
                w.Error(number, message);
                if (!inProc) w.Done(0xFD, 0x02, 0);
            }
        }
        if (inProc)
        {
            if (!failed) w.ReturnStatus(0);
            w.Done(0xFE, failed ? 0x02 : 0, 0);
        }
        return w.ToArray();
    }

    (TokenWriter Tokens, long? Count) Execute(Statement st, IReadOnlyList<(string Name, object? Value)> args)
    {
        var w = new TokenWriter();
        if (st.Sql.Length == 0) return (w, null);
        if (st.Condition != null)
        {
            using var test = Command(st.Condition, args);
            if (Convert.ToInt64(test.ExecuteScalar()) == 0) return (w, null);
        }
        using var cmd = Command(st.Sql, args);
        using var reader = cmd.ExecuteReader();
        if (reader.FieldCount == 0) return (w, st.Kind == StatementKind.Dml ? reader.RecordsAffected : null);

        var declared = DeclaredTypes(st.Sql, reader.FieldCount);
        var rows = new List<object?[]>();
        while (reader.Read())
        {
            var row = new object?[reader.FieldCount];
            for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        var columns = Enumerable.Range(0, declared.Length)
            .Select(i => Column.From(reader.GetName(i), declared[i], rows.Select(r => r[i]))).ToList();
        w.ColMetadata(columns);
        foreach (var row in rows) w.Row(columns, row);
        return (w, null);
    }

    /// <summary>The declared column types as written in CREATE TABLE, e.g. NVARCHAR(256) (the reader's
    /// GetDataTypeName drops the length); null for computed columns.</summary>
    string?[] DeclaredTypes(string sql, int count)
    {
        var types = new string?[count];
        if (raw.sqlite3_prepare_v2(_db.Handle, sql, out var stmt) != raw.SQLITE_OK) return types;
        using (stmt)
        {
            for (int i = 0; i < count; i++) types[i] = raw.sqlite3_column_decltype(stmt, i).utf8_to_string();
        }
        return types;
    }

    SqliteCommand Command(string sql, IReadOnlyList<(string Name, object? Value)> args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args)
        {
            // T-SQL matches parameter names ignoring case, SQLite does not: bind the spelling used.
            int at = name.Length > 0 ? sql.IndexOf(name, StringComparison.OrdinalIgnoreCase) : -1;
            if (at >= 0) cmd.Parameters.AddWithValue(sql.Substring(at, name.Length), value ?? DBNull.Value);
        }
        return cmd;
    }

    /// <summary>SQLite's errors under the SQL Server error numbers they stand for, where one fits.</summary>
    static (int Number, string Message) Describe(Exception e) => e switch
    {
        TSqlException t => (t.Number, t.Message),
        SqliteException { SqliteExtendedErrorCode: 787 } s => (547, "FOREIGN KEY constraint conflict: " + s.Message),
        SqliteException { SqliteExtendedErrorCode: 1555 or 2067 } s => (2627, "Violation of PRIMARY KEY or UNIQUE constraint: " + s.Message),
        SqliteException { SqliteExtendedErrorCode: 1299 } s => (515, "Cannot insert the value NULL: " + s.Message),
        SqliteException s when s.Message.Contains("no such table") => (208, "Invalid object name: " + s.Message),
        SqliteException s when s.Message.Contains("no such column") => (207, "Invalid column name: " + s.Message),
        SqliteException s when s.Message.Contains("already exists") => (2714, "There is already an object with that name: " + s.Message),
        _ => (50000, e.Message),
    };
}

/// <summary>A result column with its TDS type: the type byte and, where it has one, its length.</summary>
sealed record Column(string Name, byte Type, int Size)
{
    public const byte Guid = 0x24, IntN = 0x26, BitN = 0x68, FloatN = 0x6D, DateTimeN = 0x6F, NVarChar = 0xE7, VarBinary = 0xA5;
    public const int Max = 0xFFFF;   // a MAX length: values go as PLP

    /// <summary>Types a column from its declared type and, where SQLite declares none, its values.</summary>
    public static Column From(string name, string? declared, IEnumerable<object?> values)
    {
        string d = (declared ?? "").ToUpperInvariant();
        int open = d.IndexOf('(');
        int? size = open > 0 && int.TryParse(d[(open + 1)..].TrimEnd(')').Split(',')[0], out var s) ? s : null;
        var first = values.FirstOrDefault(v => v != null);
        byte type = d switch
        {
            "" or "INTEGER" or "REAL" or "TEXT" or "BLOB" or "NUMERIC" => first switch
            {
                string => NVarChar,
                byte[] => VarBinary,
                double => FloatN,
                _ => IntN,
            },
            _ when d.Contains("UNIQUEIDENTIFIER") => Guid,
            _ when d.Contains("BIT") => BitN,
            _ when d.Contains("DATE") => DateTimeN,
            _ when d.Contains("INT") => IntN,
            _ when d.Contains("CHAR") || d.Contains("TEXT") || d.Contains("CLOB") => NVarChar,
            _ when d.Contains("BINARY") || d.Contains("BLOB") || d.Contains("IMAGE") => VarBinary,
            _ => FloatN,
        };
        int length = type switch
        {
            Guid => 16,
            BitN => 1,
            DateTimeN or FloatN => 8,
            IntN => d.Contains("BIGINT") || values.Any(v => v != null && Convert.ToInt64(v, CultureInfo.InvariantCulture) is < int.MinValue or > int.MaxValue) ? 8 : 4,
            NVarChar => Limit(size, 2, values.Select(v => v == null ? 0 : TokenWriter.Text(v).Length * 2).DefaultIfEmpty().Max()),
            _ => Limit(size, 1, values.Select(v => v == null ? 0 : TokenWriter.Binary(v).Length).DefaultIfEmpty().Max()),
        };
        return new Column(name.Length > 128 ? name[..128] : name, type, length);

        // Declared (MAX), or a longer value than 8000 bytes, makes it a MAX column; else the larger
        // of the declared length and the longest value, in bytes.
        static int Limit(int? declared, int bytesPerUnit, int longest)
        {
            if (declared is -1 || longest > 8000) return Max;
            int bytes = declared is > 0 ? declared.Value * bytesPerUnit : 8000;
            return Math.Clamp(Math.Max(bytes, longest), 1, 8000);
        }
    }
}

/// <summary>Builds a TDS token stream (little-endian, strings in UTF-16).</summary>
sealed class TokenWriter
{
    /// <summary>The SQL collation announced at login and put on every text column: Latin1_General_CI_AS.</summary>
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    readonly MemoryStream _ms = new();
    readonly BinaryWriter _w;

    public TokenWriter() => _w = new BinaryWriter(_ms);

    public byte[] ToArray() => _ms.ToArray();
    public void Append(TokenWriter other) => other._ms.WriteTo(_ms);
    public void Byte(int b) => _w.Write((byte)b);
    public void U16(int v) => _w.Write((ushort)v);
    public void I32(int v) => _w.Write(v);
    public void Bytes(byte[] b) => _w.Write(b);
    public void BVarChar(string s) { Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    /// <summary>A token whose body is preceded by its USHORT length (ENVCHANGE, LOGINACK, ERROR).</summary>
    public void Sized(int token, Action<TokenWriter> body)
    {
        var inner = new TokenWriter();
        body(inner);
        Byte(token);
        U16((int)inner._ms.Length);
        Append(inner);
    }

    public void Done(int token, int status, long count)
    {
        Byte(token);
        U16(status);
        U16(0);
        _w.Write(count);
    }

    public void ReturnStatus(int value) { Byte(0x79); I32(value); }

    public void Error(int number, string message)
    {
        if (message.Length > 2000) message = message[..2000];
        Sized(0xAA, t =>
        {
            t.I32(number);
            t.Byte(1);     // state
            t.Byte(16);    // class: a user error, so the client throws SqlException
            t.U16(message.Length);
            t.Bytes(Encoding.Unicode.GetBytes(message));
            t.BVarChar("RallaTro SQL Server stand-in");
            t.BVarChar("");
            t.I32(1);
        });
    }

    public void ColMetadata(IReadOnlyList<Column> columns)
    {
        Byte(0x81);
        U16(columns.Count);
        foreach (var c in columns)
        {
            I32(0);        // user type
            U16(0x0001);   // flags: nullable
            Byte(c.Type);
            if (c.Type is Column.NVarChar or Column.VarBinary) U16(c.Size); else Byte(c.Size);
            if (c.Type == Column.NVarChar) Bytes(Collation);
            BVarChar(c.Name);
        }
    }

    public void Row(IReadOnlyList<Column> columns, object?[] row)
    {
        Byte(0xD1);
        for (int i = 0; i < columns.Count; i++) Value(columns[i], row[i]);
    }

    void Value(Column c, object? v)
    {
        var inv = CultureInfo.InvariantCulture;
        if (c.Type is Column.NVarChar or Column.VarBinary)
        {
            byte[]? b = v == null ? null : c.Type == Column.NVarChar ? Encoding.Unicode.GetBytes(Text(v)) : Binary(v);
            if (c.Size == Column.Max) Plp(b);
            else if (b == null) U16(0xFFFF);
            else { U16(b.Length); Bytes(b); }
            return;
        }
        if (v == null)
        {
            Byte(0);
            return;
        }
        Byte(c.Size);
        switch (c.Type)
        {
            case Column.Guid:
                Bytes((v is byte[] g ? new Guid(g) : System.Guid.Parse(Text(v))).ToByteArray());
                break;
            case Column.IntN when c.Size == 4:
                I32((int)Convert.ToInt64(v, inv));
                break;
            case Column.IntN:
                _w.Write(Convert.ToInt64(v, inv));
                break;
            case Column.BitN:
                Byte(v is string s ? (s.Trim().ToLowerInvariant() is "1" or "true" ? 1 : 0) : Convert.ToDouble(v, inv) != 0 ? 1 : 0);
                break;
            case Column.FloatN:
                _w.Write(Convert.ToDouble(v, inv));
                break;
            case Column.DateTimeN:
                var dt = DateTime.Parse(Text(v), inv);
                int days = (dt.Date - new DateTime(1900, 1, 1)).Days;
                long ticks = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                if (ticks >= 300L * 86400) { days++; ticks = 0; }
                I32(days);
                I32((int)ticks);
                break;
        }
    }

    /// <summary>A PLP value (MAX types): total length, one chunk, the zero-length terminator.</summary>
    void Plp(byte[]? b)
    {
        if (b == null)
        {
            _w.Write(ulong.MaxValue);
            return;
        }
        _w.Write((ulong)b.Length);
        if (b.Length > 0)
        {
            I32(b.Length);
            Bytes(b);
        }
        I32(0);
    }

    public static string Text(object v) => v switch
    {
        string s => s,
        byte[] b => Encoding.UTF8.GetString(b),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
    };

    public static byte[] Binary(object v) => v as byte[] ?? Encoding.UTF8.GetBytes(Text(v));
}
