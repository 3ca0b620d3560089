/*
 * Declares settings that consumers can both read and write. They cover carton display toggles,
 * cash-on-delivery display, GPS tracking by frequency, hour window and weekend flags, temperature
 * tracking, POD camera options and an admin password.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace DrariTro.Service;

public interface ISettingsService
{
    #region ReadWrite

    public bool ShowCartonsDryChilledFrozen { get; set; }

    public bool ShowCartonQuantities { get; set; }
    public bool ShowCashOnDelivery { get; set; }

    public bool GPSTrackingEnabled { get; set; }

    /// <summary>
    /// The unit of this int is not stated here, so implementations decide how it is read.
    /// </summary>
    public int GPSCheckFrequency { get; set; }

    public int GPSStartHour { get; set; }

    public int GPSStopHour { get; set; }

    public bool GPSTracking_SaturdayEnabled { get; set; }

    public bool GPSTracking_SundayEnabled { get; set; }

    public bool TemperatureTrackingEnabled { get; set; }

    public bool PODCameraEnabled { get; set; }

    public bool PODPhotoRequired { get; set; }
    /// <summary>
    /// This is the only string setting, and it is declared non-nullable.
    /// </summary>
    public string AdminPassword { get; set; }

    #endregion
}
