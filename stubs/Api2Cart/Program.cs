// Stand-in for the cart API's server (v1.1), which can't be had here: a small HTTP server on
// 127.0.0.1 that answers product.update.json and order.list.json for the stores of a JSON file.
// Usage: mono Api2Cart.exe <port> <stores.json>. The file holds the api_key and the stores by
// store_key, each with its products (id, quantity) and its orders; new quantities are written back.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Api2Cart
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
            listener.Start();
            Console.WriteLine($"Cart API stand-in on http://127.0.0.1:{args[0]}/v1.1/ for {args[1]}");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                JObject answer;
                try
                {
                    answer = Answer(context.Request.Url.AbsolutePath, context.Request.QueryString, args[1]);
                }
                catch (Exception ex)
                {
                    answer = Refuse(ex.Message);
                }
                byte[] body = Encoding.UTF8.GetBytes(answer.ToString());
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private static JObject Answer(string path, NameValueCollection query, string storeFile)
        {
            JObject data = JObject.Parse(File.ReadAllText(storeFile));
            if (query["api_key"] != (string)data["api_key"])
            {
                return Refuse("Incorrect API Key");
            }
            JToken store = data["stores"][query["store_key"] ?? string.Empty];
            if (store == null)
            {
                return Refuse("Incorrect Store Key");
            }
            if (path.EndsWith("/product.update.json"))
            {
                JToken product = store["products"].FirstOrDefault(p => (string)p["id"] == query["id"]);
                if (product == null)
                {
                    return Refuse($"Product with id {query["id"]} not found");
                }
                int quantity = query["quantity"] != null ? int.Parse(query["quantity"]) : (int)product["quantity"];
                product["quantity"] = quantity + int.Parse(query["increase_quantity"] ?? "0") - int.Parse(query["reduce_quantity"] ?? "0");
                File.WriteAllText(storeFile, data.ToString());
                return Success(new JObject { ["updated_items"] = 1 });
            }
            if (path.EndsWith("/order.list.json"))
            {
                return Success(new JObject { ["orders_count"] = store["orders"].Count(), ["order"] = store["orders"] });
            }
            return Refuse($"Method {path} not found");
        }

        private static JObject Success(JObject result)
        {
            return new JObject { ["return_code"] = 0, ["return_message"] = string.Empty, ["result"] = result };
        }

        private static JObject Refuse(string message)
        {
            return new JObject { ["return_code"] = 1, ["return_message"] = message };
        }
    }
}
