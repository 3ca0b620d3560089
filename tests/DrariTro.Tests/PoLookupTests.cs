/*
 * Drives the order-details page through the test phone, which taps, types and reads screen text.
 * Each test except the last first syncs the route and opens the Harbourview Cafe order. It then
 * types into the PO Number or Search Items field. An all-digit entry looks up that PO's lines,
 * while comma-separated text is read as scanned rows of PO, product code, description and quantity
 * and matched against stored lines. Submit and Cancel are checked both on screen and through the
 * Stored helper, which reads the database once the page is back on the order list. The last test
 * hands the scanner page a generated QR picture.
 */
using System.Runtime.InteropServices;
using DrariTro.Model;
using DrariTro.Service;
using DrariTro.Services;
using DrariTro.View;
using SkiaSharp;
using ZXing;

namespace DrariTro.Tests;

public class PoLookupTests : AppTest
{
    async Task OpenHarbourview()
    {
        await SyncRoute();
        await Phone.Tap("Harbourview Cafe");
        await Phone.WaitFor("DRY-OIL-5"); // the order's own lines on opening
    }

    /// <summary>Answers the page's last alert and waits for the order list it goes back to.</summary>
    async Task BackOnTheList()
    {
        await Phone.Answer("Ok");
        await Phone.WaitFor("Ponsonby Deli");
        await Settle();
    }

    /// <summary>
    /// Searches lines across every stored order, not only those marked Updated, and returns the
    /// first whose product code matches exactly. It returns null when there is none.
    /// </summary>
    async Task<Line> Stored(string code) =>
        (await Service<DBStorageService>().GetOrdersWithLinesAsync(false)).SelectMany(o => o.Lines).FirstOrDefault(l => l.ProductCode == code);

    [Fact]
    public async Task TypedPoNumberListsItsLinesAndDetailsReopensIt()
    {
        await OpenHarbourview();
        // An all-digit entry replaces the opened order's lines, such as DRY-RICE-10, with the
        // lines of order 4500124.
        await Phone.Type("PO Number", "4500124");
        var screen = await Phone.WaitFor("DRY-TOM-3");
        Assert.Contains("Description", screen);
        Assert.Contains("DRY-PASTA-5", screen);
        // The header shows the PO, then its date as DateTime.ToString in the current culture, then
        // the match status, each on its own line.
        Assert.Contains("\n4500124\n" + new DateTime(2025, 6, 12, 9, 30, 0) + "\nMatch Status:", screen);
        Assert.DoesNotContain("DRY-RICE-10", screen);
        await Phone.Tap("Details");
        await Phone.WaitFor("DRY-PASTA-5");
        // Details pushes a second OrderDetails page for the looked-up order on top of the first
        // one, so the stack holds two.
        Assert.Equal(2, Shell.Current.Navigation.NavigationStack.Count(p => p is OrderDetails));
        Assert.Contains("[PO Number: 4500124]", Phone.Screen());
    }

    [Fact]
    public async Task UnknownPoNumberIsNotFound()
    {
        await OpenHarbourview();
        await Phone.Type("PO Number", "999");
        // An unknown PO replaces the lines with a not-found note and shows no match status.
        var screen = await Phone.WaitFor("[PO Number: 999 was not found.]");
        Assert.DoesNotContain("DRY-", screen);
        Assert.DoesNotContain("Match Status", screen);
    }

    [Fact]
    public async Task OnlyDigitsAreAPoNumberOtherTextIsReadAsCsv()
    {
        await OpenHarbourview();
        // Each case first loads 4500124 so its lines are on screen. The new text must then clear
        // them without a not-found message. A leading space, a two-field row, an empty entry and a
        // row for an unstored PO are none of them looked up as a PO number.
        foreach (var text in new[] { " 4500124", "4500124,DRY-TOM-3", "", "4500999,DRY-TOM-3,x,1" })
        {
            await Phone.Type("PO Number", "4500124");
            await Phone.WaitFor("DRY-TOM-3");
            await Phone.Type("PO Number", text);
            var screen = Phone.Screen();
            Assert.DoesNotContain("Crushed Tomatoes", screen);
            Assert.DoesNotContain("was not found", screen);
        }
        // Both rows name lines of 4500124, the second in lower case, and together give a full
        // match. So codes match regardless of case, and the scanned descriptions x and y are not
        // compared.
        await Phone.Type("PO Number", "4500124,DRY-TOM-3,x,1\n4500124,dry-pasta-5,y,2");
        await Phone.WaitFor("Match Status: Matched");
    }

    [Fact]
    public async Task ScannedCsvListsMatchedAndNewLinesAndSubmitAddsTheNewOnes()
    {
        await OpenHarbourview();
        // One row matches stored DRY-RICE-10 and the other names an unknown code, which is listed
        // as a new line. One match and one new line gives Partially Matched.
        await Phone.Type("PO Number", "4500123,DRY-RICE-10,x,2\n4500123,NEW-1,New Thing,3");
        var screen = await Phone.WaitFor("Match Status: Partially Matched");
        // The matched line keeps its stored description and ordered 4, not the scanned x and 2.
        // The new line shows its scanned description and quantity.
        Assert.Contains("- DRY-RICE-10 Jasmine Rice 10kg 4\n  - NEW-1 New Thing 3", screen);
        Assert.Contains("(Remove Line)", screen);
        await Phone.Tap("Edit Order: Off");
        await Phone.WaitFor("[Qty Ordered: 3]");
        await Phone.Tap("Submit");
        await BackOnTheList();
        await Phone.Tap("Harbourview Cafe");
        await Phone.WaitFor("NEW-1");
        // After Submit the new line is stored with DocumentId 10001 and QuantityAccepted 3, the
        // scanned quantity.
        Assert.Equal((10001, 3), ((await Stored("NEW-1")).DocumentId, (await Stored("NEW-1")).QuantityAccepted));
    }

    [Fact]
    public async Task EditSubmitStoresTheLineAndCancelLeavesIt()
    {
        await OpenHarbourview();
        await Phone.Tap("Edit Order: Off");
        await Phone.WaitFor("Edit Order: On");
        // The quantity goes into the first editable line, DRY-RICE-10 for this order.
        await Phone.Type("Qty Accepted", "3");
        await Phone.Tap("Submit");
        await Phone.WaitFor("Changes Saved");
        await BackOnTheList();
        Assert.Equal(3, (await Stored("DRY-RICE-10")).QuantityAccepted);
        await Phone.Tap("Harbourview Cafe");
        await Phone.WaitFor("DRY-OIL-5");
        await Phone.Tap("Edit Order: Off");
        // Reopening in edit mode shows the stored 3 again.
        await Phone.WaitFor("[Qty Accepted: 3]");
        await Phone.Type("Qty Ordered", "9");
        // Cancel discards the typed 9, so the stored line keeps ordered 4 and accepted 3.
        await Phone.Tap("Cancel");
        await Phone.WaitFor("Changes were not saved");
        await BackOnTheList();
        Assert.Equal((4, 3), ((await Stored("DRY-RICE-10")).QuantityOrdered, (await Stored("DRY-RICE-10")).QuantityAccepted));
    }

    [Fact]
    public async Task ATypedPoNumberAfterAScanEditsItsOwnLines()
    {
        await OpenHarbourview();
        // The scan shows NEW-1 as a new line. Typing a PO afterwards switches to that order's
        // lines, so Submit edits 4500124 and NEW-1 is never stored.
        await Phone.Type("PO Number", "4500123,NEW-1,New Thing,3");
        await Phone.WaitFor("NEW-1 New Thing 3");
        await Phone.Type("PO Number", "4500124");
        await Phone.WaitFor("DRY-TOM-3");
        await Phone.Tap("Edit Order: Off");
        await Phone.Type("Qty Accepted", "3"); // the first line of 4500124
        await Phone.Tap("Submit");
        await Phone.WaitFor("Changes Saved");
        await BackOnTheList();
        Assert.Null(await Stored("NEW-1"));
        // The accepted 3 lands on DRY-PASTA-5, the first line of 4500124.
        Assert.Equal(3, (await Stored("DRY-PASTA-5")).QuantityAccepted);
    }

    [Fact]
    public async Task EditsLeftBehindByAScanAreOnlyToldNotSaved()
    {
        await OpenHarbourview();
        await Phone.Tap("Edit Order: Off");
        await Phone.Type("Qty Accepted", "3");
        // The scan replaces the edited lines. With every scanned code already stored there is
        // nothing new, so Submit reports not saved and the stored 4 stays.
        await Phone.Type("PO Number", "4500123,DRY-RICE-10,x,4"); // no new line to submit
        await Phone.WaitFor("Match Status: Partially Matched");
        await Phone.Tap("Submit");
        await Phone.WaitFor("Changes were not saved");
        await BackOnTheList();
        // Checks every message the phone recorded, not only the final screen.
        Assert.DoesNotContain(Phone.Messages, m => m.Contains("Changes Saved"));
        Assert.Equal(4, (await Stored("DRY-RICE-10")).QuantityAccepted);
    }

    [Fact]
    public async Task FindItemsFiltersByCodeOrDescription()
    {
        await OpenHarbourview();
        // Each search leaves exactly one product line, found by the list prefix or by a space
        // before DRY-. CANOLA can only match the oil through its description, and its upper case
        // shows matching ignores case.
        foreach (var (search, shown) in new[] { ("dry-oil", "DRY-OIL-5"), ("CANOLA", "DRY-OIL-5"), ("flour", "DRY-FLOUR-20") })
        {
            await Phone.Type("Search Items", search);
            await Phone.Tap("Find Items");
            var screen = Phone.Screen();
            Assert.Single(screen.Split('\n'), l => l.StartsWith("  - DRY-") || l.Contains(" DRY-"));
            Assert.Contains(shown, screen);
        }
        // An empty search brings back all lines.
        await Phone.Type("Search Items", "");
        await Phone.Tap("Find Items");
        Assert.Contains("DRY-RICE-10", Phone.Screen());
        Assert.Contains("DRY-OIL-5", Phone.Screen());
    }

    [Fact]
    public async Task FindItemsAsksTheBackOfficeForAPoNotStored()
    {
        await OpenHarbourview();
        // With enter false the PO is typed without being submitted, so only Find Items looks it
        // up. The page later shows 4500201, without the leading zero.
        await Phone.Type("PO Number", "04500201", enter: false);
        await Phone.Tap("Find Items");
        await Phone.WaitFor("Check order number"); // on no route of driver1
        await Phone.Answer("Ok");
        await Service<ISecureStorageService>().Save("UserName", "DRIVER2@EXAMPLE.COM"); // as signed in as driver2
        // Under the other user name the same tap gets order 4500201 and its lines from the back
        // office.
        await Phone.Tap("Find Items");
        var screen = await Phone.WaitFor("FRZ-PASTRY-5");
        Assert.Contains("DRY-SUGAR-25", screen);
        Assert.Contains("[PO Number: 4500201]", screen);
    }

    [Fact]
    public async Task ScannerReadsTheBarcodeInTheCameraPicture()
    {
        // Encodes the CSV text as a 300 by 300 QR code in raw pixel bytes.
        var qr = new BarcodeWriterPixelData { Format = BarcodeFormat.QR_CODE, Options = new() { Width = 300, Height = 300 } }.Write("4500123,NEW-1,New,3");
        using var bitmap = new SKBitmap(new SKImageInfo(qr.Width, qr.Height, SKColorType.Bgra8888));
        // Copies the writer's four-bytes-per-pixel output straight into the bitmap buffer, which
        // is why the bitmap uses a four-byte colour type.
        Marshal.Copy(qr.Pixels, 0, bitmap.GetPixels(), qr.Pixels.Length);
        var file = Path.Combine(Phone.DataFolder, "qr.jpg");
        // Saves as JPEG at quality 90, so decoding must survive lossy compression.
        File.WriteAllBytes(file, SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 90).ToArray());
        Phone.CameraPicture = file;
        Assert.Equal("4500123,NEW-1,New,3", await App.ScannerPage.ScanAsync());
        Phone.CameraPicture = null;
        Assert.Null(await App.ScannerPage.ScanAsync());
    }
}
