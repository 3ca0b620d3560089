using DrariTro.Model;

namespace DrariTro.SQL;

/// <summary>Reads an order from a scanned purchase-order barcode.</summary>
public interface IOrdersService
{
    Order? GetOrderFromScan(string scanResult);
}

/// <summary>A source of order details that the PO lookup asks when an order is not stored locally.</summary>
public interface IDataSyncService
{
    /// <summary>Higher is asked first.</summary>
    int SyncSourcePriority { get; }

    Task<Order?> FetchAndLogOrderDetailsAsync(int orderNumber);
}
