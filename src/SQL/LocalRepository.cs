using System.Collections.ObjectModel;
using DrariTro.Model;
using DrariTro.Services;
using SQLite;

namespace DrariTro.SQL;

/// <summary>
/// Reads and writes the order lines of the app's database by purchase-order number, which the
/// PO lookup of the order page uses as the order's id.
/// </summary>
public sealed class LocalRepository : IDisposable
{
    private readonly SQLiteConnection connection = new(DBStorageService.DatabasePath);

    public LocalRepository()
    {
        connection.CreateTables<Order, Line>();
    }

    /// <summary>The stored order with that number, with its lines.</summary>
    public Order? GetOrderByPoNumber(string poNumber)
    {
        var order = connection.FindWithQuery<Order>("select * from \"Order\" where PurchaseOrderNumber = ?", poNumber);
        if (order != null)
            order.Lines = connection.Table<Line>().Where(l => l.DocumentId == order.DocumentId).OrderBy(l => l.LineId).ToList();
        return order;
    }

    /// <summary>The lines of the order with that purchase-order number, each marked as existing.</summary>
    public Collection<Line>? GetLinesByOrderId(string orderId)
    {
        var lines = GetOrderByPoNumber(orderId)?.Lines;
        lines?.ForEach(l => l.IsExistingLine = true);
        return lines == null ? null : new Collection<Line>(lines);
    }

    /// <summary>
    /// Puts back into each line the values of the same line in source, or in the database when
    /// source is null, so edits that were not submitted are dropped.
    /// </summary>
    public Task UpdateOrderLines(IEnumerable<Line> lines, Order? source)
    {
        foreach (var line in lines)
        {
            var stored = source?.Lines?.FirstOrDefault(l => l.LineId == line.LineId) ?? connection.Find<Line>(line.LineId);
            if (stored == null) continue;
            line.ProductCode = stored.ProductCode;
            line.Description = stored.Description;
            line.QuantityOrdered = stored.QuantityOrdered;
            line.QuantityAccepted = stored.QuantityAccepted;
            line.QuantityRejected = stored.QuantityRejected;
        }
        return Task.CompletedTask;
    }

    /// <summary>Writes one changed line.</summary>
    public Task UpdateOrder(Line line)
    {
        connection.Update(line);
        return Task.CompletedTask;
    }

    /// <summary>Adds the lines to the order with that purchase-order number, each with a new line id.</summary>
    public Task AddLinesToOrder(string orderId, List<Line> lines)
    {
        var order = GetOrderByPoNumber(orderId);
        if (order == null) return Task.CompletedTask;
        var nextId = connection.ExecuteScalar<int>("select ifnull(max(LineId), 0) from Line") + 1;
        foreach (var line in lines)
        {
            line.LineId = nextId++;
            line.DocumentId = order.DocumentId;
            connection.Insert(line);
        }
        return Task.CompletedTask;
    }

    public void Dispose() => connection.Dispose();
}
