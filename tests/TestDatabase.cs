/*
 * Creates the test database once and shares it with every test class in the "database" collection.
 * Test parallelization is off for the whole assembly, so tests use it one at a time. Open returns
 * an open connection that the caller must dispose, and Scalar runs one parameterised statement on
 * a connection of its own. Ports come from environment variables, with defaults.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mimerex.Tests
{
    /// <summary>
    /// A fresh database "mimerex_test", created and loaded from Mimerex.Helpdesk/Database through the SQL Server stand-in that start.sh runs.
    /// </summary>
    public class TestDatabase
    {
        public const string Name = "mimerex_test";

        public static readonly string Root = FindRoot();

        public static string ConnectionString =>
            "Data Source=127.0.0.1," + (Environment.GetEnvironmentVariable("MIMEREX_TDS_PORT") ?? "14330")
            + ";Initial Catalog=" + Name + ";User ID=sa;Password=sa;";

        public TestDatabase()
        {
            // Takes the most recently written SqlServer.dll under stubs/SqlServer/bin, so an older
            // build in another output folder is ignored; First throws when none exists.
            string standIn = Directory.GetFiles(Path.Combine(Root, "stubs", "SqlServer", "bin"), "SqlServer.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            string database = Path.Combine(Root, "Mimerex.Helpdesk", "Database");
            string pg = "Host=127.0.0.1;Username=postgres;Port=" + (Environment.GetEnvironmentVariable("MIMEREX_PG_PORT") ?? "54330");
            var start = new ProcessStartInfo("dotnet",
                $"\"{standIn}\" --pg \"{pg}\" --create {Name} --script \"{Path.Combine(database, "Schema.sql")}\" --script \"{Path.Combine(database, "Data.sql")}\"")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                // Standard output and error are joined into the assertion message, so a failed
                // create or script shows why.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, output);
            }
        }

        public SqlConnection Open()
        {
            var connection = new SqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        public object Scalar(string sql, params object[] values)
        {
            using (SqlConnection connection = Open())
            using (var command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < values.Length; i++)
                {
                    // Values bind by position as @p0, @p1 and so on; null becomes DBNull.Value
                    // because a parameter whose Value is null counts as not supplied.
                    command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                }
                return command.ExecuteScalar();
            }
        }

        private static string FindRoot()
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the output folder to the one holding Mimerex.sln; with no such folder
            // the path eventually becomes null and Path.Combine throws.
            while (!File.Exists(Path.Combine(directory, "Mimerex.sln")))
            {
                directory = Path.GetDirectoryName(directory);
            }
            return directory;
        }
    }

    /// <summary>
    /// The collection named by Name implements ICollectionFixture, so xUnit builds one TestDatabase
    /// for every class marked with this collection.
    /// </summary>
    [CollectionDefinition(Name)]
    public class TestDatabaseCollection : ICollectionFixture<TestDatabase>
    {
        public const string Name = "database";
    }
}
