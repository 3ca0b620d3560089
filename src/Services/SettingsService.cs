using System.Globalization;
using DrariTro.Service;

namespace DrariTro.Services;

/// <summary>
/// The app's settings, held in Preferences under the names of the Setting enum. Sync writes the
/// back office's values through SetSetting.
/// </summary>
public class SettingsService : ISettingsService
{
    public bool ShowCartonsDryChilledFrozen { get => Get(Setting.ShowCartonsDryChilledFrozen, false); set => Set(Setting.ShowCartonsDryChilledFrozen, value); }
    public bool ShowCartonQuantities { get => Get(Setting.ShowCartonQuantities, false); set => Set(Setting.ShowCartonQuantities, value); }
    public bool ShowCashOnDelivery { get => Get(Setting.ShowCashOnDelivery, false); set => Set(Setting.ShowCashOnDelivery, value); }
    public bool GPSTrackingEnabled { get => Get(Setting.GPSTrackingEnabled, false); set => Set(Setting.GPSTrackingEnabled, value); }
    public int GPSCheckFrequency { get => Get(Setting.GPSCheckFrequency, 15); set => Set(Setting.GPSCheckFrequency, value); }
    public int GPSStartHour { get => Get(Setting.GPSStartHour, 6); set => Set(Setting.GPSStartHour, value); }
    public int GPSStopHour { get => Get(Setting.GPSStopHour, 18); set => Set(Setting.GPSStopHour, value); }
    public bool GPSTracking_SaturdayEnabled { get => Get(Setting.GPSTracking_SaturdayEnabled, false); set => Set(Setting.GPSTracking_SaturdayEnabled, value); }
    public bool GPSTracking_SundayEnabled { get => Get(Setting.GPSTracking_SundayEnabled, false); set => Set(Setting.GPSTracking_SundayEnabled, value); }
    public bool TemperatureTrackingEnabled { get => Get(Setting.TemperatureTrackingEnabled, false); set => Set(Setting.TemperatureTrackingEnabled, value); }
    public bool PODCameraEnabled { get => Get(Setting.PODCameraEnabled, false); set => Set(Setting.PODCameraEnabled, value); }
    public bool PODPhotoRequired { get => Get(Setting.PODPhotoRequired, false); set => Set(Setting.PODPhotoRequired, value); }
    public string AdminPassword { get => Get(Setting.AdminPassword, ""); set => Set(Setting.AdminPassword, value); }

    static T Get<T>(Setting setting, T defaultValue) => Preferences.Default.Get(setting.ToString(), defaultValue);

    static void Set<T>(Setting setting, T value) => Preferences.Default.Set(setting.ToString(), value);

    /// <summary>
    /// Stores a value sent as text under its setting's name, as the type the setting is read
    /// with; a name that is not a Setting, or a value that does not parse, is skipped and logged.
    /// </summary>
    public static void SetSetting(string name, string value)
    {
        if (!Enum.TryParse(name, out Setting setting))
        {
            LoggingService.LogInfo($"Unknown setting {name}");
            return;
        }
        var property = typeof(SettingsService).GetProperty(setting.ToString());
        var type = property?.PropertyType ?? typeof(string);
        if (type == typeof(bool) && bool.TryParse(value, out var flag))
            Set(setting, flag);
        else if (type == typeof(int) && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
            Set(setting, number);
        else if (type == typeof(string))
            Set(setting, value ?? "");
        else
            LoggingService.LogInfo($"Setting {name}: {value} is not a {type.Name}");
    }

    /// <summary>Removes every stored setting, so each reads its default again.</summary>
    public void DeleteAll()
    {
        foreach (var setting in Enum.GetValues<Setting>())
            Preferences.Default.Remove(setting.ToString());
    }
}
