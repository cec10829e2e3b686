/*
 * Checks GlobalPM against the test database. Each test gets a logged-in session from TestDb.LogIn
 * and acts on it or its PersistenceManager. It then checks the outcome through TestDb.Sql queries,
 * entity row states, returned values or the log file text. Expected values come from the log-in
 * data, such as company code 7, inventory group 1 named Main Store, and workstation FRONT1 with
 * user admin.
 */
using EntityServices;
using IdeaBlade.Persistence;
using RT2_5.Models;
using RT2_5.Models.Api2Cart_v1_1;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace RT_WebModule.Tests
{
    public class SessionTests
    {
        /// <summary>
        /// Reads the whole log file named by the LogFile setting, relative to the test output
        /// folder. Callers search it with Contains, so earlier entries in the same file are
        /// searched too.
        /// </summary>
        private static string LogText()
        {
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["LogFile"]));
        }

        [Fact]
        public void CreateQtyPushRequests_QueuesUnprocessedRequests()
        {
            GlobalPM session = TestDb.LogIn();
            session.CreateQtyPushRequests(new List<a2cQtyAdjustAmount>
            {
                new a2cQtyAdjustAmount { ProductId = 101, InvGroupId = 1, AdjustQty = 3 },
                new a2cQtyAdjustAmount { ProductId = 102, InvGroupId = 1, SetQty = 8 }
            });
            // Both the adjust and the set request are stored unprocessed, and the set request
            // keeps 8 in SetQty.
            Assert.Equal(2L, TestDb.Sql("SELECT count(*) FROM A2Cv1_1_PushRequests WHERE NOT IsProcessed"));
            Assert.Equal(8, TestDb.Sql("SELECT SetQty FROM A2Cv1_1_PushRequests WHERE ProductId = 102"));
        }

        [Fact]
        public void ConnectionChecks_AnswerForTheManagersDataSource()
        {
            GlobalPM session = TestDb.LogIn();
            Assert.True(session.IsConnected());
            Assert.True(session.IsConnectedWithRetry());
            Assert.True(session.CheckDbConnectivity());
            Assert.NotNull(session.CheckIsConnected());
            // A manager on the key "missing" must turn both checks false, so they test the
            // session's current manager rather than a fixed connection.
            session.PersistenceManager = new PersistenceManager("missing");
            Assert.False(session.IsConnected());
            Assert.False(session.CheckDbConnectivity());
        }

        [Fact]
        public void QueryStrategy_FollowsTheNetworkState()
        {
            GlobalPM session = TestDb.LogIn();
            session.NetworkState = "ONLINE";
            // ONLINE gives DataSourceThenCache. LAN ONLY gives it only with IsLAN true and Normal
            // otherwise. OFFLINE gives Normal.
            Assert.Equal(QueryStrategy.DataSourceThenCache, session.CheckQueryStrategy());
            session.NetworkState = "LAN ONLY";
            session.IsLAN = false;
            Assert.Equal(QueryStrategy.Normal, session.CheckQueryStrategy());
            session.IsLAN = true;
            Assert.Equal(QueryStrategy.DataSourceThenCache, session.CheckQueryStrategy());
            session.NetworkState = "OFFLINE";
            Assert.Equal(QueryStrategy.Normal, session.CheckQueryStrategy());
            // GetQueryStrategy answers with ActiveQueryStrategy as set, here CacheOnly; the next
            // lines set it back to Normal.
            session.ActiveQueryStrategy = QueryStrategy.CacheOnly;
            Assert.Equal(QueryStrategy.CacheOnly, session.GetQueryStrategy());
            session.ActiveQueryStrategy = QueryStrategy.Normal;
        }

        [Fact]
        public void SaveEntitiesSafely_SavesPendingChanges()
        {
            GlobalPM session = TestDb.LogIn();
            session.InvGroup.DisplayName = "Renamed";
            Assert.Equal(SaveOperation.Normal, session.SaveEntitiesSafely(LoggingService.Instance, "TRACE").SaveResult.SaveOperation);
            Assert.Equal("Renamed", TestDb.Sql("SELECT DisplayName FROM InvGroup WHERE InvGroupId = 1"));
            // A save that fails on a connection error answers with its retry's result.
            TestDb.FailNextUpdate("InvGroup");
            session.InvGroup.DisplayName = "Retried";
            Assert.Equal(SaveOperation.Normal, session.SaveEntitiesSafely(LoggingService.Instance, "TRACE").SaveResult.SaveOperation);
            Assert.Equal("Retried", TestDb.Sql("SELECT DisplayName FROM InvGroup WHERE InvGroupId = 1"));
        }

        [Fact]
        public void SaveEntitesSafely_FailedSaveRejectsEveryPendingChange()
        {
            GlobalPM session = TestDb.LogIn();
            // Workstation ORPHAN points at group 999, and the save of it with the renamed group is
            // expected to fail. SaveResult comes back null and every pending change is undone: the
            // name reverts, the workstation is detached, and the row keeps Main Store.
            session.InvGroup.DisplayName = "Renamed";
            Workstation orphan = new Workstation { WorkstationName = "ORPHAN", InvGroupId = 999 };
            Assert.Null(session.SaveEntitesSafely(new EntityList<Entity> { orphan, session.InvGroup }, LoggingService.Instance, "TRACE").SaveResult);
            Assert.Equal("Main Store", session.InvGroup.DisplayName);
            Assert.Equal(DataRowState.Detached, orphan.RowState);
            Assert.Equal("Main Store", TestDb.Sql("SELECT DisplayName FROM InvGroup WHERE InvGroupId = 1"));
        }

        [Fact]
        public void SaveEntitesSafely_AttachesDetachedEntitiesAndSavesDuplicatesOnce()
        {
            GlobalPM session = TestDb.LogIn();
            // The employee is never added to the manager and appears twice in the list. It must
            // end Unchanged with EmployeeId equal to the stored row's key, so the database's key
            // replaced the temporary one.
            Employee employee = new Employee { UserName = "new" };
            session.SaveEntitesSafely(new EntityList<Entity> { employee, employee }, LoggingService.Instance, "TRACE");
            Assert.Equal(DataRowState.Unchanged, employee.RowState);
            Assert.Equal(employee.EmployeeId, TestDb.Sql("SELECT EmployeeId FROM Employee WHERE UserName = 'new'"));
        }

        [Fact]
        public void PersistenceOrder_SavesParentsBeforeChildren()
        {
            GlobalPM session = TestDb.LogIn();
            // PersistenceOrder must put parents before their children, such as InvGroup before
            // Workstation and cart credentials before orders.
            List<Type> order = session.PersistenceManager.DefaultSaveOptions.PersistenceOrder.ToList();
            Assert.True(order.IndexOf(typeof(InvGroup)) < order.IndexOf(typeof(Workstation)));
            Assert.True(order.IndexOf(typeof(A2Cv1_1_CartCreds)) < order.IndexOf(typeof(A2Cv1_1_Orders)));
            // The workstation holds the group's temporary negative key and is added first. Saving
            // in persistence order inserts the group first, and the returned InvGroupId is then
            // written into each cached entity holding the temporary key. The workstation row
            // therefore gets the real key.
            InvGroup group = new InvGroup { DisplayName = "Back Store" };
            Workstation workstation = new Workstation { WorkstationName = "BACK1", InvGroupId = group.InvGroupId };
            session.PersistenceManager.AddEntity(workstation);
            session.PersistenceManager.AddEntity(group);
            session.SaveChanges();
            Assert.Equal(group.InvGroupId, TestDb.Sql("SELECT InvGroupId FROM Workstation WHERE WorkstationName = 'BACK1'"));
        }

        [Fact]
        public void EmployeePermissions_MatchTrimmedAndCaseSensitive()
        {
            GlobalPM session = TestDb.LogIn();
            // Permission names are trimmed but not case-folded before matching, and the test
            // employee lacks Web Quantities.
            Assert.True(session.EmployeeHasPermission(" Web Orders "));
            Assert.False(session.EmployeeHasPermission("web orders"));
            Assert.False(session.EmployeeHasPermission("Web Quantities"));
        }

        [Fact]
        public void LanguagePack_ComesFromTheCulturesFile()
        {
            GlobalPM session = TestDb.LogIn();
            // The de-DE pack labels statsLabel as API-Statistik; fr-FR has no pack and gives null.
            RT2_5.Models.Unmapped.Form form = session.GetLanguagePackForForm(new CultureInfo("de-DE"), "MainForm", LoggingService.Instance, true);
            Assert.Equal("API-Statistik", form.Labels.Single(l => l.Name == "statsLabel").Text);
            Assert.Null(session.GetLanguagePackForForm(new CultureInfo("fr-FR"), "MainForm", LoggingService.Instance, true));
        }

        [Fact]
        public void CheckForUpdates_IsRefusedWhenNotAllowedOrNotDeployed()
        {
            GlobalPM session = TestDb.LogIn();
            // With updates not allowed, the check refuses and logs the eligibility message. With
            // updates allowed, it still refuses, because the deployment stub reports the
            // application as not network deployed.
            Assert.False(session.CheckForUpdates(false, "c", "w", "u", LoggingService.Instance, "TRACE"));
            Assert.Contains("Company is not eligable for updates.", LogText());
            Assert.False(session.CheckForUpdates(true, "c", "w", "u", LoggingService.Instance, "TRACE"));
            Assert.Contains("Application is not Network Deployed. Cannot Update.", LogText());
            Assert.False(string.IsNullOrEmpty(session.ProductVersion));
        }

        [Fact]
        public void Cache_DropsQuantitiesAndRollsBackToTheCheckpoint()
        {
            GlobalPM session = TestDb.LogIn();
            // The quantity row is inserted directly into the table, so the first Normal query of
            // InvStoreQty fetches it. After RemoveQuantitiesFromCache, a CacheOnly query finds
            // none.
            TestDb.Sql("INSERT INTO InvStoreQty (ProductId, InvGroupId, Qty) VALUES (101, 1, 4)");
            Assert.Single(session.PersistenceManager.GetEntities<InvStoreQty>(QueryStrategy.Normal));
            session.RemoveQuantitiesFromCache();
            Assert.Empty(session.PersistenceManager.GetEntities<InvStoreQty>(QueryStrategy.CacheOnly));
            session.BeginCheckpoint();
            session.InvGroup.DisplayName = "Renamed";
            Employee employee = new Employee { UserName = "new" };
            session.PersistenceManager.AddEntity(employee);
            // RollbackCheckpoint runs twice after one BeginCheckpoint, so the second call must not
            // throw. Afterwards the rename is gone and the added employee is detached.
            session.RollbackCheckpoint();
            session.RollbackCheckpoint();
            Assert.Equal("Main Store", session.InvGroupName);
            Assert.Equal(DataRowState.Detached, employee.RowState);
        }

        [Fact]
        public void SessionFacts_ComeFromTheLogIn()
        {
            GlobalPM session = TestDb.LogIn();
            // Company, workstation, user and group names all come from the log-in data.
            Assert.Equal(7, session.CompanyCode);
            Assert.Equal("Test Company", session.ExCoreInfo.Company.CompanyName);
            Assert.Equal("FRONT1 admin Main Store", $"{session.WorkstationName} {session.Username} {session.InvGroupName}");
            Assert.Equal("C4", session.CostFormatString);
            // A blank workstation logging level must fall back to TRACE.
            session.Workstation.LoggingLevel = " ";
            Assert.Equal("TRACE", session.LoggingLevel);
        }

        [Fact]
        public void Logging_WritesEntriesAtOrAboveTheLevel()
        {
            GlobalPM session = TestDb.LogIn();
            // A new tag for each run keeps entries already in the log file from matching.
            string tag = Guid.NewGuid().ToString();
            // At level INFO a trace entry is dropped and an info entry is written; the same info
            // entry at level ERROR is dropped.
            LoggingService.Instance.LogTrace("trace " + tag, "INFO");
            LoggingService.Instance.LogInfo("info " + tag, "INFO");
            LoggingService.Instance.LogInfo("hidden " + tag, "ERROR");
            // The exception entry must name company, workstation and user in parentheses, followed
            // on the next line by the Head Office 2.5 Exception text.
            LoggingService.Instance.LogException(new InvalidOperationException("failed " + tag), session.ExCoreInfo, true);
            string log = LogText();
            Assert.DoesNotContain("trace " + tag, log);
            Assert.Contains("info " + tag, log);
            Assert.DoesNotContain("hidden " + tag, log);
            Assert.Contains($"failed {tag} (Company: Test Company, Workstation: FRONT1, User: admin){Environment.NewLine}Head Office 2.5 Exception", log);
        }
    }
}
