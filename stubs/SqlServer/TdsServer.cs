// Stand-in for SQL Server (not SQL Server): speaks the part of the TDS protocol that MQTTBridge's
// SqlClient calls use (PRELOGIN without encryption, LOGIN7, SQL batches, sp_executesql RPCs,
// transaction manager requests, attention and bulk load) and hands the SQL, turned from T-SQL into
// SQLite's dialect, to SQLite, which does the storing and querying.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

public sealed class TdsServer : IDisposable
{
    internal const string DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff";
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private readonly TcpListener _listener;
    private readonly SqliteConnection _db;
    // One SQLite connection serves every session; a session holds this lock for a request, or from
    // the begin of a transaction to its end.
    private readonly SemaphoreSlim _dbLock = new(1, 1);
    private readonly List<TcpClient> _clients = new();
    private readonly TextWriter? _log;

    public TdsServer(int port, string? dataSource, TextWriter? log = null)
    {
        // Binds to loopback only, unlike SQL Server, which can listen on every interface.
        _listener = new TcpListener(IPAddress.Loopback, port);
        _db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dataSource ?? ":memory:" }.ToString());
        _db.Open();
        using var pragma = new SqliteCommand("PRAGMA foreign_keys = ON", _db);
        pragma.ExecuteNonQuery();
        _log = log;
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; }
            lock (_clients) _clients.Add(client);
            _ = new Session(this, client).RunAsync();
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        lock (_clients) foreach (var client in _clients) client.Dispose();
        _dbLock.Wait(TimeSpan.FromSeconds(5));
        _db.Dispose();
    }

    private enum Kind { Guid, Bit, Int1, Int4, Int8, Float8, DateTime2, NVarChar, VarBinary }

    /// <summary>
    /// A column type; MaxLength is in bytes, -1 for (MAX); Scale is the DATETIME2 scale.
    /// </summary>
    private sealed record Column(string Name, Kind Kind, int MaxLength = -1, byte Scale = 7, bool Nullable = true, byte TdsType = 0);

    private sealed class Session
    {
        private readonly TdsServer _server;
        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private int _packetSize = 4096;
        private bool _inTransaction;
        private long _transactionId;
        private string? _bulkTable;

        public Session(TdsServer server, TcpClient client)
        {
            _server = server;
            _client = client;
            _stream = client.GetStream();
        }

        public async Task RunAsync()
        {
            try
            {
                while (true)
                {
                    var (type, status, payload) = await ReadMessageAsync();
                    var w = new TokenWriter();
                    // An attention message only gets an acknowledging DONE; since each request is
                    // answered before the next is read, nothing is stopped, whereas SQL Server
                    // cancels the running batch.
                    if (type is 0x12) WritePrelogin(w);
                    else if (type is 0x10) Login(payload, w);
                    else if (type is 0x06) w.Done(0x0020, 0);
                    else
                    {
                        var held = _inTransaction;
                        // Requests of all sessions run one at a time on the single SQLite
                        // connection, and an open transaction holds every other session back until
                        // it ends; SQL Server runs sessions side by side and locks only what a
                        // transaction touches.
                        if (!held) await _server._dbLock.WaitAsync();
                        try
                        {
                            // A pooled connection that is reused asks for a reset; an open
                            // transaction of its earlier user is rolled back.
                            if ((status & 0x08) != 0 && _inTransaction) EndTransaction("ROLLBACK", 10, null);
                            Handle(type, payload, w);
                        }
                        finally
                        {
                            if (!_inTransaction) _server._dbLock.Release();
                        }
                    }
                    await SendAsync(w.ToArray());
                }
            }
            catch (Exception)
            {
                // The client went away.
            }
            finally
            {
                if (_inTransaction)
                {
                    try { Run("ROLLBACK"); } catch { }
                    _inTransaction = false;
                    _server._dbLock.Release();
                }
                _client.Dispose();
            }
        }

        private void Handle(byte type, byte[] payload, TokenWriter w)
        {
            var r = new TdsReader(payload);
            try
            {
                switch (type)
                {
                    case 0x01:
                        r.SkipAllHeaders();
                        Execute(r.Ucs2(r.Remaining / 2), new(), w, false);
                        break;
                    case 0x03:
                        Rpc(r, w);
                        break;
                    case 0x0E:
                        r.SkipAllHeaders();
                        TransactionRequest(r, w);
                        break;
                    case 0x07:
                        BulkLoad(r, w);
                        break;
                    default:
                        throw new NotSupportedException($"TDS packet type {type} is not supported by the stand-in");
                }
            }
            catch (Exception ex)
            {
                _server._log?.WriteLine($"error: {ex.Message}");
                // Every failure, SQLite's included, goes out as error 50000, severity 16, state 1,
                // with the message text; SQL Server sends the real error number, so a SqlException
                // from a failed statement carries 50000 here.
                w.Error(ex.Message);
                w.Done(0x0002, 0);
            }
        }

        private void WritePrelogin(TokenWriter w)
        {
            // VERSION, ENCRYPTION (2: not supported), INSTOPT, THREADID, MARS, then the data.
            byte[][] data = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            var offset = data.Length * 5 + 1;
            for (var i = 0; i < data.Length; i++)
            {
                w.Byte((byte)i);
                w.UInt16BE((ushort)offset);
                w.UInt16BE((ushort)data[i].Length);
                offset += data[i].Length;
            }
            w.Byte(0xFF);
            foreach (var d in data) w.Bytes(d);
        }

        private void Login(byte[] payload, TokenWriter w)
        {
            // The login's user name and password are never read, so any credentials are accepted;
            // SQL Server checks them.
            _packetSize = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(8)), 512, 32767);
            var dbOffset = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(68));
            var dbLength = BinaryPrimitives.ReadUInt16LittleEndian(payload.AsSpan(70));
            // The database name is echoed back but neither checked nor used: every name reaches
            // the same SQLite store, while SQL Server rejects a database that does not exist.
            var database = dbLength > 0 ? Encoding.Unicode.GetString(payload, dbOffset, dbLength * 2) : "master";

            w.EnvChange(1, database, "master");
            w.EnvChangeBytes(7, Collation, Array.Empty<byte>());
            w.EnvChange(4, _packetSize.ToString(CultureInfo.InvariantCulture), _packetSize.ToString(CultureInfo.InvariantCulture));
            var name = "SQL Server stand-in";
            w.Byte(0xAD);
            w.UInt16((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
            w.Byte(1);
            w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.BVarChar(name);
            w.Bytes(new byte[] { 16, 0, 0x07, 0xD0 });
            w.Done(0, 0);
        }

        private void Rpc(TdsReader r, TokenWriter w)
        {
            r.SkipAllHeaders();
            var nameLength = r.UInt16();
            var procedure = nameLength == 0xFFFF ? r.UInt16().ToString(CultureInfo.InvariantCulture) : r.Ucs2(nameLength);
            r.UInt16();
            // Only sp_executesql, by name or by procedure id 10, is run; SQL Server runs any
            // procedure.
            if (procedure is not ("10" or "sp_executesql"))
                throw new NotSupportedException($"RPC {procedure} is not supported by the stand-in");

            var values = new List<(string Name, object? Value)>();
            while (r.Remaining > 0)
            {
                var name = r.BVarChar();
                r.Byte();
                var column = r.TypeInfo(name);
                values.Add((name, r.Value(column)));
            }
            // Parameter status bytes, output flags included, are skipped and the declaration
            // string is dropped, so no output values come back and parameter types follow the
            // values sent.
            var parameters = values.Skip(2).ToDictionary(v => v.Name, v => v.Value);
            Execute((string)values[0].Value!, parameters, w, true);
        }

        private void TransactionRequest(TdsReader r, TokenWriter w)
        {
            // Only the request type is read: the isolation level and transaction name of a begin
            // request are ignored, and save points are refused, while SQL Server honours both.
            switch (r.UInt16())
            {
                case 5:
                    Run("BEGIN");
                    _inTransaction = true;
                    var descriptor = BitConverter.GetBytes(++_transactionId);
                    w.EnvChangeBytes(8, descriptor, Array.Empty<byte>());
                    break;
                case 7:
                    EndTransaction("COMMIT", 9, w);
                    break;
                case 8:
                    EndTransaction("ROLLBACK", 10, w);
                    break;
                default:
                    throw new NotSupportedException("Transaction request is not supported by the stand-in");
            }
            w.Done(0, 0);
        }

        private void EndTransaction(string sql, byte envChange, TokenWriter? w)
        {
            if (_inTransaction) Run(sql);
            _inTransaction = false;
            w?.EnvChangeBytes(envChange, Array.Empty<byte>(), BitConverter.GetBytes(_transactionId));
        }

        private void BulkLoad(TdsReader r, TokenWriter w)
        {
            if (r.Byte() != 0x81) throw new InvalidDataException("Bulk load without COLMETADATA");
            var columns = new List<Column>();
            var count = r.UInt16();
            for (var i = 0; i < count; i++)
            {
                r.Bytes(6);
                var column = r.TypeInfo(string.Empty);
                columns.Add(column with { Name = r.BVarChar() });
            }

            using var insert = new SqliteCommand(
                $"INSERT INTO [{_bulkTable}] ({string.Join(", ", columns.Select(c => $"[{c.Name}]"))}) VALUES ({string.Join(", ", columns.Select((_, i) => $"@p{i}"))})",
                _server._db);
            long rows = 0;
            while (r.Remaining > 0)
            {
                var token = r.Byte();
                if (token != 0xD1) break;
                insert.Parameters.Clear();
                for (var i = 0; i < columns.Count; i++)
                    insert.Parameters.AddWithValue($"@p{i}", ToSqlite(r.Value(columns[i])));
                insert.ExecuteNonQuery();
                rows++;
            }
            w.Done(0x0010, rows);
        }

        private void Run(string sql)
        {
            using var command = new SqliteCommand(sql, _server._db);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs one batch: the bulk copy's metadata batch and its insert bulk statement are
        /// answered here, the rest is turned into SQLite SQL and its results written as tokens.
        /// </summary>
        private void Execute(string sql, Dictionary<string, object?> parameters, TokenWriter w, bool rpc)
        {
            _server._log?.WriteLine($"sql: {sql.Trim()}");
            var fmtOnly = Regex.Match(sql, @"SET\s+FMTONLY\s+ON\s+select\s+\*\s+from\s+(.+?)\s+SET\s+FMTONLY\s+OFF", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (fmtOnly.Success)
            {
                WriteBulkMetadata(TableName(fmtOnly.Groups[1].Value), w);
                return;
            }
            var insertBulk = Regex.Match(sql, @"^\s*insert\s+bulk\s+(\S+)", RegexOptions.IgnoreCase);
            if (insertBulk.Success)
            {
                // Any options after the table name, such as CHECK_CONSTRAINTS, are ignored.
                _bulkTable = TableName(insertBulk.Groups[1].Value);
                w.Done(0, 0);
                return;
            }

            // SET options are deleted rather than applied, so NOCOUNT and similar settings have no
            // effect and row counts are always sent.
            sql = Regex.Replace(sql, @"\bSET\s+\w+\s+(ON|OFF)\b\s*;?", string.Empty, RegexOptions.IgnoreCase);
            // Nesting is not counted: @@trancount is only ever 0 or 1.
            sql = Regex.Replace(sql, @"@@trancount", _inTransaction ? "1" : "0", RegexOptions.IgnoreCase);
            // IF NOT EXISTS is understood only as IF NOT EXISTS (...) BEGIN ... END spanning the
            // whole batch; other T-SQL control flow reaches SQLite as it is and fails there.
            var ifNotExists = Regex.Match(sql, @"^\s*IF\s+NOT\s+EXISTS\s*\((.*?)\)\s*BEGIN(.*)END\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (ifNotExists.Success)
            {
                using var check = Command("SELECT EXISTS(" + Translate(ifNotExists.Groups[1].Value) + ")", parameters);
                sql = Convert.ToInt64(check.ExecuteScalar()) == 0 ? ifNotExists.Groups[2].Value : string.Empty;
            }
            var selectInto = Regex.Match(sql, @"SELECT\s+\*\s+INTO\s+(\S+)\s+FROM\s+(\S+)\s+WHERE\s+1\s*=\s*0", RegexOptions.IgnoreCase);
            if (selectInto.Success)
            {
                // Only names and declared types are copied, so the new table accepts null in every
                // column; SQL Server's SELECT INTO keeps the source columns' nullability.
                var columns = TableColumns(TableName(selectInto.Groups[2].Value)).Select(c => $"[{c.Name}] {c.Type}");
                sql = $"CREATE TABLE [{TableName(selectInto.Groups[1].Value)}] ({string.Join(", ", columns)})";
            }

            var done = rpc ? (byte)0xFF : (byte)0xFD;
            if (string.IsNullOrWhiteSpace(sql))
            {
                w.Done(0, 0, done);
            }
            else
            {
                using var command = Command(Translate(sql), parameters);
                using var reader = command.ExecuteReader();
                var resultSets = 0;
                do
                {
                    if (reader.FieldCount == 0) continue;
                    var rows = WriteResult(reader, w);
                    w.Done(0x0011, rows, done);
                    resultSets++;
                } while (reader.NextResult());
                if (resultSets == 0) w.Done(0x0010, Math.Max(reader.RecordsAffected, 0), done);
            }
            if (rpc)
            {
                w.Byte(0x79);
                w.Int32(0);
                w.Done(0, 0, 0xFE);
            }
            else
            {
                w.Done(0, 0);
            }
        }

        private SqliteCommand Command(string sql, Dictionary<string, object?> parameters)
        {
            var command = new SqliteCommand(sql, _server._db);
            foreach (var (name, value) in parameters)
                if (sql.Contains(name, StringComparison.OrdinalIgnoreCase))
                    command.Parameters.AddWithValue(name, ToSqlite(value));
            return command;
        }

        private static string Translate(string sql)
        {
            // Apart from these rewrites, the SQL must already be valid for SQLite.
            sql = Regex.Replace(sql, @"\[dbo\]\.|\bdbo\.", string.Empty, RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bsys\.tables\b", "(SELECT name FROM sqlite_master WHERE type = 'table')", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bNONCLUSTERED\s+", string.Empty, RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\(\s*MAX\s*\)", "(-1)", RegexOptions.IgnoreCase);
            // Generated values are 32 lower-case hex digits without hyphens, unlike the hyphenated
            // text of NEWID.
            sql = Regex.Replace(sql, @"DEFAULT\s+NEWID\(\)", "DEFAULT (lower(hex(randomblob(16))))", RegexOptions.IgnoreCase);
            // TOP is recognised only with parentheses, and LIMIT is appended at the end of the
            // whole batch, which matches SQL Server only for a single statement.
            var top = Regex.Match(sql, @"\bTOP\s*\(\s*([^)]+?)\s*\)", RegexOptions.IgnoreCase);
            if (top.Success)
                sql = sql.Remove(top.Index, top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
            return sql;
        }

        private static string TableName(string name) => Regex.Replace(name, @"\[dbo\]\.|\bdbo\.", string.Empty, RegexOptions.IgnoreCase).Trim().Trim('[', ']').Replace("]]", "]");

        private List<(string Name, string Type, bool NotNull)> TableColumns(string table)
        {
            using var command = new SqliteCommand($"SELECT name, type, \"notnull\", pk FROM pragma_table_info(@table) ORDER BY cid", _server._db);
            command.Parameters.AddWithValue("@table", table);
            using var reader = command.ExecuteReader();
            var columns = new List<(string, string, bool)>();
            while (reader.Read()) columns.Add((reader.GetString(0), reader.GetString(1), reader.GetInt64(2) != 0 || reader.GetInt64(3) != 0));
            if (columns.Count == 0) throw new InvalidOperationException($"Invalid object name '{table}'.");
            return columns;
        }

        /// <summary>
        /// The bulk copy's first batch: @@trancount, the table's columns with their declared types,
        /// and the collations of its columns.
        /// </summary>
        private void WriteBulkMetadata(string table, TokenWriter w)
        {
            w.ColMetadata(new[] { new Column(string.Empty, Kind.Int4) });
            w.Row(new[] { new Column(string.Empty, Kind.Int4) }, new object?[] { _inTransaction ? 1L : 0L });
            w.Done(0x0011, 1);

            var columns = TableColumns(table).Select(c => DeclaredColumn(c.Name, c.Type) with { Nullable = !c.NotNull }).ToArray();
            w.ColMetadata(columns);
            w.Done(0x0011, 0);

            var collations = new[]
            {
                new Column("colid", Kind.Int4), new Column("name", Kind.NVarChar),
                new Column("tds_collation_100", Kind.VarBinary), new Column("collation_name", Kind.NVarChar)
            };
            w.ColMetadata(collations);
            for (var i = 0; i < columns.Length; i++)
            {
                var text = columns[i].Kind == Kind.NVarChar;
                // All text columns report the one fixed collation, whatever the table declares.
                w.Row(collations, new object?[] { (long)i + 1, columns[i].Name, text ? Collation : null, text ? "SQL_Latin1_General_CP1_CI_AS" : null });
            }
            w.Done(0x0010, columns.Length);
        }

        private static Column DeclaredColumn(string name, string declared)
        {
            var m = Regex.Match(declared.ToUpperInvariant(), @"^\s*(\w+)\s*(?:\(\s*(-?\d+)\s*(?:,\s*\d+\s*)?\))?");
            var size = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : -1;
            return m.Groups[1].Value switch
            {
                "UNIQUEIDENTIFIER" => new Column(name, Kind.Guid),
                "BIT" => new Column(name, Kind.Bit),
                "TINYINT" => new Column(name, Kind.Int1),
                "INT" or "INTEGER" or "SMALLINT" => new Column(name, Kind.Int4),
                "BIGINT" => new Column(name, Kind.Int8),
                "FLOAT" or "REAL" or "DOUBLE" => new Column(name, Kind.Float8),
                "DATETIME2" or "DATETIME" or "DATE" => new Column(name, Kind.DateTime2, Scale: (byte)(size >= 0 ? size : 7)),
                "VARBINARY" or "BINARY" or "BLOB" or "IMAGE" => new Column(name, Kind.VarBinary, size),
                "NVARCHAR" or "NCHAR" => new Column(name, Kind.NVarChar, size < 0 ? -1 : size * 2),
                "VARCHAR" or "CHAR" => new Column(name, Kind.NVarChar, size < 0 ? -1 : size * 2),
                _ => new Column(name, Kind.NVarChar)
            };
        }

        /// <summary>
        /// Writes one result set; column types come from the declared types, else from the values
        /// (integers that fit as INT, as SQL Server gives COUNT).
        /// </summary>
        private static long WriteResult(SqliteDataReader reader, TokenWriter w)
        {
            var rows = new List<object?[]>();
            var names = new string?[reader.FieldCount];
            while (reader.Read())
            {
                var values = new object?[reader.FieldCount];
                for (var i = 0; i < values.Length; i++)
                {
                    values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    if (names[i] == null && values[i] != null) names[i] = reader.GetDataTypeName(i);
                }
                rows.Add(values);
            }
            var columns = new Column[reader.FieldCount];
            for (var i = 0; i < columns.Length; i++)
            {
                // A column that is null in every row is sent as NVARCHAR.
                var column = DeclaredColumn(reader.GetName(i), names[i] ?? "NVARCHAR");
                if (column.Kind == Kind.Int4 && rows.Any(r => r[i] is long l && (l > int.MaxValue || l < int.MinValue)))
                    column = column with { Kind = Kind.Int8 };
                if (column.Kind == Kind.NVarChar && rows.Any(r => r[i] is byte[]))
                    column = column with { Kind = Kind.VarBinary };
                // Result strings and binaries go as (MAX), whatever their declared size.
                columns[i] = column with { MaxLength = column.Kind is Kind.NVarChar or Kind.VarBinary ? -1 : column.MaxLength, Scale = 7 };
            }
            w.ColMetadata(columns);
            foreach (var row in rows) w.Row(columns, row);
            return rows.Count;
        }

        private static object ToSqlite(object? value) => value switch
        {
            null => DBNull.Value,
            DateTime d => d.ToString(DateFormat, CultureInfo.InvariantCulture),
            Guid g => g.ToString("D"),
            bool b => b ? 1L : 0L,
            _ => value
        };

        private async Task<(byte Type, byte Status, byte[] Payload)> ReadMessageAsync()
        {
            var payload = new MemoryStream();
            var header = new byte[8];
            byte type = 0, status = 0;
            var first = true;
            while (true)
            {
                await _stream.ReadExactlyAsync(header);
                if (first) { type = header[0]; status = header[1]; first = false; }
                var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
                await _stream.ReadExactlyAsync(body);
                payload.Write(body);
                if ((header[1] & 0x01) != 0) return (type, status, payload.ToArray());
            }
        }

        private async Task SendAsync(byte[] data)
        {
            var chunk = _packetSize - 8;
            byte packetId = 1;
            var offset = 0;
            do
            {
                var length = Math.Min(chunk, data.Length - offset);
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + length >= data.Length ? 0x01 : 0x00);
                BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, length);
                await _stream.WriteAsync(packet);
                offset += length;
            } while (offset < data.Length);
        }
    }

    private sealed class TdsReader
    {
        private readonly byte[] _data;
        private int _position;

        public TdsReader(byte[] data) => _data = data;

        public int Remaining => _data.Length - _position;
        public byte Byte() => _data[_position++];
        public ReadOnlySpan<byte> Bytes(int count) { var span = _data.AsSpan(_position, count); _position += count; return span; }
        public ushort UInt16() => BinaryPrimitives.ReadUInt16LittleEndian(Bytes(2));
        public uint UInt32() => BinaryPrimitives.ReadUInt32LittleEndian(Bytes(4));
        public ulong UInt64() => BinaryPrimitives.ReadUInt64LittleEndian(Bytes(8));
        public string Ucs2(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
        public string BVarChar() => Ucs2(Byte());

        public void SkipAllHeaders()
        {
            var total = (int)BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan(_position));
            _position += total;
        }

        public Column TypeInfo(string name)
        {
            var type = Byte();
            switch (type)
            {
                case 0x30: return new Column(name, Kind.Int1, TdsType: type);
                case 0x32: return new Column(name, Kind.Bit, TdsType: type);
                case 0x34: case 0x38: return new Column(name, Kind.Int4, MaxLength: type == 0x34 ? 2 : 4, TdsType: type);
                case 0x7F: return new Column(name, Kind.Int8, TdsType: type);
                case 0x3B: case 0x3E: return new Column(name, Kind.Float8, MaxLength: type == 0x3B ? 4 : 8, TdsType: type);
                case 0x3D: return new Column(name, Kind.DateTime2, MaxLength: 8, TdsType: type);
                case 0x26: case 0x68: case 0x6D: case 0x24: case 0x6F:
                    return new Column(name, Kind.Int8, Byte(), TdsType: type);
                case 0x28: return new Column(name, Kind.DateTime2, TdsType: type);
                case 0x2A: return new Column(name, Kind.DateTime2, Scale: Byte(), TdsType: type);
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                {
                    var max = UInt16();
                    Bytes(5);
                    return new Column(name, Kind.NVarChar, max == 0xFFFF ? -1 : max, TdsType: type);
                }
                case 0xA5: case 0xAD:
                {
                    var max = UInt16();
                    return new Column(name, Kind.VarBinary, max == 0xFFFF ? -1 : max, TdsType: type);
                }
                // Types such as decimal, money, time, datetimeoffset, XML and table-valued
                // parameters are refused here; SQL Server accepts them.
                default: throw new NotSupportedException($"TDS type 0x{type:X2} is not supported by the stand-in");
            }
        }

        public object? Value(Column column)
        {
            switch (column.TdsType)
            {
                case 0x30: return (long)Byte();
                case 0x32: return Byte() != 0;
                case 0x34: return (long)(short)UInt16();
                case 0x38: return (long)(int)UInt32();
                case 0x7F: return (long)UInt64();
                case 0x3B: return (double)BitConverter.UInt32BitsToSingle(UInt32());
                case 0x3E: return BitConverter.UInt64BitsToDouble(UInt64());
                case 0x3D: return DateTimeValue(8);
                case 0x26:
                    return Byte() switch { 0 => null, 1 => (long)Byte(), 2 => (long)(short)UInt16(), 4 => (long)(int)UInt32(), _ => (long)UInt64() };
                case 0x68: return Byte() == 0 ? null : Byte() != 0;
                case 0x6D:
                    return Byte() switch { 0 => null, 4 => (double)BitConverter.UInt32BitsToSingle(UInt32()), _ => BitConverter.UInt64BitsToDouble(UInt64()) };
                case 0x24: return Byte() == 0 ? null : new Guid(Bytes(16));
                case 0x6F: { var length = Byte(); return length == 0 ? null : DateTimeValue(length); }
                case 0x28: return Byte() == 0 ? null : DateTime.MinValue.AddDays(UInt24());
                case 0x2A:
                {
                    var length = Byte();
                    if (length == 0) return null;
                    ulong units = 0;
                    var timeBytes = Bytes(length - 3);
                    for (var i = timeBytes.Length - 1; i >= 0; i--) units = units << 8 | timeBytes[i];
                    var ticks = (long)units * (long)Math.Pow(10, 7 - column.Scale);
                    return DateTime.MinValue.AddDays(UInt24()).AddTicks(ticks);
                }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                {
                    var bytes = column.MaxLength == -1 ? Plp() : UInt16() is var n && n == 0xFFFF ? null : Bytes(n).ToArray();
                    if (bytes == null || column.Kind == Kind.VarBinary) return bytes;
                    return column.TdsType is 0xE7 or 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                }
                default: throw new NotSupportedException($"TDS type 0x{column.TdsType:X2} is not supported by the stand-in");
            }
        }

        private int UInt24() => Byte() | Byte() << 8 | Byte() << 16;

        private DateTime DateTimeValue(int length)
        {
            if (length == 4) return new DateTime(1900, 1, 1).AddDays(UInt16()).AddMinutes(UInt16());
            var days = (int)UInt32();
            return new DateTime(1900, 1, 1).AddDays(days).AddMilliseconds(Math.Round(UInt32() * 10 / 3.0));
        }

        private byte[]? Plp()
        {
            if (UInt64() == ulong.MaxValue) return null;
            var result = new MemoryStream();
            for (var chunk = UInt32(); chunk != 0; chunk = UInt32()) result.Write(Bytes((int)chunk));
            return result.ToArray();
        }
    }

    private sealed class TokenWriter
    {
        private readonly MemoryStream _stream = new();

        public byte[] ToArray() => _stream.ToArray();
        public void Byte(byte value) => _stream.WriteByte(value);
        public void Bytes(ReadOnlySpan<byte> value) => _stream.Write(value);
        public void UInt16(ushort value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, value); Bytes(b); }
        public void UInt16BE(ushort value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, value); Bytes(b); }
        public void Int32(int value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, value); Bytes(b); }
        public void UInt32(uint value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, value); Bytes(b); }
        public void UInt64(ulong value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(b, value); Bytes(b); }
        public void BVarChar(string value) { Byte((byte)value.Length); Bytes(Encoding.Unicode.GetBytes(value)); }

        public void Done(ushort status, long rows, byte token = 0xFD)
        {
            Byte(token);
            UInt16(status);
            UInt16(0);
            UInt64((ulong)rows);
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Byte(0xE3);
            UInt16((ushort)(3 + (newValue.Length + oldValue.Length) * 2));
            Byte(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
        {
            Byte(0xE3);
            UInt16((ushort)(3 + newValue.Length + oldValue.Length));
            Byte(type);
            Byte((byte)newValue.Length);
            Bytes(newValue);
            Byte((byte)oldValue.Length);
            Bytes(oldValue);
        }

        public void Error(string message)
        {
            var server = "stand-in";
            Byte(0xAA);
            UInt16((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            Int32(50000);
            Byte(1);
            Byte(16);
            UInt16((ushort)message.Length);
            Bytes(Encoding.Unicode.GetBytes(message));
            BVarChar(server);
            BVarChar(string.Empty);
            Int32(1);
        }

        public void ColMetadata(IReadOnlyList<Column> columns)
        {
            Byte(0x81);
            UInt16((ushort)columns.Count);
            foreach (var c in columns)
            {
                UInt32(0);
                // Nullable, and updatable read/write.
                UInt16((ushort)((c.Nullable ? 0x0001 : 0) | 0x0004));
                switch (c.Kind)
                {
                    case Kind.Guid: Byte(0x24); Byte(16); break;
                    case Kind.Bit: Byte(0x68); Byte(1); break;
                    case Kind.Int1: Byte(0x26); Byte(1); break;
                    case Kind.Int4: Byte(0x26); Byte(4); break;
                    case Kind.Int8: Byte(0x26); Byte(8); break;
                    case Kind.Float8: Byte(0x6D); Byte(8); break;
                    case Kind.DateTime2: Byte(0x2A); Byte(c.Scale); break;
                    case Kind.NVarChar: Byte(0xE7); UInt16(c.MaxLength < 0 ? (ushort)0xFFFF : (ushort)c.MaxLength); Bytes(Collation); break;
                    case Kind.VarBinary: Byte(0xA5); UInt16(c.MaxLength < 0 ? (ushort)0xFFFF : (ushort)c.MaxLength); break;
                }
                BVarChar(c.Name);
            }
        }

        public void Row(IReadOnlyList<Column> columns, object?[] values)
        {
            Byte(0xD1);
            for (var i = 0; i < columns.Count; i++)
            {
                var c = columns[i];
                var v = values[i];
                if (v == null)
                {
                    if (c.Kind is Kind.NVarChar or Kind.VarBinary) UInt64(ulong.MaxValue);
                    else Byte(0);
                    continue;
                }
                switch (c.Kind)
                {
                    case Kind.Guid:
                        Byte(16);
                        Bytes((v is byte[] raw ? new Guid(raw) : Guid.Parse(Convert.ToString(v, CultureInfo.InvariantCulture)!)).ToByteArray());
                        break;
                    case Kind.Bit: Byte(1); Byte(Convert.ToInt64(v, CultureInfo.InvariantCulture) != 0 ? (byte)1 : (byte)0); break;
                    case Kind.Int1: Byte(1); Byte((byte)Convert.ToInt64(v, CultureInfo.InvariantCulture)); break;
                    case Kind.Int4: Byte(4); Int32((int)Convert.ToInt64(v, CultureInfo.InvariantCulture)); break;
                    case Kind.Int8: Byte(8); UInt64((ulong)Convert.ToInt64(v, CultureInfo.InvariantCulture)); break;
                    case Kind.Float8: Byte(8); UInt64(BitConverter.DoubleToUInt64Bits(Convert.ToDouble(v, CultureInfo.InvariantCulture))); break;
                    case Kind.DateTime2:
                    {
                        var d = DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture);
                        Byte(8);
                        var units = (ulong)d.TimeOfDay.Ticks;
                        for (var b = 0; b < 5; b++) Byte((byte)(units >> (8 * b)));
                        var days = (int)(d.Date - DateTime.MinValue).TotalDays;
                        Byte((byte)days); Byte((byte)(days >> 8)); Byte((byte)(days >> 16));
                        break;
                    }
                    default:
                    {
                        var bytes = v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)!);
                        if (c.Kind == Kind.VarBinary && v is string s) bytes = Encoding.UTF8.GetBytes(s);
                        UInt64((ulong)bytes.Length);
                        if (bytes.Length > 0) { UInt32((uint)bytes.Length); Bytes(bytes); }
                        UInt32(0);
                        break;
                    }
                }
            }
        }
    }
}
