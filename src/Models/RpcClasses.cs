/*
 * Turns quantity push requests and cart orders into server-side calls whose results are gathered
 * in a2cRpcResult. CreatePushRequestRPC stores amounts as unprocessed push requests.
 * a2cPushRequestData gathers a product's requests into one amount with a Guid. PushQty sends each
 * amount to the valid carts of its inventory group through Api2CartClient and returns the Guids
 * that every cart accepted. PullOrdersRPC reads each valid cart's order list and creates or
 * updates A2Cv1_1_Orders rows, saving once at the end.
 */
using EntityServices.Api2Cart_v1_1;
using IdeaBlade.Persistence;
using Newtonsoft.Json.Linq;
using RT2_5.Models.Api2Cart_v1_1;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RT2_5.Models.Api2Cart_v1_1
{
    public class a2cQtyAdjustAmount
    {
        /// <summary>
        /// Carries the Guid of the a2cPushRequestData it came from, so PushQty's SuccessItems can
        /// be matched back to the grouped requests.
        /// </summary>
        public Guid Guid { get; set; }
        public long ProductId { get; set; }
        public long InvGroupId { get; set; }
        /// <summary>
        /// Sent as reduce_quantity when negative and as increase_quantity otherwise, zero included.
        /// It is ignored when SetQty is set.
        /// </summary>
        public int AdjustQty { get; set; }
        public int? SetQty { get; set; }
    }

    /// <summary>
    /// A group of push requests for one product and inventory group, pushed as one amount.
    /// </summary>
    public class a2cPushRequestData
    {
        public a2cPushRequestData(List<A2Cv1_1_PushRequests> pushRequests)
        {
            // Each group gets a fresh Guid, so its amount and its success entry can be paired.
            Guid = Guid.NewGuid();
            PushRequests = pushRequests;
            // The list must not be empty: index 0 throws on an empty list. The product and group
            // are taken from the first request only.
            ProductId = pushRequests[0].ProductId;
            InvGroupId = pushRequests[0].InvGroupId;
            // The latest request decides, even when its SetQty is null. For example, SetQty 5 at
            // 10:00 followed by null at 10:05 gives null. OrderBy is stable, so among equal dates
            // the last in the list wins.
            SetQty = pushRequests.OrderBy(r => r.CreateDate).Last().SetQty;
        }

        public Guid Guid { get; }
        public long ProductId { get; }
        public long InvGroupId { get; }
        public int? SetQty { get; }
        public List<A2Cv1_1_PushRequests> PushRequests { get; }

        public DateTime? MaxCreateDate
        {
            // The nullable cast makes an empty list give null instead of throwing.
            get { return PushRequests.Max(r => (DateTime?)r.CreateDate); }
        }

        public a2cQtyAdjustAmount GetAdjustRequest()
        {
            return new a2cQtyAdjustAmount
            {
                Guid = Guid,
                ProductId = ProductId,
                InvGroupId = InvGroupId,
                SetQty = SetQty,
                AdjustQty = PushRequests.Sum(r => r.Qty)
            };
        }
    }
}

namespace RT2_5.Models.RpcClasses
{
    public class a2cRpcResult
    {
        public bool IsContinue { get; set; }
        public int EntitiesCreated { get; set; }
        public int EntitiesUpdated { get; set; }
        public int TotalApiCalls { get; set; }
        public string Log { get; set; } = string.Empty;
        /// <summary>
        /// Each failure overwrites this, so it holds only the last one. The Log text keeps every
        /// failure.
        /// </summary>
        public Exception Exception { get; set; }
        /// <summary>
        /// Holds the Guids of amounts that every matching cart accepted.
        /// </summary>
        public List<Guid> SuccessItems { get; } = new List<Guid>();
    }

    public static class WebQtyPushRPC
    {
        /// <summary>
        /// A server method: args[0] is the list of amounts; each becomes an unprocessed push
        /// request.
        /// </summary>
        public static object CreatePushRequestRPC(PersistenceManager pm, params object[] args)
        {
            a2cRpcResult result = new a2cRpcResult();
            List<a2cQtyAdjustAmount> amounts = (List<a2cQtyAdjustAmount>)args[0];
            foreach (a2cQtyAdjustAmount amount in amounts)
            {
                // Only the listed fields are set, so IsProcessed keeps its default of false.
                pm.AddEntity(new A2Cv1_1_PushRequests
                {
                    ProductId = amount.ProductId,
                    InvGroupId = amount.InvGroupId,
                    Qty = amount.AdjustQty,
                    SetQty = amount.SetQty,
                    CreateDate = DateTime.Now
                });
            }
            // All the amounts are saved in one call. An empty list saves nothing and reports 0
            // created.
            pm.SaveChanges();
            result.EntitiesCreated = amounts.Count;
            result.IsContinue = true;
            return result;
        }

        /// <summary>
        /// A server method: args[0] is the amounts grouped by product. Each amount goes to every
        /// valid, selected cart of its inventory group, and succeeds when every such cart took it.
        /// </summary>
        public static object PushQty(PersistenceManager pm, params object[] args)
        {
            a2cRpcResult result = new a2cRpcResult();
            // The carts are read once and used for every amount.
            List<A2Cv1_1_CartCreds> carts = ValidCarts(pm);
            foreach (a2cQtyAdjustAmount amount in ((Dictionary<long, List<a2cQtyAdjustAmount>>)args[0]).Values.SelectMany(v => v))
            {
                bool success = true;
                // An amount whose group has no valid cart makes no call and still counts as a
                // success.
                foreach (A2Cv1_1_CartCreds cart in carts.Where(c => c.InvGroupId == amount.InvGroupId))
                {
                    try
                    {
                        Api2CartClient.ProductUpdate(cart, amount);
                        result.Log += $"Product {amount.ProductId} pushed to cart {cart.CartId}.{Environment.NewLine}";
                    }
                    catch (Exception ex)
                    {
                        // The failure is recorded and the loop goes on to the group's other carts.
                        // One failed cart keeps the amount out of SuccessItems even when other
                        // carts took it.
                        success = false;
                        result.Exception = ex;
                        result.Log += $"Product {amount.ProductId} failed on cart {cart.CartId}: {ex.Message}{Environment.NewLine}";
                    }
                }
                if (success) result.SuccessItems.Add(amount.Guid);
            }
            // The cart objects' counters are totalled after all the pushes.
            result.TotalApiCalls = carts.Sum(c => c.TotalApiCalls);
            return result;
        }

        internal static List<A2Cv1_1_CartCreds> ValidCarts(PersistenceManager pm)
        {
            // Reads the data source first and then the cache, keeping the carts that are both
            // valid and selected.
            return pm.GetEntities<A2Cv1_1_CartCreds>(QueryStrategy.DataSourceThenCache).Where(c => c.CartValid && c.ProviderSelected).ToList();
        }
    }

    public static class WebOrderRPC
    {
        /// <summary>
        /// A server method: pulls the orders of every valid, selected cart, creating a row for a
        /// new order and updating the row of a known one where a value changed.
        /// </summary>
        public static object PullOrdersRPC(PersistenceManager pm, params object[] args)
        {
            a2cRpcResult result = new a2cRpcResult();
            List<A2Cv1_1_CartCreds> carts = WebQtyPushRPC.ValidCarts(pm);
            // Loaded once for all carts. New rows are added to this list so that a repeated
            // order_id is found again rather than created twice.
            EntityList<A2Cv1_1_Orders> orders = pm.GetEntities<A2Cv1_1_Orders>(QueryStrategy.DataSourceThenCache);
            foreach (A2Cv1_1_CartCreds cart in carts)
            {
                try
                {
                    // Api2CartClient throws on a non-zero return_code. The catch below then moves
                    // on to the next cart, and rows changed before the error are still saved.
                    foreach (JToken order in Api2CartClient.OrderList(cart))
                    {
                        string orderId = (string)order["order_id"];
                        A2Cv1_1_Orders row = orders.FirstOrDefault(o => o.CartId == cart.CartId && o.OrderId == orderId);
                        if (row == null)
                        {
                            row = new A2Cv1_1_Orders { CartId = cart.CartId, OrderId = orderId };
                            pm.AddEntity(row);
                            orders.Add(row);
                            result.EntitiesCreated++;
                        }
                        // A missing status or totals value makes these lookups or casts throw.
                        // That failure ends the rest of this cart's orders.
                        row.Status = (string)order["status"]["id"];
                        row.Total = (decimal)order["totals"]["total"];
                        // A new row is counted as created, not as updated. A known row is counted
                        // when its RowState reads Modified after the assignments.
                        if (row.RowState == DataRowState.Modified) result.EntitiesUpdated++;
                    }
                }
                catch (Exception ex)
                {
                    result.Exception = ex;
                    result.Log += $"Orders of cart {cart.CartId} failed: {ex.Message}{Environment.NewLine}";
                }
            }
            // Creations and updates of all carts are saved together once, after every cart has
            // been read.
            pm.SaveChanges();
            result.TotalApiCalls = carts.Sum(c => c.TotalApiCalls);
            return result;
        }
    }
}
