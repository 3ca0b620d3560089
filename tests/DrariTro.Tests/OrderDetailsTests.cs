/*
 * Drives the order details page through the phone harness after a synced route: opening a card,
 * arriving, photos, completing, undelivering, notes and credits. Each test checks the page's view
 * model through Vm, the saved order through Stored, and screen text. Open, Deliver, Complete and
 * OpenDelivered are the driver's shared steps. Open waits for the list to settle first, since taps
 * made while it loads are ignored.
 */
using DrariTro.Model;
using DrariTro.Service;
using DrariTro.Services;
using DrariTro.ViewModel;
using SkiaSharp;

namespace DrariTro.Tests;

public class OrderDetailsTests : AppTest
{
    /// <summary>
    /// Casts the current page's binding context, so it is only valid while the details page is on
    /// top.
    /// </summary>
    static OrderDetailsViewModel Vm => (OrderDetailsViewModel)Shell.Current.CurrentPage.BindingContext;

    /// <summary>
    /// Reloads from the database rather than the view model, so asserts see what was saved; Single
    /// throws if the id is absent.
    /// </summary>
    static async Task<Order> Stored(int id = 10001) =>
        (await Service<DBStorageService>().GetOrdersWithLinesAsync(false)).Single(o => o.DocumentId == id);

    async Task<string> Open(string customer = "Harbourview Cafe")
    {
        await Settle();
        await Phone.Tap(customer);
        // WaitFor returns the screen text, which callers assert on; the Notes button shows that
        // the details page is up.
        return await Phone.WaitFor("(Notes)");
    }

    async Task Deliver(string culture = null)
    {
        await Phone.Type("Received By", "Ann");
        await Phone.Type("Cash On Delivery", "12.5");
        // Draw adds the signature; without it completion stops at Signature Is Required.
        await Phone.Draw();
        if (culture != null) Culture(culture); // the phone's language when the delivery is completed
        await Phone.Tap("Complete Delivery");
        await Phone.WaitFor("Delivery Complete");
        await Phone.WaitFor("Order List");
    }

    async Task Complete()
    {
        await Phone.WaitFor("(Complete Delivery)"); // enabled again once the last press has ended
        await Phone.Tap("Complete Delivery");
    }

    async Task OpenDelivered()
    {
        await Phone.Tap("Show Delivered Orders");
        // The delivered card only shows once delivered orders are listed, with its name prefixed
        // by (Delivered).
        await Phone.WaitFor("(Delivered) Harbourview Cafe");
        await Phone.Tap("(Delivered) Harbourview Cafe");
        await Phone.WaitFor("(Undeliver)");
    }

    [Fact]
    public async Task OpenShowsOrderAndSectionsAndDeliveredReadOnly()
    {
        await SyncRoute();
        var screen = await Open();
        // Three remain because nothing is delivered yet.
        Assert.Equal(3, Vm.RemainingOrders);
        Assert.Equal(10001, Vm.Order.DocumentId);
        Assert.Contains("12 Quay Street, Auckland Central, Auckland, 1010", screen);
        Assert.Contains("[signature pad: 0 strokes]", screen);
        // Invoice details and product lines start hidden; the Show buttons reveal them and the
        // Hide buttons hide them again.
        Assert.DoesNotContain("PO: 4500123", screen);
        Assert.DoesNotContain("Accepted: 2", screen);
        await Phone.Tap("Show Invoice Details");
        await Phone.Tap("Show Products");
        screen = await Phone.WaitFor("PO: 4500123");
        Assert.Contains("Plain Flour 20kg | (Credit DRY-FLOUR-20) | Accepted: 2 | Rejected: 0", screen);
        await Phone.Tap("Hide Invoice Details");
        await Phone.Tap("Hide Products");
        screen = await Phone.WaitFor("Show Products");
        Assert.DoesNotContain("PO: 4500123", screen);
        Assert.DoesNotContain("Accepted: 2", screen);

        await Phone.Tap("Take Photo");
        await Phone.WaitFor("ZEDS_");
        await Deliver();
        await OpenDelivered();
        screen = Phone.Screen();
        Assert.Contains("[Received By: Ann] (read-only)", screen);
        Assert.Contains("[Cash On Delivery: 12.5] (read-only)", screen);
        Assert.Contains("ZEDS_", screen);
        // A delivered order opens read-only: fields keep their values, but the signature pad,
        // Arrive, Complete Delivery and photo buttons are gone.
        foreach (var gone in new[] { "signature pad", "(Arrive)", "Complete Delivery", "Take Photo", "Add Photo" })
            Assert.DoesNotContain(gone, screen);
        // The saved signature is still offered as an image source.
        Assert.NotNull(Vm.PNGSource);
    }

    [Fact]
    public async Task ArriveStoresTimeAndPositionAndASecondArriveNamesTheTime()
    {
        // German culture is set before the sync, so the arrival message below is built in it;
        // HH:mm:ss reads the same either way.
        Culture("de-DE");
        await SyncRoute();
        await Open();
        await Phone.Tap("Arrive");
        var order = Vm.Order;
        // Waits for a four-page stack before going back, so Back leaves Details and not the order
        // page.
        async Task Reappear() // back from Details
        {
            await Phone.Tap("Details");
            await Until(() => Shell.Current.Navigation.NavigationStack.Count == 4);
            await Phone.Back();
        }
        await Until(() => order.ArrivedGPSCoords != null);
        // Stored as latitude|longitude text.
        Assert.Equal("-36.85|174.76", order.ArrivedGPSCoords);
        Assert.InRange(order.ArrivedTime, DateTime.Now.AddMinutes(-1), DateTime.Now);
        Assert.DoesNotContain("(Arrive)", Phone.Screen());
        // The page resets when it shows again, and Arrive is offered again.
        await Reappear();
        await Phone.WaitFor("(Arrive)");
        await Phone.Tap("Arrive");
        // A second press does not overwrite the arrival; it reports the first time.
        await Phone.WaitFor($"You already marked this as arrived at {order.ArrivedTime:HH:mm:ss}");

        // With no GPS, Arrive still stores the time but leaves the coordinates null.
        Phone.Gps = "none";
        await Phone.Back();
        await Phone.WaitFor("Remaining Orders: 3");
        await Open("Ponsonby Deli");
        await Phone.Tap("Arrive");
        await Phone.WaitFor("Unable to get current location");
        order = Vm.Order;
        var arrived = order.ArrivedTime;
        Assert.NotEqual(DateTime.MinValue, arrived);
        Assert.Null(order.ArrivedGPSCoords);
        // Pressed again with the GPS back, the position is recorded and the first time kept.
        Phone.Gps = "-36.86,174.77";
        await Reappear();
        await Phone.Tap("Arrive");
        await Until(() => order.ArrivedGPSCoords != null);
        Assert.Equal(("-36.86|174.77", arrived), (order.ArrivedGPSCoords, order.ArrivedTime));
    }

    [Fact]
    public async Task TakePhotoStoresRotatedJpegAndDeleteAsksThenRemovesIt()
    {
        await SyncRoute();
        // Saved before the photo is taken; the five-slot test shows photos stay landscape without
        // this value.
        await Service<ISecureStorageService>().Save("AutoPODImageRotation", "true");
        await Open();
        await Phone.Tap("Take Photo");
        await Phone.WaitFor("ZEDS_");
        var path = Vm.Order.PhotoImagePath1;
        // Photos are written to the appdata folder inside the phone's data folder.
        Assert.Equal(Path.Combine(Phone.DataFolder, "appdata"), Path.GetDirectoryName(path));
        using (var codec = SKCodec.Create(path))
        {
            Assert.Equal(SKEncodedImageFormat.Jpeg, codec.EncodedFormat);
            Assert.Equal(new SKSizeI(768, 1024), codec.Info.Size); // 640x480 turned and scaled
        }
        // Tapping the shown file name asks before deleting; answering No keeps the file.
        await Phone.Tap(Path.GetFileName(path));
        await Phone.WaitFor("Delete Photo?");
        await Phone.Answer("No");
        // Waits for the command to end so the file check does not race the delete.
        await Until(() => !Vm.DeletePODPhotoCommand.IsRunning);
        Assert.True(File.Exists(path));
        await Phone.Tap(Path.GetFileName(path));
        await Phone.WaitFor("Delete Photo?");
        await Phone.Answer("Yes");
        await Until(() => Vm.Order.PhotoImagePath1 == null);
        Assert.False(File.Exists(path));
        Assert.DoesNotContain("ZEDS_", await Phone.WaitFor("(Add Photo)"));
    }

    [Fact]
    public async Task PhotoSlotsHoldFiveAndDeleteMovesTheNextPhotosUp()
    {
        await SyncRoute();
        await Open();
        var order = Vm.Order;
        string[] Slots() => [order.PhotoImagePath1, order.PhotoImagePath2, order.PhotoImagePath3, order.PhotoImagePath4, order.PhotoImagePath5];
        async Task TakePhoto()
        {
            await Phone.Tap("Take Photo");
            await Until(() => !Vm.AddPhotoCommand.IsRunning);
        }
        for (int i = 0; i < 6; i++) await TakePhoto();
        var slots = Slots();
        // Distinct guards against one path filling two slots; five existing files means each slot
        // holds its own photo.
        Assert.Equal(5, slots.Distinct().Count(File.Exists));
        Assert.Equal(5, Vm.Photos.Count); // a sixth photo is not kept
        using (var codec = SKCodec.Create(slots[0]))
            Assert.Equal(new SKSizeI(1024, 768), codec.Info.Size); // not turned without AutoPODImageRotation "true"
        // With all five slots full, Add Photo is hidden.
        Assert.DoesNotContain("(Add Photo)", Phone.Screen());

        await Phone.Tap(Path.GetFileName(slots[0]));
        await Phone.WaitFor("Delete Photo?");
        await Phone.Answer("Yes");
        await Phone.WaitFor("(Add Photo)");
        Assert.False(File.Exists(slots[0]));
        Assert.Equal([slots[1], slots[2], slots[3], slots[4], null], Slots()); // slot 1, which a required photo needs, is filled

        await TakePhoto();
        // A new photo goes into the freed fifth slot; the four shifted paths stay where they are.
        Assert.Equal([slots[1], slots[2], slots[3], slots[4]], Slots()[..4]);
        Assert.True(File.Exists(order.PhotoImagePath5));
    }

    [Fact]
    public async Task CompleteDeliverySavesTheOrderDeliveredAndReturnsToTheList()
    {
        await SyncRoute();
        await Open();
        await Deliver("de-DE"); // the signature's SVG keeps its decimal points
        var o = await Stored();
        Assert.True(o.Delivered && o.Updated);
        Assert.Equal("Ann", o.ReceivedBy);
        // The 12.5 typed before the culture switch is stored as twelve and a half.
        Assert.Equal(12.5, o.PaymentAmount);
        Assert.InRange(o.CompletedTime, DateTime.Now.AddMinutes(-1), DateTime.Now);
        Assert.StartsWith("data:image/png;base64,", o.SignatureSVG);
        // The PNG follows the data URL prefix; decoded, it is 450 by 120 pixels.
        using (var png = SKBitmap.Decode(Convert.FromBase64String(o.SignatureSVG["data:image/png;base64,".Length..])))
            Assert.Equal((450, 120), (png.Width, png.Height));
        // The drawn points keep decimal points, such as 10.5 and 10.25, although completion ran in
        // de-DE.
        Assert.Contains("<polyline points=\"10.5,40 30,10.25 50,45 70,15 90,40\"", o.TempSVG);
        await Phone.WaitFor("Remaining Orders: 2");
        Assert.DoesNotContain("Harbourview Cafe", Phone.Screen());
        await Phone.Tap("Show Delivered Orders");
        await Phone.WaitFor("(Delivered) Harbourview Cafe");
    }

    [Fact]
    public async Task CompleteDeliveryStopsAtEachMissingItemAndUnconfirmedGoods()
    {
        await SyncRoute();
        // Set before opening, so the page marks the photo as required.
        Service<ISettingsService>().PODPhotoRequired = true;
        await Open();
        await Phone.WaitFor("Photo of Delivery (Required)");
        // Each press reports only the first missing item, in the order name, signature, photo, so
        // each item is filled before the next press.
        await Complete();
        await Phone.WaitFor("Name Is Required");
        await Phone.Type("Received By", "Ann");
        await Complete();
        await Phone.WaitFor("Signature Is Required");
        await Phone.Draw();
        await Complete();
        await Phone.WaitFor("Photo Of Delivery Is Required");
        // None of the stopped presses saved the order as delivered.
        Assert.False((await Stored()).Delivered);

        // The last order of the route, with temperature tracking on, wants the end temperature first.
        foreach (var id in new[] { 10001, 10002 })
        {
            var done = await Stored(id);
            // Written straight to the database so that order 10003 is the last one left.
            done.Delivered = done.Updated = true;
            await Service<DBStorageService>().Update(done);
        }
        Service<ISettingsService>().TemperatureTrackingEnabled = true;
        // A start temperature but no end temperature, so completing the last order asks for the
        // end one.
        await Service<ISecureStorageService>().Save("StartTemperature", "3");
        await Phone.Back();
        await Phone.WaitFor("Remaining Orders: 1");
        await Open("Newmarket Grill");
        await Phone.Type("Received By", "Bo");
        await Phone.Draw();
        await Phone.Tap("Take Photo");
        await Phone.WaitFor("ZEDS_");
        await Complete();
        await Phone.WaitFor("Truck Temperature Required");
        await Phone.Answer("OK");
        await Phone.WaitFor("Truck Temperatures");
        // Closing without an end temperature only warns; the order is not completed.
        await Phone.Tap("Close");
        await Phone.WaitFor("Temperature Recording is Mandatory");
        await Phone.Answer("OK");
        await Complete();
        await Phone.WaitFor("Truck Temperature Required");
        await Phone.Answer("OK");
        await Phone.WaitFor("Truck Temperatures");
        await Phone.Type("End Temperature", "4");
        await Phone.Tap("Save");
        await Phone.WaitFor("Contains Chilled and Frozen");
        // Answering No to the chilled and frozen question leaves the order undelivered.
        await Phone.Answer("No");
        Assert.False((await Stored(10003)).Delivered);
        await Complete(); // the end temperature is stored now
        await Phone.WaitFor("Contains Chilled and Frozen");
        await Phone.Answer("Yes");
        await Phone.WaitFor("Delivery Complete");
        Assert.True((await Stored(10003)).Delivered);
    }

    [Fact]
    public async Task UndeliverReopensADeliveredOrder()
    {
        await SyncRoute();
        await Open();
        await Deliver();
        await OpenDelivered();
        await Phone.Tap("Undeliver");
        // Polled since the write is asynchronous; Undeliver clears both Delivered and Updated.
        await Until(() => !Stored().Result.Delivered);
        Assert.False((await Stored()).Updated);
        await Phone.Back();
        await Phone.WaitFor("Remaining Orders: 3");
        var screen = await Open();
        // The fields return empty and editable, and the signature pad is cleared.
        Assert.Contains("[Received By: ]", screen);
        Assert.DoesNotContain("(read-only)", screen);
        Assert.Contains("[signature pad: 0 strokes]", screen);
        Assert.Contains("(Complete Delivery)", screen);
    }

    [Fact]
    public async Task NotesPopupSavesDriverNotes()
    {
        await SyncRoute();
        await Open();
        await Phone.Tap("Notes");
        await Phone.Type("Driver Notes", "Not this");
        // Cancel closes the popup without saving, so DriverNotes stays null.
        await Phone.Tap("Cancel");
        await Until(() => !Phone.Screen().Contains("--- popup ---"));
        Assert.Null(Vm.Order.DriverNotes);
        await Phone.WaitFor("(Notes)");
        await Phone.Tap("Notes");
        await Phone.Type("Driver Notes", "Left at rear door");
        await Phone.Tap("Save");
        await Phone.WaitFor("Driver Note Saved");
        Assert.Equal("Left at rear door", (await Stored()).DriverNotes);
    }

    [Fact]
    public async Task CreditPopupUpdatesTheLineAndSavesIt()
    {
        await SyncRoute();
        await Open();
        await Phone.Tap("Show Products");
        await Phone.Tap("Credit DRY-RICE-10");
        await Phone.Type("Quantity Rejected", "2");
        await Phone.Back(); // dismissed: nothing is saved
        await Phone.Tap("Credit DRY-RICE-10");
        await Phone.WaitFor("DRY-RICE-10 Jasmine Rice 10kg (ordered 4)");
        await Phone.Type("Quantity Rejected", "1");
        await Phone.Tap("Save");
        await Phone.WaitFor("Credit Saved");
        var line = (await Stored()).Lines.Single(l => l.LineId == 1001);
        // Rejecting 1 of the 4 ordered leaves 3 accepted.
        Assert.Equal((1, 3), (line.QuantityRejected, line.QuantityAccepted));
        Assert.Contains("Jasmine Rice 10kg | (Credit DRY-RICE-10) | Accepted: 3 | Rejected: 1", Phone.Screen());
        // One Credit Saved message shows that the dismissed first popup saved nothing.
        Assert.Single(Phone.Messages, m => m.Contains("Credit Saved"));
    }
}
