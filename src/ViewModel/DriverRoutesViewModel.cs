/*
 * Backs the driver's route screen. It loads stored orders into an observable list, and its sync
 * command runs a fixed sequence: it checks sign-in and temperatures, uploads GPS, device logs,
 * deliveries and proof-of-delivery photos, then replaces the local orders with freshly downloaded
 * ones and applies server settings. Load and Sync_Clicked share IsBusy so that neither starts
 * while the other runs, and both finish with CheckOrderCount to decide whether the empty-list
 * message shows. Start and end temperatures are kept in secure storage under fixed keys. Other
 * commands dial a customer, open driving directions or show delivery notes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Storage;
using DrariTro.Configuration;
using DrariTro.Model;
using DrariTro.Service;
using DrariTro.Services;
using DrariTro.View;

namespace DrariTro.ViewModel;
public partial class DriverRoutesViewModel : BaseViewModel
{

    /// <summary>
    /// Bound to the order list. Load and Sync_Clicked clear and refill it, and the remaining-order
    /// count and the sync's refresh decision are both computed over it.
    /// </summary>
    public ObservableCollection<Order> Orders { get; } = new ObservableCollection<Order>();
    public ObservableCollection<Settings> Settings { get; } = new ObservableCollection<Settings>();

    /// <summary>
    /// Set by CheckOrderCount to true only when nothing is running and the list is empty; Load and
    /// Sync_Clicked force it false while they start.
    /// </summary>
    [ObservableProperty]
    public bool showNoOrdersMessage = false;
    [ObservableProperty]
    public string testEntry;
    [ObservableProperty]
    public bool isShowingDeliveredOrders = false;

    /// <summary>
    /// Kept in step with ShowDeliveredOrdersBool by ToggleShowDeliveredOrders, so the caption
    /// always names the action the next tap performs.
    /// </summary>
    [ObservableProperty]
    public string showDeliveredOrdersText = "Show Delivered Orders";
    [ObservableProperty]
    public bool showDeliveredOrdersBool = false;
    /// <summary>
    /// Guard shared by Load and Sync_Clicked. Each returns at once if it is already set, and each
    /// resets it in its finally block.
    /// </summary>
    [ObservableProperty]
    public bool isBusy;
    [ObservableProperty]
    public bool temperatureTrackingEnabled;
    /// <summary>
    /// Read from secure storage under syncDateKey when orders are loaded and again after each
    /// download.
    /// </summary>
    [ObservableProperty]
    public string syncDateString;
    /// <summary>
    /// Number of orders that are neither Updated nor Delivered. RemainingOrdersDisplay recalculates
    /// it, and it is passed to the order details page as a query value.
    /// </summary>
    [ObservableProperty]
    public int remainingOrders = 0;
    [ObservableProperty]
    public bool isAdmin;
    [ObservableProperty]
    public string statusText;

    private readonly DBStorageService _dbStorageService;
    private readonly ISecureStorageService secureStorageService;
    private readonly ISettingsService settingsService;
    private readonly GPSServiceManager gpsServiceManager;
    private readonly TokenService tokenService;

    private RouteService routeService;

    /// <summary>
    /// Secure-storage keys used to find the temperature readings and the last sync date. Changing a
    /// key string stops this class reading values stored under the old one.
    /// </summary>
    private string startTempKey = "StartTemperature";
    private string endTempKey = "EndTemperature";
    private string tempDateKey = "TemperatureDate";
    private string syncDateKey = "SyncDateString";
    public DriverRoutesViewModel(RouteService routeService, DBStorageService dbStorageService, ISecureStorageService secureStorageService, ISettingsService settingsService,
                                 GPSServiceManager gpsServiceManager, TokenService tokenService)
    {
        IsBusy = false;
        this.secureStorageService = secureStorageService;
        this.routeService = routeService;
        this.tokenService = tokenService;
        _dbStorageService = dbStorageService;
        this.settingsService = settingsService;
        // Read once here. Sync_Clicked reads it again after new settings are downloaded.
        TemperatureTrackingEnabled = settingsService.TemperatureTrackingEnabled;
        // RefreshOrders reads the global flag again, so the value can change after construction.
        IsAdmin = GlobalVariables.IsAdmin;
        this.gpsServiceManager = gpsServiceManager;
    }
    [RelayCommand]
    void ToggleShowDeliveredOrders()
    {
        // Flips the flag and picks the matching caption. For example, false becomes true and the
        // text becomes "Hide Delivered Orders".
        ShowDeliveredOrdersBool = !ShowDeliveredOrdersBool;
        if (ShowDeliveredOrdersBool)
        {
            ShowDeliveredOrdersText = "Hide Delivered Orders";
        }
        else
        {
            ShowDeliveredOrdersText = "Show Delivered Orders";
        }
    }


    [RelayCommand]
    async Task ShowTemperaturePopup()
    {
        // Create new instance for each popup
        var viewModel = new ViewModel.TemperaturePopupViewModel(secureStorageService);
        // ShowPopupAsync completes only when the popup is closed.
        var popup = new TemperaturePopup(viewModel);
        await Shell.Current.ShowPopupAsync(popup);

    }




    [RelayCommand]
    async Task RefreshOrders()
    {
        // Load returns without doing anything while a sync or another load is running. A refresh
        // at that time still updates IsAdmin.
        await Load();
        IsAdmin = GlobalVariables.IsAdmin;
    }


    public void CheckOrderCount()
    {
        // While busy, the empty-list message stays hidden so it does not show before orders
        // arrive. Load and Sync_Clicked both call this after clearing IsBusy, so it reflects the
        // final list.
        if (IsBusy)
        {
            ShowNoOrdersMessage = false;
        }
        else
            ShowNoOrdersMessage = Orders.Count < 1;

    }

    [RelayCommand]
    async Task PostGPSLog()
    {
        try
        {


            // The log is deleted from the local database only after the server accepts it, so a
            // failed post leaves it stored to be sent later.
            bool postSuccessful = await routeService.PostGPSLog();
            if (postSuccessful == false)
            {
                LoggingService.LogInfo("GPS Log Post Failed, not deleting from DB");
                return;
            }
            await _dbStorageService.DeleteGPSLog();
            LoggingService.LogInfo("GPS Log Posted and Deleted from DB");

            ToastService.DisplaySnackMessage("GPS Posted and Reset", 2, duration:3);
        }
        catch (Exception ex)
        {
            // Errors are logged and shown but not rethrown, so Sync_Clicked continues to the
            // device log even when the GPS post throws.
            LoggingService.LogError("Error Posting GPS Log", ex);
            ToastService.DisplaySnackMessage($"Error Posting GPS Log: {ex.Message}", 1, duration:3);
        }
        finally
        {

        }

    }

    [RelayCommand]
    void ClearTemperatureLog()
    {
        // Only the start and end readings are removed. The temperature date key is cleared only
        // during a sync that downloads orders.
        secureStorageService.Delete(startTempKey);
        secureStorageService.Delete(endTempKey);
    }
    void RemainingOrdersDisplay()
    {

        // An order counts as remaining only when it is neither Updated nor Delivered. For example,
        // three orders with one delivered and one updated give 1. The toast appears only when the
        // count is above zero.
        RemainingOrders = Orders.Count(o => o.Updated == false && o.Delivered == false);
        if (RemainingOrders > 0)
            ToastService.DisplaySnackMessage("Remaining Orders: " + RemainingOrders.ToString(), 2, duration:3);
    }
    [RelayCommand]
    public async Task Load()
    {
        // Returns immediately while busy, so a sync in progress never has its list cleared by a
        // load.
        if (IsBusy)
            return;

        try
        {
            IsBusy = true;
            ShowNoOrdersMessage = false;

            if (Orders.Count != 0)
            {
                Orders.Clear();

            }

            StatusText = "Loading Orders...";

            SyncDateString = await secureStorageService.Get(syncDateKey);

            // Each stored order is added one at a time to the ObservableCollection, which raises a
            // change notification for every item. A null or empty result leaves the list empty.
            List<Order> ordersWithLines = await _dbStorageService.GetOrdersWithLinesAsync(false);
            if (ordersWithLines != null && ordersWithLines.Count > 0)
            {
                foreach (var order in ordersWithLines)
                {
                    Orders.Add(order);
                }
                RemainingOrdersDisplay();
            }
        }
        catch (Exception ex)
        {
            // The alert shows the message and stack trace. The finally block still clears IsBusy,
            // so a failed load does not block later loads or syncs.
            await Shell.Current.DisplayAlert("Database Error", ex.Message + "\n" + ex.StackTrace, "OK");
        }
        finally
        {
            IsBusy = false;
            CheckOrderCount();
        }
    }

    /// <summary>
    /// Passed as a callback to PostPODPhotos, so the photo upload can write progress messages into
    /// StatusText.
    /// </summary>
    private void UpdateStatus(string message)
    {
        StatusText = message;
    }

    [RelayCommand]
    async Task OrderCardTapped(Order order)
    {
        if (order == null)
            return;

        // With temperature tracking on, an order cannot be opened until a start temperature is
        // stored. If the reading is missing, the temperature popup opens instead of the details
        // page.
        if (settingsService.TemperatureTrackingEnabled)
        {
            string? startTemperature = await secureStorageService.Get(startTempKey);

            if (startTemperature == null)
            {
                ToastService.DisplaySnackMessage("Start Temperature Must be populated at the start of your shift", 2, duration:3);
                ShowTemperaturePopup();
                return;
            }
        }

        // The order object travels as a navigation parameter, while the refresh flag and
        // RemainingOrders travel as query-string values.
        await Shell.Current.GoToAsync($"{nameof(OrderDetails)}?refresh=true&RemainingOrders={RemainingOrders}", true,
                                      new Dictionary<string, object>
                                      {
                                          {
                                              "Order", order
                                          },
                                      });

    }




    [RelayCommand]

    public async Task OrderCardDoubleTapped(Order order)
    {
        if (order == null)
            return;
        // The order's Subtitle is shown as its delivery notes.
        await Shell.Current.DisplayAlert("Delivery Notes", order.Subtitle, "OK");
    }

    /// <summary>
    /// Gates the sync on temperatures. If delivered orders exist and tracking is on, both readings
    /// must be stored, and the result of PostTemperatures then decides whether the sync continues.
    /// A missing reading opens the popup and returns false. With no delivered orders, or with
    /// tracking off, it returns true.
    /// </summary>
    private async Task<bool> HasValidateEndTemperature()
    {

        var hasUpdatedOrders = Orders.Any(o => o.Updated == true);
        var hasDeliveredOrders = Orders.Any(o => o.Delivered == true);

        if (hasDeliveredOrders & hasDeliveredOrders)
        {
            if (settingsService.TemperatureTrackingEnabled)

            {

                // The end reading is checked before the start reading, so a driver missing both is
                // asked for the end temperature first.
                var endTemp = await secureStorageService.Get(endTempKey);
                if (endTemp == null)
                {

                    ToastService.DisplaySnackMessage("End Temperature Required", 2, duration: 3);
                    LoggingService.LogInfo("End Temperature Required, showing popup.");
                    ShowTemperaturePopup();
                    return false;

                }
                var startTemp = await secureStorageService.Get(startTempKey);
                if (startTemp == null)
                {
                    ToastService.DisplaySnackMessage("Start Temperature Required", 2, duration: 3);
                    LoggingService.LogInfo("Start Temperature Required, showing popup.");
                    ShowTemperaturePopup();
                    return false;

                }
                // A false result from the post stops Sync_Clicked in the same way as a missing
                // reading.
                return await routeService.PostTemperatures();
            }

        }
        return true;

    }

    /// <summary>
    /// Returns true when a token is already held. Otherwise it tries an automatic sign-in and
    /// returns that outcome, telling the driver to log in again if it fails.
    /// </summary>
    private async Task<bool> HasValidToken()
    {

        bool hasToken = await tokenService.HasToken();

        if (hasToken)
        {
            LoggingService.LogInfo("Token Valid, proceeding with sync.");
            return true;
        }
        else if (!(hasToken))
        {
            LoggingService.LogInfo("Attempting to sign in Automatically");
            bool autoSignIn = await tokenService.AutomaticSignIn();
            if (autoSignIn)
            {
                LoggingService.LogInfo("Automatic Sign In Successful, proceeding with sync.");

                return true;
            }
            else
            {
                LoggingService.LogInfo("Automatic Sign In Failed, cannot sync.");
                ToastService.DisplaySnackMessage("Automatic Sign In Failed, please log in again", 1, duration: 5);
                return false;
            }
        }
        else return false;
    }
    /// <summary>
    /// Deletes every .jpg file under the app data directory, subfolders included. Sync_Clicked
    /// calls it only when POD camera is enabled and the order list is empty, after the photo upload
    /// step.
    /// </summary>
    private async Task ClearOrphanedImages()
    {
        string directory = FileSystem.AppDataDirectory;
        if (Directory.Exists(directory) == false)
            return;
        var jpgFiles = Directory.EnumerateFiles(directory, "*.jpg", SearchOption.AllDirectories).ToList();
        int deleteCount = 0;
        if (jpgFiles.Count > 0)
        {
            LoggingService.LogInfo($"Found {jpgFiles.Count} orphaned jpg files on the device");
            foreach (string imagePath in jpgFiles)
            {
                // Each path is checked again before deletion, and deleteCount counts only the
                // files actually deleted.
                if (File.Exists(imagePath))
                {
                    LoggingService.LogInfo("Deleting Orphaned Image: " + imagePath);
                    File.Delete(imagePath);
                    deleteCount++;
                }
            }
            if (deleteCount > 0)
            {
                LoggingService.LogInfo($"Deleted {deleteCount} orphaned images");
            }
            else
            {
                LoggingService.LogInfo("No images deleted");
            }
        }
        else
        {
            LoggingService.LogInfo("Nothing to clean up");
        }
    }

    /// <summary>
    /// Runs the whole upload-then-download sequence. Any early return ends the run: no connection,
    /// a failed token check, failed temperature validation, a failed delivery post, a declined
    /// refresh, or a null download. The finally block then clears IsBusy and updates the empty-list
    /// message.
    /// </summary>
    [RelayCommand]
    private async Task Sync_Clicked()
    {
        LoggingService.LogInfo("Sync Clicked");
        if (IsBusy)
            return;
        // Sync is refused only when both checks fail. Either internet access or network access
        // alone lets it continue.
        if (FunctionService.HasInternetAccess() == false && FunctionService.HasNetworkAccess() == false)
        {
            LoggingService.LogInfo("No Internet Connection, cannot sync.");
            ToastService.DisplaySnackMessage("No Internet Connection", 1, duration: 5);
            return;
        }

        try
        {



            // The token check runs before IsBusy is set, so the busy guard is not yet active while
            // sign-in is attempted.
            bool hasValidToken = await HasValidToken();
            if (hasValidToken == false)
            {
                LoggingService.LogInfo("Token Check Failed, cannot sync.");
                return;
            }
            StatusText = "";
            IsBusy = true;
            ShowNoOrdersMessage = false;

            if (settingsService.TemperatureTrackingEnabled)
            {
                LoggingService.LogInfo("Validating Temperatures");
                StatusText = "Validating Temperatures";

                // A false result stops the sync before any upload, leaving orders and logs on the
                // device.
                bool passedTemperatureValidation = await HasValidateEndTemperature();

                if (passedTemperatureValidation == false)
                    return;
                LoggingService.LogInfo("Temperatures Valid");
            }

            if (settingsService.GPSTrackingEnabled)
            {
                StatusText = "Syncing GPS Log";
                LoggingService.LogInfo("Syncing GPS Log");
                // PostGPSLog handles its own exceptions, so a GPS failure does not stop the rest
                // of the sync.
                await PostGPSLog();
                LoggingService.LogInfo("GPS Log Synced");
            }

            StatusText = "Syncing Device Log";
            LoggingService.LogInfo("Syncing Device Log");
            await routeService.PostDeviceLog();
            LoggingService.LogInfo("Device Log Synced");
            StatusText = "Uploading Completed Orders";
            LoggingService.LogInfo("Uploading Completed Orders");
            // Deliveries must post successfully before anything is cleared or downloaded. On
            // failure the method returns, and local orders and the database stay as they were.
            bool postSuccessful = await routeService.PostDeliveries();
            if (postSuccessful)
                LoggingService.LogInfo("Deliveries Posted");
            else
            {
                LoggingService.LogInfo("Error Posting Deliveries");
                return;

            }


            if (settingsService.PODCameraEnabled)
            {
                StatusText = "Uploading Photos";
                LoggingService.LogInfo("Uploading POD Photos");

                await routeService.PostPODPhotos(UpdateStatus);

                LoggingService.LogInfo("POD Photos Uploaded");
            }


            StatusText = "Syncing Detail Logs";
            LoggingService.LogInfo("Syncing Detail Logger Logs");


            await routeService.SyncLoggerLogsAsync();



            LoggingService.LogInfo("Detail Logger Logs Synced");


            // Before downloading, existing orders are removed from the list and the database. This
            // happens automatically when all orders are complete, and only after the driver
            // confirms when some are still outstanding. Declining ends the sync without
            // downloading orders or updating settings.
            if (Orders.Count > 0)
            {
                int remainingOrderCount = Orders.Count(o => o.Updated == false && o.Delivered == false);
                if (remainingOrderCount > 0)
                {
                    bool answer = await Shell.Current.DisplayAlert("Refresh Order List?", "Do you want to refresh the list of orders?", "Yes", "No");
                    if (answer)
                    {
                        LoggingService.LogInfo("Refreshing Order List with some orders not complete");
                        Orders.Clear();
                        await _dbStorageService.DeleteAll();
                    }
                    else
                    {
                        LoggingService.LogInfo("Not Refreshing Order List, keeping existing orders.");
                        return;
                    }
                }
                else
                {
                    LoggingService.LogInfo("All Orders Completed, clearing orders.");
                    Orders.Clear();
                    await _dbStorageService.DeleteAll();
                }
            }

            if (Orders.Count == 0 && settingsService.PODCameraEnabled)
            {
                await ClearOrphanedImages();
            }

            StatusText = "Downloading New Orders";
            LoggingService.LogInfo("Downloading New Orders");
            var orders = await routeService.GetRoutes();
            LoggingService.LogInfo("Downloaded New Orders");

            SyncDateString = await secureStorageService.Get(syncDateKey);



            // A null download leaves the list as it stands, which is already empty if orders were
            // cleared above.
            if (orders == null)
            {
                LoggingService.LogInfo("No Orders Found, not updating orders.");
                return;

            }
            else if (Orders.Count != 0)
            {
                LoggingService.LogInfo("Clearing Existing Orders");
                Orders.Clear();
                await _dbStorageService.DeleteAll();

            }
            // Each downloaded order is shown and also saved to the local database, so Load can
            // later rebuild the list from storage.
            foreach (var order in orders)
            {
                Orders.Add(order);

                await _dbStorageService.Create(order);
            }
            RemainingOrdersDisplay();
            // After a download, the stored temperature readings and their date are removed. The
            // prompt at the end of the sync then asks for a new start temperature.
            if (settingsService.TemperatureTrackingEnabled)
            {
                LoggingService.LogInfo("Clearing temperature from device");
                secureStorageService.Delete(startTempKey);
                secureStorageService.Delete(endTempKey);
                secureStorageService.Delete(tempDateKey);

            }
            StatusText = "Updating Settings";
            LoggingService.LogInfo("Updating Settings");
            // Each received setting is written through the static SettingsService.
            // TemperatureTrackingEnabled is read again from settingsService near the end of the
            // sync.
            List<SettingsList> settings = await routeService.GetSettings();

            // Process the received settings
            foreach (var setting in settings)
            {
                SettingsService.SetSetting(setting.SettingName, setting.SettingValue);
            }
            LoggingService.LogInfo("Settings Updated");

            // The GPS check and the final log sync each have their own catch. Their failures only
            // show a toast, and the sync still reaches the start-temperature prompt.
            try
            {
                LoggingService.LogInfo("Checking GPS Setting");
                await gpsServiceManager.CheckAndEnableGPSSetting();
                LoggingService.LogInfo("GPS Setting Checked");
            }
            catch (Exception exGPS)
            {
                ToastService.DisplaySnackMessage("GPS Setting Error: " + exGPS.Message, 2, duration: 3);
                LoggingService.LogError("GPS Setting Error", exGPS);
            }

            try
            {
                StatusText = "Syncing Final Detail Logs";
                LoggingService.LogInfo("Syncing Final Detail Logger Logs");

                await routeService.SyncLoggerLogsAsync();

                LoggingService.LogInfo("Final Detail Logger Logs Synced");
            }
            catch (Exception exFinalLog)
            {
                ToastService.DisplaySnackMessage("Final Log Sync Error: " + exFinalLog.Message, 2, duration: 3);
                LoggingService.LogError("FinalLog Error", exFinalLog);

            }

            TemperatureTrackingEnabled = settingsService.TemperatureTrackingEnabled;

            //if Temperature Tracking Enabled and Orders are loaded, prompt user to populate Start Temperature
            if (settingsService.TemperatureTrackingEnabled && Orders.Count > 0)
            {
                //Return from secureStorageService, where Key is startTempKey, if the value is blank or null, show the popup to populate the temperature
                string? startTemp = await secureStorageService.Get(startTempKey);
                if (startTemp == null || startTemp == "")
                {
                    ShowTemperaturePopup();
                    ToastService.DisplaySnackMessage("Please Populate Start Temperature", 2, duration: 3);

                }
            }

        }

        catch (Exception ex)
        {
            // StatusText still holds the step that was running, so the alert reads, for example,
            // "Uploading Completed Orders Failed".
            LoggingService.LogError("Sync Error", ex);
            LoggingService.LogInfo(ex.Message);
            await Shell.Current.DisplayAlert("Error", StatusText + " Failed\n" + ex.Message + " \n \n " + ex.StackTrace, "OK");
        }
        finally
        {
            LoggingService.LogInfo("Sync Completed");
            
            IsBusy = false;
            CheckOrderCount();
        }
    }

    [RelayCommand]
    public async Task TapPhoneGesture(Order order)
    {
        if (!PhoneDialer.Default.IsSupported)
        {
            ToastService.DisplayMessage("Phone Dialer is not supported by your device", ToastDuration.Short);
            return;
        }

        // A missing or empty number shows an alert instead of opening the dialer.
        string phoneNumber = order.PhoneNo;
        if (string.IsNullOrEmpty(phoneNumber))
        {
            await Shell.Current.DisplayAlert("No Phone Number", "No phone number has been saved against this customer", "OK");
            return;
        }



        PhoneDialer.Default.Open(phoneNumber);
    }

    [RelayCommand]
    public async Task TapNavigationGesture(Order order)
    {
        // The address is given to the map app with a fixed country, the concatenated address as
        // the street and DeliveryAddress4 as the locality. The directions are labelled with the
        // customer name and use driving mode.
        var placemark = new Placemark
        {
            CountryName = "New Zealand",
            AdminArea = null,
            Thoroughfare = order.ConcatenatedAddress,
            Locality = order.DeliveryAddress4
        };
        var options = new MapLaunchOptions
        {
            Name = order.CustomerName,
            NavigationMode = NavigationMode.Driving,
        };

        // Failures to open the map are shown as an alert instead of being thrown out of the
        // command.
        try
        {
            await Microsoft.Maui.ApplicationModel.Map.Default.OpenAsync(placemark, options);
        }
        catch (Exception ex)
        {
            await Shell.Current.DisplayAlert("Map Alert", ex.Message, "OK");
        }
    }
}
