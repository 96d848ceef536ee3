// TDS 7.4 server side of the SQL Server stand-in, as far as Mono's System.Data.SqlClient needs it: PRELOGIN (no TLS),
// LOGIN7, SQL batches, RPC sp_executesql (ProcID 10) and procedures by name, transaction manager requests, attention,
// and the reply tokens (COLMETADATA/ROW, DONE/DONEINPROC/DONEPROC, RETURNSTATUS, ERROR, ENVCHANGE, LOGINACK).
using System.Buffers.Binary;
using System.Data.SqlTypes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

static class TdsServer
{
    public static async Task RunAsync(int port, string pgcs, bool verbose)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.Error.WriteLine($"SQL Server stand-in: TDS on 127.0.0.1:{port}, PostgreSQL via \"{pgcs}\"");
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            client.NoDelay = true;
            _ = Task.Run(() => new TdsConnection(client, pgcs, verbose).RunAsync());
        }
    }
}

sealed class TdsConnection : ISink
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static int nextSpid = 51;
    const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;

    readonly TcpClient client; readonly NetworkStream ns; readonly string pgcs; readonly bool verbose;
    readonly int spid = Interlocked.Increment(ref nextSpid);
    readonly Channel<(byte Type, byte Status, byte[] Data)> inbox = Channel.CreateUnbounded<(byte, byte, byte[])>();
    readonly CancellationTokenSource closed = new();
    volatile CancellationTokenSource request;
    int packetSize = 4096; byte packetId;
    Session session;
    readonly MemoryStream buf = new();
    (byte CurCmd, long Count, ushort Status)? pendingDone;

    public TdsConnection(TcpClient c, string pgcs, bool verbose) { client = c; ns = c.GetStream(); this.pgcs = pgcs; this.verbose = verbose; }

    public async Task RunAsync()
    {
        _ = Task.Run(ReadLoopAsync);
        try
        {
            await foreach (var m in inbox.Reader.ReadAllAsync())
            {
                // The client's PRELOGIN options are not read: every client gets the same fixed
                // answer, which refuses encryption, whatever it asked for.
                if (m.Type == 0x12) { await PreloginAsync(); continue; }
                if (m.Type == 0x10) { if (!await LoginAsync(m.Data)) break; continue; }
                if (m.Type == 0x06) { WriteDoneToken(0xFD, DoneAttn, 0, 0); await SendAsync(); continue; }
                if (session == null) break;
                using var req = CancellationTokenSource.CreateLinkedTokenSource(closed.Token);
                request = req; session.Ct = req.Token;
                if ((m.Status & 0x08) != 0) await session.ResetAsync();
                try
                {
                    switch (m.Type)
                    {
                        case 0x01: await BatchAsync(m.Data); break;
                        case 0x03: await RpcAsync(m.Data); break;
                        case 0x0E: await TransactionAsync(m.Data); break;
                        default: Error(new SqlError(50000, $"Unsupported TDS packet type {m.Type}.")); EndDone(); break;
                    }
                }
                catch (OperationCanceledException) when (closed.IsCancellationRequested) { break; }
                catch (OperationCanceledException) { Error(new SqlError(3617, "The query was cancelled.", 11)); EndDone(); }
                catch (NpgsqlException e) when (!closed.IsCancellationRequested) { Error(new SqlError(50000, e.Message, 20)); EndDone(); }
                catch (Exception e) when (!closed.IsCancellationRequested)
                {
                    Console.Error.WriteLine($"[spid {spid}] {e}");
                    Error(new SqlError(50000, "SQL Server stand-in: " + e.Message)); EndDone();
                }
                if (closed.IsCancellationRequested) break;
                await SendAsync();
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception e) { Console.Error.WriteLine($"[spid {spid}] {e}"); }
        finally
        {
            closed.Cancel();
            if (session != null) await session.DisposeAsync();
            client.Dispose();
        }
    }

    async Task ReadLoopAsync()
    {
        try
        {
            var hdr = new byte[8]; var msg = new MemoryStream(); byte type = 0, status = 0; bool first = true;
            while (true)
            {
                await ns.ReadExactlyAsync(hdr);
                int len = BinaryPrimitives.ReadUInt16BigEndian(hdr.AsSpan(2));
                var body = new byte[Math.Max(0, len - 8)];
                await ns.ReadExactlyAsync(body);
                if (hdr[0] == 0x06) { var r = request; _ = Task.Run(() => { try { r?.Cancel(); } catch (ObjectDisposedException) { } });
                    await inbox.Writer.WriteAsync((0x06, hdr[1], body)); continue; }
                if (first) { type = hdr[0]; status = hdr[1]; first = false; }
                msg.Write(body);
                if ((hdr[1] & 0x01) != 0) { await inbox.Writer.WriteAsync((type, status, msg.ToArray())); msg = new MemoryStream(); first = true; }
            }
        }
        catch (Exception) { }
        finally { closed.Cancel(); try { request?.Cancel(); } catch (ObjectDisposedException) { } inbox.Writer.TryComplete(); }
    }

    // ---------------------------------------------------------------- login
    async Task PreloginAsync()
    {
        // VERSION, ENCRYPTION = NOT_SUP, INSTOPT, THREADID, MARS
        byte[][] data = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, Array.Empty<byte>(), new byte[] { 0 } };
        int offset = data.Length * 5 + 1;
        var w = new BinaryWriter(buf);
        for (int i = 0; i < data.Length; i++)
        {
            w.Write((byte)i); w.Write(BinaryPrimitives.ReverseEndianness((ushort)offset)); w.Write(BinaryPrimitives.ReverseEndianness((ushort)data[i].Length));
            offset += data[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (var d in data) w.Write(d);
        await SendAsync();
    }

    async Task<bool> LoginAsync(byte[] d)
    {
        // Only the TDS version, the requested packet size and the database name are read from
        // LOGIN7. The user name, password and other fields are not read, so the login succeeds
        // whenever PostgreSQL opens the database, where a real TDS server checks the login itself.
        uint tdsVersion = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(4));
        int requested = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(8));
        string Field(int at) => Encoding.Unicode.GetString(d, BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(at)), 2 * BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(at + 2)));
        // An empty database name falls back to postgres here, where a real server would use the
        // login's default database.
        var db = Field(68); if (db.Length == 0) db = "postgres";
        try { session = await Session.OpenAsync(pgcs, db, closed.Token); }
        catch (Exception e)
        {
            var msg = e is PostgresException { SqlState: "3D000" } ? $"Cannot open database \"{db}\" requested by the login. The login failed." : "Login failed: " + e.Message;
            Error(new SqlError(4060, msg, 11)); WriteDoneToken(0xFD, DoneError, 0, 0); await SendAsync();
            return false;
        }
        session.Sink = this; session.Verbose = verbose;
        EnvChange(1, Bstr(db), Bstr("master"));
        EnvChange(7, Bbytes(Collation), Bbytes(Array.Empty<byte>()));
        EnvChange(2, Bstr("us_english"), Bstr(""));
        var w = new BinaryWriter(buf);
        const string prog = "Microsoft SQL Server";
        w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + 1 + prog.Length * 2 + 4)); w.Write((byte)1);
        w.Write(BinaryPrimitives.ReverseEndianness(tdsVersion));
        w.Write((byte)prog.Length); w.Write(Encoding.Unicode.GetBytes(prog));
        w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        int newSize = requested <= 0 ? 4096 : Math.Clamp(requested, 512, 32767);
        EnvChange(4, Bstr(newSize.ToString()), Bstr("4096"));
        WriteDoneToken(0xFD, 0, 0, 0);
        await SendAsync();
        packetSize = newSize;
        return true;
    }

    // ---------------------------------------------------------------- requests
    static int SkipAllHeaders(byte[] d) => d.Length >= 4 ? (int)BinaryPrimitives.ReadUInt32LittleEndian(d) : 0;

    async Task BatchAsync(byte[] d)
    {
        int off = SkipAllHeaders(d);
        var sql = Encoding.Unicode.GetString(d, off, d.Length - off);
        if (verbose) Console.Error.WriteLine($"[spid {spid}] batch: {sql}");
        session.InRpc = false;
        try { await session.ExecuteBatchAsync(sql, new()); }
        catch (SqlError e) { Log(e, sql); Error(e); SetPendingError(); }
        EndDone();
    }

    async Task RpcAsync(byte[] d)
    {
        var r = new TdsReader(d, SkipAllHeaders(d));
        ushort nameLen = r.U16(); string name = null; ushort procId = 0;
        if (nameLen == 0xFFFF) procId = r.U16(); else name = r.Str(nameLen);
        r.U16(); // option flags
        var ps = new List<Param>();
        while (r.Pos < d.Length && d[r.Pos] != 0xFF && d[r.Pos] != 0x80) ps.Add(r.Param());
        if (verbose) Console.Error.WriteLine($"[spid {spid}] rpc {name ?? procId.ToString()}: {ps.FirstOrDefault()?.Value}");
        session.InRpc = true;
        ushort status = 0; string sql = null;
        try
        {
            // Only procedure id 10 is handled by number. The other well-known procedure ids a real
            // server accepts, such as the prepare and cursor procedures, end in error 50000 here.
            if (procId == 10 || string.Equals(name, "sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                sql = ps[0].Value as string ?? "";
                await session.ExecuteScopedAsync(sql, ps.Skip(2).ToList());
            }
            else if (name != null) await session.CallProcFromRpcAsync(name, ps);
            else throw new SqlError(50000, $"The SQL Server stand-in does not support RPC procedure id {procId}.");
        }
        catch (SqlError e) { Log(e, sql ?? name); Error(e); WriteDoneToken(0xFF, DoneError | DoneMore, 0, 0); status = DoneError; }
        var w = new BinaryWriter(buf);
        // The RETURNSTATUS is only ever 0, or 1 after an error, rather than a named procedure's
        // own return value as a real server sends it.
        w.Write((byte)0x79); w.Write(status == 0 ? 0 : 1);
        WriteDoneToken(0xFE, status, 0, 0);
    }

    async Task TransactionAsync(byte[] d)
    {
        var r = new TdsReader(d, SkipAllHeaders(d));
        ushort type = r.U16();
        try
        {
            switch (type)
            {
                // Begin reads nothing after the request type, so an isolation level or transaction
                // name carried in the request has no effect here, unlike on a real server.
                case 5: await session.BeginTxAsync(); break;
                case 7: case 8:
                    var name = r.Str(r.U8() / 2); byte flags = r.Pos < d.Length ? r.U8() : (byte)0;
                    if (type == 7) await session.CommitTxAsync();
                    else await session.RollbackTxAsync(name.Length > 0 ? name : null);
                    if ((flags & 1) != 0) await session.BeginTxAsync();
                    break;
                case 9: await session.SaveTxAsync(r.Str(r.U8() / 2)); break;
                // The distributed-transaction requests a real server answers, such as getting the
                // coordinator address, propagating or promoting a transaction, end in error 50000
                // here.
                default: throw new SqlError(50000, $"The SQL Server stand-in does not support transaction request {type}.");
            }
        }
        catch (SqlError e) { Error(e); SetPendingError(); }
        EndDone();
    }

    void Log(SqlError e, string sql)
    {
        if (verbose || e.Number != 2627 && e.Number != 547 && e.Number != 515)
            Console.Error.WriteLine($"[spid {spid}] error {e.Number}: {e.Message}\n    T-SQL: {Shorten(sql)}\n    PostgreSQL: {Shorten(session?.LastSql)}");
    }
    static string Shorten(string s) => s == null ? "" : (s.Length > 600 ? s[..600] + "..." : s).Replace("\n", "\n    ");

    // ---------------------------------------------------------------- reply tokens (ISink)
    static byte[] Bstr(string s) { var b = Encoding.Unicode.GetBytes(s); return new[] { (byte)s.Length }.Concat(b).ToArray(); }
    static byte[] Bbytes(byte[] b) => new[] { (byte)b.Length }.Concat(b).ToArray();

    void EnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        FlushPendingDone();
        var w = new BinaryWriter(buf);
        w.Write((byte)0xE3); w.Write((ushort)(1 + newValue.Length + oldValue.Length)); w.Write(type); w.Write(newValue); w.Write(oldValue);
    }

    public void TxChange(byte type, long newId, long oldId) =>
        EnvChange(type, type == 8 ? Bbytes(BitConverter.GetBytes(newId)) : Bbytes(Array.Empty<byte>()),
                        type == 8 ? Bbytes(Array.Empty<byte>()) : Bbytes(BitConverter.GetBytes(oldId)));

    void Error(SqlError e)
    {
        FlushPendingDone();
        var msg = e.Message.Length > 4000 ? e.Message[..4000] : e.Message;
        const string server = "MIMEREX-SQL";
        var w = new BinaryWriter(buf);
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + msg.Length * 2 + 1 + server.Length * 2 + 1 + 4));
        w.Write(e.Number); w.Write((byte)1); w.Write(e.Class);
        w.Write((ushort)msg.Length); w.Write(Encoding.Unicode.GetBytes(msg));
        w.Write((byte)server.Length); w.Write(Encoding.Unicode.GetBytes(server));
        w.Write((byte)0); w.Write(1);
    }

    void WriteDoneToken(byte token, ushort status, ushort curCmd, long count)
    {
        var w = new BinaryWriter(buf);
        w.Write(token); w.Write(status); w.Write(curCmd); w.Write(count);
    }

    void FlushPendingDone()
    {
        if (pendingDone is { } p) { pendingDone = null; WriteDoneToken(0xFD, (ushort)(p.Status | DoneMore), p.CurCmd, p.Count); }
    }

    void SetPendingError()
    {
        FlushPendingDone();
        pendingDone = (0, 0, DoneError);
    }

    /// <summary>Ends a SQL batch / TM reply: the last DONE is final.</summary>
    void EndDone()
    {
        var p = pendingDone ?? (0, 0, 0); pendingDone = null;
        WriteDoneToken(0xFD, p.Status, p.CurCmd, p.Count);
    }

    public void Done(byte curCmd, long count, bool hasCount, bool inProc)
    {
        ushort status = hasCount ? DoneCount : (ushort)0;
        if (inProc) { FlushPendingDone(); WriteDoneToken(0xFF, (ushort)(status | DoneMore), curCmd, count); return; }
        FlushPendingDone();
        pendingDone = (curCmd, count, status);
    }

    public void Result(Col[] cols, List<object[]> rows)
    {
        FlushPendingDone();
        var tokens = new MemoryStream();   // complete before it joins the reply, so a conversion error can't leave half a token
        var w = new BinaryWriter(tokens);
        w.Write((byte)0x81); w.Write((ushort)cols.Length);
        foreach (var c in cols)
        {
            w.Write(0); w.Write((ushort)0x09); // user type; flags: nullable, updatable unknown
            switch (c.Type)
            {
                case CT.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
                case CT.TinyInt: w.Write((byte)0x26); w.Write((byte)1); break;
                case CT.SmallInt: w.Write((byte)0x26); w.Write((byte)2); break;
                case CT.Int: w.Write((byte)0x26); w.Write((byte)4); break;
                case CT.BigInt: w.Write((byte)0x26); w.Write((byte)8); break;
                case CT.Real: w.Write((byte)0x6D); w.Write((byte)4); break;
                case CT.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
                // Decimal columns always declare the 17-byte maximum value length, whereas a real
                // server sizes it by precision as 5, 9, 13 or 17 bytes.
                case CT.Decimal: w.Write((byte)0x6A); w.Write((byte)17); w.Write(c.Prec); w.Write(c.Scale); break;
                case CT.DateTime: w.Write((byte)0x6F); w.Write((byte)8); break;
                case CT.Time: w.Write((byte)0x29); w.Write((byte)7); break;
                case CT.Guid: w.Write((byte)0x24); w.Write((byte)16); break;
                case CT.NVarChar: w.Write((byte)0xE7); w.Write((ushort)c.MaxLen); w.Write(Collation); break;
                case CT.NVarCharMax: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;
                case CT.VarBinaryMax: w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
            }
            var name = c.Name.Length > 128 ? c.Name[..128] : c.Name;
            w.Write((byte)name.Length); w.Write(Encoding.Unicode.GetBytes(name));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < cols.Length; i++) WriteValue(w, cols[i], row[i]);
        }
        tokens.WriteTo(buf);
    }

    static void WriteValue(BinaryWriter w, Col c, object v)
    {
        bool isNull = v == null;
        switch (c.Type)
        {
            case CT.Bit: if (isNull) w.Write((byte)0); else { w.Write((byte)1); w.Write(Convert.ToBoolean(v) ? (byte)1 : (byte)0); } break;
            case CT.TinyInt: if (isNull) w.Write((byte)0); else { w.Write((byte)1); w.Write(Convert.ToByte(v)); } break;
            case CT.SmallInt: if (isNull) w.Write((byte)0); else { w.Write((byte)2); w.Write(Convert.ToInt16(v)); } break;
            case CT.Int: if (isNull) w.Write((byte)0); else { w.Write((byte)4); w.Write(Convert.ToInt32(v)); } break;
            case CT.BigInt: if (isNull) w.Write((byte)0); else { w.Write((byte)8); w.Write(Convert.ToInt64(v)); } break;
            case CT.Real: if (isNull) w.Write((byte)0); else { w.Write((byte)4); w.Write(Convert.ToSingle(v)); } break;
            case CT.Float: if (isNull) w.Write((byte)0); else { w.Write((byte)8); w.Write(Convert.ToDouble(v)); } break;
            case CT.Decimal:
                if (isNull) { w.Write((byte)0); break; }
                var sd = SqlDecimal.ConvertToPrecScale(new SqlDecimal(Math.Round(Convert.ToDecimal(v), Math.Min((int)c.Scale, 28))), c.Prec, c.Scale);
                w.Write((byte)17); w.Write(sd.IsPositive ? (byte)1 : (byte)0);
                foreach (var part in sd.Data) w.Write(part);
                break;
            case CT.DateTime:
                if (isNull) { w.Write((byte)0); break; }
                var dt = (DateTime)v; var days = (dt.Date - new DateTime(1900, 1, 1)).Days;
                var ticks = (int)(dt.TimeOfDay.Ticks / (double)TimeSpan.TicksPerMillisecond * 0.3 + 0.5);
                if (ticks > 25919999) { days++; ticks = 0; }
                w.Write((byte)8); w.Write(days); w.Write(ticks);
                break;
            case CT.Time:
                if (isNull) { w.Write((byte)0); break; }
                var t = ((TimeSpan)v).Ticks; w.Write((byte)5);
                for (int i = 0; i < 5; i++) w.Write((byte)(t >> (8 * i)));
                break;
            case CT.Guid: if (isNull) w.Write((byte)0); else { w.Write((byte)16); w.Write(((Guid)v).ToByteArray()); } break;
            case CT.NVarChar:
                if (isNull) { w.Write((ushort)0xFFFF); break; }
                var sb = Encoding.Unicode.GetBytes((string)v); w.Write((ushort)sb.Length); w.Write(sb);
                break;
            case CT.NVarCharMax: case CT.VarBinaryMax:
                if (isNull) { w.Write(ulong.MaxValue); break; }
                var b = v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
                w.Write((ulong)b.Length);
                if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
                w.Write(0);
                break;
        }
    }

    async Task SendAsync()
    {
        var data = buf.ToArray(); buf.SetLength(0);
        int max = packetSize - 8, pos = 0;
        var packets = new MemoryStream();
        do
        {
            int n = Math.Min(max, data.Length - pos); bool last = pos + n >= data.Length;
            var hdr = new byte[8] { 0x04, (byte)(last ? 1 : 0), 0, 0, (byte)(spid >> 8), (byte)spid, ++packetId, 0 };
            BinaryPrimitives.WriteUInt16BigEndian(hdr.AsSpan(2), (ushort)(n + 8));
            packets.Write(hdr); packets.Write(data, pos, n); pos += n;
        } while (pos < data.Length);
        await ns.WriteAsync(packets.ToArray());
    }
}

/// <summary>Reads RPC parameters (TYPE_INFO + value) as SqlClient sends them.</summary>
sealed class TdsReader
{
    readonly byte[] d; public int Pos;
    public TdsReader(byte[] data, int pos) { d = data; Pos = pos; }
    public byte U8() => d[Pos++];
    public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(Pos)); Pos += 2; return v; }
    public int I32() { var v = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(Pos)); Pos += 4; return v; }
    public byte[] Bytes(int n) { var v = d.AsSpan(Pos, n).ToArray(); Pos += n; return v; }
    public string Str(int chars) { var v = Encoding.Unicode.GetString(d, Pos, chars * 2); Pos += chars * 2; return v; }
    static readonly DateTime Base1900 = new(1900, 1, 1);

    byte[] Plp()
    {
        ulong total = BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan(Pos)); Pos += 8;
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        while (true) { int n = I32(); if (n == 0) break; ms.Write(d, Pos, n); Pos += n; }
        return ms.ToArray();
    }

    static long LittleEndian(byte[] b, int from, int count) { long v = 0; for (int i = count - 1; i >= 0; i--) v = (v << 8) | b[from + i]; return v; }

    public Param Param()
    {
        var p = new Param { Name = Str(U8()).TrimStart('@').ToLowerInvariant() };
        U8(); // status flags
        byte type = U8();
        switch (type)
        {
            case 0x30: p.Type = NpgsqlDbType.Smallint; p.Value = (short)U8(); return p;
            case 0x32: p.Type = NpgsqlDbType.Boolean; p.Value = U8() != 0; return p;
            case 0x34: p.Type = NpgsqlDbType.Smallint; p.Value = (short)U16(); return p;
            case 0x38: p.Type = NpgsqlDbType.Integer; p.Value = I32(); return p;
            case 0x7F: p.Type = NpgsqlDbType.Bigint; p.Value = LittleEndian(Bytes(8), 0, 8); return p;
            case 0x3E: p.Type = NpgsqlDbType.Double; p.Value = BitConverter.ToDouble(Bytes(8)); return p;
            case 0x3B: p.Type = NpgsqlDbType.Real; p.Value = BitConverter.ToSingle(Bytes(4)); return p;
            case 0x3D: p.Type = NpgsqlDbType.Timestamp; p.Value = DateTimeValue(Bytes(8)); return p;
            case 0x1F: p.IsString = true; return p;
        }
        int maxLen = 0; byte prec = 0, scale = 0;
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24: maxLen = U8(); break;
            case 0x6A: case 0x6C: case 0x37: case 0x3F: maxLen = U8(); prec = U8(); scale = U8(); break;
            case 0x28: break;
            case 0x29: case 0x2A: case 0x2B: scale = U8(); break;
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: maxLen = U16(); Pos += 5; break;
            case 0xA5: case 0xAD: maxLen = U16(); break;
            case 0x63: case 0x23: maxLen = I32(); Pos += 5; break;
            case 0x22: maxLen = I32(); break;
            case 0xF1: if (U8() != 0) { Str(U8()); Str(U8()); Str(U16()); } break;
            default: throw new SqlError(50000, $"The SQL Server stand-in does not support parameter type 0x{type:X2} (@{p.Name}).");
        }
        byte[] v;
        switch (type)
        {
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                if (maxLen == 0xFFFF) v = Plp();
                else { int n = U16(); v = n == 0xFFFF ? null : Bytes(n); }
                break;
            case 0x63: case 0x23: case 0x22: { int n = I32(); v = n == -1 ? null : Bytes(n); break; }
            case 0xF1: v = Plp(); break;
            default: { int n = U8(); v = n == 0 ? null : Bytes(n); break; }
        }
        switch (type)
        {
            case 0x26:
                p.Type = v?.Length switch { 8 => NpgsqlDbType.Bigint, 4 => NpgsqlDbType.Integer, _ => maxLen switch { 8 => NpgsqlDbType.Bigint, 4 => NpgsqlDbType.Integer, _ => NpgsqlDbType.Smallint } };
                if (v != null) p.Value = v.Length switch { 1 => (short)v[0], 2 => BitConverter.ToInt16(v), 4 => BitConverter.ToInt32(v), _ => (object)BitConverter.ToInt64(v) };
                break;
            case 0x68: p.Type = NpgsqlDbType.Boolean; if (v != null) p.Value = v[0] != 0; break;
            case 0x6D:
                p.Type = maxLen == 4 ? NpgsqlDbType.Real : NpgsqlDbType.Double;
                if (v != null) { if (v.Length == 4) { p.Type = NpgsqlDbType.Real; p.Value = BitConverter.ToSingle(v); } else p.Value = BitConverter.ToDouble(v); }
                break;
            case 0x6E:
                p.Type = NpgsqlDbType.Numeric;
                if (v != null) p.Value = (v.Length == 4 ? BitConverter.ToInt32(v) : ((long)BitConverter.ToInt32(v, 0) << 32) | BitConverter.ToUInt32(v, 4)) / 10000m;
                break;
            case 0x6A: case 0x6C: case 0x37: case 0x3F:
                p.Type = NpgsqlDbType.Numeric;
                if (v != null)
                {
                    var ints = new int[4];
                    for (int i = 0; i < 4 && 1 + i * 4 < v.Length; i++) ints[i] = BitConverter.ToInt32(v, 1 + i * 4);
                    var sd = new SqlDecimal(prec == 0 ? (byte)38 : prec, scale, v[0] == 1, ints);
                    p.Value = sd.Value;
                }
                break;
            case 0x6F:
                p.Type = NpgsqlDbType.Timestamp;
                if (v != null) p.Value = v.Length == 4 ? Base1900.AddDays(BitConverter.ToUInt16(v, 0)).AddMinutes(BitConverter.ToUInt16(v, 2)) : DateTimeValue(v);
                break;
            case 0x28: p.Type = NpgsqlDbType.Date; if (v != null) p.Value = DateTime.MinValue.AddDays(LittleEndian(v, 0, 3)); break;
            case 0x29: p.Type = NpgsqlDbType.Time; if (v != null) p.Value = new TimeSpan(LittleEndian(v, 0, v.Length) * (long)Math.Pow(10, 7 - scale)); break;
            case 0x2A:
                p.Type = NpgsqlDbType.Timestamp;
                if (v != null) p.Value = DateTime.SpecifyKind(DateTime.MinValue.AddDays(LittleEndian(v, v.Length - 3, 3)).AddTicks(LittleEndian(v, 0, v.Length - 3) * (long)Math.Pow(10, 7 - scale)), DateTimeKind.Unspecified);
                break;
            case 0x2B:
                p.Type = NpgsqlDbType.TimestampTz;
                if (v != null) p.Value = DateTime.SpecifyKind(DateTime.MinValue.AddDays(LittleEndian(v, v.Length - 5, 3)).AddTicks(LittleEndian(v, 0, v.Length - 5) * (long)Math.Pow(10, 7 - scale)), DateTimeKind.Utc);
                break;
            case 0x24: p.Type = NpgsqlDbType.Uuid; if (v != null) p.Value = new Guid(v); break;
            case 0xE7: case 0xEF: case 0x63: case 0xF1: p.IsString = true; if (v != null) p.Value = Encoding.Unicode.GetString(v); break;
            case 0xA7: case 0xAF: case 0x23: p.IsString = true; if (v != null) p.Value = Encoding.Latin1.GetString(v); break;
            case 0xA5: case 0xAD: case 0x22: p.Type = NpgsqlDbType.Bytea; p.Value = v; break;
        }
        return p;
    }

    /// <summary>DATETIME: days since 1900-01-01 and 1/300 s ticks, converted as SqlDateTime does (whole milliseconds).</summary>
    static DateTime DateTimeValue(byte[] v)
    {
        int days = BitConverter.ToInt32(v, 0); int ticks = BitConverter.ToInt32(v, 4);
        return Base1900.AddDays(days).AddTicks((long)(ticks / 0.3 + 0.5) * TimeSpan.TicksPerMillisecond);
    }
}
