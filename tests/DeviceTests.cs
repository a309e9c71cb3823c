using Android;
using SolvoTia;
using Xunit;

// The app as a user runs it: started on the stand-in device, against the shop's server stand-in.
public class DeviceTests
{
    /// <summary>
    /// A null url means the live server stub; tests pass Shop.DeadUrl to start the app without a
    /// server.
    /// </summary>
    static string StartApp(string url = null)
    {
        Shop.Reset();
        App.ServerUrl = url ?? Shop.Url;
        Device.Start();
        // Device.Start can return before the first activity is current, so the test waits up to
        // ten seconds for it.
        Assert.True(SpinWait.SpinUntil(() => Device.Current is MainActivity, 10000));
        Device.Run(() => { });
        return Device.Screen();
    }

    [Fact]
    public void StartSyncsAndOpensTheHomeScreen()
    {
        var screen = StartApp();
        Assert.StartsWith("== MainActivity: SolvoTia [icon_menu] ==\n", screen);
        Assert.Contains("pager: page 1 of 4\n", screen);
        // The indicator stub draws one circle for each page and fills the current one.
        Assert.Contains("indicator: ●○○○\n", screen);
        Assert.Contains("menu: cart\n", screen);
        // A successful sync shows no toast; compare the Can't Connect toast in the next test.
        Assert.DoesNotContain("toast", screen);
        Assert.Equal(4, Shop.Query("SELECT * FROM ProductCategory").Count);
    }

    [Fact]
    public void StartWithoutServerShowsTheErrorAndOpensTheHomeScreen()
    {
        Assert.Contains("toast: Unable To Get Category - Can't Connect", StartApp(Shop.DeadUrl));
    }

    [Theory]
    [InlineData("tap placeorder")]
    [InlineData("tap cart")]
    public void PlaceOrderAndCartOpenTheActiveCategoriesInOrder(string command)
    {
        StartApp();
        Device.Command(command);
        // Only the Category activity is still listed; MainActivity is gone.
        Assert.Equal(new[] { "Category" }, Device.Activities.Select(activity => activity.GetType().Name));
        // Kebabs, with Status 0, is left out, and the order follows Sorting (Burgers 1, Pizzas 2,
        // Drinks 3) rather than CategoryID.
        Assert.Contains("categoryList: Burgers | Pizzas | Drinks\n", Device.Screen());
    }

    [Fact]
    public void DrawerItems()
    {
        StartApp();
        Device.Command("tap address");
        Assert.Contains("toast: Home selected!", Device.Screen());
        Device.Command("tap details");
        Assert.Contains("toast: Message selected!", Device.Screen());
        // Exit only closes the drawer: no toast, and MainActivity is still current.
        Device.Command("tap exit");
        var screen = Device.Screen();
        Assert.Contains("drawer closed", screen);
        Assert.DoesNotContain("toast", screen);
        Assert.IsType<MainActivity>(Device.Current);
    }

    [Fact]
    public void BackFinishesTheHomeScreen()
    {
        StartApp();
        Device.Command("back");
        Assert.Empty(Device.Activities);
    }

    [Fact]
    public void SlideshowTurnsThePageAfterTenSeconds()
    {
        StartApp();
        // Eleven seconds covers the ten-second slide interval with a margin, so this test takes at
        // least that long.
        Thread.Sleep(11000);
        Device.Run(() => { });
        var screen = Device.Screen();
        Assert.Contains("pager: page 2 of 4\n", screen);
        Assert.Contains("indicator: ○●○○\n", screen);
    }

    [Fact]
    public void EnableLocationAsksWhileAProviderIsOff()
    {
        StartApp();
        var asked = true;
        // With every provider on, EnableLocation returns false and opens no dialog.
        Device.Run(() => asked = App.EnableLocation(Device.Current));
        Assert.False(asked);
        Assert.DoesNotContain("dialog", Device.Screen());

        Device.GpsEnabled = false;
        Device.Run(() => asked = App.EnableLocation(Device.Current));
        Assert.True(asked);
        Assert.Contains("dialog: Location Services Not Active", Device.Screen());
        Device.Command("tap Enable");
        Assert.Contains("opened android.settings.LOCATION_SOURCE_SETTINGS", Device.Screen());
    }

    [Fact]
    public void IsConnectedAndIsLocationOnFollowTheDevice()
    {
        StartApp();
        Assert.True(App.IsConnected(Device.Current) && App.IsLocationOn(Device.Current));
        Device.NetworkConnected = Device.GpsEnabled = false;
        Assert.False(App.IsConnected(Device.Current));
        Assert.False(App.IsLocationOn(Device.Current));
    }

    [Fact]
    public void CloseKeyboardHidesTheKeyboardOfTheFocusedView()
    {
        StartApp();
        // The flag is set directly. With no focused view, CloseKeyboard leaves it shown; after
        // tapping the pager focuses it, the keyboard is hidden.
        Device.KeyboardShown = true;
        Device.Run(() => App.CloseKeyboard(Device.Current));
        Assert.True(Device.KeyboardShown);
        Device.Command("tap pager");
        Device.Run(() => App.CloseKeyboard(Device.Current));
        Assert.False(Device.KeyboardShown);
    }
}
