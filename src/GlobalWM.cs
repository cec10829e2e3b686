/*
 * Holds one process-wide, lazily created session for the web module. The session keeps the
 * company's cart credentials, which LoadCarts loads, and a carry-over count of API calls.
 */
using IdeaBlade.Persistence;
using RT2_5.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RT_WebModule
{
    /// <summary>
    /// The web module's session: the company's carts.
    /// </summary>
    public sealed class GlobalWM
    {
        /// <summary>
        /// Lazy&lt;T&gt; with its default mode creates the instance once, even when it is first
        /// reached from several threads.
        /// </summary>
        private static readonly Lazy<GlobalWM> lazy = new Lazy<GlobalWM>(() => new GlobalWM());
        public static GlobalWM Instance { get { return lazy.Value; } }

        public List<A2Cv1_1_CartCreds> CartCreds { get; private set; } = new List<A2Cv1_1_CartCreds>();

        public int CarryoverApiCalls { get; set; }

        public void LoadCarts(PersistenceManager pm, QueryStrategy strategy)
        {
            // The list is replaced, not appended to, so the old cart objects and their
            // TotalApiCalls counters are dropped.
            CartCreds = pm.GetEntities<A2Cv1_1_CartCreds>(strategy).ToList();
        }
    }
}

namespace RT_WebModule.ViewModels
{
    public class WebQtySyncDataViewModel
    {
        public int RecordCount { get; set; }
        public TimeSpan SyncDuration { get; set; }
    }
}
