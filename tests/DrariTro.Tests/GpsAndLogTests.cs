/*
 * Tests three things: when GPS tracking is due, how tracking starts and stops with logged
 * positions that sync uploads, and the JSON log file. The first test calls
 * GPSServiceManager.IsTrackingTime directly with a settings object. The second drives the app
 * through stored settings, the stop message and the Sync button, then reads the database and the
 * back office's received folder. The third writes through LoggingService and an NLog class logger,
 * then reads the last two lines of the shared log file.
 */
using CommunityToolkit.Mvvm.Messaging;
using DrariTro.Messages;
using DrariTro.Model;
using DrariTro.Service;
using DrariTro.Services;
using Newtonsoft.Json;
using NLog;

namespace DrariTro.Tests;

public class GpsAndLogTests : AppTest
{
    /// <summary>
    /// Read from preferences on each access, so every assert sees the current value; the tracking
    /// test expects it to agree with gps.IsTracking.
    /// </summary>
    static bool Running => Preferences.Default.Get("LocationServiceRunning", false);

    [Fact]
    public void TrackingTimeFollowsHoursAndWeekendSettings()
    {
        var settings = Service<ISettingsService>();
        settings.GPSStartHour = 6;
        settings.GPSStopHour = 18;
        // 1 Jan 2024 is a Monday, so five and six days later are the Saturday and Sunday.
        DateTime monday = new(2024, 1, 1), saturday = monday.AddDays(5), sunday = monday.AddDays(6);
        // Builds the moment as day plus hour and minute. With hours 6 to 18, the checks below show
        // the start hour is included and the stop hour excluded: 17:59 tracks, 18:00 does not.
        bool At(DateTime day, int hour, int minute = 0) => GPSServiceManager.IsTrackingTime(day.AddHours(hour).AddMinutes(minute), settings);
        Assert.False(At(monday, 5, 59));
        Assert.True(At(monday, 6));
        Assert.True(At(monday, 17, 59));
        Assert.False(At(monday, 18));
        Assert.False(At(saturday, 10));
        Assert.False(At(sunday, 10));
        settings.GPSTracking_SaturdayEnabled = true;
        Assert.True(At(saturday, 10));
        Assert.False(At(saturday, 19));
        Assert.False(At(sunday, 10));
        settings.GPSTracking_SundayEnabled = true;
        Assert.True(At(sunday, 10));
    }

    /// <summary>Tracking on with hours that never match; then the stop message, then hours that always
    /// match: the first position is logged as tracking starts, and sync posts and clears it.</summary>
    [Fact]
    public async Task TrackingStartsStopsAndLogsPositionsThatSyncUploads()
    {
        await SignIn();
        // A start and stop hour of 0 give a window that never matches, so tracking starts but no
        // position is logged before the stop message.
        foreach (var (name, value) in new[] { ("GPSTrackingEnabled", "true"), ("GPSStartHour", "0"), ("GPSStopHour", "0"),
            ("GPSTracking_SaturdayEnabled", "true"), ("GPSTracking_SundayEnabled", "true") })
            SettingsService.SetSetting(name, value);
        Phone.Gps = "-41.29,174.78";
        var gps = Service<GPSServiceManager>();
        var db = Service<DBStorageService>();
        await Shell.Current.Dispatcher.DispatchAsync(gps.CheckAndEnableGPSSetting);
        Assert.True(gps.IsTracking && Running);
        // The ServiceStopped token is the one the stop handler listens on; both IsTracking and the
        // preference must clear.
        WeakReferenceMessenger.Default.Send(new StopServiceMessage(), "ServiceStopped");
        Assert.False(gps.IsTracking || Running);
        Assert.Empty(await db.GetGPSLogs());

        // A stop hour of 24 makes every hour match, so enabling again logs the phone's position.
        SettingsService.SetSetting("GPSStopHour", "24");
        await Shell.Current.Dispatcher.DispatchAsync(gps.CheckAndEnableGPSSetting);
        // Polled because the position is logged asynchronously; the .Result blocks inside each
        // poll.
        await Until(() => db.GetGPSLogs().Result.Count > 0);
        var row = Assert.Single(await db.GetGPSLogs());
        Assert.Equal((-41.29, 174.78), (row.Latitude, row.Longitude));

        await Phone.WaitFor("Press Sync");
        await Phone.Tap("Sync");
        await Phone.WaitFor("GPS Posted and Reset");
        await Phone.WaitFor("Remaining Orders: 3");
        Assert.Empty(await db.GetGPSLogs());
        Assert.Contains(Directory.GetFiles(BackOfficeHost.Received, "gps-*.json"), f => File.ReadAllText(f).Contains("-41.29"));
        // The back office's settings, applied at the end of the sync, turn tracking off.
        await Until(() => !gps.IsTracking);
        Assert.False(gps.IsTracking || Running);
    }

    [Fact]
    public void LogLinesAreJsonWithTheExceptionAndNLogClassLoggersShareTheFile()
    {
        LoggingService.LogError("Upload failed", new InvalidOperationException("disk full"));
        LogManager.GetCurrentClassLogger().Info("From a class logger");
        var lines = File.ReadAllLines(Path.Combine(FileSystem.AppDataDirectory, "logs", "logfile.txt"));
        var error = JsonConvert.DeserializeObject<LogEntry>(lines[^2])!;
        Assert.Equal("Upload failed", error.Message);
        Assert.Contains("System.InvalidOperationException: disk full", error.Exception);
        Assert.True(DateTimeOffset.Now - DateTimeOffset.Parse(error.TimeStamp) < TimeSpan.FromMinutes(1));
        var info = JsonConvert.DeserializeObject<LogEntry>(lines[^1])!;
        Assert.Equal("From a class logger", info.Message);
        Assert.Null(info.Exception);
    }
}
