/*
 * Tests the order list page: loading stored orders, the sync upload and download, Refresh and the
 * delivered toggle, the temperature popup, card taps, and the cases where sync stops. Helpers
 * change the database and secure storage directly to set up state. Received lists the files the
 * back office has saved, so a test can compare the sets before and after a sync.
 */
using DrariTro.Model;
using DrariTro.Service;
using DrariTro.Services;
using DrariTro.ViewModel;

namespace DrariTro.Tests;

public class OrderListTests : AppTest
{
    static ISecureStorageService Storage => Service<ISecureStorageService>();
    static DBStorageService Db => Service<DBStorageService>();

    /// <summary>
    /// Returns an empty set before anything has been received, so the first comparison still works.
    /// </summary>
    static HashSet<string> Received() => Directory.Exists(BackOfficeHost.Received)
        ? Directory.GetFiles(BackOfficeHost.Received, "*", SearchOption.AllDirectories).ToHashSet() : [];

    /// <summary>
    /// Changes only the database; the list shows it after Refresh.
    /// </summary>
    static async Task Deliver(int documentId)
    {
        var order = (await Db.GetOrders()).Single(o => o.DocumentId == documentId);
        order.Delivered = order.Updated = true;
        await Db.Update(order);
    }

    /// <summary>
    /// Sorted ids joined by commas give one string to compare.
    /// </summary>
    static async Task<string> StoredIds() => string.Join(",", (await Db.GetOrders()).Select(o => o.DocumentId).Order());

    [Fact]
    public async Task LoadShowsStoredOrdersAsCardsAcrossRestart()
    {
        await SignIn();
        // Before any sync the list is empty and Log Temperatures is disabled.
        Assert.Contains("[Log Temperatures (disabled)]", await Phone.WaitFor("No Orders"));
        await Settle();
        await Phone.Tap("Sync");
        await Phone.WaitFor("Remaining Orders: 3");
        // Restart keeps the phone's storage; the two Login taps repeat SignIn's steps without
        // typing, and the orders then come from the database.
        Restart();
        await Phone.Tap("Login");
        await Phone.Tap("Login");
        await Phone.WaitFor("Remaining Orders: 3");
        var screen = await Phone.WaitFor("Harbourview Cafe");
        foreach (var text in new[] { "Sync Date: 16 June", "16 Jun 2025", "12 Quay Street, Auckland Central, Auckland, 1010",
            "Deliver to rear entrance before 10am / Account 3001", "Ring bell at loading dock", "Ponsonby Deli", "Newmarket Grill" })
            Assert.Contains(text, screen);
        Assert.DoesNotContain("No Orders", screen);
    }

    [Fact]
    public async Task SyncPostsTheDeliveredDayAndDownloadsTheDriversRoute()
    {
        await SyncRoute();
        // Only the driver's three orders are stored.
        Assert.DoesNotContain("Mt Eden Bakery", Phone.Screen());
        Assert.Equal("10001,10002,10003", await StoredIds());
        var settings = Service<ISettingsService>();
        Assert.True(settings.PODCameraEnabled);

        await Phone.Tap("Harbourview Cafe");
        await Phone.WaitFor("Order Details");
        await Phone.Tap("Take Photo");
        await Phone.WaitFor("Camera: took");
        await Phone.Type("Received By", "Sam Receiver");
        await Phone.Draw();
        await Phone.Tap("Complete Delivery");
        await Phone.WaitFor("Delivery Complete");
        await Phone.WaitFor("Remaining Orders: 2");
        await Settle();
        var photo = (await Db.GetOrders()).Single(o => o.DocumentId == 10001).PhotoImagePath1;
        Assert.True(File.Exists(photo));

        // Temperatures, a GPS row and a token valid for an hour give the sync something to post
        // for each upload kind checked below.
        settings.TemperatureTrackingEnabled = settings.GPSTrackingEnabled = true;
        await Storage.Save("StartTemperature", "3");
        await Storage.Save("EndTemperature", "-18");
        await Storage.Save("TemperatureDate", "16/06/2025");
        await Db.AddGPSLog(new GPSLog { Latitude = -36.85, Longitude = 174.76, TimeStamp = DateTime.Now });
        var token = await Storage.Get("Token");
        // The expiry is written as yyyy/MM/dd HH:mm:ss, an hour ahead; the token still changes
        // during the sync.
        await Storage.Save("Token_Expiry", DateTime.Now.AddHours(1).ToString("yyyy/MM/dd HH:mm:ss"));
        var before = Received();

        await Phone.Tap("Sync");
        // With a delivered order on the list, sync asks before refreshing; Yes downloads the route
        // again.
        await Phone.WaitFor("Refresh Order List?");
        await Phone.Answer("Yes");
        await Phone.WaitFor("Remaining Orders: 3");
        await Settle();

        // Only files that arrived during this sync, each picked out by its name prefix.
        var sent = Received().Except(before).ToList();
        string Sent(string name) => string.Concat(sent.Where(f => Path.GetFileName(f).StartsWith(name)).Select(File.ReadAllText));
        Assert.Contains("\"ReceivedBy\":\"Sam Receiver\"", Sent("values"));
        Assert.Contains("\"Delivered\":true", Sent("values"));
        Assert.Contains("\"startTemperature\":\"3\",\"endTemperature\":\"-18\"", Sent("TemperatureLogging"));
        Assert.Contains("174.76", Sent("gps"));
        Assert.Contains("DRIVER1@EXAMPLE.COM", Sent("DeviceLog"));
        Assert.Contains("Sync Clicked", Sent("LoggerOutput"));
        Assert.Contains("\"DocumentId\":10001", Sent("PODImageProcess"));
        Assert.Contains(sent, f => Path.GetFileName(f) == Path.GetFileName(photo));

        // After the upload, the photo file, GPS rows and end temperature are removed, the token is
        // renewed and both tracking settings are off.
        Assert.False(File.Exists(photo));
        Assert.Empty(await Db.GetGPSLogs());
        Assert.Null(await Storage.Get("EndTemperature"));
        Assert.NotEqual(token, await Storage.Get("Token"));
        Assert.False(settings.TemperatureTrackingEnabled || settings.GPSTrackingEnabled);
        Assert.Equal("10001,10002,10003", await StoredIds());
        // The downloaded order 10001 is no longer marked delivered.
        Assert.DoesNotContain("(Delivered)", await Phone.WaitFor("Harbourview Cafe"));
    }

    [Fact]
    public async Task RefreshReloadsAndToolbarTogglesDeliveredOrders()
    {
        await SyncRoute();
        await Deliver(10001);
        await Phone.Tap("Refresh");
        await Phone.WaitFor("Remaining Orders: 2");
        Assert.DoesNotContain("Harbourview Cafe", Phone.Screen());
        await Phone.Tap("Show Delivered Orders");
        var screen = await Phone.WaitFor("(Delivered) Harbourview Cafe");
        Assert.Contains("Hide Delivered Orders", screen);
        await Phone.Tap("Hide Delivered Orders");
        await Phone.WaitFor("Show Delivered Orders");
        Assert.DoesNotContain("Harbourview Cafe", Phone.Screen());

        // With the table emptied, Refresh shows No Orders.
        await Db.DeleteAll();
        await Phone.Tap("Refresh");
        await Phone.WaitFor("No Orders");
    }

    [Fact]
    public async Task TemperaturePopupGatesOrdersAndSavesClearsAndCloses()
    {
        await SyncRoute();
        Service<ISettingsService>().TemperatureTrackingEnabled = true;
        // Restarting with temperature tracking on and no start temperature makes opening an order
        // show the popup first.
        Restart();
        await Phone.Tap("Login");
        await Phone.Tap("Login");
        await Phone.WaitFor("Harbourview Cafe");
        await Settle();
        await Phone.Tap("Harbourview Cafe");
        await Phone.WaitFor("Start Temperature Must be populated");
        var screen = await Phone.WaitFor("Truck Temperatures");
        // The popup opens over the order list, not the details page.
        Assert.Contains("=== < Order List ===", screen);
        await Phone.Type("Start Temperature", "4");
        await Phone.Type("End Temperature", "-18");
        Culture("de-DE"); // the stored date is read back as dd/MM/yyyy whatever the language
        await Phone.Tap("Save");
        await WaitClosed();
        Assert.Equal("4", await Storage.Get("StartTemperature"));
        Assert.Equal("-18", await Storage.Get("EndTemperature"));
        // The date is stored as dd/MM/yyyy with invariant formatting.
        Assert.Equal(DateTime.Now.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture), await Storage.Get("TemperatureDate"));
        await Phone.Tap("Harbourview Cafe");
        await Phone.WaitFor("Order Details");
        await Phone.Back();

        await Phone.Tap("Log Temperatures");
        screen = await Phone.WaitFor("Truck Temperatures");
        Assert.Contains("[Start Temperature: 4]", screen);
        Assert.Contains("[End Temperature: -18]", screen);
        // An empty Start then Save removes the start key; Clear End removes the end key at once,
        // before Save.
        await Phone.Type("Start Temperature", "");
        await Phone.Tap("Clear End");
        Assert.Null(await Storage.Get("EndTemperature"));
        await Phone.Tap("Save");
        await WaitClosed();
        Assert.Null(await Storage.Get("StartTemperature"));
        Assert.Null(await Storage.Get("EndTemperature"));

        await Phone.Tap("Log Temperatures");
        await Phone.Type("Start Temperature", "7");
        // Close discards the typed 7.
        await Phone.Tap("Close");
        await WaitClosed();
        Assert.Null(await Storage.Get("StartTemperature"));
    }

    async Task WaitClosed()
    {
        await Until(() => !Phone.Screen().Contains("--- popup ---"));
        Assert.DoesNotContain("--- popup ---", Phone.Screen());
    }

    [Fact]
    public async Task CardTapsOpenDetailsNotesDialerAndMaps()
    {
        await SyncRoute();
        await Phone.Tap("Harbourview Cafe");
        await Phone.WaitFor("Order Details");
        var details = (OrderDetailsViewModel)Shell.Current.CurrentPage.BindingContext;
        Assert.Equal(10001, details.Order.DocumentId);
        Assert.Equal(3, details.RemainingOrders);
        await Phone.Back();
        await Phone.WaitFor("Order List");
        await Settle();

        // A double tap shows the card's delivery notes in an alert.
        await Phone.DoubleTap("Ponsonby Deli");
        Assert.Contains("No phone on file - ask at counter", await Phone.WaitFor("Alert \"Delivery Notes\""));
        await Phone.Answer("OK");
        // The second argument picks the icon by position; the first card dials its number, the
        // second has none.
        await Phone.Tap("phone.svg", 1);
        await Phone.Tap("phone.svg", 2);
        await Phone.WaitFor("No Phone Number");
        await Phone.Answer("OK");
        Assert.Equal(["+64 9 555 0101"], Phone.DialedNumbers);
        // The third card's navigation icon opens maps with the name, address and driving
        // directions.
        await Phone.Tap("navigation.svg", 3);
        await Phone.WaitFor("Maps:");
        Assert.StartsWith("Newmarket Grill (7 Broadway", Assert.Single(Phone.MapOpenings));
        Assert.EndsWith(", Driving directions", Phone.MapOpenings[0]);
    }

    [Fact]
    public async Task SyncStopPointsKeepLocalOrders()
    {
        await SyncRoute();
        await Deliver(10001);
        await Phone.Tap("Refresh");
        await Phone.WaitFor("Remaining Orders: 2");
        await Settle();
        // The offline and end-temperature stops below must not add any received file.
        var before = Received();
        // Every stopped or declined sync must keep all three orders and 10001's Updated flag.
        async Task Kept()
        {
            await Settle();
            await Phone.WaitFor("Ponsonby Deli");
            Assert.Equal("10001,10002,10003", await StoredIds());
            Assert.True((await Db.GetOrders()).Single(o => o.DocumentId == 10001).Updated);
        }

        Phone.Network = false;
        await Phone.Tap("Sync");
        await Phone.WaitFor("No Internet Connection");
        Phone.Network = true;

        Service<ISettingsService>().TemperatureTrackingEnabled = true;
        await Storage.Save("StartTemperature", "3");
        await Phone.Tap("Sync");
        await Phone.WaitFor("End Temperature Required");
        await Phone.WaitFor("Truck Temperatures");
        await Phone.Tap("Close");
        await WaitClosed();
        Assert.True(before.SetEquals(Received()));
        await Kept();
        Service<ISettingsService>().TemperatureTrackingEnabled = false;

        await Phone.Tap("Sync");
        await Phone.WaitFor("Data Uploaded Successful");
        await Phone.WaitFor("Refresh Order List?");
        await Phone.Answer("No");
        await Kept();

        // A bad token makes the upload fail with Something Went Wrong; with the token deleted and
        // a wrong password, sign-in fails instead.
        await Storage.Save("Token", "revoked");
        await Phone.Tap("Sync");
        await Phone.WaitFor("Something Went Wrong");
        await Kept();

        Storage.Delete("Token");
        await Storage.Save("Password", "wrong");
        await Phone.Tap("Sync");
        await Phone.WaitFor("Credentials Error");
        await Phone.Answer("OK");
        await Phone.WaitFor("Automatic Sign In Failed");
        await Kept();
    }
}
