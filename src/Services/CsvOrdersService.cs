using DrariTro.Model;
using DrariTro.SQL;

namespace DrariTro.Services;

/// <summary>
/// Reads a scanned purchase order as CSV, one line a row: PurchaseOrderNumber,ProductCode,
/// Description,Quantity. Rows whose product is on the stored order with that number go to Matched
/// (the order's line), the others to Lines (new lines).
/// </summary>
public class CsvOrdersService : IOrdersService
{
    public Order? GetOrderFromScan(string scanResult)
    {
        var rows = scanResult.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(row => row.Split(',').Select(cell => cell.Trim()).ToArray())
            .Where(cells => cells.Length >= 4)
            .ToList();
        if (rows.Count == 0) return null;

        using var repository = new LocalRepository();
        var poNumber = rows[0][0];
        var order = repository.GetOrderByPoNumber(poNumber);
        if (order == null) return null;
        var orderLines = repository.GetLinesByOrderId(poNumber) ?? [];

        order.Matched = new List<Line>();
        order.Lines = new List<Line>();
        foreach (var cells in rows)
        {
            var line = orderLines.FirstOrDefault(l => string.Equals(l.ProductCode, cells[1], StringComparison.OrdinalIgnoreCase));
            if (line != null)
                order.Matched.Add(line);
            else
            {
                int.TryParse(cells[3], out var quantity);
                order.Lines.Add(new Line { ProductCode = cells[1], Description = cells[2], QuantityOrdered = quantity, QuantityAccepted = quantity, IsNewLine = true });
            }
        }
        order.MatchedStatus = order.Lines.Count == 0 && order.Matched.Count == orderLines.Count ? "Matched"
            : order.Matched.Count == 0 ? "Not Matched" : "Partially Matched";
        return order;
    }
}
