/*
 * Plain data shapes for logging. They hold temperature readings and device details as text and
 * date/time fields, one parsed line of the log file, and a GPS position that SQLite stores in its
 * own table.
 */
using SQLite;

namespace DrariTro.Model;

public class TemperatureData
{
    /// <summary>
    /// The temperatures and the date are kept as strings, and nothing here checks their format.
    /// </summary>
    public string startTemperature { get; set; }
    public string endTemperature { get; set; }
    public string temperatureDate { get; set; }
    public string userEmailAddress { get; set; }
}

public class DeviceLog
{
    public string UserEmailAddress { get; set; }
    public string DeviceId { get; set; }
    public DateOnly DateStamp { get; set; }
    public TimeOnly TimeStamp { get; set; }
    public string DeviceName { get; set; }
    public string DeviceModel { get; set; }
    public string DeviceOS { get; set; }
    public string DeviceOSVersion { get; set; }
    public string DeviceManufacturer { get; set; }
    public string DeviceAppVersion { get; set; }
    public string DeviceAppBuild { get; set; }
    public string DeviceAppName { get; set; }
    public string DeviceAppPackageName { get; set; }
}

/// <summary>One line of logs/logfile.txt.</summary>
public class LogEntry
{
    public string TimeStamp { get; set; }
    public string Message { get; set; }
    public string Exception { get; set; }
}

/// <summary>A position logged by the GPS tracking.</summary>
public class GPSLog
{
    /// <summary>
    /// A GPSLog created without an Id gets one from SQLite on insert, and DBStorageService reads
    /// the log back in Id order.
    /// </summary>
    [PrimaryKey, AutoIncrement]
    public int Id { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public DateTime TimeStamp { get; set; }
}
