/*
 * Names setting identifiers that match each ISettingsService property by name, plus Host and
 * CompanyName, which that interface does not expose.
 */
using CommunityToolkit.Mvvm.Messaging;
using SkiaSharp;
using DrariTro.Model;

namespace DrariTro.Services;

public enum Setting
{
    /// <summary>
    /// Members take implicit values from zero in declaration order, so inserting one shifts the
    /// values of all later members.
    /// </summary>
    ShowCartonsDryChilledFrozen,
    ShowCartonQuantities,
    ShowCashOnDelivery,
    GPSTrackingEnabled,
    GPSCheckFrequency,
    GPSStartHour,
    GPSStopHour,
    GPSTracking_SaturdayEnabled,
    GPSTracking_SundayEnabled,
    TemperatureTrackingEnabled,
    PODCameraEnabled,
    PODPhotoRequired,
    Host,
    CompanyName,
    AdminPassword
}
