/*
 * Gives each test class its own PostgreSQL database, built once from two schema files, and empties
 * all of that database's public tables before each test. The first instance of a class creates the
 * database through CreateDatabase and caches its connection string by class type, and later
 * instances reuse it. Tests seed rows and read results through Sql, Scalar and Number. They drive
 * bill operations through Run and start the example program through Example, which points MEM_DB
 * at the class database only while the call runs.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App;
using Kingdee.BOS.Core.DynamicForm;
using Npgsql;

// The example reads its database from MEM_DB, which is one per process: the classes run one by one.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace MemPlugIns.Tests
{
    /// <summary>
    /// Each test class works in a database of its own, made from the schema files; each test
    /// starts on empty tables.
    /// </summary>
    public abstract class DbTest
    {
        /// <summary>
        /// Falls back to a local server when MEM_DB is unset; CreateDatabase keeps only the host
        /// and credentials, because it replaces the database name.
        /// </summary>
        private static readonly string Server = Environment.GetEnvironmentVariable("MEM_DB") ?? "Host=localhost;Username=mem;Password=mem;Database=mem";

        /// <summary>
        /// Keyed by test class, so all tests of one class share one database, which is built on the
        /// first lookup.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, string> Databases = new ConcurrentDictionary<Type, string>();

        protected DbTest()
        {
            this.Context = new Context { ConnectionString = Databases.GetOrAdd(this.GetType(), CreateDatabase) };
            // xUnit builds a new instance for each test, so this runs before every test. One
            // TRUNCATE over every public table listed in pg_tables keeps the schema but removes
            // all rows.
            this.Sql("DO $$ BEGIN EXECUTE (SELECT 'TRUNCATE ' || string_agg(tablename, ',') FROM pg_tables WHERE schemaname = 'public'); END $$");
        }

        protected Context Context { get; }

        private static string CreateDatabase(Type type)
        {
            var builder = new NpgsqlConnectionStringBuilder(Server);
            // For example, FeeRequestTests gives mem_test_feerequesttests.
            string name = "mem_test_" + type.Name.ToLowerInvariant();
            builder.Database = "postgres";
            // The drop and the create run through the maintenance database postgres; FORCE ends
            // open sessions, so a database left from an earlier run is replaced.
            Execute(builder.ConnectionString, $"DROP DATABASE IF EXISTS {name} WITH (FORCE)");
            Execute(builder.ConnectionString, $"CREATE DATABASE {name}");
            builder.Database = name;
            // host.sql runs before mem.sql, in this fixed order.
            foreach (string file in new[] { "host.sql", "mem.sql" })
            {
                Execute(builder.ConnectionString, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Sql", file)));
            }
            return builder.ConnectionString;
        }

        private static object Execute(string connectionString, string sql)
        {
            using (var conn = new NpgsqlConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(sql, conn))
                {
                    // Returns the first column of the first row. A string can hold several
                    // statements, as the callers' seeding strings do.
                    return cmd.ExecuteScalar();
                }
            }
        }

        protected void Sql(string sql)
        {
            Execute(this.Context.ConnectionString, sql);
        }

        protected object Scalar(string sql)
        {
            return Execute(this.Context.ConnectionString, sql);
        }

        protected decimal Number(string sql)
        {
            return Convert.ToDecimal(Execute(this.Context.ConnectionString, sql));
        }

        /// <summary>Runs an operation on stored bills, as the example does.</summary>
        protected IOperationResult Run(string formId, string operation, params long[] ids)
        {
            // The bill ids are boxed to objects for the runner.
            return OperationRunner.Run(this.Context, formId, operation, ids.Cast<object>().ToArray());
        }

        /// <summary>Runs the example program against this class's database.</summary>
        protected int Example(params string[] args)
        {
            Environment.SetEnvironmentVariable("MEM_DB", this.Context.ConnectionString);
            try
            {
                return MemExample.Program.Main(args);
            }
            finally
            {
                Environment.SetEnvironmentVariable("MEM_DB", Server);
            }
        }
    }
}
