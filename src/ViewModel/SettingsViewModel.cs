/*
 * Backs the settings page by loading connection details, token data and a device identifier from
 * secure storage, and GPS and temperature options from a settings service, into observable
 * properties. SaveSettings writes the host, company name and POD rotation flag back, and writes
 * the GPS flag too when in admin mode. LoadSettings must run before the page shows any values,
 * because the constructor fills nothing in. Admin mode is gated by a password prompt that starts
 * from the IsAdmin change handler. The remaining commands clear logs, the GPS log, cached images,
 * stored tables or the token, or show diagnostic data in alerts and popups.
 */
using DrariTro.Service;
using DrariTro.Services;
using DrariTro.View;
using DrariTro.Model;
using System.Windows.Input;
using Newtonsoft.Json;
using DrariTro.Messages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Maui.Views;
using DrariTro.Configuration;

namespace DrariTro.ViewModel;

public partial class SettingsViewModel : BaseViewModel
{
    /// <summary>
    /// Keys for values kept in secure storage. LoadSettings, SaveSettings, DisableDemoMode and
    /// ExpireToken must use the same key for a value to round-trip.
    /// </summary>
    private const string hostKey = "Host";
    private const string companyNameKey = "CompanyName";
    private const string tokenKey = "Token";
    private const string tokenExpiryKey = "Token_Expiry";
    private const string autoPODImageRotationKey = "AutoPODImageRotation";
    private const string userNameKey = "UserName";
    private const string passwordKey = "Password";
    /// <summary>
    /// Host that marks demo mode. When the stored host equals it, LoadSettings hides the host entry
    /// box.
    /// </summary>
    private const string demoAPIURL = "https://test1.demo-api.example";


    [ObservableProperty]
    string userName;

    [ObservableProperty]
    string password;

    [ObservableProperty]
    string host;

    [ObservableProperty]
    string companyName;

    [ObservableProperty]
    ICommand show;

    [ObservableProperty]
    string tokenString;

    [ObservableProperty]
    string tokenExpiryString;

    /// <summary>
    /// Filled from settingsService.GPSTrackingEnabled on load, and written back to the service only
    /// by SaveSettings while IsAdmin is true.
    /// </summary>
    [ObservableProperty]
    bool gPSEnabled;

    /// <summary>
    /// Filled from the settings service on load. SaveSettings does not write this, the start and
    /// stop hours or the weekend flags back.
    /// </summary>
    [ObservableProperty]
    int gpsCheckFrequency;

    [ObservableProperty]
    bool temperatureTrackingEnabled;

    /// <summary>
    /// Setting this to true, including from LoadSettings when GlobalVariables.IsAdmin is set, opens
    /// the admin password prompt through OnIsAdminChanged.
    /// </summary>
    [ObservableProperty]
    bool isAdmin;

    [ObservableProperty]
    bool isAdminAllowed;

    [ObservableProperty]
    int gpsStartHour;

    [ObservableProperty]
    int gpsStopHour;

    [ObservableProperty]
    bool gpsIncludeSaturday;

    [ObservableProperty]
    bool gpsIncludeSunday;
    /// <summary>
    /// Toggled together with ShowMoreOrLessText by ToggleGPSAdditionalInfo, so the label always
    /// matches the expanded state.
    /// </summary>
    [ObservableProperty]
    bool showGPSAdditionalInfo = false;

    [ObservableProperty]
    string showMoreOrLessText = "Show More...";

    [ObservableProperty]
    string deviceID;

    /// <summary>
    /// Starts as true, but LoadSettings replaces it with false unless the stored string is exactly
    /// "true".
    /// </summary>
    [ObservableProperty]
    bool pODAutoImageRotation = true; // Default value

    /// <summary>
    /// True lets the user edit the host. LoadSettings turns it off in demo mode and DisableDemoMode
    /// turns it back on.
    /// </summary>
    [ObservableProperty]
    bool showHostBox;

    /// <summary>Set by whoever opens the page for a one-off or first-run configuration, which hides the back arrow.</summary>
    public bool IsTemporarySettings { get; set; }

    public bool IsInitialConfiguration { get; set; }

    private readonly ISecureStorageService secureStorageService;
    private readonly SettingsService settingsService;

    private readonly TokenService tokenService;

    /// <summary>
    /// Injected store used by ShowDBInfo and DeleteAllTables. ClearGPSLog and ShowGPSLog create
    /// their own DBStorageService instead.
    /// </summary>
    private readonly DBStorageService _dbStorageService;

    private readonly GPSServiceManager gpsServiceManager;

    public SettingsViewModel(ISecureStorageService secureStorageService, TokenService tokenService, DBStorageService dbStorageService, GPSServiceManager gpsServiceManager)
    {
        this.secureStorageService = secureStorageService;
        this.tokenService = tokenService;
        // The settings service is built here rather than injected, so this view model holds its
        // own instance.
        this.settingsService = new SettingsService();
        this._dbStorageService = dbStorageService;
        this.gpsServiceManager = gpsServiceManager;
    }

    /// <summary>
    /// Generated hook that runs after PODAutoImageRotation changes. Assigning the same value again
    /// raises nothing, because the generated setter returns early when the value is equal.
    /// </summary>
    partial void OnPODAutoImageRotationChanged(bool value)
    {
        UpdatePOD(value);
    }

    private void UpdatePOD(bool value)
    {
        PODAutoImageRotation = value;
    }

    [RelayCommand]
    async Task ScanQR_OnClick()
    {
        // Navigates relative to the current page to the route registered as "CameraView".
        await Shell.Current.GoToAsync("CameraView");
    }

    [RelayCommand]
    private void ToggleGPSAdditionalInfo()
    {
        ShowGPSAdditionalInfo = !ShowGPSAdditionalInfo;
        ShowMoreOrLessText = ShowGPSAdditionalInfo ? "Show Less..." : "Show More...";
    }

    [RelayCommand]
    async Task DisableDemoMode()
    {
        // Blanks every stored connection and credential value, so the stored host no longer equals
        // the demo host on the next LoadSettings.
        await secureStorageService.Save(hostKey, "");
        await secureStorageService.Save(companyNameKey, "");
        await secureStorageService.Save(userNameKey, "");
        await secureStorageService.Save(passwordKey, "");
        await secureStorageService.Save(tokenKey, "");
        await secureStorageService.Save(tokenExpiryKey, "");

        Host = "";
        CompanyName = "";
        // Shows the host box again so a real host can be typed in.
        ShowHostBox = true;
        TokenExpiryString = "";
        TokenString = "";

        ToastService.DisplaySnackMessage("Demo Mode Disabled", 2, 3);
    }

    /// <summary>
    /// Only a switch to true starts the check. It is fire-and-forget, so IsAdmin stays true until
    /// the prompt is answered wrongly.
    /// </summary>
    partial void OnIsAdminChanged(bool value)
    {
        if (value)
        {
            _ = CheckPasswordAsync();
        }
    }

    private async Task CheckPasswordAsync()
    {
        var adminPassword = settingsService.AdminPassword;
        // Cancel returns null, which fails the comparison unless the configured admin password is
        // itself null.
        var promptResult = await Shell.Current.DisplayPromptAsync("Admin Mode", "Enter Admin Password", "OK", "Cancel", passwordKey);

        if (promptResult != adminPassword)
        {
            // Resetting to false re-enters OnIsAdminChanged with false, which does nothing, so
            // there is no loop.
            IsAdmin = false;
            ToastService.DisplaySnackMessage("Invalid Admin Password", 1, 3);
            LoggingService.LogInfo("Wrong Admin Password");
            return;
        }

        ToastService.DisplaySnackMessage("Admin Mode Enabled", 2, 3);
        LoggingService.LogInfo("Entered Admin Mode");
    }

    [RelayCommand]
    async Task ClearGPSLog()
    {
        // The log is deleted only after the user confirms with "Yes".
        var result = await Shell.Current.DisplayAlert("Clear GPS Log?", "Clear GPS Log", "Yes", "No");
        if (!result) return;

        var dbStorageService = new DBStorageService();
        await dbStorageService.DeleteGPSLog();
        ToastService.DisplaySnackMessage("Cleared GPS Log", 2, 3);
    }

    [RelayCommand]
    async Task ShowGPSLog()
    {
        var dbStorageService = new DBStorageService();
        var log = await dbStorageService.GetGPSLogs();
        // Shows every stored GPS log record as indented JSON in a single alert.
        await Shell.Current.DisplayAlert("GPS", JsonConvert.SerializeObject(log, Formatting.Indented), "OK");
    }

    [RelayCommand]
    public void DeleteToken()
    {
        // Clears the stored token through the token service and blanks both displayed token
        // fields.
        tokenService.DeleteToken();
        TokenString = "";
        TokenExpiryString = "";
    }

    [RelayCommand]
    public async void ViewLog()
    {
        // ClearLog uses the same path, so both commands act on the same file.
        string dataFile = Path.Combine(FileSystem.AppDataDirectory, "logs", "logfile.txt");

        if (File.Exists(dataFile))
        {
            string[] logContent = await File.ReadAllLinesAsync(dataFile);
            List<string> logEntries = new();

            // Each line is parsed as a JSON LogEntry. A line that is not valid JSON is shown raw,
            // and a blank line deserializes to null and is skipped.
            foreach (string line in logContent)
            {
                try
                {
                    var entry = JsonConvert.DeserializeObject<LogEntry>(line);
                    if (entry is not null) logEntries.Add($"{entry.TimeStamp}: {entry.Message} {entry.Exception}");
                }
                catch (JsonException)
                {
                    logEntries.Add(line);
                }
                catch (Exception)
                {
                    throw;
                }
            }

            // Entries are joined one per line. Nothing is shown when the file does not exist.
            await Shell.Current.DisplayAlert("Log", string.Join(Environment.NewLine, logEntries), "OK");
        }
    }

    [RelayCommand]
    public async void ClearLog()
    {
        string dataFile = Path.Combine(FileSystem.AppDataDirectory, "logs", "logfile.txt");

        // When no log file exists, nothing is deleted and no alert appears.
        if (File.Exists(dataFile))
        {
            File.Delete(dataFile);
            await Shell.Current.DisplayAlert("Log", "Log Cleared", "OK");
            LoggingService.LogInfo("Log Cleared");
        }
    }

    [RelayCommand]
    public async Task ResetGPS()
    {
        LoggingService.LogInfo("GPS Reset - Stopping GPS Service");

        // The stop message is sent with the "ServiceStopped" token, and the preference is marked
        // not running before any restart.
        var message = new StopServiceMessage();
        WeakReferenceMessenger.Default.Send(message, "ServiceStopped");
        Preferences.Set("LocationServiceRunning", false);

        // A restart happens only when tracking is enabled in the settings service, and otherwise
        // the service stays stopped.
        if (settingsService.GPSTrackingEnabled)
        {
            LoggingService.LogInfo("GPS Reset - Restarting GPS Service");
            await gpsServiceManager.CheckAndEnableGPSSetting();
        }
    }

    [RelayCommand]
    public static async Task OpenPermissionsUI()
    {
        LoggingService.LogInfo("Open App Permissions - Clicked");
        // Opens the platform's settings screen for this app.
        AppInfo.Current.ShowSettingsUI();
    }

    public async Task LoadSettings()
    {
        Host = await secureStorageService.Get(hostKey);
        // Demo mode is decided only by an exact match with the demo host.
        if (Host == demoAPIURL) ShowHostBox = false; else ShowHostBox = true;

        CompanyName = await secureStorageService.Get(companyNameKey);
        TokenString = await secureStorageService.Get(tokenKey);
        TokenExpiryString = await secureStorageService.Get(tokenExpiryKey);

        GPSEnabled = settingsService.GPSTrackingEnabled;
        GpsCheckFrequency = settingsService.GPSCheckFrequency;
        GpsStartHour = settingsService.GPSStartHour;
        GpsStopHour = settingsService.GPSStopHour;
        GpsIncludeSaturday = settingsService.GPSTracking_SaturdayEnabled;
        GpsIncludeSunday = settingsService.GPSTracking_SundayEnabled;
        // On the first run no "GUID" value exists, so one is generated and saved, and later loads
        // reuse that same identifier.
        DeviceID = await secureStorageService.Get("GUID");
        var autoPODImageRotation = await secureStorageService.Get(autoPODImageRotationKey);

        PODAutoImageRotation = autoPODImageRotation == "true";

        if (string.IsNullOrEmpty(DeviceID))
        {
            DeviceID = Guid.NewGuid().ToString();
            await secureStorageService.Save("GUID", DeviceID);
        }
        TemperatureTrackingEnabled = settingsService.TemperatureTrackingEnabled;
        // Applying the global flag here can trigger the admin password prompt through
        // OnIsAdminChanged.
        IsAdmin = GlobalVariables.IsAdmin;
    }

    [RelayCommand]
    async Task SaveSettings()
    {
        try
        {
            await secureStorageService.Save(hostKey, Host);
            await secureStorageService.Save(companyNameKey, CompanyName);
            await secureStorageService.Save(autoPODImageRotationKey, PODAutoImageRotation? "true": "false");

            // Reads back what was just saved, so the properties show the stored values.
            Host = await secureStorageService.Get(hostKey);
            CompanyName = await secureStorageService.Get(companyNameKey);

            if (IsAdmin)
            {
                // Only admin mode can change GPS tracking. CheckAndEnableGPSSetting then applies
                // the result, and clearing the global flag makes the next LoadSettings start
                // without admin mode.
                if (settingsService.GPSTrackingEnabled != GPSEnabled) settingsService.GPSTrackingEnabled = GPSEnabled;
                await gpsServiceManager.CheckAndEnableGPSSetting();
                GlobalVariables.IsAdmin = false;
                ToastService.DisplayMessage("Settings Saved - Admin Mode Now Disabled");
            }
            else
            {
                ToastService.DisplayMessage("Settings Saved");
            }

            // The absolute route resets navigation to the main page after saving.
            await Shell.Current.GoToAsync("//MainPage");
        }
        catch (Exception ex)
        {
            // Shows the message and stack trace, then rethrows so the failure still propagates.
            await Shell.Current.DisplayAlert("Error!", ex.Message + " | " + ex.StackTrace, "OK");
            throw;
        }
    }

    [RelayCommand]
    public async Task ShowDBInfo(string numberText)
    {
        // When there are no orders, a message is shown and the export never runs.
        var ordersWithLines = await _dbStorageService.GetOrdersWithLinesAsync(false);

        if (ordersWithLines.Count == 0)
        {
            ToastService.DisplayMessage("No Saved Orders");
            return;
        }

        var jsonResult = await _dbStorageService.ExportOrdersToJsonAsync();

        if (jsonResult is not null)
        {
            // The popup shows the exported orders JSON and only appears when the export returned a
            // result.
            var debugPopup = new DebugPopup(jsonResult);
            await Shell.Current.ShowPopupAsync(debugPopup);
        }

    }

    [RelayCommand]
    async Task DeleteAllTables()
    {
        try
        {
            // Nothing is deleted unless the user answers "Yes". Failures are reported in an alert
            // and not rethrown.
            bool answer = await Shell.Current.DisplayAlert("Delete App Data?", "Do you want delete all saved orders on this device?", "Yes", "No");
            
            if (answer)
            {
                await _dbStorageService.DeleteAll();
                // Clears both the database tables and the settings service's stored values.
                settingsService.DeleteAll();
                ToastService.DisplaySnackMessage("Database Cleared", 1, 3);
            }
        }
        catch (Exception ex)
        {
            await Shell.Current.DisplayAlert("Error Deleting Data", ex.Message + "\n" + ex.StackTrace, "OK");
        }
    }

    [RelayCommand]
    async Task ClearImageCache()
    {
        var directory = FileSystem.AppDataDirectory;

        if (!Directory.Exists(directory)) return;

        // Searches all subfolders of the app data directory, so every .jpg the app stored is
        // included, such as the POD signatures the prompt warns about.
        List<string> jpgFiles = Directory.EnumerateFiles(directory, "*.jpg", System.IO.SearchOption.AllDirectories).ToList();

        int deleteCount = 0;

        if (jpgFiles.Count > 0)
        {
            bool popupResult = await Shell.Current.DisplayAlert("Photos Found", $"Found {jpgFiles.Count} jpg files on the device.\n\n" +
                $"Ensure you have synced the device before this step, otherwise your POD signatures will be deleted\n\n" +
                $"Do you want to delete them?", "Yes", "No");

            if (popupResult)
            {
                // Existence is checked again before each delete, and only files actually deleted
                // are counted. For example, if 5 files are found and 1 has vanished, the message
                // reports 4.
                foreach (var imagePath in jpgFiles)
                    if (File.Exists(imagePath))
                    {
                        File.Delete(imagePath);
                        deleteCount++;
                    }

                if (deleteCount > 0)
                {
                    ToastService.DisplaySnackMessage($"Deleted {deleteCount} orphaned images", 1, 2);
                    return;
                }

                // Reached when files were listed but none still existed at deletion time.
                ToastService.DisplaySnackMessage($"No images deleted", 1, 2);
            }
        }
        else
        {
            ToastService.DisplaySnackMessage("Nothing to clean up", 1, 2);
        }
    }

    [RelayCommand]
    async Task ZealTestButton()
    {
  
    }

    [RelayCommand]
    async Task ExpireToken()
    {
        // Writes an expiry one day in the past to storage only. The displayed TokenExpiryString is
        // not updated.
        await secureStorageService.Save(tokenExpiryKey, DateTime.UtcNow.AddDays(-1).ToString("yyyy/MM/dd hh:mm:ss"));
    }

}
