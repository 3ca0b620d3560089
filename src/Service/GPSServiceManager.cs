/*
 * Runs at most one background loop started from here, and each pass may log a position.
 * CheckAndEnableGPSSetting starts or stops the loop to match the setting. Stop cancels the loop,
 * and it also runs when a StopServiceMessage arrives. The running state is copied into a
 * Preference each time.
 */
using CommunityToolkit.Mvvm.Messaging;
using DrariTro.Messages;
using DrariTro.Model;
using DrariTro.Services;

namespace DrariTro.Service;

/// <summary>
/// The GPS tracking the phone runs in the background: while GPSTrackingEnabled is on, a position
/// is logged to SQLite every GPSCheckFrequency minutes between GPSStartHour and GPSStopHour,
/// on Saturdays and Sundays only when their settings say so.
/// </summary>
public class GPSServiceManager
{
	private const string runningKey = "LocationServiceRunning";
	private readonly DBStorageService dbStorageService;
	private readonly ISettingsService settingsService;
	/// <summary>
	/// Set when a loop starts and cleared by Stop; cancelling it ends that loop's wait.
	/// </summary>
	private CancellationTokenSource? tracking;

	public GPSServiceManager(DBStorageService dbStorageService, ISettingsService settingsService)
	{
		this.dbStorageService = dbStorageService;
		this.settingsService = settingsService;
		// The handler gets the manager as its first argument, so the weakly held registration does
		// not capture this.
		WeakReferenceMessenger.Default.Register<GPSServiceManager, StopServiceMessage, string>(this, "ServiceStopped", (manager, _) => manager.Stop());
	}

	public bool IsTracking => tracking != null;

	public Task CheckAndEnableGPSSetting()
	{
		if (!settingsService.GPSTrackingEnabled)
		{
			Stop();
			return Task.CompletedTask;
		}
		// A repeat call while a loop runs starts no second loop; it only sets the preference
		// again.
		if (tracking == null)
		{
			LoggingService.LogInfo("GPS tracking started");
			tracking = new CancellationTokenSource();
			_ = Track(tracking.Token);
		}
		Preferences.Default.Set(runningKey, true);
		return Task.CompletedTask;
	}

	private void Stop()
	{
		if (tracking != null)
		{
			LoggingService.LogInfo("GPS tracking stopped");
			tracking.Cancel();
			tracking = null;
		}
		Preferences.Default.Set(runningKey, false);
	}

	/// <summary>
	/// The hour window includes the start hour and excludes the stop hour: with 6 and 18, 17:59 is
	/// logged and 18:00 is not.
	/// </summary>
	public static bool IsTrackingTime(DateTime now, ISettingsService settings) =>
		now.Hour >= settings.GPSStartHour && now.Hour < settings.GPSStopHour
		&& (now.DayOfWeek != DayOfWeek.Saturday || settings.GPSTracking_SaturdayEnabled)
		&& (now.DayOfWeek != DayOfWeek.Sunday || settings.GPSTracking_SundayEnabled);

	private async Task Track(CancellationToken token)
	{
		var gpsService = new GPSService();
		try
		{
			while (!token.IsCancellationRequested)
			{
				if (!settingsService.GPSTrackingEnabled)
				{
					Stop();
					return;
				}
				var now = DateTime.Now;
				if (IsTrackingTime(now, settingsService))
				{
					var location = await gpsService.GetCurrentLocation();
					if (location != null && !token.IsCancellationRequested)
						await dbStorageService.AddGPSLog(new GPSLog { Latitude = location.Latitude, Longitude = location.Longitude, TimeStamp = now });
				}
				// The delay takes the token, so Stop ends the wait at once with an
				// OperationCanceledException, which is caught below.
				await Task.Delay(TimeSpan.FromMinutes(settingsService.GPSCheckFrequency), token);
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception ex)
		{
			LoggingService.LogError("GPS tracking failed", ex);
		}
	}
}
