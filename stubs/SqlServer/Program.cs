// Stand-in for Microsoft SQL Server (which cannot be had here): a TDS 7.4 server for Mono's System.Data.SqlClient
// that runs every statement on PostgreSQL 15 through Npgsql, after rewriting T-SQL (TSqlRewriter.cs) and with
// compatibility functions/operators installed in each database (Compat.sql).
//
//   serve:  SqlServer --port 14330 --pg "Host=127.0.0.1;Port=54330;Username=postgres" [--verbose]
//           (the PostgreSQL database of a connection is the Initial Catalog named at login, lower-cased)
//   create: SqlServer --pg "..." --create DBNAME --script schema.sql --script data.sql ...
//           drops and creates the database, installs Compat.sql, then runs each T-SQL script (batches split on GO).
using System.Reflection;
using Npgsql;

namespace SqlServerStandIn;

static class Program
{
    static async Task<int> Main(string[] args)
    {
        int port = 14330; string pg = null, create = null; bool verbose = false; var scripts = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--port": port = int.Parse(args[++i]); break;
                case "--pg": pg = args[++i]; break;
                case "--create": create = args[++i]; break;
                case "--script": scripts.Add(args[++i]); break;
                case "--verbose": verbose = true; break;
                default: Console.Error.WriteLine($"unknown argument {args[i]}"); return 2;
            }
        }
        if (pg == null)
        {
            Console.Error.WriteLine("usage: SqlServer --pg \"<Npgsql connection string>\" [--port 14330] [--verbose] | [--create DB --script file.sql ...]");
            return 2;
        }
        if (create != null) return await CreateAsync(pg, create, scripts, verbose);
        await TdsServer.RunAsync(port, pg, verbose);
        return 0;
    }

    static async Task<int> CreateAsync(string pg, string db, List<string> scripts, bool verbose)
    {
        var name = db.ToLowerInvariant().Replace("\"", "\"\"");
        var admin = new NpgsqlConnectionStringBuilder(pg) { Database = "postgres", Pooling = false };
        await using (var conn = new NpgsqlConnection(admin.ConnectionString))
        {
            await conn.OpenAsync();
            foreach (var sql in new[] { $"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)", $"CREATE DATABASE \"{name}\" ENCODING 'UTF8' TEMPLATE template0",
                                        $"ALTER DATABASE \"{name}\" SET search_path = dbo, pg_catalog, public" })
                await new NpgsqlCommand(sql, conn).ExecuteNonQueryAsync();
        }
        var target = new NpgsqlConnectionStringBuilder(pg) { Database = name, Pooling = false };
        await using (var conn = new NpgsqlConnection(target.ConnectionString))
        {
            await conn.OpenAsync();
            using var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("Compat.sql"));
            await new NpgsqlCommand(await reader.ReadToEndAsync(), conn).ExecuteNonQueryAsync();
        }
        await using var session = await Session.OpenAsync(new NpgsqlConnectionStringBuilder(pg) { Pooling = false }.ConnectionString, db, CancellationToken.None);
        session.Verbose = verbose;
        foreach (var file in scripts)
        {
            try { await session.ExecuteBatchAsync(await File.ReadAllTextAsync(file), new()); }
            catch (SqlError e)
            {
                Console.Error.WriteLine($"{file}: error {e.Number}: {e.Message}\n  PostgreSQL: {session.LastSql}");
                return 1;
            }
        }
        await session.ExecuteBatchAsync("SELECT dbo.__resync_identity()", new());
        Console.Error.WriteLine($"created database {name} ({scripts.Count} script(s))");
        return 0;
    }
}
