/*
 * Rebuilds the PostgreSQL test data from a fixed seed over the "default" connection string, then
 * logs in by calling the program's start with the seeded workstation and user. Tests can also make
 * the next update of a table fail once, and can pump the Windows Forms message loop until a
 * condition holds. Parallel runs are turned off because every test shares the same tables.
 */
using Npgsql;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RT_WebModule.Tests
{
    /// <summary>
    /// The test database, laid anew for each test, and the log-in through the program's start.
    /// </summary>
    internal static class TestDb
    {
        /// <summary>
        /// RESTART IDENTITY makes inserted rows take ids from 1 in insertion order, so the literal
        /// ids below name earlier rows. Dropping fail_once with CASCADE also removes any trigger
        /// left by FailNextUpdate.
        /// </summary>
        private const string Seed = @"DROP FUNCTION IF EXISTS fail_once() CASCADE;
            TRUNCATE CompanyInfo, CompanySettings, InvGroup, Workstation, Employee, Permission, EmployeePermission,
                InvStoreQty, A2Cv1_1_CartCreds, A2Cv1_1_PushRequests, A2Cv1_1_Orders RESTART IDENTITY CASCADE;
            INSERT INTO CompanyInfo VALUES (7, 'Test Company', 4);
            INSERT INTO CompanySettings (CompanyCode) VALUES (7);
            INSERT INTO InvGroup (DisplayName) VALUES ('Main Store'), ('Other Store');
            INSERT INTO Workstation (WorkstationName, InvGroupId, LoggingLevel) VALUES ('FRONT1', 1, 'TRACE');
            INSERT INTO Employee (UserName) VALUES ('admin'), ('clerk');
            INSERT INTO Permission (Display) VALUES ('Web Orders'), ('Web Quantities');
            INSERT INTO EmployeePermission (EmployeeId, PermissionId) VALUES (1, 1), (2, 2);
            INSERT INTO A2Cv1_1_CartCreds (InvGroupId, StoreKey, CartValid, ProviderSelected) VALUES (1, 'store-1', true, true);";

        internal static GlobalPM LogIn()
        {
            Sql(Seed);
            // Reseeding comes first, so each login starts from the same rows.
            Assert.Null(Program.Start("FRONT1", "admin"));
            // Completed server calls come back on this thread's Windows Forms context, as in the program.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            return GlobalPM.Instance;
        }

        internal static object Sql(string sql)
        {
            // Each call opens its own connection, and several statements run as one batch.
            using (NpgsqlConnection conn = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["default"].ConnectionString))
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
            {
                conn.Open();
                // Returns the first column of the first row, or null when the batch yields no
                // rows.
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// The next update of the table fails once with a connection error's message, as a dropped request would.
        /// </summary>
        internal static void FailNextUpdate(string table)
        {
            // Recreating the sequence resets the count. The first row update raises and aborts its
            // statement, and every later update passes. The table name goes into the SQL text
            // unquoted.
            Sql($@"DROP SEQUENCE IF EXISTS fail_count; CREATE SEQUENCE fail_count;
                CREATE FUNCTION fail_once() RETURNS trigger AS $$ BEGIN
                    IF nextval('fail_count') = 1 THEN RAISE EXCEPTION 'The request was aborted'; END IF; RETURN NEW; END $$ LANGUAGE plpgsql;
                CREATE TRIGGER fail_once BEFORE UPDATE ON {table} FOR EACH ROW EXECUTE FUNCTION fail_once();");
        }

        internal static void PumpUntil(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Pumping lets completions posted to the Windows Forms context run on this thread,
            // which would otherwise never see them.
            while (!done())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out");
                Application.DoEvents();
                // The short sleep keeps the loop from spinning between pumps.
                Thread.Sleep(10);
            }
        }
    }
}
