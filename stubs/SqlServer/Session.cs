// One client session of the SQL Server stand-in: runs T-SQL batches (after TSqlRewriter) on its own PostgreSQL
// connection, keeps the transaction (with a savepoint around each statement, so that an error leaves the
// transaction usable, as in SQL Server), runs stored procedures kept as T-SQL text, and reports result sets,
// row counts and transaction changes to an ISink (the TDS connection, or nothing when loading scripts).
using System.Data;
using System.Globalization;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

sealed class Param { public string Name; public object Value; public NpgsqlDbType? Type; public bool IsString; }

enum CT { Bit, TinyInt, SmallInt, Int, BigInt, Real, Float, Decimal, DateTime, Time, Guid, NVarChar, NVarCharMax, VarBinaryMax }
sealed class Col { public string Name; public CT Type; public int MaxLen; public byte Prec, Scale; }

interface ISink
{
    void Result(Col[] cols, List<object[]> rows);
    void Done(byte curCmd, long count, bool hasCount, bool inProc);
    void TxChange(byte type, long newId, long oldId);
}

sealed class NullSink : ISink
{
    public void Result(Col[] cols, List<object[]> rows) { }
    public void Done(byte curCmd, long count, bool hasCount, bool inProc) { }
    public void TxChange(byte type, long newId, long oldId) { }
}

sealed class Session : IAsyncDisposable
{
    public NpgsqlConnection Pg; public string Database; public ISink Sink = new NullSink();
    public CancellationToken Ct; public bool InRpc, Verbose; public string LastSql;
    NpgsqlTransaction tx; long txId; int tranDepth; static long nextTx; readonly HashSet<string> savepoints = new();
    bool noCount, fmtOnly, bookkeeping, scopeInserted; long rowCount; int procDepth;
    readonly Dictionary<string, string> schemaNames = new();
    readonly Dictionary<string, (List<TSql.RParam> Ps, string Body)> procs = new();

    public long TxDescriptor => tx == null ? 0 : txId;
    sealed class ReturnSignal : Exception { }
    sealed class Result { public List<Npgsql.Schema.NpgsqlDbColumn> Schema; public List<object[]> Rows; public int Affected; }

    public static async Task<Session> OpenAsync(string pgcs, string db, CancellationToken ct)
    {
        var csb = new NpgsqlConnectionStringBuilder(pgcs) { Database = db.ToLowerInvariant(), IncludeErrorDetail = true };
        var conn = new NpgsqlConnection(csb.ConnectionString);
        await conn.OpenAsync(ct);
        var s = new Session { Pg = conn, Database = db, Ct = ct };
        try { await s.RawAsync($"SET TimeZone = '{TimeZoneInfo.Local.Id.Replace("'", "''")}'"); } catch (PostgresException) { }
        s.bookkeeping = (bool)await new NpgsqlCommand("SELECT to_regclass('dbo.__names') IS NOT NULL", conn).ExecuteScalarAsync(ct);
        if (s.bookkeeping)
        {
            await using var rd = await new NpgsqlCommand("SELECT lname, name FROM dbo.__names", conn).ExecuteReaderAsync(ct);
            while (await rd.ReadAsync(ct)) s.schemaNames[rd.GetString(0)] = rd.GetString(1);
        }
        return s;
    }

    public async ValueTask DisposeAsync() { try { await Pg.DisposeAsync(); } catch { } }

    async Task RawAsync(string sql)
    {
        await using var cmd = new NpgsqlCommand(sql, Pg);
        await cmd.ExecuteNonQueryAsync(CancellationToken.None);
    }

    RewriteCtx Ctx() => new() { RowCount = rowCount, TranCount = tranDepth, NoScopeIdentity = !scopeInserted };
    bool InProc => InRpc || procDepth > 0;
    void Done0() => Sink.Done(0, 0, false, InProc);

    public async Task ResetAsync()
    {
        if (tx != null) { try { await tx.RollbackAsync(CancellationToken.None); } catch { } tx = null; tranDepth = 0; savepoints.Clear(); }
        noCount = fmtOnly = false; rowCount = 0;
    }

    // ---------------------------------------------------------------- batches and statements
    /// <summary>sp_executesql: SET options changed inside revert afterwards, as in SQL Server.</summary>
    public async Task ExecuteScopedAsync(string sql, List<Param> ps)
    {
        bool nc = noCount, fo = fmtOnly;
        try { await ExecuteBatchAsync(sql, ps); } finally { noCount = nc; fmtOnly = fo; }
    }

    public async Task ExecuteBatchAsync(string sql, List<Param> ps)
    {
        bool outerInserted = scopeInserted;
        try
        {
            foreach (var batch in TSql.SplitGo(sql))
            {
                scopeInserted = false;   // each batch is a scope of its own: SCOPE_IDENTITY() is NULL until it inserts a row
                foreach (var node in TSql.Parse(batch)) await ExecAsync(node, ps);
            }
        }
        catch (ReturnSignal) { }
        finally { scopeInserted = outerInserted; }
    }

    async Task ExecAsync(Node n, List<Param> ps)
    {
        switch (n)
        {
            case BlockNode b: foreach (var c in b.Body) await ExecAsync(c, ps); break;
            case IfNode i:
                var cond = new List<Tok> { Tok.Raw("SELECT CASE WHEN (") };
                cond.AddRange(i.Cond); cond.Add(Tok.Raw(") THEN 1 ELSE 0 END"));
                var r = await RunSqlAsync(TSql.Rewrite(cond, Ctx()).Sql, ps);
                if (Convert.ToInt32(r.Rows[0][0]) == 1) await ExecAsync(i.Then, ps);
                else if (i.Else != null) await ExecAsync(i.Else, ps);
                break;
            case StmtNode s: await ExecStmtAsync(s, ps); break;
        }
    }

    static SqlError Unsupported(string what) => new(50000, $"The SQL Server stand-in does not support {what}.");

    async Task ExecStmtAsync(StmtNode s, List<Param> ps)
    {
        var t = s.Toks; if (t.Count == 0) return;
        string w = t[0].Up, w1 = t.Count > 1 ? t[1].Up : "";
        switch (w)
        {
            case "SET": await SetAsync(t); Done0(); return;
            // BEGIN DISTRIBUTED TRANSACTION is rejected with error 50000 here, while SQL Server
            // starts a transaction coordinated across servers.
            case "BEGIN": if (w1 == "DISTRIBUTED") throw Unsupported("distributed transactions"); await BeginTxAsync(); Done0(); return;
            case "COMMIT": await CommitTxAsync(); Done0(); return;
            case "ROLLBACK":
                string sp = t.Count > 2 && t[1].IsAny("TRAN", "TRANSACTION") && (t[2].IsIdent) ? t[2].Ident : null;
                await RollbackTxAsync(sp); Done0(); return;
            case "SAVE": await SaveTxAsync(t[^1].Ident); Done0(); return;
            // PRINT sends no message to the client here, and USE leaves the connection on its
            // database. SQL Server returns PRINT text as an informational message and switches the
            // database context on USE.
            case "PRINT": case "USE": case "GO": case "CHECKPOINT": Done0(); return;
            // The value after RETURN is dropped here, so a procedure yields no return status,
            // unlike SQL Server, which hands that integer back to the caller.
            case "RETURN": throw new ReturnSignal();
            // DECLARE fails here, and SET @variable fails in SetAsync, while SQL Server supports
            // local variables.
            case "DECLARE": throw Unsupported("T-SQL variables (DECLARE)");
            // WHILE fails here, while SQL Server runs the loop.
            case "WHILE": throw Unsupported("WHILE loops");
            case "RAISERROR": case "THROW":
                // Only the first string literal is taken, with no substitution of its format
                // arguments, and each RAISERROR or THROW raises error 50000. SQL Server uses the
                // number given to THROW and treats RAISERROR with severity 10 or less as an
                // informational message, not an error.
                var msg = t.FirstOrDefault(x => x.Kind == K.Str)?.Text.Trim('\'') ?? "User error";
                throw new SqlError(50000, msg);
            case "EXEC": case "EXECUTE": await ExecProcStmtAsync(t, ps); return;
            case "CREATE": case "ALTER":
                int q = w1 == "OR" ? 3 : 1; var what = t.Count > q ? t[q].Up : "";
                if (what is "PROC" or "PROCEDURE") { await CreateProcAsync(s); Done0(); return; }
                if (what == "FUNCTION") { await CreateFunctionAsync(t); Done0(); return; }
                // CREATE or ALTER TRIGGER fails here, while SQL Server creates the trigger.
                if (what == "TRIGGER") throw Unsupported("triggers");
                // ALTER TABLE with CHECK or NOCHECK CONSTRAINT (and no ADD or DROP) reports
                // success without running anything, so the constraint keeps its state. SQL Server
                // enables or disables it.
                if (w == "ALTER" && what == "TABLE" && t.Any(x => x.IsAny("CHECK", "NOCHECK")) && t.Any(x => x.Is("CONSTRAINT"))
                    && !t.Any(x => x.IsAny("ADD", "DROP"))) { Done0(); return; }
                await RunStmtAsync(t, ps, ddl: true); return;
            case "DROP":
                if (w1 is "PROC" or "PROCEDURE")
                {
                    if (!bookkeeping) throw Unsupported("procedures in a database it did not create");
                    await using var cmd = new NpgsqlCommand("DELETE FROM dbo.__procs WHERE name = @n", Pg);
                    var name = t[^1].Ident.ToLowerInvariant(); procs.Remove(name);
                    cmd.Parameters.AddWithValue("n", name); await cmd.ExecuteNonQueryAsync(Ct); Done0(); return;
                }
                await RunStmtAsync(t, ps, ddl: false); return;
            default: await RunStmtAsync(t, ps, ddl: false); return;
        }
    }

    async Task SetAsync(List<Tok> t)
    {
        if (t.Count < 2) return;
        if (t[1].Kind == K.Var) throw Unsupported("T-SQL variables (SET @variable)");
        switch (t[1].Up)
        {
            case "NOCOUNT": noCount = t[2].Is("ON"); break;
            case "FMTONLY": fmtOnly = t[2].Is("ON"); break;
            case "IDENTITY_INSERT":
                if (t[^1].Is("OFF") && t.Count >= 4)
                    await RunSqlAsync($"SELECT dbo.__resync_identity('{t[^2].Ident.ToLowerInvariant().Replace("'", "''")}')", new());
                break;
            // These options change nothing here. XACT_ABORT ON does not make an error roll back
            // the whole transaction as in SQL Server, and the isolation level stays at the read
            // committed level that BeginTxAsync always asks for.
            default: break;   // ANSI_*, QUOTED_IDENTIFIER, XACT_ABORT, TRANSACTION ISOLATION LEVEL, DATEFORMAT, ... are ignored
        }
    }

    static byte CurCmd(List<Tok> t)
    {
        var verb = t[0].Up;
        if (verb == "WITH") verb = t.FirstOrDefault(x => x.IsAny("SELECT", "INSERT", "UPDATE", "DELETE", "MERGE"))?.Up ?? "SELECT";
        return verb switch { "SELECT" or "(" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" or "MERGE" => 0xC5, _ => 0 };
    }

    async Task RunStmtAsync(List<Tok> t, List<Param> ps, bool ddl)
    {
        if (fmtOnly && !t[0].IsAny("SELECT", "WITH") && !t[0].IsOp("(")) { Done0(); return; }
        var (sql, rt) = TSql.Rewrite(t, Ctx());
        var r = await RunSqlAsync(sql, ps);
        if (ddl) await RecordNamesAsync(TSql.DdlNames(t));
        byte cmd = CurCmd(t);
        if (r.Schema != null)
        {
            var aliases = new Dictionary<string, string>(); var others = new Dictionary<string, string>();
            TSql.Names(rt, aliases, others);
            var cols = r.Schema.Select((c, i) => MakeCol(c, r.Rows, i, ColumnName(c, aliases, others))).ToArray();
            Sink.Result(cols, r.Rows);
            rowCount = r.Rows.Count;
            Sink.Done(0xC1, r.Rows.Count, !noCount, InProc);
        }
        else
        {
            rowCount = Math.Max(r.Affected, 0);
            scopeInserted |= cmd == 0xC3 && rowCount > 0;
            Sink.Done(cmd, rowCount, !noCount && cmd is 0xC3 or 0xC4 or 0xC5, InProc);
        }
    }

    string ColumnName(Npgsql.Schema.NpgsqlDbColumn c, Dictionary<string, string> aliases, Dictionary<string, string> others)
    {
        var n = c.ColumnName ?? "";
        if (n == "?column?") return "";
        var key = n.ToLowerInvariant();
        if (aliases.TryGetValue(key, out var a)) return a;
        if (schemaNames.TryGetValue(key, out var s)) return s;
        if (others.TryGetValue(key, out var o)) return o;
        return c.TableOID == 0 ? "" : n;   // an unnamed expression (PostgreSQL named it after a function)
    }

    async Task RecordNamesAsync(IEnumerable<string> names)
    {
        var list = names.Distinct().ToList(); var fresh = list.Where(x => schemaNames.TryAdd(x.ToLowerInvariant(), x)).ToArray();
        if (!bookkeeping || fresh.Length == 0) return;
        await RunSqlAsync("INSERT INTO dbo.__names (lname, name) SELECT lower(n), n FROM unnest(@names) n ON CONFLICT DO NOTHING",
            new() { new Param { Name = "names", Value = fresh, Type = NpgsqlDbType.Array | NpgsqlDbType.Text } });
    }

    // ---------------------------------------------------------------- running SQL on PostgreSQL
    async Task<Result> RunSqlAsync(string sql, List<Param> ps)
    {
        LastSql = sql;
        if (Verbose) Console.Error.WriteLine($"[{Database}] {sql}");
        int modes = ps.Any(p => p.IsString) ? 3 : 1;
        for (int m = 0; ; m++)
        {
            bool sp = tx != null;
            if (sp) await RawAsync("SAVEPOINT __tds");
            try
            {
                var r = await QueryAsync(sql, ps, m);
                if (sp) await RawAsync("RELEASE SAVEPOINT __tds");
                return r;
            }
            catch (PostgresException e)
            {
                if (sp) await RawAsync("ROLLBACK TO SAVEPOINT __tds; RELEASE SAVEPOINT __tds");
                if (m + 1 < modes && e.SqlState is "42883" or "42P18" or "42804" or "42725") continue;
                throw Map(e);
            }
        }
    }

    /// <summary>String parameters: mode 0 sends text (NULL as unknown), mode 1 all as unknown, mode 2 all as text.</summary>
    async Task<Result> QueryAsync(string sql, List<Param> ps, int mode)
    {
        await using var cmd = new NpgsqlCommand(sql, Pg) { CommandTimeout = 0 };
        foreach (var p in ps)
        {
            var np = new NpgsqlParameter { ParameterName = p.Name, Value = p.Value ?? DBNull.Value };
            if (p.IsString) np.NpgsqlDbType = mode == 1 || (mode == 0 && p.Value == null) ? NpgsqlDbType.Unknown : NpgsqlDbType.Text;
            else if (p.Type.HasValue) np.NpgsqlDbType = p.Type.Value;
            else if (p.Value == null) np.NpgsqlDbType = NpgsqlDbType.Unknown;
            cmd.Parameters.Add(np);
        }
        await using var rd = await cmd.ExecuteReaderAsync(fmtOnly ? CommandBehavior.SchemaOnly : CommandBehavior.Default, Ct);
        var res = new Result();
        if (rd.FieldCount > 0)
        {
            res.Schema = rd.GetColumnSchema().ToList(); res.Rows = new();
            while (await rd.ReadAsync(Ct))
            {
                var row = new object[rd.FieldCount];
                for (int i = 0; i < row.Length; i++) row[i] = rd.IsDBNull(i) ? null : ReadValue(rd, i);
                res.Rows.Add(row);
            }
        }
        while (await rd.NextResultAsync(Ct)) { }
        res.Affected = rd.RecordsAffected;
        return res;
    }

    static object ReadValue(NpgsqlDataReader rd, int i)
    {
        try
        {
            return rd.GetValue(i) switch
            {
                DateOnly d => d.ToDateTime(TimeOnly.MinValue), TimeOnly t => t.ToTimeSpan(), uint u => (long)u, var v => v
            };
        }
        catch (Exception e) when (e is InvalidCastException or OverflowException or NotSupportedException)
        {
            try { return rd.GetFieldValue<double>(i); } catch { return rd.GetFieldValue<string>(i); }
        }
    }

    static Col MakeCol(Npgsql.Schema.NpgsqlDbColumn c, List<object[]> rows, int i, string name)
    {
        var col = new Col { Name = name };
        switch (c.TypeOID)
        {
            case 16: col.Type = CT.Bit; break;
            case 21: col.Type = CT.SmallInt; break;
            case 23: col.Type = CT.Int; break;
            case 20: case 26: case 28: col.Type = CT.BigInt; break;
            case 700: col.Type = CT.Real; break;
            case 701: col.Type = CT.Float; break;
            case 1114: case 1184: case 1082: case 702: col.Type = CT.DateTime; break;
            case 1083: col.Type = CT.Time; break;
            case 2950: col.Type = CT.Guid; break;
            case 17: col.Type = CT.VarBinaryMax; break;
            case 790: col.Type = CT.Decimal; col.Prec = 19; col.Scale = 4; break;
            case 1700:
                col.Type = CT.Decimal;
                if (c.NumericPrecision is int p && p > 0) { col.Prec = (byte)Math.Min(p, 38); col.Scale = (byte)Math.Min(c.NumericScale ?? 0, col.Prec); }
                else
                {
                    col.Prec = 38;
                    col.Scale = (byte)rows.Select(r => r[i] is decimal d ? (decimal.GetBits(d)[3] >> 16) & 0xFF : 0).DefaultIfEmpty(0).Max();
                }
                if (rows.Any(r => r[i] is double)) col.Type = CT.Float;
                break;
            case 1043: case 1042: case 18: case 19:
                int n = c.ColumnSize is int cs && cs > 0 ? cs : 0;
                if (n > 0 && n <= 4000 && rows.All(r => r[i] is not string s || s.Length <= 4000)) { col.Type = CT.NVarChar; col.MaxLen = n * 2; }
                else col.Type = CT.NVarCharMax;
                break;
            default: col.Type = CT.NVarCharMax; break;
        }
        if (col.Type is CT.NVarChar or CT.NVarCharMax)
            foreach (var r in rows) if (r[i] != null && r[i] is not string) r[i] = Convert.ToString(r[i], CultureInfo.InvariantCulture);
        return col;
    }

    static SqlError Map(PostgresException e)
    {
        // PostgreSQL codes missing from this table all become 50000, and the message is
        // PostgreSQL's own text. Numbers and wording can therefore differ from what SQL Server
        // reports for the same failure.
        int number = e.SqlState switch
        {
            "23505" => 2627, "23503" => 547, "23514" => 547, "23502" => 515, "42P01" => 208, "42703" => 207,
            "42883" => 195, "42601" => 102, "22P02" => 245, "22003" => 8115, "22012" => 8134, "22001" => 8152,
            "40P01" => 1205, "42P07" => 2714, "3D000" => 4060, "42501" => 229, "22007" => 241, "22008" => 242,
            "25P02" => 3930, "55P03" => 1222, "42702" => 209, "42804" => 206, _ => 50000
        };
        var msg = e.MessageText + (string.IsNullOrEmpty(e.Detail) ? "" : " " + e.Detail);
        return new SqlError(number, msg);
    }

    // ---------------------------------------------------------------- transactions
    public async Task BeginTxAsync()
    {
        if (tx != null) { tranDepth++; return; }
        tx = await Pg.BeginTransactionAsync(IsolationLevel.ReadCommitted, Ct);
        txId = Interlocked.Increment(ref nextTx); tranDepth = 1;
        Sink.TxChange(8, txId, 0);
    }

    public async Task CommitTxAsync()
    {
        if (tx == null) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        if (tranDepth > 1) { tranDepth--; return; }
        var old = txId; var t = tx; tx = null; tranDepth = 0; savepoints.Clear();
        try { await t.CommitAsync(Ct); } catch (PostgresException e) { Sink.TxChange(10, 0, old); throw Map(e); }
        Sink.TxChange(9, 0, old);
    }

    public async Task RollbackTxAsync(string savepoint = null)
    {
        if (tx == null) throw new SqlError(3903, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        // A savepoint name that was never saved rolls back the whole transaction here. SQL Server
        // raises an error instead, unless the name is a savepoint or the outermost transaction's
        // name.
        if (savepoint != null && savepoints.Contains(savepoint.ToLowerInvariant()))
        { await RawAsync($"ROLLBACK TO SAVEPOINT \"sp_{savepoint.ToLowerInvariant()}\""); return; }
        var old = txId; var t = tx; tx = null; tranDepth = 0; savepoints.Clear();
        try { await t.RollbackAsync(CancellationToken.None); } catch (Exception) { }
        Sink.TxChange(10, 0, old);
    }

    public async Task SaveTxAsync(string name)
    {
        if (tx == null) throw new SqlError(628, "Cannot issue SAVE TRANSACTION when there is no active transaction.");
        await RawAsync($"SAVEPOINT \"sp_{name.ToLowerInvariant()}\""); savepoints.Add(name.ToLowerInvariant());
    }

    // ---------------------------------------------------------------- procedures and functions
    async Task CreateProcAsync(StmtNode s)
    {
        if (!bookkeeping) throw Unsupported("procedures in a database it did not create");
        var r = TSql.Routine.Parse(s.Toks);
        var ps = string.Join("\n", r.Params.Select(p => $"{p.Name}\t{p.PgType}\t{(p.Default == null ? "" : TSql.Emit(p.Default))}\t{(p.Output ? 1 : 0)}"));
        var body = s.Src[r.BodyStart..];
        await RunSqlAsync("INSERT INTO dbo.__procs (name, params, body) VALUES (@n, @p, @b) ON CONFLICT (name) DO UPDATE SET params = excluded.params, body = excluded.body",
            new() { new Param { Name = "n", Value = r.Name.ToLowerInvariant(), Type = NpgsqlDbType.Text }, new Param { Name = "p", Value = ps, Type = NpgsqlDbType.Text },
                    new Param { Name = "b", Value = body, Type = NpgsqlDbType.Text } });
        procs.Remove(r.Name.ToLowerInvariant());
        await RecordNamesAsync(TSql.DdlNames(s.Toks));
    }

    async Task CreateFunctionAsync(List<Tok> t)
    {
        var r = TSql.Routine.Parse(t);
        var types = string.Join(", ", r.Params.Select(p => p.PgType));
        var head = r.OrAlter ? "CREATE OR REPLACE FUNCTION" : "CREATE FUNCTION";
        var body = new List<Tok>(r.Body);
        while (body.Count > 0 && body[^1].IsOp(";")) body.RemoveAt(body.Count - 1);
        RewriteCtx With(Func<TSql.RParam, int, string> f) { var c = Ctx(); c.VarMap = r.Params.Select((p, i) => (p.Name, f(p, i))).ToDictionary(x => x.Name, x => x.Item2); return c; }
        string sql;
        if (r.ReturnsTable)
        {
            if (body.Count > 0 && body[0].Is("RETURN")) body.RemoveAt(0);
            if (body.Count > 1 && body[0].IsOp("(") && TSql.Match(body, 0) == body.Count - 1) body = body.GetRange(1, body.Count - 2);
            var bodySql = TSql.Rewrite(body, With((p, i) => "$" + (i + 1))).Sql;
            var descSql = TSql.Rewrite(body, With((p, i) => $"(NULL::{p.PgType})")).Sql;
            await RunSqlAsync("CREATE TEMP VIEW __tsql_tvf AS " + descSql, new());
            var cols = await RunSqlAsync("SELECT string_agg(quote_ident(attname) || ' ' || format_type(atttypid, atttypmod), ', ' ORDER BY attnum) " +
                                         "FROM pg_attribute WHERE attrelid = 'pg_temp.__tsql_tvf'::regclass AND attnum > 0", new());
            await RunSqlAsync("DROP VIEW pg_temp.__tsql_tvf", new());
            sql = $"{head} {r.PgName}({types}) RETURNS TABLE({cols.Rows[0][0]}) LANGUAGE sql STABLE AS $tsql$\n{bodySql}\n$tsql$";
        }
        else
        {
            if (body.Count > 1 && body[0].Is("BEGIN") && body[^1].Is("END")) body = body.GetRange(1, body.Count - 2);
            while (body.Count > 0 && body[^1].IsOp(";")) body.RemoveAt(body.Count - 1);
            // Only a scalar function of the form BEGIN RETURN expression END is accepted. SQL
            // Server also runs multi-statement bodies with DECLARE, IF and SET.
            if (body.Count < 2 || !body[0].Is("RETURN") || body.Skip(1).Any(x => x.IsOp(";") || x.IsAny("DECLARE", "IF", "SET")))
                throw Unsupported("scalar functions other than BEGIN RETURN <expression> END");
            body[0] = new Tok(K.Word, "SELECT");
            var bodySql = TSql.Rewrite(body, With((p, i) => "$" + (i + 1))).Sql;
            sql = $"{head} {r.PgName}({types}) RETURNS {TSql.MapTypeTokens(r.ReturnType)} LANGUAGE sql STABLE AS $tsql$\n{bodySql}\n$tsql$";
        }
        await RunSqlAsync(sql, new());
        await RecordNamesAsync(TSql.DdlNames(t));
    }

    async Task<(List<TSql.RParam> Ps, string Body)?> LoadProcAsync(string name)
    {
        name = name.ToLowerInvariant();
        if (procs.TryGetValue(name, out var p)) return p;
        if (!bookkeeping) return null;
        var r = await RunSqlAsync("SELECT params, body FROM dbo.__procs WHERE name = @n", new() { new Param { Name = "n", Value = name, Type = NpgsqlDbType.Text } });
        if (r.Rows.Count == 0) return null;
        var ps = ((string)r.Rows[0][0]).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line =>
        {
            var f = line.Split('\t');
            return new TSql.RParam { Name = f[0], PgType = f[1], Default = f[2].Length == 0 ? null : TSql.Tokenize(f[2]), Output = f[3] == "1" };
        }).ToList();
        return procs[name] = (ps, (string)r.Rows[0][1]);
    }

    async Task ExecProcStmtAsync(List<Tok> t, List<Param> ps)
    {
        int p = 1;
        if (p + 1 < t.Count && t[p].Kind == K.Var && t[p + 1].IsOp("=")) p += 2;
        // EXEC of a string, a parenthesised expression or a variable fails here, while SQL Server
        // runs it as dynamic SQL.
        if (p >= t.Count || t[p].Kind == K.Str || t[p].IsOp("(") || t[p].Kind == K.Var) throw Unsupported("dynamic SQL in EXEC");
        while (p + 2 < t.Count && t[p + 1].IsOp(".")) p += 2;
        var name = t[p].Ident; p++;
        var args = new List<(string Name, List<Tok> Expr)>();
        int depth = 0; var cur = new List<Tok>();
        for (; p <= t.Count; p++)
        {
            if (p == t.Count || (depth == 0 && t[p].IsOp(",")))
            {
                while (cur.Count > 0 && cur[^1].IsAny("OUTPUT", "OUT")) cur.RemoveAt(cur.Count - 1);
                if (cur.Count > 0)
                    args.Add(cur.Count > 2 && cur[0].Kind == K.Var && cur[1].IsOp("=") ? (cur[0].Text[1..].ToLowerInvariant(), cur.GetRange(2, cur.Count - 2)) : (null, cur));
                cur = new(); continue;
            }
            if (t[p].IsOp(";")) continue;
            if (t[p].IsOp("(")) depth++; else if (t[p].IsOp(")")) depth--;
            cur.Add(t[p]);
        }
        await CallProcAsync(name, args, ps);
    }

    /// <summary>A stored procedure called by name over RPC (CommandType.StoredProcedure).</summary>
    public Task CallProcFromRpcAsync(string name, List<Param> ps) =>
        CallProcAsync(name.Split('.')[^1].Trim('[', ']'), ps.Select(x => (x.Name, new List<Tok> { new Tok(K.Var, "@" + x.Name) })).ToList(), ps);

    async Task CallProcAsync(string name, List<(string Name, List<Tok> Expr)> args, List<Param> callerPs)
    {
        // These system procedures do nothing here, whereas SQL Server stores or removes extended
        // properties and refreshes a view's metadata.
        if (name.ToLowerInvariant() is "sp_addextendedproperty" or "sp_updateextendedproperty" or "sp_dropextendedproperty" or "sp_refreshview") { Done0(); return; }
        var proc = await LoadProcAsync(name) ?? throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
        var sel = new List<Tok> { new Tok(K.Word, "SELECT") };
        for (int i = 0; i < proc.Ps.Count; i++)
        {
            var rp = proc.Ps[i];
            var expr = args.FirstOrDefault(a => a.Name == rp.Name).Expr ?? (i < args.Count && args[i].Name == null ? args[i].Expr : rp.Default)
                ?? throw new SqlError(201, $"Procedure or function '{name}' expects parameter '@{rp.Name}', which was not supplied.");
            if (i > 0) sel.Add(new Tok(K.Op, ","));
            sel.Add(Tok.Raw("CAST((")); sel.AddRange(expr); sel.Add(Tok.Raw($") AS {rp.PgType})"));
        }
        var ps = new List<Param>();
        if (proc.Ps.Count > 0)
        {
            var r = await RunSqlAsync(TSql.Rewrite(sel, Ctx()).Sql, callerPs);
            for (int i = 0; i < proc.Ps.Count; i++) ps.Add(ParamOfType(proc.Ps[i].Name, proc.Ps[i].PgType, r.Rows[0][i]));
        }
        bool savedNoCount = noCount, savedFmtOnly = fmtOnly, savedInserted = scopeInserted; procDepth++; scopeInserted = false;
        try { foreach (var node in TSql.Parse(proc.Body)) await ExecAsync(node, ps); }
        catch (ReturnSignal) { }
        finally { procDepth--; noCount = savedNoCount; fmtOnly = savedFmtOnly; scopeInserted = savedInserted; }
    }

    static Param ParamOfType(string name, string pgType, object value)
    {
        var b = pgType.Split('(')[0].Trim().ToLowerInvariant();
        NpgsqlDbType? type = b switch
        {
            "integer" => NpgsqlDbType.Integer, "smallint" => NpgsqlDbType.Smallint, "bigint" => NpgsqlDbType.Bigint,
            "boolean" => NpgsqlDbType.Boolean, "numeric" or "decimal" => NpgsqlDbType.Numeric, "real" => NpgsqlDbType.Real,
            "float" or "double precision" => NpgsqlDbType.Double, "timestamp" => NpgsqlDbType.Timestamp,
            "timestamptz" => NpgsqlDbType.TimestampTz, "date" => NpgsqlDbType.Date, "time" => NpgsqlDbType.Time,
            "uuid" => NpgsqlDbType.Uuid, "bytea" => NpgsqlDbType.Bytea, _ => null
        };
        return new Param { Name = name, Value = value, Type = type, IsString = type == null };
    }
}
