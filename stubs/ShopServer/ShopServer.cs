// Stand-in for the shop's PHP ordering API behind App.ServerUrl: an HttpListener that answers App's JSON requests
// from the data in shop.json beside this file, read anew for each request.
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public static class ShopServer
{
    public static string DataFile = Path.Combine(Folder(), "shop.json");
    static readonly Dictionary<string, string> positions = new Dictionary<string, string>();

    static string Folder([CallerFilePath] string source = "") => Path.GetDirectoryName(source);

    public static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
        Start(prefix);
        Console.WriteLine("Shop server on " + prefix + ", data " + DataFile);
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(string prefix)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
                Serve(listener.GetContext());
        }) { IsBackground = true }.Start();
        return listener;
    }

    static void Serve(HttpListenerContext context)
    {
        string docType = "?", reply;
        try
        {
            var request = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
            docType = (string)request["Head"]["DocType"];
            reply = Answer(docType, request["Head"], request["Body"], JObject.Parse(File.ReadAllText(DataFile))).ToString(Formatting.None);
        }
        catch (JsonReaderException e)
        {
            reply = "JSON Error - " + e.Message;
        }
        Console.WriteLine(docType + ": " + (reply.Length > 150 ? reply.Substring(0, 150) + "..." : reply));
        var bytes = Encoding.UTF8.GetBytes(reply);
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    static JObject Answer(string docType, JToken head, JToken body, JObject data)
    {
        if ((string)head["UserName"] != (string)data["Login"]["UserName"] || (string)head["Password"] != (string)data["Login"]["Password"])
            return Reply("Error", new JObject { ["Message"] = "Invalid user name or password" });
        switch (docType)
        {
            case "GetCategories":
                return Rows(docType, data, body, "Category", "TotalCategory", "CategoryLastDate");
            case "GetProducts":
                return Rows(docType, data, body, "Product", "TotalProducts", "ProductLastDate");
            case "GetProductPrices":
                return Rows(docType, data, body, "Size", "TotalSizes", "ProductPricesLastUpdate");
            case "GetProductToppings":
                return Rows(docType, data, body, "Topping", "TotalToppings", "ProductToppingLastUpdate");
            case "GetShops":
                var shops = data["Shop"].Select(shop =>
                {
                    shop["Distance"] = Math.Round(Miles((double)body["Latitude"], (double)body["Longitude"], (double)shop["Latitude"], (double)shop["Longitude"]), 2);
                    return shop;
                }).OrderBy(shop => (double)shop["Distance"]).ToList();
                return Reply(docType, new JObject { ["TotalShops"] = shops.Count, ["Shop"] = new JArray(shops) });
            case "Refresh":
                positions[(string)body["DeviceToken"]] = body["Latitude"] + "," + body["Longitude"];
                return Reply(docType, new JObject { ["Position"] = positions[(string)body["DeviceToken"]] });
            default:
                return Reply("Error", new JObject { ["Message"] = "Unknown DocType " + docType });
        }
    }

    static JObject Reply(string docType, JObject body) => new JObject { ["Head"] = new JObject { ["DocType"] = docType }, ["Body"] = body };

    // Every row when the app has never synced (CheckApp 0), else only those edited after the date it sent.
    static JObject Rows(string docType, JObject data, JToken body, string name, string total, string since)
    {
        var rows = data[name].Where(row => (string)body["CheckApp"] == "0" || DateTime.Parse((string)row["LastEdit"]) > DateTime.Parse((string)body[since])).ToList();
        return Reply(docType, new JObject { [total] = rows.Count, [name] = new JArray(rows) });
    }

    // Great-circle distance in miles.
    static double Miles(double latitude1, double longitude1, double latitude2, double longitude2)
    {
        double Radians(double degrees) => degrees * Math.PI / 180;
        var a = Math.Pow(Math.Sin(Radians(latitude2 - latitude1) / 2), 2)
            + Math.Cos(Radians(latitude1)) * Math.Cos(Radians(latitude2)) * Math.Pow(Math.Sin(Radians(longitude2 - longitude1) / 2), 2);
        return 2 * 3958.8 * Math.Asin(Math.Sqrt(a));
    }
}
