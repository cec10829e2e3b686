using Newtonsoft.Json.Linq;
using RT2_5.Models.Api2Cart_v1_1;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace RT_WebModule.Tests
{
    /// <summary>
    /// The cart API stand-in in its own process on a free port, with a store file of its own.
    /// </summary>
    public sealed class CartApiServer : IDisposable
    {
        private readonly Process _process;
        public readonly string StoreFile = Path.GetTempFileName();

        public CartApiServer()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Starts mono on Api2Cart.exe from the test output folder, with the port and the store
            // file as its two arguments. Redirecting standard output requires UseShellExecute to
            // be false.
            _process = Process.Start(new ProcessStartInfo("mono", $"Api2Cart.exe {port} {StoreFile}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            // Mono reads the settings once a run, before the port is known: the test points the
            // settings that it holds at the stand-in.
            object configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Reads Mono's private configSystem field and its non-public Configuration property by
            // name to reach the Configuration object it holds.
            Configuration config = (Configuration)configSystem.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(configSystem);
            config.AppSettings.Settings["Api2CartUrl"].Value = $"http://127.0.0.1:{port}/v1.1/";
            TestDb.PumpUntil(() => new TcpClient().ConnectAsync("127.0.0.1", port).ContinueWith(t => !t.IsFaulted).Result);
        }

        /// <summary>
        /// Rewrites the whole store as single-quoted JSON; the doubled braces are interpolation
        /// escapes. Write(2, "Shipped") gives store-1 products 1 and 2 at quantity 10, plus orders
        /// A1 (Pending, 25.5) and A2 (Shipped, 12).
        /// </summary>
        public void Write(int products, string orderStatus)
        {
            File.WriteAllText(StoreFile, $@"{{ 'api_key': 'test-api-key', 'stores': {{ 'store-1': {{
                'products': [{string.Join(",", Enumerable.Range(1, products).Select(id => $"{{ 'id': {id}, 'quantity': 10 }}"))}],
                'orders': [{{ 'order_id': 'A1', 'status': {{ 'id': 'Pending' }}, 'totals': {{ 'total': 25.5 }} }},
                    {{ 'order_id': 'A2', 'status': {{ 'id': '{orderStatus}' }}, 'totals': {{ 'total': 12 }} }}] }} }} }}");
        }

        public int Quantity(int productId)
        {
            return (int)JObject.Parse(File.ReadAllText(StoreFile))["stores"]["store-1"]["products"].Single(p => (int)p["id"] == productId)["quantity"];
        }

        public void Dispose()
        {
            _process.Kill();
            File.Delete(StoreFile);
        }
    }

    /// <summary>
    /// Every test here shares the one server and store file, so each writes the store it needs
    /// before acting.
    /// </summary>
    public class CartApiTests : IClassFixture<CartApiServer>
    {
        private readonly CartApiServer _cart;

        public CartApiTests(CartApiServer cart)
        {
            _cart = cart;
        }

        /// <summary>
        /// Queues one adjustment as a one-item list; the inventory group defaults to 1.
        /// </summary>
        private static void Queue(GlobalPM session, int productId, int adjustQty, long invGroupId = 1)
        {
            session.CreateQtyPushRequests(new[] { new a2cQtyAdjustAmount { ProductId = productId, InvGroupId = invGroupId, AdjustQty = adjustQty } }.ToList());
        }

        /// <summary>
        /// PostgreSQL's count(*) is bigint, which Npgsql returns as long, hence the cast.
        /// </summary>
        private static long Unprocessed()
        {
            return (long)TestDb.Sql("SELECT count(*) FROM A2Cv1_1_PushRequests WHERE NOT IsProcessed");
        }

        /// <summary>
        /// Takes the single statistic whose Display starts with the name and drops the name plus
        /// the two characters after it. A Display of "Quantities To Sync: 2" gives "2". No match,
        /// or two matches, throws.
        /// </summary>
        private static string Stat(GlobalPM session, string name)
        {
            return session.GetApiStats().Single(s => s.Display.StartsWith(name)).Display.Substring(name.Length + 2);
        }

        [Fact]
        public void PushQuantities_ReachTheCartPageAfterPage()
        {
            GlobalPM session = TestDb.LogIn();
            _cart.Write(12, "Pending");
            for (int id = 1; id <= 12; id++) Queue(session, id, id);
            session.StartRpcCall_Quantity();
            Assert.Equal("2", Stat(session, "Quantities To Sync"));
            TestDb.PumpUntil(() => Unprocessed() == 0);
            Assert.All(Enumerable.Range(1, 12), id => Assert.Equal(10 + id, _cart.Quantity(id)));
        }

        [Fact]
        public void PullOrders_CreatesThenUpdatesTheRows()
        {
            GlobalPM session = TestDb.LogIn();
            _cart.Write(1, "Pending");
            session.StartRpcCall_Orders();
            TestDb.PumpUntil(() => Stat(session, "Total Entities Created From API Calls") == "2");
            _cart.Write(1, "Shipped");
            session.StartRpcCall_Orders();
            TestDb.PumpUntil(() => Stat(session, "Total Entities Updated From API Calls") == "1");
            Assert.Equal("Shipped", TestDb.Sql("SELECT Status FROM A2Cv1_1_Orders WHERE OrderId = 'A2'"));
            Assert.Equal(2L, TestDb.Sql("SELECT count(*) FROM A2Cv1_1_Orders"));
        }

        [Fact]
        public void ApiStats_CountTheCallsOfPushesAndPulls()
        {
            GlobalPM session = TestDb.LogIn();
            _cart.Write(1, "Pending");
            Queue(session, 1, 3);
            session.StartRpcCall_Quantity();
            session.StartRpcCall_Orders();
            TestDb.PumpUntil(() => Unprocessed() == 0 && Stat(session, "Total Entities Created From API Calls") == "2");
            Assert.Equal("2", Stat(session, "Total API Calls This Run Of The Program"));
            Assert.Equal("1", Stat(session, "Total Entities Updated From API Calls"));
        }

        [Fact]
        public void RequestsFetchedAgain_ArePushedOnce()
        {
            GlobalPM session = TestDb.LogIn();
            _cart.Write(11, "Pending");
            Queue(session, 1, 5);
            session.StartRpcCall_Quantity();
            Queue(session, 1, 2);
            session.StartRpcCall_Quantity();
            TestDb.PumpUntil(() => Unprocessed() == 0 && Stat(session, "Quantities To Sync") == "0");
            // Product 1 started at 10 and got +5 and +2, so 17 means each request reached the cart
            // once; a request pushed twice would give 19 or 22.
            Assert.Equal(17, _cart.Quantity(1));
            // A request still queued behind the page is not fetched and added again either.
            for (int id = 1; id <= 11; id++) Queue(session, id, 1);
            session.StartRpcCall_Quantity();
            Queue(session, 11, 2);
            session.StartRpcCall_Quantity();
            TestDb.PumpUntil(() => Unprocessed() == 0 && Stat(session, "Quantities To Sync") == "0");
            // Product 11 goes from 10, plus 1, plus 2, to 13.
            Assert.Equal(13, _cart.Quantity(11));
            // Nor is the rest of a queue whose page failed to save when the next sync loads anew.
            for (int id = 1; id <= 11; id++) Queue(session, id, 1);
            session.StartRpcCall_Quantity();
            // The next update of A2Cv1_1_PushRequests fails. LastQtySync is cleared before each
            // wait, so each wait ends only when a sync sets it again.
            TestDb.FailNextUpdate("A2Cv1_1_PushRequests");
            session.LastQtySync = null;
            TestDb.PumpUntil(() => session.LastQtySync != null);
            session.LastQtySync = null;
            session.StartRpcCall_Quantity();
            TestDb.PumpUntil(() => session.LastQtySync != null);
            // Product 11 moves from 13 to 14, so its +1 reached the cart once across the failed
            // sync and the one after it.
            Assert.Equal(14, _cart.Quantity(11));
        }

        [Fact]
        public void RefusedStoreKey_LeavesItsRequestsUnprocessed()
        {
            GlobalPM session = TestDb.LogIn();
            _cart.Write(1, "Pending");
            // Group 2 gets cart credentials with store key unknown, while the store file lists
            // only store-1.
            TestDb.Sql("INSERT INTO A2Cv1_1_CartCreds (InvGroupId, StoreKey, CartValid, ProviderSelected) VALUES (2, 'unknown', true, true)");
            Queue(session, 1, 4);
            Queue(session, 1, 6, 2);
            session.LastQtySync = null;
            session.StartRpcCall_Quantity();
            TestDb.PumpUntil(() => session.LastQtySync != null);
            // Group 1's +4 lands (10 to 14), while the unprocessed request read back belongs to
            // group 2.
            Assert.Equal(14, _cart.Quantity(1));
            Assert.Equal(2L, TestDb.Sql("SELECT InvGroupId FROM A2Cv1_1_PushRequests WHERE NOT IsProcessed"));
        }
    }
}
