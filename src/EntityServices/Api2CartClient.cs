using Newtonsoft.Json.Linq;
using RT2_5.Models;
using RT2_5.Models.Api2Cart_v1_1;
using System;
using System.Configuration;
using System.Net;

namespace EntityServices.Api2Cart_v1_1
{
    /// <summary>
    /// The cart API v1.1 client: an HTTP GET of &lt;Api2CartUrl&gt;&lt;method&gt;.json with the api_key
    /// of the settings and the cart's store_key. Each call counts as one API call of the cart.
    /// </summary>
    public static class Api2CartClient
    {
        public static void ProductUpdate(A2Cv1_1_CartCreds cart, a2cQtyAdjustAmount amount)
        {
            string quantity = amount.SetQty != null ? $"quantity={amount.SetQty}"
                : amount.AdjustQty < 0 ? $"reduce_quantity={-amount.AdjustQty}" : $"increase_quantity={amount.AdjustQty}";
            Call(cart, "product.update", $"&id={amount.ProductId}&{quantity}");
        }

        public static JArray OrderList(A2Cv1_1_CartCreds cart)
        {
            return (JArray)Call(cart, "order.list", string.Empty)["order"];
        }

        /// <summary>
        /// Returns the result of a call whose return_code is 0; any other code throws with the
        /// return_message.
        /// </summary>
        private static JToken Call(A2Cv1_1_CartCreds cart, string method, string query)
        {
            cart.TotalApiCalls++;
            string url = $"{ConfigurationManager.AppSettings["Api2CartUrl"]}{method}.json?api_key={Uri.EscapeDataString(ConfigurationManager.AppSettings["Api2CartApiKey"])}"
                + $"&store_key={Uri.EscapeDataString(cart.StoreKey)}{query}";
            using (WebClient client = new WebClient())
            {
                JObject response = JObject.Parse(client.DownloadString(url));
                if ((int)response["return_code"] != 0)
                {
                    throw new InvalidOperationException($"{method}: {response["return_message"]}");
                }
                return response["result"];
            }
        }
    }
}
