// A STAND-IN FOR SQL SERVER, not SQL Server itself. No SQL Server can be had here, so this small TDS
// server on 127.0.0.1 speaks just enough TDS 7.4 for System.Data.SqlClient and hands the SQL to SQLite:
// one SQLite file per database name in the data folder, one SQLite connection per client connection
// (so #temp tables are per connection), started afresh when a pooled connection is reset.
// It translates only the T-SQL forms that ZALLEVIO.Database and its callers send and SQLite lacks;
// catalog queries are answered from SQLite's own schema.
// Settings: --port N (default 1433), --data DIR (default ./data).
using System.Collections.Concurrent;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

int port = 1433;
string dataDir = "data";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    if (args[i] == "--data") dataDir = args[i + 1];
}
Directory.CreateDirectory(dataDir);
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}, data in {Path.GetFullPath(dataDir)}");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new Session(client, dataDir).Run()) { IsBackground = true }.Start();
}

/// <summary>A column of a result set or of a bulk load: its TDS type and the values' .NET form.</summary>
class Column
{
    public string Name;
    public byte Type;      // TDS type: 0x26 INTN, 0x68 BITN, 0x6D FLTN, 0x6F DATETIMN, 0xE7 NVARCHAR
    public int Size;       // INTN/FLTN/DATETIMN byte size; NVARCHAR max length in bytes (0xFFFF = max)
    public byte Scale;
}

class Session
{
    static readonly ConcurrentDictionary<string, string> Attached = new(StringComparer.OrdinalIgnoreCase);
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    const int Select = 0xC1;

    readonly TcpClient _client;
    readonly NetworkStream _stream;
    readonly string _dataDir;
    int _packetSize = 4096;
    string _loginDatabase = "master", _database = "master";
    SqliteConnection _db;
    string _bulkTable;
    List<string> _bulkColumns;
    readonly HashSet<string> _identityInsert = new(StringComparer.OrdinalIgnoreCase);
    MemoryStream _out = new();

    public Session(TcpClient client, string dataDir)
    {
        _client = client;
        _stream = client.GetStream();
        _dataDir = dataDir;
    }

    #region connection and messages

    public void Run()
    {
        try
        {
            while (ReadMessage(out byte type, out byte status, out byte[] data))
            {
                if ((status & 0x18) != 0) UseDatabase(_loginDatabase);   // reset connection (pooled)
                switch (type)
                {
                    case 0x12: PreLogin(); break;
                    case 0x10: Login(data); break;
                    case 0x01: Batch(data); break;
                    case 0x03: Rpc(data); break;
                    case 0x07: BulkLoad(data); break;
                    case 0x06: Done(0xFD, 0x20, 0, 0); break;       // attention
                    // Transaction manager requests, such as those SqlConnection.BeginTransaction
                    // sends, also land here. They get a plain DONE and begin, commit or roll back
                    // nothing, unlike SQL Server, which runs them.
                    default: Done(0xFD, 0, 0, 0); break;            // transaction manager and others: nothing to do
                }
                Flush();
            }
        }
        catch (IOException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
        finally
        {
            _db?.Dispose();
            _client.Dispose();
        }
    }

    bool ReadMessage(out byte type, out byte status, out byte[] data)
    {
        type = status = 0;
        var message = new MemoryStream();
        var header = new byte[8];
        bool first = true;
        while (true)
        {
            if (!ReadExactly(header)) { data = null; return false; }
            if (first) { type = header[0]; status = header[1]; first = false; }
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadExactly(body)) { data = null; return false; }
            message.Write(body);
            if ((header[1] & 0x01) != 0) break;
        }
        data = message.ToArray();
        return true;
    }

    bool ReadExactly(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = _stream.Read(buffer, read, buffer.Length - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    void Flush()
    {
        byte[] data = _out.ToArray();
        _out = new MemoryStream();
        int offset = 0;
        byte packetId = 1;
        do
        {
            int length = Math.Min(_packetSize - 8, data.Length - offset);
            bool last = offset + length >= data.Length;
            byte[] header = { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 };
            _stream.Write(header);
            _stream.Write(data, offset, length);
            offset += length;
        } while (offset < data.Length);
    }

    void PreLogin()
    {
        // VERSION, ENCRYPTION = NOT_SUP (so the client skips TLS), INSTOPT, THREADID, MARS, terminator
        byte[][] options = { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            _out.Write(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
            offset += options[i].Length;
        }
        _out.WriteByte(0xFF);
        foreach (var option in options) _out.Write(option);
    }

    void Login(byte[] data)
    {
        // The user name and password in the login record are never read, so any credentials log in
        // in this stub, unlike SQL Server, which rejects a wrong login.
        _packetSize = Math.Clamp(BitConverter.ToInt32(data, 8), 512, 32767);
        string database = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), BitConverter.ToUInt16(data, 70) * 2);
        _loginDatabase = database.Length > 0 ? database : "master";
        UseDatabase(_loginDatabase);
        EnvChange(7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });
        EnvChange(4, BVarChar(_packetSize.ToString()), BVarChar(_packetSize.ToString()));
        var ack = new MemoryStream();
        ack.WriteByte(1);
        ack.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });   // TDS 7.4
        ack.Write(BVarChar("SQL Server stand-in"));
        ack.Write(new byte[] { 16, 0, 0, 0 });
        Token(0xAD, ack.ToArray());
        Done(0xFD, 0, 0, 0);
    }

    /// <summary>Opens the SQLite file of a database name on this client connection, dropping its #temp tables.</summary>
    void UseDatabase(string name)
    {
        _db?.Dispose();
        // Opening a SQLite file creates it when it does not exist, so logging in to or using an
        // unknown database name gives a new empty database here, where SQL Server refuses with a
        // cannot-open-database error.
        _db = Open(FileOf(name));
        EnvChange(1, BVarChar(name), BVarChar(_database));
        _database = name;
    }

    string FileOf(string database) =>
        Attached.TryGetValue(database, out string file) ? file : Path.Combine(_dataDir, database + ".sqlite");

    static SqliteConnection Open(string file)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    #endregion

    #region requests

    void Batch(byte[] data)
    {
        int headers = BitConverter.ToInt32(data, 0);
        string sql = Encoding.Unicode.GetString(data, headers, data.Length - headers);
        Execute(sql, new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase), false);
    }

    void Rpc(byte[] data)
    {
        int pos = BitConverter.ToInt32(data, 0);
        int nameLength = BitConverter.ToUInt16(data, pos);
        pos += 2;
        string procedure;
        if (nameLength == 0xFFFF)
        {
            procedure = BitConverter.ToUInt16(data, pos) == 10 ? "sp_executesql" : "procedure " + BitConverter.ToUInt16(data, pos);
            pos += 2;
        }
        else
        {
            procedure = Encoding.Unicode.GetString(data, pos, nameLength * 2);
            pos += nameLength * 2;
        }
        pos += 2;   // option flags
        var values = new List<object>();
        var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        while (pos < data.Length && data[pos] != 0xFF && data[pos] != 0x80)
        {
            string name = Encoding.Unicode.GetString(data, pos + 1, data[pos] * 2);
            pos += 1 + data[pos] * 2 + 1;   // name, status flags
            object value = ReadValue(data, ref pos, ReadTypeInfo(data, ref pos));
            values.Add(value);
            if (name.Length > 0) parameters[name.TrimStart('@')] = value;
        }
        procedure = procedure.Split('.').Last().ToLowerInvariant();
        try
        {
            switch (procedure)
            {
                case "sp_executesql":
                    Execute((string)values[0], parameters, true);
                    return;
                case "sp_attach_db":
                    // Attaching only records the name and file path in memory, shared by all
                    // connections of this process, and checks neither. SQL Server opens the files
                    // and keeps the database across restarts; here the mapping is lost when the
                    // process exits.
                    Attached[(string)parameters["dbname"]] = (string)parameters["filename1"];
                    break;
                case "sp_detach_db":
                    // Detaching only forgets the mapping; the file and any connection already
                    // using it are left as they are.
                    Attached.TryRemove((string)parameters["dbname"], out _);
                    break;
                default:
                    throw new InvalidOperationException($"Could not find stored procedure '{procedure}'.");
            }
            ReturnStatus();
            Done(0xFE, 0, 0, 0);
        }
        catch (Exception e)
        {
            Error(e.Message);
            Done(0xFE, 0x02, 0, 0);
        }
    }

    /// <summary>Rows that SqlBulkCopy sends after its "insert bulk" statement: COLMETADATA, ROW tokens, DONE.</summary>
    void BulkLoad(byte[] data)
    {
        int pos = 1;
        int count = BitConverter.ToUInt16(data, pos);
        pos += 2;
        var columns = new List<Column>();
        for (int i = 0; i < count; i++)
        {
            pos += 6;   // user type, flags
            var column = ReadTypeInfo(data, ref pos);
            column.Name = Encoding.Unicode.GetString(data, pos + 1, data[pos] * 2);
            pos += 1 + data[pos] * 2;
            columns.Add(column);
        }
        int rows = 0;
        try
        {
            using var transaction = _db.BeginTransaction();
            using var insert = _db.CreateCommand();
            insert.CommandText = $"insert into {_bulkTable} ({string.Join(",", _bulkColumns)}) values ({string.Join(",", columns.Select((c, i) => "@p" + i))})";
            while (data[pos] == 0xD1)
            {
                pos++;
                insert.Parameters.Clear();
                for (int i = 0; i < columns.Count; i++)
                {
                    insert.Parameters.AddWithValue("@p" + i, ReadValue(data, ref pos, columns[i]) ?? DBNull.Value);
                }
                insert.ExecuteNonQuery();
                rows++;
            }
            transaction.Commit();
            Done(0xFD, 0x10, 0, rows);
        }
        catch (Exception e)
        {
            Error(e.Message);
            Done(0xFD, 0x02, 0, 0);
        }
    }

    /// <summary>Runs each statement of a text on SQLite and answers with its results, as a batch or as sp_executesql.</summary>
    void Execute(string sql, Dictionary<string, object> parameters, bool rpc)
    {
        byte done = rpc ? (byte)0xFF : (byte)0xFD;
        var statements = Split(sql);
        try
        {
            for (int i = 0; i < statements.Count; i++)
            {
                bool more = rpc || i < statements.Count - 1;
                Statement(statements[i], parameters, done, more ? (ushort)0x01 : (ushort)0);
            }
            if (statements.Count == 0 && !rpc) Done(0xFD, 0, 0, 0);
            if (rpc)
            {
                ReturnStatus();
                Done(0xFE, 0, 0, 0);
            }
        }
        catch (Exception e)
        {
            Error(e.Message);
            Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
        }
    }

    void Statement(string sql, Dictionary<string, object> parameters, byte done, ushort more)
    {
        Match m;
        if ((m = Regex.Match(sql, @"^use\s+\[?(\w+)\]?$", RegexOptions.IgnoreCase)).Success)
        {
            UseDatabase(m.Groups[1].Value);
            Done(done, more, 0, 0);
        }
        else if (Regex.IsMatch(sql, @"^select\s+@@trancount$", RegexOptions.IgnoreCase))
        {
            // @@TRANCOUNT is always 0 in this stub, even inside a transaction, unlike SQL Server,
            // which counts open transactions.
            Query("select 0", parameters, done, more);
        }
        else if ((m = Regex.Match(sql, @"^set\s+fmtonly\s+on\s+select\s+\*\s+from\s+(.+?)\s+set\s+fmtonly\s+off\s+exec\s+\S*sp_tablecollations_100\b", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
        {
            // SqlBulkCopy: the destination's columns with no rows, then one collation row per column
            string table = m.Groups[1].Value;
            Query($"select * from {table} limit 0", parameters, done, 0x01, IdentityOf(Unquote(table)));
            Query($"select cid + 1 as colid, name, null as tds_collation, null as collation from pragma_table_info('{Unquote(table).Replace("'", "''")}') order by cid", parameters, done, more);
        }
        else if ((m = Regex.Match(sql, @"^insert\s+bulk\s+(\S+)\s*\((.*)\)", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
        {
            _bulkTable = m.Groups[1].Value;
            _bulkColumns = Regex.Matches(m.Groups[2].Value, @"\[((?:[^\]]|\]\])+)\]\s+\w+").Select(c => "[" + c.Groups[1].Value + "]").ToList();
            Done(done, more, 0, 0);
        }
        else if ((m = Regex.Match(sql, @"^select\s+top\s+0\s+\*\s+into\s+(\S+)\s+from\s+(\S+)$", RegexOptions.IgnoreCase)).Success)
        {
            // an empty copy of the source's columns; a #name is a temp table of this connection
            // (the identity column stays one, as SELECT INTO keeps it)
            string target = m.Groups[1].Value, source = Unquote(m.Groups[2].Value), identity = IdentityOf(source);
            var columns = TableInfo(source).Select(c => c.Name == identity ? $"[{c.Name}] integer primary key autoincrement" : $"[{c.Name}] {c.Type}");
            string temp = Unquote(target).StartsWith('#') ? "temp " : "";
            NonQuery($"create {temp}table {target} ({string.Join(", ", columns)})", parameters, done, more);
        }
        else if ((m = Regex.Match(sql, @"^alter\s+table\s+(\S+)\s+add\s+constraint\s+(\S+)\s+primary\s+key\s*(\(.*\))$", RegexOptions.IgnoreCase)).Success)
        {
            NonQuery($"create unique index {m.Groups[2].Value} on {m.Groups[1].Value} {m.Groups[3].Value}", parameters, done, more);
        }
        else if ((m = Regex.Match(sql, @"^set\s+identity_insert\s+(\S+)\s+(on|off)$", RegexOptions.IgnoreCase)).Success)
        {
            string table = Unquote(m.Groups[1].Value);
            if (m.Groups[2].Value.Equals("on", StringComparison.OrdinalIgnoreCase)) _identityInsert.Add(table); else _identityInsert.Remove(table);
            Done(done, more, 0, 0);
        }
        else if ((m = Regex.Match(sql, @"^backup\s+database\s+@(\w+)\s+to\s+disk\s*=\s*@(\w+)$", RegexOptions.IgnoreCase)).Success)
        {
            // BACKUP copies the SQLite file into another SQLite file at the given path rather than
            // writing a SQL Server backup set. So RESTORE below can read only files made this way,
            // and it copies them back over the database's file.
            using (var source = Open(FileOf((string)parameters[m.Groups[1].Value])))
            using (var target = Open((string)parameters[m.Groups[2].Value]))
                source.BackupDatabase(target);
            Done(done, more, 0, 0);
        }
        else if ((m = Regex.Match(sql, @"^restore\s+database\s+@(\w+)\s+from\s+disk\s*=\s*@(\w+)\s+with\s+replace$", RegexOptions.IgnoreCase)).Success)
        {
            using (var source = Open((string)parameters[m.Groups[2].Value]))
            using (var target = Open(FileOf((string)parameters[m.Groups[1].Value])))
                source.BackupDatabase(target);
            Done(done, more, 0, 0);
        }
        else if ((m = Regex.Match(sql, @"^exec\s+sys\.sp_pkeys\s+@table_name\s*=\s*@(\w+)$", RegexOptions.IgnoreCase)).Success)
        {
            Query("select name as column_name from pragma_table_info(@t) where pk > 0 order by pk",
                new Dictionary<string, object> { ["t"] = parameters[m.Groups[1].Value] }, done, more);
        }
        else if (Regex.IsMatch(sql, @"from\s+sysobjects\s+where\s+xtype\s*=\s*'U'", RegexOptions.IgnoreCase))
        {
            // The table list comes from SQLite's own schema, so it includes every table in the
            // file, not only those created as user tables in SQL Server's sense.
            Query("select name as 表名 from sqlite_master where type = 'table' and name not like 'sqlite%' order by name", parameters, done, more);
        }
        else if (sql.Contains("COLUMNPROPERTY", StringComparison.OrdinalIgnoreCase) && sql.Contains("syscolumns", StringComparison.OrdinalIgnoreCase))
        {
            TableDetails((string)parameters["tableName"], done, more);
        }
        else
        {
            // an explicit value for an identity column needs IDENTITY_INSERT on
            if ((m = Regex.Match(sql, @"^insert\s+into\s+(\S+?)\s*\(([^)]*)\)", RegexOptions.IgnoreCase)).Success && !_identityInsert.Contains(Unquote(m.Groups[1].Value))
                && IdentityOf(Unquote(m.Groups[1].Value)) is string identity && m.Groups[2].Value.Split(',').Any(c => Unquote(c).Equals(identity, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"Cannot insert explicit value for identity column in table '{Unquote(m.Groups[1].Value)}' when IDENTITY_INSERT is set to OFF.");
            sql = Translate(sql);
            if (Regex.IsMatch(sql, @"^(select|pragma|with|values)\b", RegexOptions.IgnoreCase)) Query(sql, parameters, done, more);
            else NonQuery(sql, parameters, done, more);
        }
    }

    /// <summary>The T-SQL forms that SQLite lacks, in SQLite's words.</summary>
    static string Translate(string sql)
    {
        // The seed and increment of IDENTITY(seed, increment) are dropped, and SQLite's
        // autoincrement starts at 1 in an empty table and steps by 1, unlike SQL Server, which
        // honours both numbers; identity(100,5) still yields 1, 2, 3 here.
        sql = Regex.Replace(sql, @"\bint\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+not\s+null)?(\s+primary\s+key)?", "integer primary key autoincrement", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"^delete\s+(?!from\b)", "delete from ", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"^truncate\s+table\s+", "delete from ", RegexOptions.IgnoreCase);
        sql = Regex.Replace(sql, @"^if\s+object_id\s*\(\s*@\w+\s*\)\s+is\s+not\s+null\s+drop\s+table\s+", "drop table if exists ", RegexOptions.IgnoreCase);
        return Regex.Replace(sql, @"\boffset\s+(\d+)\s+rows\s+fetch\s+next\s+(\d+)\s+rows\s+only\b", "limit $2 offset $1", RegexOptions.IgnoreCase);
    }

    #endregion

    #region SQLite work

    SqliteCommand Command(string sql, Dictionary<string, object> parameters)
    {
        var command = _db.CreateCommand();
        command.CommandText = sql;
        foreach (Match m in Regex.Matches(sql, @"@(\w+)"))
        {
            if (parameters.TryGetValue(m.Groups[1].Value, out object value) && !command.Parameters.Contains("@" + m.Groups[1].Value))
                command.Parameters.AddWithValue("@" + m.Groups[1].Value, value ?? DBNull.Value);
        }
        return command;
    }

    void NonQuery(string sql, Dictionary<string, object> parameters, byte done, ushort more)
    {
        using var command = Command(sql, parameters);
        int count = command.ExecuteNonQuery();
        bool counted = Regex.IsMatch(sql, @"^(insert|update|delete)\b", RegexOptions.IgnoreCase);
        Done(done, (ushort)(more | (counted ? 0x10 : 0)), 0, counted ? count : 0);
    }

    void Query(string sql, Dictionary<string, object> parameters, byte done, ushort more, string identity = null)
    {
        using var command = Command(sql, parameters);
        using var reader = command.ExecuteReader();
        var names = new string[reader.FieldCount];
        var declared = new string[reader.FieldCount];
        for (int i = 0; i < names.Length; i++)
        {
            names[i] = reader.GetName(i);
            try { declared[i] = reader.GetDataTypeName(i); } catch (InvalidOperationException) { declared[i] = ""; }
        }
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[names.Length];
            reader.GetValues(row);
            rows.Add(row);
        }
        Result(names, declared, rows, done, more, identity);
    }

    record ColumnInfo(string Name, string Type, bool NotNull, string Default, int Key);

    List<ColumnInfo> TableInfo(string table)
    {
        using var command = Command("select name, type, \"notnull\", dflt_value, pk from pragma_table_info(@t) order by cid",
            new Dictionary<string, object> { ["t"] = table });
        using var reader = command.ExecuteReader();
        var columns = new List<ColumnInfo>();
        while (reader.Read())
            columns.Add(new ColumnInfo(reader.GetString(0), reader.GetString(1), reader.GetInt64(2) != 0, reader.IsDBNull(3) ? "" : reader.GetString(3), reader.GetInt32(4)));
        return columns;
    }

    /// <summary>GetTableDetails' 12 columns, one row a column in column order, from SQLite's schema.</summary>
    void TableDetails(string table, byte done, ushort more)
    {
        string identityColumn = IdentityOf(table);
        var rows = new List<object[]>();
        foreach (var c in TableInfo(table))
        {
            bool identity = c.Name == identityColumn;
            var type = Regex.Match(c.Type, @"^\s*(\w+)\s*(?:\(\s*(\w+)\s*(?:,\s*(\d+)\s*)?\))?");
            string size = type.Groups[2].Value;
            rows.Add(new object[]
            {
                rows.Count == 0 ? table : "", "", (long)rows.Count + 1, c.Name, identity ? "√" : "", c.Key > 0 ? "√" : "",
                identity ? "int" : type.Groups[1].Value.ToLowerInvariant(),
                size.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1L : size.Length > 0 ? long.Parse(size) : 0L,
                type.Groups[3].Value.Length > 0 ? long.Parse(type.Groups[3].Value) : 0L,
                c.NotNull || c.Key > 0 ? "" : "√", c.Default, ""
            });
        }
        string[] names = { "表名", "表说明", "字段序号", "字段名", "标识", "主键", "类型", "长度", "小数位数", "允许空", "默认值", "字段说明" };
        Result(names, names.Select(n => "").ToArray(), rows, done, more);
    }

    /// <summary>A table's identity column (its autoincrement integer key, as CREATE TABLE's translation makes it), or null.</summary>
    string IdentityOf(string table)
    {
        using var command = Command("select sql from sqlite_master where name = @t union all select sql from sqlite_temp_master where name = @t", new Dictionary<string, object> { ["t"] = table });
        if (!(command.ExecuteScalar() as string ?? "").Contains("autoincrement", StringComparison.OrdinalIgnoreCase)) return null;
        return TableInfo(table).FirstOrDefault(c => c.Key == 1 && c.Type.Equals("integer", StringComparison.OrdinalIgnoreCase))?.Name;
    }

    static string Unquote(string name) => name.Trim().TrimStart('[').TrimEnd(']').Replace("]]", "]");

    /// <summary>Splits a text into statements at ';' outside quotes and brackets.</summary>
    static List<string> Split(string sql)
    {
        var statements = new List<string>();
        var current = new StringBuilder();
        char quote = '\0';
        foreach (char c in sql)
        {
            if (quote != '\0') { if (c == quote) quote = '\0'; }
            else if (c == '\'' || c == '"') quote = c;
            else if (c == '[') quote = ']';
            else if (c == ';') { statements.Add(current.ToString()); current.Clear(); continue; }
            current.Append(c);
        }
        statements.Add(current.ToString());
        return statements.Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
    }

    #endregion

    #region TDS tokens

    /// <summary>COLMETADATA, ROW tokens and DONE of one result set, each column typed from its declared type and values.</summary>
    void Result(string[] names, string[] declared, List<object[]> rows, byte done, ushort more, string identity = null)
    {
        var columns = new Column[names.Length];
        for (int i = 0; i < names.Length; i++)
        {
            columns[i] = TypeOf(declared[i], rows.Select(r => r[i]).Where(v => v != null && v != DBNull.Value).ToList());
            columns[i].Name = names[i];
        }
        var meta = new BinaryWriter(_out);
        meta.Write((byte)0x81);
        meta.Write((ushort)columns.Length);
        foreach (var c in columns)
        {
            meta.Write(0);                 // user type
            meta.Write((ushort)(c.Name == identity ? 0x0019 : 0x0009));    // nullable, updateable unknown, identity
            meta.Write(c.Type);
            if (c.Type == 0xE7) meta.Write((ushort)c.Size); else meta.Write((byte)c.Size);
            if (c.Type == 0xE7) meta.Write(Collation);
            meta.Write(BVarChar(c.Name));
        }
        foreach (var row in rows)
        {
            meta.Write((byte)0xD1);
            for (int i = 0; i < columns.Length; i++) WriteValue(meta, columns[i], row[i]);
        }
        Done(done, (ushort)(more | 0x10), Select, rows.Count);
    }

    static Column TypeOf(string declared, List<object> values)
    {
        string d = (declared ?? "").ToUpperInvariant();
        var column = d.Contains("BIGINT") ? new Column { Type = 0x26, Size = 8 }
            : d.Contains("INT") ? new Column { Type = 0x26, Size = values.All(v => v is long l && l >= int.MinValue && l <= int.MaxValue) ? 4 : 8 }
            : d.Contains("BIT") ? new Column { Type = 0x68, Size = 1 }
            : d.Contains("CHAR") || d.Contains("TEXT") || d.Contains("CLOB") ? new Column { Type = 0xE7 }
            : Regex.IsMatch(d, "REAL|FLOA|DOUB|DEC|NUM|MONEY") ? new Column { Type = 0x6D, Size = 8 }
            : d.Contains("DATE") ? new Column { Type = 0x6F, Size = 8 }
            : values.Count > 0 && values[0] is long ? new Column { Type = 0x26, Size = values.All(v => v is long l && l >= int.MinValue && l <= int.MaxValue) ? 4 : 8 }
            : values.Count > 0 && values[0] is double ? new Column { Type = 0x6D, Size = 8 }
            : new Column { Type = 0xE7 };
        try
        {
            foreach (var v in values) Convert(column, v);
        }
        catch (Exception)
        {
            column = new Column { Type = 0xE7 };
        }
        if (column.Type == 0xE7) column.Size = values.Any(v => v.ToString().Length > 4000) ? 0xFFFF : 8000;
        return column;
    }

    static object Convert(Column c, object v) => c.Type switch
    {
        0x26 when c.Size == 4 => System.Convert.ToInt32(v),
        0x26 => System.Convert.ToInt64(v),
        0x68 => System.Convert.ToInt64(v) != 0,
        0x6D => System.Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture),
        0x6F => v is string s ? DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture) : throw new FormatException(),
        _ => System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture),
    };

    static void WriteValue(BinaryWriter w, Column c, object value)
    {
        bool isNull = value == null || value == DBNull.Value;
        switch (c.Type)
        {
            case 0x26 or 0x68 or 0x6D or 0x6F:
                w.Write((byte)(isNull ? 0 : c.Size));
                if (isNull) return;
                object v = Convert(c, value);
                if (v is int i) w.Write(i);
                else if (v is long l) w.Write(l);
                else if (v is bool b) w.Write(b);
                else if (v is double d) w.Write(d);
                else if (v is DateTime t)
                {
                    w.Write((t.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((uint)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3));
                }
                return;
            default:
                byte[] bytes = isNull ? null : Encoding.Unicode.GetBytes((string)Convert(c, value));
                if (c.Size != 0xFFFF)
                {
                    w.Write(isNull ? (ushort)0xFFFF : (ushort)bytes.Length);
                    if (!isNull) w.Write(bytes);
                    return;
                }
                w.Write(isNull ? ulong.MaxValue : (ulong)bytes.Length);   // PLP: total, one chunk, terminator
                if (isNull) return;
                if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                w.Write(0);
                return;
        }
    }

    /// <summary>TYPE_INFO of an RPC parameter or a bulk-load column.</summary>
    static Column ReadTypeInfo(byte[] data, ref int pos)
    {
        var c = new Column { Type = data[pos++] };
        switch (c.Type)
        {
            case 0x6A or 0x6C:                                  // decimal, numeric
                c.Size = data[pos]; c.Scale = data[pos + 2]; pos += 3; break;
            case 0x63:                                          // ntext (a statement over 4000 characters)
                c.Size = -1; pos += 4 + 5; break;
            case 0xE7 or 0xEF:                                  // nvarchar, nchar
                c.Size = BitConverter.ToUInt16(data, pos); pos += 2 + 5; break;
            default:                                            // one-byte length: intn, bitn, fltn, datetimn
                c.Size = data[pos++]; break;
        }
        return c;
    }

    /// <summary>A value in the TDS form of its TYPE_INFO, as SQLite will store it.</summary>
    static object ReadValue(byte[] data, ref int pos, Column c)
    {
        int length;
        switch (c.Type)
        {
            case 0x63:
                length = BitConverter.ToInt32(data, pos); pos += 4;
                if (length == -1) return null;
                break;
            case 0xE7 or 0xEF when c.Size == 0xFFFF:
                return Plp(data, ref pos);
            case 0xE7 or 0xEF:
                length = BitConverter.ToUInt16(data, pos); pos += 2;
                if (length == 0xFFFF) return null;
                break;
            default:
                length = data[pos++];
                if (length == 0) return null;
                break;
        }
        var span = new ReadOnlySpan<byte>(data, pos, length);
        pos += length;
        switch (c.Type)
        {
            case 0x63 or 0xE7 or 0xEF: return Encoding.Unicode.GetString(span);
            case 0x6A or 0x6C:
                // Decimal and numeric parameters become double here, so digits beyond double
                // precision are lost, unlike SQL Server, which keeps the exact value at the
                // declared scale.
                var magnitude = new BigInteger(span.Slice(1), isUnsigned: true);
                double number = (double)magnitude / Math.Pow(10, c.Scale);
                return span[0] == 1 ? number : -number;
            case 0x6D: return length == 4 ? BitConverter.ToSingle(span) : BitConverter.ToDouble(span);
            case 0x6F:
                if (length == 4) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(span)).AddMinutes(BitConverter.ToUInt16(span.Slice(2)));
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(span)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(span.Slice(4)) / 0.3));
            default:   // intn, bitn
                return length switch { 1 => (long)span[0], 2 => BitConverter.ToInt16(span), 4 => BitConverter.ToInt32(span), _ => BitConverter.ToInt64(span) };
        }
    }

    /// <summary>An nvarchar(max) value: total length, then chunks up to a zero-length one.</summary>
    static string Plp(byte[] data, ref int pos)
    {
        ulong total = BitConverter.ToUInt64(data, pos);
        pos += 8;
        if (total == ulong.MaxValue) return null;
        var bytes = new MemoryStream();
        int chunk;
        while ((chunk = BitConverter.ToInt32(data, pos)) != 0)
        {
            bytes.Write(data, pos + 4, chunk);
            pos += 4 + chunk;
        }
        pos += 4;
        return Encoding.Unicode.GetString(bytes.ToArray());
    }

    void Token(byte token, byte[] body)
    {
        _out.WriteByte(token);
        _out.Write(BitConverter.GetBytes((ushort)body.Length));
        _out.Write(body);
    }

    /// <summary>ENVCHANGE; both values come with their length prefix.</summary>
    void EnvChange(byte type, byte[] newValue, byte[] oldValue) => Token(0xE3, new[] { type }.Concat(newValue).Concat(oldValue).ToArray());

    void Done(byte token, ushort status, int command, long count)
    {
        _out.WriteByte(token);
        _out.Write(BitConverter.GetBytes(status));
        _out.Write(BitConverter.GetBytes((ushort)command));
        _out.Write(BitConverter.GetBytes(count));
    }

    void ReturnStatus()
    {
        _out.WriteByte(0x79);
        _out.Write(BitConverter.GetBytes(0));
    }

    void Error(string message)
    {
        var body = new BinaryWriter(new MemoryStream());
        // Every error carries number 50000 whatever went wrong, unlike SQL Server, which sends the
        // number of the actual error, so a caller testing SqlException.Number sees only this one
        // value.
        body.Write(50000);
        body.Write((byte)1);     // state
        body.Write((byte)16);    // class: an error the caller sees as SqlException
        body.Write((ushort)message.Length);
        body.Write(Encoding.Unicode.GetBytes(message));
        body.Write(BVarChar("stand-in"));
        body.Write(BVarChar(""));
        body.Write(1);
        Token(0xAA, ((MemoryStream)body.BaseStream).ToArray());
    }

    static byte[] BVarChar(string text) => new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();

    #endregion
}
