using SQLite;

namespace DrariTro.Model;

/// <summary>A product line of an order.</summary>
public class Line
{
    [PrimaryKey]
    public int LineId { get; set; }
    [Indexed]
    public int DocumentId { get; set; }
    public string ProductCode { get; set; }
    public string Description { get; set; }
    public int QuantityOrdered { get; set; }
    public int QuantityAccepted { get; set; }
    public int QuantityRejected { get; set; }
    /// <summary>Added on the device by the PO lookup, not yet stored.</summary>
    [Ignore]
    public bool IsNewLine { get; set; }
    /// <summary>Read from the stored order by the PO lookup.</summary>
    [Ignore]
    public bool IsExistingLine { get; set; }
}
