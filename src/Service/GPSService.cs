namespace DrariTro.Service;

public class GPSService
{
	/// <summary>The current position, or null when the device gives none.</summary>
	public async Task<Location?> GetCurrentLocation()
	{
		try
		{
			return await Geolocation.Default.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10)));
		}
		catch (Exception ex)
		{
			LoggingService.LogError("GPS location failed", ex);
			return null;
		}
	}
}
