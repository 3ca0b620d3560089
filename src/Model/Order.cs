/*
 * Defines the delivery record that SQLite stores as a table, with the result fields the driver
 * fills in and display texts derived from its columns. Lines and Matched are kept only in memory,
 * so they must be loaded or saved separately through DocumentId.
 */
using SQLite;

namespace DrariTro.Model;

/// <summary>
/// One delivery of the route, as the back office sends it and as SQLite stores it. Lines live in
/// their own table, keyed by DocumentId.
/// </summary>
public class Order
{
    /// <summary>
    /// Primary key, so InsertOrReplace with the same DocumentId overwrites the stored row; each
    /// Line points back to it.
    /// </summary>
    [PrimaryKey]
    public int DocumentId { get; set; }
    public string PurchaseOrderNumber { get; set; }
    public DateTime DateCreated { get; set; }
    public DateTime DeliveryDate { get; set; }
    public string CustomerName { get; set; }
    public string PhoneNo { get; set; }
    public string DeliveryAddress1 { get; set; }
    public string DeliveryAddress2 { get; set; }
    public string DeliveryAddress3 { get; set; }
    public string DeliveryAddress4 { get; set; }
    public string CustomString1 { get; set; }
    public string CustomString2 { get; set; }
    public string Subtitle { get; set; }
    public bool ContainsChilled { get; set; }
    public bool ContainsFrozen { get; set; }
    public int AdditionalCartonsDry { get; set; }
    public int AdditionalCartonsChilled { get; set; }
    public int AdditionalCartonsFrozen { get; set; }
    public bool Delivered { get; set; }
    /// <summary>
    /// Marks orders the driver changed; GetOrdersWithLinesAsync(true) selects only these.
    /// </summary>
    public bool Updated { get; set; }
    public DateTime ArrivedTime { get; set; }
    public string ArrivedGPSCoords { get; set; }
    public DateTime CompletedTime { get; set; }
    public string ReceivedBy { get; set; }
    public double PaymentAmount { get; set; }
    public string SignatureSVG { get; set; }
    public string TempSVG { get; set; }
    public string DriverNotes { get; set; }
    public string MatchedStatus { get; set; }
    public string PhotoImagePath1 { get; set; }
    public string PhotoImagePath2 { get; set; }
    public string PhotoImagePath3 { get; set; }
    public string PhotoImagePath4 { get; set; }
    public string PhotoImagePath5 { get; set; }

    /// <summary>
    /// Ignore keeps the list out of the table. It starts empty, so callers can loop over it without
    /// a null check, while Matched starts null.
    /// </summary>
    [Ignore]
    public List<Line> Lines { get; set; } = new();

    /// <summary>Scanned lines that matched the order's own lines (CsvOrdersService).</summary>
    [Ignore]
    public List<Line> Matched { get; set; }

    /// <summary>
    /// Joins only the non-blank address parts with commas; for example "1 Main St", null, " " and
    /// "Town" give "1 Main St, Town".
    /// </summary>
    [Ignore]
    public string ConcatenatedAddress => string.Join(", ", new[] { DeliveryAddress1, DeliveryAddress2, DeliveryAddress3, DeliveryAddress4 }.Where(a => !string.IsNullOrWhiteSpace(a)));

    [Ignore]
    public string ConcatenatedCustomString => string.Join("\n", new[] { CustomString1, CustomString2 }.Where(s => !string.IsNullOrWhiteSpace(s)));

    [Ignore]
    public bool HasSubtitle => !string.IsNullOrWhiteSpace(Subtitle);
}
