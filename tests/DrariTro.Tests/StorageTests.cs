/*
 * Covers persistence of orders with their lines in the database service, typed settings in
 * preferences, and secure values. The database and secure-storage checks read the data back after
 * Restart through a service resolved anew. Reads of orders can be limited to those marked Updated.
 */
using DrariTro.Model;
using DrariTro.Service;
using DrariTro.Services;

namespace DrariTro.Tests;

public class StorageTests : AppTest
{
    static Order NewOrder(int id, bool updated) => new()
    {
        DocumentId = id,
        CustomerName = $"Customer {id}",
        Updated = updated,
        Lines = [new Line { LineId = id * 10 + 1, ProductCode = "A", QuantityOrdered = 2 }, new Line { LineId = id * 10 + 2, ProductCode = "B", QuantityOrdered = 3 }],
    };

    [Fact]
    public async Task OrdersWithLinesSurviveRestartAndUploadTakesUpdatedOnes()
    {
        var db = Service<DBStorageService>();
        await db.Create(NewOrder(1, updated: false));
        await db.Create(NewOrder(2, updated: true));
        Restart();
        // Resolved again after Restart so reads go through the restarted app.
        db = Service<DBStorageService>();

        var all = await db.GetOrdersWithLinesAsync(false);
        Assert.Equal([1, 2], all.Select(o => o.DocumentId));
        Assert.Equal(["A", "B"], all[0].Lines.Select(l => l.ProductCode));
        // Each stored line carries its order's DocumentId, although NewOrder never sets it.
        Assert.All(all[0].Lines, l => Assert.Equal(1, l.DocumentId));
        // true limits the read to orders marked Updated.
        Assert.Equal([2], (await db.GetOrdersWithLinesAsync(true)).Select(o => o.DocumentId));
        Assert.Contains("\"Customer 2\"", await db.ExportOrdersToJsonAsync());

        all[0].Lines[1].QuantityRejected = 1;
        all[0].Delivered = true;
        // Update saves both the order's own fields and the changes to its lines.
        await db.Update(all[0]);
        var stored = (await db.GetOrdersWithLinesAsync(false))[0];
        Assert.True(stored.Delivered);
        Assert.Equal(1, stored.Lines[1].QuantityRejected);

        await db.DeleteAll();
        Assert.Empty(await db.GetOrdersWithLinesAsync(false));
    }

    [Fact]
    public void SetSettingStoresTheSettingsTypeAndSkipsWhatItCannotRead()
    {
        var settings = Service<ISettingsService>();
        SettingsService.SetSetting("PODCameraEnabled", "true");
        SettingsService.SetSetting("GPSCheckFrequency", "7");
        SettingsService.SetSetting("AdminPassword", "secret");
        Assert.True(settings.PODCameraEnabled);
        Assert.Equal(7, settings.GPSCheckFrequency);
        Assert.Equal("secret", settings.AdminPassword);

        // An unparsable value is ignored and an unknown name stores nothing, so the frequency
        // stays 7.
        SettingsService.SetSetting("GPSCheckFrequency", "often");
        SettingsService.SetSetting("NoSuchSetting", "1");
        Assert.Equal(7, settings.GPSCheckFrequency);
        Assert.False(Preferences.Default.ContainsKey("NoSuchSetting"));

        // DeleteAll on a separate SettingsService instance is seen through the resolved one, which
        // then gives its defaults of false and empty.
        new SettingsService().DeleteAll();
        Assert.False(settings.PODCameraEnabled);
        Assert.Equal("", settings.AdminPassword);
    }

    [Fact]
    public async Task SecureValuesSurviveRestartAndDeleteSaysWhetherItRemoved()
    {
        await Service<ISecureStorageService>().Save("Host", "http://h");
        Restart();
        var storage = Service<ISecureStorageService>();
        Assert.Equal("http://h", await storage.Get("Host"));
        // Delete returns true when it removed a value and false when there was none to remove.
        Assert.True(storage.Delete("Host"));
        Assert.False(storage.Delete("Host"));
    }
}
