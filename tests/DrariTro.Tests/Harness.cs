using BackOffice;
using DeviceStandIn;
using DrariTro.ViewModel;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrariTro.Tests;

/// <summary>The back-office stand-in, started once a test run on a free loopback port, on a copy of its sample data.</summary>
public static class BackOfficeHost
{
    static readonly Lazy<(string Url, string Data)> started = new(Start);

    public static string Url => started.Value.Url;

    public static string Received => Path.Combine(started.Value.Data, "received");

    static (string, string) Start()
    {
        var source = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(source, "stubs", "BackOffice", "Data")))
            source = Path.GetDirectoryName(source);
        var data = Directory.CreateTempSubdirectory("backoffice-").FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(source, "stubs", "BackOffice", "Data"), "*.json"))
            File.Copy(file, Path.Combine(data, Path.GetFileName(file)));
        var app = BackOfficeServer.Create(["--urls", "http://127.0.0.1:0", "--data", data]);
        app.StartAsync().GetAwaiter().GetResult();
        return (app.Urls.First(), data);
    }
}

/// <summary>A test on the app started in a new phone, with the driver's steps as helpers.</summary>
public abstract class AppTest : IDisposable
{
    protected Phone Phone = Phone.Start();

    public void Dispose()
    {
        Phone.Stop();
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = null;
    }

    /// <summary>The phone's language from now on: "de-DE" writes 1,5 and 14.12.2026.</summary>
    protected static void Culture(string name) => System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new(name);

    protected static T Service<T>() => App.Services.GetRequiredService<T>();

    /// <summary>Starts the app again on the same phone storage.</summary>
    protected void Restart() => Phone = Phone.Start(new PhoneOptions { DataFolder = Phone.DataFolder });

    protected async Task SaveSettings(string host)
    {
        await Phone.Tap("Settings");
        await Phone.Type("Host:", host);
        await Phone.Type("Enter Company Name", "Acme");
        await Phone.Tap("Save");
        await Phone.WaitFor("Settings Saved");
    }

    protected async Task SignIn(string user = "driver1@example.com", string password = "driver1pass")
    {
        await SaveSettings(BackOfficeHost.Url);
        await Phone.Tap("Login");
        await Phone.Type("Email Address", user);
        await Phone.Type("Password", password);
        await Phone.Tap("Login");
        await Phone.WaitFor("Order List");
    }

    /// <summary>Signs in and syncs the driver's route.</summary>
    protected async Task SyncRoute()
    {
        await SignIn();
        await Settle();
        await Phone.Tap("Sync");
        await Phone.WaitFor("Remaining Orders: 3");
        await Phone.WaitFor("Harbourview Cafe");
        await Until(() => !Service<DriverRoutesViewModel>().Sync_ClickedCommand.IsRunning);
        await Settle();
    }

    protected static async Task Until(Func<bool> done)
    {
        for (var end = DateTime.Now.AddSeconds(10); !done(); await Task.Delay(50))
            Assert.True(DateTime.Now < end, "timed out");
    }

    /// <summary>Waits until the screen has been neither busy nor syncing for 400 ms: the order list
    /// loads on appearing and again on Loaded (each 50 ms later), and ignores Sync while it loads.</summary>
    protected async Task Settle()
    {
        var end = DateTime.UtcNow.AddSeconds(10);
        for (var quiet = DateTime.UtcNow; DateTime.UtcNow - quiet < TimeSpan.FromMilliseconds(400) && DateTime.UtcNow < end; await Task.Delay(20))
            if (Phone.Screen() is var screen && (screen.Contains("(busy") || screen.Contains("[Sync (disabled)]")))
                quiet = DateTime.UtcNow;
    }
}
