/*
 * Drives the Settings page through the test phone and checks its effects on secure storage,
 * preferences, the database, the log file and image files. Values are stored first through
 * SetSetting, the storage service or the database, then read back on the page. Page actions are
 * then verified by reading those stores again. Admin-only actions go through OpenSettings, which
 * fills the two fields Save needs and unlocks admin mode with a password set earlier in the same
 * test. Confirming prompts are answered No once to show nothing changes, then Yes.
 */
using DrariTro.Model;
using DrariTro.Service;
using DrariTro.Services;
using DrariTro.ViewModel;

namespace DrariTro.Tests;

public class SettingsTests : AppTest
{
    /// <summary>
    /// Resolved from the app's services on every access rather than kept in a field.
    /// </summary>
    static ISecureStorageService Storage => Service<ISecureStorageService>();

    /// <summary>Opens Settings with host and company typed (Save needs both) and, given a password, admin mode on.</summary>
    async Task OpenSettings(string? adminPassword = null)
    {
        await Phone.Tap("Settings");
        await Phone.WaitFor("Device ID");
        await Phone.Type("Host:", BackOfficeHost.Url);
        await Phone.Type("Enter Company Name", "Acme");
        // Without a password the page stays in normal mode.
        if (adminPassword == null) return;
        await Phone.Tap("Admin Mode");
        await Phone.Answer(adminPassword);
        await Phone.WaitFor("Admin Mode Enabled");
    }

    [Fact]
    public async Task LoadShowsStoredValuesAndSaveStoresThem()
    {
        await SignIn();
        // The device id is read before Restart and used as the wait target, so the restarted page
        // must show the same stored GUID.
        var id = await Storage.Get("GUID");
        Restart();
        await Phone.Tap("Settings");
        var screen = await Phone.WaitFor(id!);
        Assert.Contains(BackOfficeHost.Url, screen);
        Assert.Contains("Acme", screen);
        // The fallbacks keep the expected text non-null, so a missing token or expiry fails as
        // text that is absent from the screen.
        Assert.Contains(await Storage.Get("Token") ?? "no token", screen);
        Assert.Contains(await Storage.Get("Token_Expiry") ?? "no expiry", screen);
        Assert.DoesNotContain("Disable Demo Mode", screen);
        // Switches render as [on] or [off] before their label.
        Assert.Contains("[off] Auto Image Rotation", screen);
        await Phone.Type("Host:", "http://other.example");
        await Phone.Type("Enter Company Name", "Beta");
        await Phone.Tap("Auto Image Rotation");
        await Phone.Tap("Save");
        // Save shows its alert and returns to the main page. The values are then stored as
        // strings, the rotation switch as "true".
        await Phone.WaitFor("Settings Saved");
        await Phone.WaitFor("Delivery Driver");
        Assert.Equal("http://other.example", await Storage.Get("Host"));
        Assert.Equal("Beta", await Storage.Get("CompanyName"));
        Assert.Equal("true", await Storage.Get("AutoPODImageRotation"));
        await Phone.Tap("Settings");
        Assert.Contains("[on] Auto Image Rotation", await Phone.WaitFor(id!));
    }

    [Fact]
    public async Task AdminModeNeedsThePasswordAndEndsWithAdminSave()
    {
        // The prompt's answer is checked against this stored setting.
        SettingsService.SetSetting("AdminPassword", "admin123");
        await OpenSettings();
        await Phone.Tap("Admin Mode");
        await Phone.Answer("wrong");
        await Phone.WaitFor("Invalid Admin Password");
        await Phone.Tap("Admin Mode");
        // Backing out of the password prompt gives the same invalid message as a wrong answer and
        // leaves admin mode off.
        await Phone.Back();
        await Phone.WaitFor("Invalid Admin Password");
        var screen = Phone.Screen();
        Assert.Contains("[off] Admin Mode", screen);
        Assert.DoesNotContain("Clear App Log", screen);
        await Phone.Tap("Admin Mode");
        await Phone.Answer("admin123");
        await Phone.WaitFor("Admin Mode Enabled");
        Assert.Contains("Clear App Log", Phone.Screen());
        // Switched on while in admin mode. Save then stores it, starts tracking and turns admin
        // mode off.
        await Phone.Tap("GPS Monitoring");
        await Phone.Tap("Save");
        await Phone.WaitFor("Settings Saved - Admin Mode Now Disabled");
        await Phone.WaitFor("Delivery Driver");
        Assert.True(Service<ISettingsService>().GPSTrackingEnabled);
        Assert.True(Service<GPSServiceManager>().IsTracking);
        await Phone.Tap("Settings");
        // Outside admin mode the GPS switch shows as disabled and admin buttons such as Clear App
        // Log are hidden.
        screen = await Phone.WaitFor("[on] GPS Monitoring (disabled)");
        Assert.Contains("[off] Admin Mode", screen);
        Assert.DoesNotContain("Clear App Log", screen);
    }

    [Fact]
    public async Task DisableDemoModeEmptiesTheConnection()
    {
        // With these stored values the page opens in demo mode, where the host field is replaced
        // by a disable button.
        await Storage.Save("Host", "https://test1.demo-api.example");
        await Storage.Save("CompanyName", "Demo");
        await Storage.Save("Token", "demo-token");
        await Phone.Tap("Settings");
        var screen = await Phone.WaitFor("Disable Demo Mode to Edit Host");
        Assert.DoesNotContain("Enter host", screen);
        await Phone.Tap("Disable Demo Mode to Edit Host");
        await Phone.WaitFor("Demo Mode Disabled");
        screen = Phone.Screen();
        Assert.Contains("[Enter host (i.e. https://myserver.com): ]", screen);
        Assert.DoesNotContain("demo-token", screen);
        // Disabling stores empty strings rather than deleting the keys, so Get returns "" and not
        // null as after logout.
        foreach (var key in new[] { "Host", "CompanyName", "Token" })
            Assert.Equal("", await Storage.Get(key));
    }

    [Fact]
    public async Task AppLogShowsAndClears()
    {
        // Logs known text so the viewer has something to show and the clear has something to
        // remove.
        LoggingService.LogInfo("Driver note for the log");
        SettingsService.SetSetting("AdminPassword", "pw");
        await OpenSettings("pw");
        await Phone.Tap("View App Log");
        await Phone.WaitFor("Driver note for the log");
        await Phone.Answer("OK");
        await Phone.Tap("Clear App Log");
        await Phone.WaitFor("Log Cleared");
        await Phone.Answer("OK");
        // The clearing itself is logged once the alert is answered.
        var log = LoggingService.LogFilePath;
        await Until(() => File.Exists(log) && File.ReadAllText(log).Contains("Log Cleared"));
        // Only text written after the clear remains.
        Assert.DoesNotContain("Driver note", File.ReadAllText(log));
    }

    [Fact]
    public async Task GpsLogShowsAndClears()
    {
        var db = Service<DBStorageService>();
        // One GPS row whose latitude text is then looked for in the log popup.
        await db.AddGPSLog(new GPSLog { Latitude = -45.87, Longitude = 170.5, TimeStamp = DateTime.Now });
        SettingsService.SetSetting("AdminPassword", "pw");
        await OpenSettings("pw");
        await Phone.Tap("Show GPS Log");
        await Phone.WaitFor("-45.87");
        await Phone.Answer("OK");
        await Phone.Tap("Clear GPS Log");
        // Clearing asks first; Yes leaves no GPS rows.
        await Phone.Answer("Yes");
        await Phone.WaitFor("Cleared GPS Log");
        Assert.Empty(await db.GetGPSLogs());
    }

    /// <summary>
    /// Stores one order with one line straight through the database service.
    /// </summary>
    static Task StoreOrder() => Service<DBStorageService>().Create(new Order
    {
        DocumentId = 10003, CustomerName = "Harbourview Cafe",
        Lines = [new Line { LineId = 3001, ProductCode = "FRZ-PEAS-2", Description = "Frozen Peas 2kg" }]
    });

    [Fact]
    public async Task DatabaseDebugWindowShowsStoredOrders()
    {
        await Phone.Tap("Settings");
        await Phone.Tap("Show Database Debug Window");
        // With no orders stored the button gives an alert instead of the popup.
        await Phone.WaitFor("No Saved Orders");
        await StoreOrder();
        // Waits for the button to show again after the alert. The next tap opens a popup listing
        // the stored order as JSON.
        await Phone.WaitFor("(Show Database Debug Window)");
        await Phone.Tap("Show Database Debug Window");
        var screen = await Phone.WaitFor("--- popup ---");
        Assert.Contains("\"DocumentId\": 10003", screen);
        Assert.Contains("\"Description\": \"Frozen Peas 2kg\"", screen);
        // Close removes the popup and leaves the Settings page in view.
        await Phone.Tap("Close");
        await Phone.WaitFor("Device ID");
        Assert.DoesNotContain("popup", Phone.Screen());
    }

    [Fact]
    public async Task EmptyDatabaseAsksThenDeletesOrdersAndSettings()
    {
        await StoreOrder();
        SettingsService.SetSetting("PODCameraEnabled", "true");
        SettingsService.SetSetting("AdminPassword", "pw");
        await OpenSettings("pw");
        await Phone.Tap("Empty Database");
        await Phone.WaitFor("Delete App Data?");
        // No leaves the stored order in place.
        await Phone.Answer("No");
        Assert.Single(await Service<DBStorageService>().GetOrders());
        await Phone.WaitFor("(Empty Database & Delete Stored Deliveries)");
        await Phone.Tap("Empty Database");
        // Yes deletes the orders and resets settings, so AdminPassword becomes empty and
        // PODCameraEnabled false.
        await Phone.Answer("Yes");
        await Phone.WaitFor("Database Cleared");
        Assert.Empty(await Service<DBStorageService>().GetOrdersWithLinesAsync(false));
        Assert.Equal("", Service<ISettingsService>().AdminPassword);
        Assert.False(Service<ISettingsService>().PODCameraEnabled);
    }

    [Fact]
    public async Task ClearImageCacheAsksThenDeletesJpegs()
    {
        // One jpg at the app data root and one in a subfolder, so the count of 2 shows subfolders
        // are searched.
        var photos = Directory.CreateDirectory(Path.Combine(FileSystem.AppDataDirectory, "photos")).FullName;
        var files = new[] { Path.Combine(FileSystem.AppDataDirectory, "a.jpg"), Path.Combine(photos, "b.jpg") };
        // Each file holds a single byte, so files are found by extension, not by content.
        foreach (var f in files) File.WriteAllBytes(f, [1]);
        SettingsService.SetSetting("AdminPassword", "pw");
        await OpenSettings("pw");
        await Phone.Tap("Clear Image Cache");
        await Phone.WaitFor("Found 2 jpg files");
        await Phone.Answer("No");
        Assert.All(files, f => Assert.True(File.Exists(f)));
        await Phone.WaitFor("(Clear Image Cache)");
        await Phone.Tap("Clear Image Cache");
        await Phone.Answer("Yes");
        await Phone.WaitFor("Deleted 2");
        Assert.All(files, f => Assert.False(File.Exists(f)));
        await Phone.WaitFor("(Clear Image Cache)");
        await Phone.Tap("Clear Image Cache");
        // A third tap finds nothing left to delete.
        await Phone.WaitFor("Nothing to clean up");
    }

    [Fact]
    public async Task ResetGpsServiceRestartsTrackingPerSetting()
    {
        // Tracking on for hours 0 to 24 and on both weekend days, so the schedule allows tracking
        // whenever the test runs.
        foreach (var (name, value) in new[] { ("GPSTrackingEnabled", "true"), ("GPSStartHour", "0"), ("GPSStopHour", "24"),
            ("GPSTracking_SaturdayEnabled", "true"), ("GPSTracking_SundayEnabled", "true") })
            SettingsService.SetSetting(name, value);
        // Restarts so the app starts with these settings and begins tracking.
        Restart();
        var db = Service<DBStorageService>();
        await Phone.Tap("Settings");
        await Phone.Tap("Reset GPS Service");
        // Each start logs a position at once: the one at app start and the one after the reset.
        await Until(() => db.GetGPSLogs().Result.Count >= 2);
        // Exactly two rows: the one start at launch and one more from the reset.
        Assert.Equal(2, (await db.GetGPSLogs()).Count);
        // With tracking turned off, a reset stops it and stores LocationServiceRunning false. The
        // default of true makes a missing key fail.
        SettingsService.SetSetting("GPSTrackingEnabled", "false");
        await Phone.Tap("Reset GPS Service");
        Assert.False(Service<GPSServiceManager>().IsTracking);
        Assert.False(Preferences.Default.Get("LocationServiceRunning", true));
    }

    [Fact]
    public async Task OpenAppPermissionsOpensTheSettingsUi()
    {
        await Phone.Tap("Settings");
        await Phone.Tap("Open App Permissions");
        await Phone.WaitFor("Settings UI opened");
        // The phone counts openings of the settings UI, and one tap gives one.
        Assert.Equal(1, Phone.SettingsUiOpenings);
    }

    [Fact]
    public async Task ShowMoreAndLessToggleGpsDetails()
    {
        SettingsService.SetSetting("GPSTrackingEnabled", "true");
        // The frequency appears only after Show More, with its stored 7.
        SettingsService.SetSetting("GPSCheckFrequency", "7");
        await Phone.Tap("Settings");
        Assert.DoesNotContain("Frequency (minutes)", await Phone.WaitFor("Show More..."));
        await Phone.Tap("Show More...");
        var screen = await Phone.WaitFor("Show Less...");
        Assert.Contains("Frequency (minutes):\n7", screen);
        await Phone.Tap("Show Less...");
        Assert.DoesNotContain("Frequency (minutes)", await Phone.WaitFor("Show More..."));
    }

    [Fact]
    public async Task ExpireTokenStoresAnExpiryInThePast()
    {
        await Storage.Save("Token", "t");
        // The expiry is set five days ahead in the format the app stores. The command must move
        // only the expiry into the past and keep the token text.
        await Storage.Save("Token_Expiry", DateTime.Now.AddDays(5).ToString("yyyy/MM/dd HH:mm:ss"));
        await Service<SettingsViewModel>().ExpireTokenCommand.ExecuteAsync(null);
        Assert.True(DateTime.Parse((await Storage.Get("Token_Expiry"))!) < DateTime.Now);
        Assert.Equal("t", await Storage.Get("Token"));
        // A past expiry makes HasToken false even though the token is still there.
        Assert.False(await Service<TokenService>().HasToken());
    }
}
