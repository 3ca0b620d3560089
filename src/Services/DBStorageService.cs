/*
 * Keeps one lazily opened async SQLite connection for orders with their lines, the GPS log, and a
 * JSON export of all orders. Lines are read per order through DocumentId and saved together with
 * their order in one transaction.
 */
using DrariTro.Model;
using Newtonsoft.Json;
using SQLite;

namespace DrariTro.Services;

/// <summary>
/// The app's SQLite database in app data: orders, their lines, and the GPS log.
/// </summary>
public class DBStorageService
{
    public static string DatabasePath => Path.Combine(FileSystem.AppDataDirectory, "DrariTro.db3");

    SQLiteAsyncConnection database;

    /// <summary>
    /// Opens the connection and creates the tables on first use. The field is set only after the
    /// tables exist, so a failed creation is tried again on the next call.
    /// </summary>
    async Task<SQLiteAsyncConnection> Database()
    {
        if (database is null)
        {
            var connection = new SQLiteAsyncConnection(DatabasePath);
            await connection.CreateTablesAsync<Order, Line, GPSLog>();
            database = connection;
        }
        return database;
    }

    /// <summary>
    /// The stored orders with their lines: only those the driver updated when updatedOnly (what
    /// PostDeliveries uploads), else all.
    /// </summary>
    public async Task<List<Order>> GetOrdersWithLinesAsync(bool updatedOnly)
    {
        var db = await Database();
        var orders = updatedOnly
            ? await db.Table<Order>().Where(o => o.Updated).ToListAsync()
            : await db.Table<Order>().ToListAsync();
        // One query per order for its lines, sorted by LineId so they come back in the same order
        // each time.
        foreach (var order in orders)
            order.Lines = await db.Table<Line>().Where(l => l.DocumentId == order.DocumentId).OrderBy(l => l.LineId).ToListAsync();
        return orders;
    }

    public async Task<List<Order>> GetOrders() => await (await Database()).Table<Order>().ToListAsync();

    public async Task Create(Order order) => await Save(order, insert: true);

    public async Task Update(Order order) => await Save(order, insert: false);

    async Task Save(Order order, bool insert)
    {
        var db = await Database();
        // The order and its lines are written in one transaction, so a failure rolls back both.
        await db.RunInTransactionAsync(connection =>
        {
            if (insert)
                connection.InsertOrReplace(order);
            else
                connection.Update(order);
            foreach (var line in order.Lines ?? [])
            {
                // Each line is stamped with its order's DocumentId before it is saved, so lines
                // built without one still attach to the order.
                line.DocumentId = order.DocumentId;
                connection.InsertOrReplace(line);
            }
        });
    }

    public async Task DeleteAll()
    {
        var db = await Database();
        // Lines are deleted before orders; the GPS log is kept.
        await db.DeleteAllAsync<Line>();
        await db.DeleteAllAsync<Order>();
    }

    public async Task<List<GPSLog>> GetGPSLogs() => await (await Database()).Table<GPSLog>().OrderBy(g => g.Id).ToListAsync();

    public async Task AddGPSLog(GPSLog log) => await (await Database()).InsertAsync(log);

    public async Task DeleteGPSLog() => await (await Database()).DeleteAllAsync<GPSLog>();

    public async Task<string> ExportOrdersToJsonAsync() =>
        JsonConvert.SerializeObject(await GetOrdersWithLinesAsync(false), Formatting.Indented);
}
