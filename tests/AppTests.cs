/*
 * Runs App's static sync, request and location methods against the ShopServer stub, which Shop's
 * static constructor starts once on a free loopback port. xUnit builds a new AppTests for each
 * test, and its constructor calls Shop.Reset, so every test starts with unedited shop data and an
 * empty database of its own. Shop.Edit rewrites the copied data between calls, and the server
 * picks the change up on its next request. Shop.Query reads App's database back as pipe-joined
 * rows. App and ShopServer hold static state that every test shares, which is why test
 * parallelization is turned off.
 */
using System.Net;
using System.Net.Sockets;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using SolvoTia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The shop's server stand-in on a free port with a copy of its data, and App's database in a temporary folder.
static class Shop
{
    static readonly string folder = Directory.CreateTempSubdirectory("solvotia").FullName;
    static readonly string data = ShopServer.DataFile;
    /// <summary>
    /// Chosen once at type initialization, so every test in the run shares one listener.
    /// </summary>
    public static readonly string Url = "http://127.0.0.1:" + FreePort() + "/";

    static Shop()
    {
        // The static constructor finishes before Reset's body runs, so Reset's first copy already
        // goes to the temporary file that the server reads.
        ShopServer.DataFile = Path.Combine(folder, "shop.json");
        ShopServer.Start(Url);
    }

    /// <summary>
    /// A new port on every read, free a moment ago and with nothing started on it, so requests to
    /// it cannot connect.
    /// </summary>
    public static string DeadUrl => "http://127.0.0.1:" + FreePort() + "/";

    /// <summary>
    /// Binding port 0 lets the system pick an unused port, and stopping the listener releases that
    /// port for the caller.
    /// </summary>
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void Reset()
    {
        // Overwriting discards whatever Shop.Edit changed in the previous test.
        File.Copy(data, ShopServer.DataFile, true);
        // A new file name per reset gives each test an empty database without deleting the earlier
        // ones.
        App.DBPath = Path.Combine(folder, Guid.NewGuid() + ".db");
        App.DBConn = "Data Source=" + App.DBPath + ";Version=3;";
        App.ServerUrl = Url;
        // Cleared because SyncErrors puts a quote into DeviceID.
        App.DeviceID = "";
        App.CreateDatabase();
    }

    public static void Edit(Action<JObject> change)
    {
        var json = JObject.Parse(File.ReadAllText(ShopServer.DataFile));
        change(json);
        File.WriteAllText(ShopServer.DataFile, json.ToString());
    }

    public static List<string> Query(string sql)
    {
        using var conn = new SqliteConnection(App.DBConn);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var rdr = cmd.ExecuteReader();
        var rows = new List<string>();
        while (rdr.Read())
            rows.Add(string.Join("|", Enumerable.Range(0, rdr.FieldCount).Select(rdr.GetValue)));
        return rows;
    }
}

public class AppTests
{
    public AppTests() => Shop.Reset();

    /// <summary>
    /// The four sync calls, in the order the tests expect; each returns "" on success or an error
    /// message otherwise.
    /// </summary>
    static string[] Sync() => new[] { App.GetCategories(), App.GetProducts(), App.GetProductPrices(), App.GetProductToppings() };

    [Fact]
    public void CreateDatabaseMakesTheTablesOfTheJobs()
    {
        // Subset only requires these tables to exist, so other objects in sqlite_master don't fail
        // it.
        Assert.Subset(Shop.Query("SELECT name FROM sqlite_master").ToHashSet(), new HashSet<string> { "AppUpdate", "ProductCategory", "ProductMenu", "ProductPrices", "ProductToppings", "Shops" });
        Assert.Equal(new[] { "0" }, Shop.Query("SELECT AppCheck FROM AppUpdate"));
    }

    [Fact]
    public void CheckEmail()
    {
        // The second argument decides the result for empty input: "" passes with true and fails
        // with false.
        Assert.True(App.CheckEmail("driver@shop.example", false));
        Assert.False(App.CheckEmail("driver@shop", true));
        Assert.True(App.CheckEmail("", true));
        Assert.False(App.CheckEmail("", false));
    }

    [Fact]
    public void CheckLocationIsFalseUntilThereIsAPosition()
    {
        // A position of 0,0 counts as none; a nonzero latitude is enough, even while longitude
        // stays 0.
        App.Latitude = App.Longitude = 0;
        Assert.False(App.CheckLocation());
        App.Latitude = 57.1;
        Assert.True(App.CheckLocation());
    }

    [Fact]
    public void GetJsonIsTheEnvelopeOfEveryRequest()
    {
        App.DeviceID = "device-1";
        // The envelope keeps an "[ExtraJson]" placeholder, and it is only valid JSON once that is
        // removed.
        var json = JObject.Parse(App.GetJson("GetShops").Replace("[ExtraJson]", ""));
        Assert.Equal("GetShops", (string)json["Head"]["DocType"]);
        Assert.Equal("device-1", (string)json["Body"]["DeviceToken"]);
        // The static credentials are restored before the assert, so a failed assert can't leave
        // them changed for later tests.
        var driver = (App.DriverUserName, App.DriverPassword);
        (App.DriverUserName, App.DriverPassword) = ("ann", "secret");
        json = JObject.Parse(App.GetJson("Refresh").Replace("[ExtraJson]", ""));
        (App.DriverUserName, App.DriverPassword) = driver;
        Assert.Equal("ann|secret", json["Head"]["UserName"] + "|" + json["Head"]["Password"]);
    }

    [Fact]
    public void FirstSyncStoresEveryRowAndSetsAppCheck()
    {
        Assert.All(Sync(), error => Assert.Equal("", error));
        // Kebabs is stored even though its Status is 0; DeviceTests sees it left out of the
        // category list, so the filtering happens when categories are shown, not when they are
        // stored.
        Assert.Equal(new[] { "1|Pizzas|2|1", "2|Burgers|1|1", "3|Drinks|3|1", "4|Kebabs|4|0" }, Shop.Query("SELECT CategoryID, CategoryDesc, Sorting, Status FROM ProductCategory ORDER BY CategoryID"));
        // Joins the one row with id 2 from each table; AppCheck reads 1 after the first sync.
        Assert.Equal(new[] { "Cheeseburger|4.95|12 inch|8.5|9.5|Peppers|3|1" }, Shop.Query("SELECT ProductName, m.SalePrice, SizeName, p.SalePrice, SalePrice2, ToppingName || '', ToppingFree, AppCheck"
            + " FROM ProductMenu m, ProductPrices p, ProductToppings t, AppUpdate WHERE m.ProductID = 2 AND p.PriceID = 2 AND t.PriceID = 2"));
    }

    [Fact]
    public void NextSyncTakesOnlyTheRowsEditedSince()
    {
        Sync();
        // One minute ahead of UTC now, so these LastEdit values are later than the last-sync date
        // App sends, and the server's Rows returns them.
        var later = DateTime.UtcNow.AddMinutes(1).ToString("yyyy-MM-dd HH:mm:ss");
        Shop.Edit(data =>
        {
            foreach (var (store, field, value) in new[] { ("Category", "CategoryDesc", "Pizzas and Pies"), ("Product", "ProductName", "Marinara"), ("Size", "SizeName", "9 inch"), ("Topping", "ToppingName", "Olives") })
            {
                data[store][0][field] = value;
                data[store][0]["LastEdit"] = later;
            }
            // Changed without a newer LastEdit, so the server doesn't resend it and the database
            // keeps "Burgers".
            data["Category"][1]["CategoryDesc"] = "not edited since";
            ((JArray)data["Category"]).Add(new JObject { ["CategoryID"] = 5, ["CategoryDesc"] = "Desserts", ["Sorting"] = 5, ["Status"] = 1, ["LastEdit"] = later });
        });
        Assert.All(Sync(), error => Assert.Equal("", error));
        // Category 1 is updated in place rather than added twice, and the new category 5 is added.
        Assert.Equal(new[] { "1|Pizzas and Pies", "2|Burgers", "3|Drinks", "4|Kebabs", "5|Desserts" }, Shop.Query("SELECT CategoryID, CategoryDesc FROM ProductCategory ORDER BY CategoryID"));
        Assert.Equal(new[] { "Marinara|9 inch|Olives" }, Shop.Query("SELECT ProductName, SizeName, ToppingName || '' FROM ProductMenu m, ProductPrices p, ProductToppings t WHERE m.ProductID = 1 AND p.PriceID = 1 AND t.PriceID = 1"));
    }

    [Fact]
    public void SyncErrors()
    {
        App.ServerUrl = Shop.DeadUrl;
        Assert.Equal("Unable To Get Category - Can't Connect", App.GetCategories());

        App.ServerUrl = Shop.Url;
        // The server checks each request's credentials against data's Login, so every call now
        // gets its Error message, which App reports after its prefix.
        Shop.Edit(data => data["Login"]["Password"] = "changed");
        Assert.Equal("Unable To Get Category - Invalid user name or password", App.GetCategories());

        // A quote in DeviceID makes the request fail to parse as JSON; the test expects the parse
        // error in App's message and no categories stored.
        App.DeviceID = "quote\"d";
        var error = App.GetCategories();
        Assert.StartsWith("Unable To Get Category - After parsing a value an unexpected character", error);
        Assert.Empty(Shop.Query("SELECT * FROM ProductCategory"));
    }

    [Fact]
    public void GetJobsStoresTheShopsNearestFirstAndArmsSendLocation()
    {
        // With this position the server's great-circle distances, rounded to two places, put West
        // first, at 0.38 miles.
        App.Latitude = 57.141;
        App.Longitude = -2.24;
        Assert.Equal("", App.GetJobs());
        Assert.Equal(new[] { "3|Solvo West|0.38", "1|Solvo Central|5.29", "2|Solvo North|5.62" }, Shop.Query("SELECT ShopID, ShopName, Distance FROM Shops ORDER BY Distance"));
        // GetJobs sets DriverRefreshTime to the current time.
        Assert.True((DateTime.Now - App.DriverRefreshTime).TotalSeconds < 5);
    }

    [Fact]
    public void SendLocationPostsOnceThirtySecondsHavePassedAndRetriesFiveSecondsAfterAFailure()
    {
        // With a refresh time from 2000 and a dead server, SendLocation leaves the time unchanged.
        App.DriverRefreshTime = new DateTime(2000, 1, 1);
        App.ServerUrl = Shop.DeadUrl;
        App.SendLocation();
        Assert.Equal(2000, App.DriverRefreshTime.Year);

        // 29 seconds is under the interval, so nothing is sent and the time stays as it was.
        App.DriverRefreshTime = DateTime.Now.AddSeconds(-29);
        var armed = App.DriverRefreshTime;
        App.SendLocation();
        Assert.Equal(armed, App.DriverRefreshTime);

        App.DriverRefreshTime = DateTime.Now.AddSeconds(-30);
        App.SendLocation();
        // After a failed send the time becomes about now minus 25 seconds, so the 30-second rule
        // comes due again 5 seconds later; the range allows half a second either way.
        Assert.InRange((DateTime.Now - App.DriverRefreshTime).TotalSeconds, 24.5, 25.5);

        App.ServerUrl = Shop.Url;
        App.DriverRefreshTime = DateTime.Now.AddSeconds(-30);
        App.SendLocation();
        // A successful send resets the time to now.
        Assert.InRange((DateTime.Now - App.DriverRefreshTime).TotalSeconds, 0, 1);
    }
}
