using CommunityToolkit.Maui.Converters;
using Microsoft.Maui.Platform;
using NLog;
using System.ComponentModel.DataAnnotations;
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using DrariTro.Helpers;
using DrariTro.Model;
using DrariTro.ViewModel;
#if ANDROID
using static Android.Graphics.Bitmap;
#endif

namespace DrariTro.View;

public partial class SettingsPage : Microsoft.Maui.Controls.ContentPage
{
    private CancellationTokenSource _cancelTokenSource;
    private bool _isCheckingConnection;
    /// <summary>
    /// Cast with a null-forgiving operator: if BindingContext is not a SettingsViewModel this
    /// yields null and the constructor's property reads throw.
    /// </summary>
    public SettingsViewModel _settingsViewModel => (BindingContext as SettingsViewModel)!;
    VersionChecker _versionChecker { get; set; }

    private Entry Entry_CompanyName;
    private Entry Entry_Host;
    private Label Label_AdminMode;
    private Switch AdminModeEnabled;
    private Label Label_GPSMonitoringEnabled;
    private Switch GPSMonitoringEnabled;
    private Button Btn_GPSShowAdditionalInfo;
    private Label Label_GPSMonitoringInterval;
    private Label Label_GPSStartHour;
    private Label Label_GPSStopHour;
    private Label Label_GPSSat;
    private Label Label_GPSSun;
    private Switch PODAutoImageRotation;
    private Label Label_TokenLabel;
    private Label Label_Token;
    private Label Label_TokenExpiry;
    private Label Label_TokenExpiryContent;
    private Label Label_GUID;
    private Label Label_GUIDContent;
    private Button btn_DeleteToken;
    private Button btn_SaveSettings;

    public SettingsPage(SettingsViewModel viewModel, VersionChecker versionChecker)
	{
        InitializeComponent();
        // BindingContext must be set before the check below, because _settingsViewModel reads it.
        BindingContext = viewModel;
        _versionChecker = versionChecker;
        
        // Temporary and first-run settings hide the navigation bar, so this page has no back
        // arrow.
        if (_settingsViewModel.IsTemporarySettings || _settingsViewModel.IsInitialConfiguration)
        {
            NavigationPage.SetHasNavigationBar(this, false);
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await _settingsViewModel.LoadSettings();
    }

    /// <summary>
    /// Builds the whole page in code; every binding path names a property or command on
    /// SettingsViewModel.
    /// </summary>
    private void InitializeComponent()
    {
        Title = "Settings";

        var inverseBooleanConverter = new InvertedBoolConverter();
        Resources.Add("InverseBooleanConverter", inverseBooleanConverter);

        var scrollView = new ScrollView { VerticalScrollBarVisibility = ScrollBarVisibility.Always };
        Grid.SetRow(scrollView, 4);

        var mainGrid = new Grid
        {
            Padding = new Thickness(5),
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star) },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };
        mainGrid.SetAppThemeColor(VisualElement.BackgroundColorProperty, GetResource("White") as Color, GetResource("Gray900") as Color);

        // QR configuration
        var qrGrid = new Grid
        {
            Margin = new Thickness(0),
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) }
        };

        var scanButton = new Button
        {
            Margin = new Thickness(0, 20, 0, 0),
            FontSize = 16,
            HeightRequest = 40,
            IsEnabled = false,
            IsVisible = false,
            Text = "Scan QR Code",
            VerticalOptions = LayoutOptions.Start,
            WidthRequest = 150
        };
        scanButton.SetBinding(Button.CommandProperty, "ScanQR_OnClickCommand");
        qrGrid.Add(scanButton, 0, 0);

        var scanLabel = new Label
        {
            Margin = new Thickness(0, 5),
            FontSize = 10,
            HorizontalOptions = LayoutOptions.Center,
            IsVisible = false,
            Text = "Scan a Configuration QR Code (Temporarily Disabled)",
            VerticalTextAlignment = TextAlignment.Center
        };
        qrGrid.Add(scanLabel, 0, 1);

        mainGrid.Add(qrGrid, 0, 0);

        // Company and host
        var hostGrid = new Grid
        {
            Margin = new Thickness(0, 50, 0, 0),
            ColumnDefinitions = { new ColumnDefinition(new GridLength(120)), new ColumnDefinition(GridLength.Star) },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) }
        };

        hostGrid.Add(new Label { Text = "Company Name:", VerticalOptions = LayoutOptions.Center }, 0, 0);

        Entry_CompanyName = new Entry
        {
            Keyboard = Keyboard.Url,
            Placeholder = "Enter Company Name",
            VerticalOptions = LayoutOptions.Center
        };
        Entry_CompanyName.SetBinding(Entry.TextProperty, "CompanyName");
        hostGrid.Add(Entry_CompanyName, 1, 0);

        hostGrid.Add(new Label { Text = "Host:", VerticalOptions = LayoutOptions.Center }, 0, 1);

        Entry_Host = new Entry
        {
            Keyboard = Keyboard.Url,
            Placeholder = "Enter host (i.e. https://myserver.com)",
            VerticalOptions = LayoutOptions.Center,
            VerticalTextAlignment = TextAlignment.Start
        };
        Entry_Host.SetBinding(VisualElement.IsVisibleProperty, "ShowHostBox");
        Entry_Host.SetBinding(Entry.TextProperty, "Host");
        hostGrid.Add(Entry_Host, 1, 1);

        var disableDemoButton = new Button
        {
            Margin = new Thickness(0, 0, 20, 0),
            Padding = new Thickness(0),
            HeightRequest = 25,
            MinimumHeightRequest = 25,
            Text = "Disable Demo Mode to Edit Host"
        };
        disableDemoButton.SetBinding(Button.CommandProperty, "DisableDemoModeCommand");
        disableDemoButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowHostBox", converter: inverseBooleanConverter));
        hostGrid.Add(disableDemoButton, 1, 1);

        mainGrid.Add(hostGrid, 0, 1);

        // Feature switches
        var optionsGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(160)),
                new ColumnDefinition(new GridLength(50)),
                new ColumnDefinition(GridLength.Star)
            },
            RowDefinitions =
            {
                new RowDefinition(new GridLength(30)),
                new RowDefinition(new GridLength(30)),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(new GridLength(30)),
                new RowDefinition(new GridLength(30))
            }
        };
        Grid.SetColumnSpan(optionsGrid, 2);

        Label_AdminMode = new Label { Text = "Admin Mode", VerticalOptions = LayoutOptions.Center };
        optionsGrid.Add(Label_AdminMode, 0, 0);

        AdminModeEnabled = new Switch { HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center };
        AdminModeEnabled.SetBinding(Switch.IsToggledProperty, "IsAdmin", BindingMode.TwoWay);
        optionsGrid.Add(AdminModeEnabled, 1, 0);

        Label_GPSMonitoringEnabled = new Label
        {
            HorizontalOptions = LayoutOptions.Start,
            Text = "GPS Monitoring",
            VerticalOptions = LayoutOptions.Center
        };
        optionsGrid.Add(Label_GPSMonitoringEnabled, 0, 1);

        GPSMonitoringEnabled = new Switch { HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center };
        GPSMonitoringEnabled.SetBinding(VisualElement.IsEnabledProperty, "IsAdmin");
        GPSMonitoringEnabled.SetBinding(Switch.IsToggledProperty, "GPSEnabled");
        optionsGrid.Add(GPSMonitoringEnabled, 1, 1);

        Btn_GPSShowAdditionalInfo = new Button
        {
            Padding = new Thickness(0),
            FontSize = 12,
            WidthRequest = 100
        };
        Btn_GPSShowAdditionalInfo.SetBinding(Button.CommandProperty, "ToggleGPSAdditionalInfoCommand");
        Btn_GPSShowAdditionalInfo.SetBinding(VisualElement.IsVisibleProperty, "GPSEnabled");
        Btn_GPSShowAdditionalInfo.SetBinding(Button.TextProperty, "ShowMoreOrLessText");
        optionsGrid.Add(Btn_GPSShowAdditionalInfo, 2, 1);

        var gpsInfoGrid = new Grid
        {
            Padding = new Thickness(10, 0, 0, 0),
            ColumnDefinitions = { new ColumnDefinition(new GridLength(160)), new ColumnDefinition(GridLength.Star) },
            HorizontalOptions = LayoutOptions.Start,
            MinimumWidthRequest = 300,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            }
        };
        Grid.SetColumnSpan(gpsInfoGrid, 3);
        gpsInfoGrid.SetBinding(VisualElement.IsVisibleProperty, "ShowGPSAdditionalInfo");

        Label_GPSMonitoringInterval = AddGpsInfoRow(gpsInfoGrid, 0, "Frequency (minutes): ", "GpsCheckFrequency");
        Label_GPSStartHour = AddGpsInfoRow(gpsInfoGrid, 1, "Start Hour: ", "GpsStartHour");
        Label_GPSStopHour = AddGpsInfoRow(gpsInfoGrid, 2, "Stops Checking at: ", "GpsStopHour");
        Label_GPSSat = AddGpsInfoRow(gpsInfoGrid, 3, "Check Saturdays ", "GpsIncludeSaturday");
        Label_GPSSun = AddGpsInfoRow(gpsInfoGrid, 4, "Check Sundays ", "GpsIncludeSunday");

        optionsGrid.Add(gpsInfoGrid, 0, 2);

        optionsGrid.Add(new Label { Text = "Temperature Tracking", VerticalOptions = LayoutOptions.Center }, 0, 3);

        var temperatureSwitch = new Switch
        {
            HorizontalOptions = LayoutOptions.Start,
            IsEnabled = false,
            VerticalOptions = LayoutOptions.Center
        };
        temperatureSwitch.SetBinding(Switch.IsToggledProperty, "TemperatureTrackingEnabled");
        optionsGrid.Add(temperatureSwitch, 1, 3);

        optionsGrid.Add(new Label { Text = "Auto Image Rotation", VerticalOptions = LayoutOptions.Center }, 0, 4);

        PODAutoImageRotation = new Switch { HorizontalOptions = LayoutOptions.Start, VerticalOptions = LayoutOptions.Center };
        PODAutoImageRotation.SetBinding(Switch.IsToggledProperty, "PODAutoImageRotation", BindingMode.TwoWay);
        optionsGrid.Add(PODAutoImageRotation, 1, 4);

        mainGrid.Add(optionsGrid, 0, 2);

        // Token details
        var tokenGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(new GridLength(120)), new ColumnDefinition(GridLength.Star) },
            RowDefinitions =
            {
                new RowDefinition(new GridLength(30)),
                new RowDefinition(new GridLength(30)),
                new RowDefinition(new GridLength(30))
            }
        };
        Grid.SetColumnSpan(tokenGrid, 2);

        Label_TokenLabel = new Label { Text = "Token", VerticalOptions = LayoutOptions.Center };
        tokenGrid.Add(Label_TokenLabel, 0, 0);

        Label_Token = new Label
        {
            HorizontalOptions = LayoutOptions.Start,
            LineBreakMode = LineBreakMode.MiddleTruncation,
            VerticalOptions = LayoutOptions.Center
        };
        Label_Token.SetBinding(Label.TextProperty, "TokenString");
        tokenGrid.Add(Label_Token, 1, 0);

        Label_TokenExpiry = new Label { Text = "Token Expiry", VerticalOptions = LayoutOptions.Center };
        tokenGrid.Add(Label_TokenExpiry, 0, 1);

        Label_TokenExpiryContent = new Label { FontSize = 12, VerticalOptions = LayoutOptions.Center };
        Label_TokenExpiryContent.SetBinding(Label.TextProperty, "TokenExpiryString");
        tokenGrid.Add(Label_TokenExpiryContent, 1, 1);

        Label_GUID = new Label { Text = "Device ID", VerticalOptions = LayoutOptions.Center };
        tokenGrid.Add(Label_GUID, 0, 2);

        Label_GUIDContent = new Label { FontSize = 12, VerticalOptions = LayoutOptions.Center };
        Label_GUIDContent.SetBinding(Label.TextProperty, "DeviceID");
        tokenGrid.Add(Label_GUIDContent, 1, 2);

        mainGrid.Add(tokenGrid, 0, 3);

        // Maintenance tools
        var toolsGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star) }
        };
        Grid.SetColumnSpan(toolsGrid, 2);
        for (int row = 0; row < 11; row++)
        {
            toolsGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }

        var dbInfoButton = AddToolButton(toolsGrid, 0, "ShowDBInfoCommand", "Show Database Debug Window", false, true);
        dbInfoButton.BackgroundColor = GetResource("Primary") as Color;
        dbInfoButton.TextColor = Colors.White;

        var deleteTablesButton = AddToolButton(toolsGrid, 1, "DeleteAllTablesCommand", "Empty Database & Delete Stored Deliveries", true, true);
        deleteTablesButton.BackgroundColor = Colors.Red;
        deleteTablesButton.TextColor = Colors.White;

        AddToolButton(toolsGrid, 2, "ViewLogCommand", "View App Log", false, true);
        AddToolButton(toolsGrid, 3, "ClearLogCommand", "Clear App Log", true, true);
        AddToolButton(toolsGrid, 4, "OpenPermissionsUICommand", "Open App Permissions", false, true);
        AddToolButton(toolsGrid, 5, "ResetGPSCommand", "Reset GPS Service", false, true);
        AddToolButton(toolsGrid, 6, "ShowGPSLogCommand", "Show GPS Log", false, false);
        AddToolButton(toolsGrid, 7, "ClearGPSLogCommand", "Clear GPS Log", true, false);
        AddToolButton(toolsGrid, 8, "ClearImageCacheCommand", "Clear Image Cache", true, false);

        var testButton = AddToolButton(toolsGrid, 9, "ZealTestButtonCommand", "Zeal Test Button", true, false);
        testButton.BackgroundColor = Colors.Red;

        mainGrid.Add(toolsGrid, 0, 4);

        // Footer
        var footerGrid = new Grid
        {
            Margin = new Thickness(0, 0, 0, 0),
            Padding = new Thickness(0),
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.End
        };

        btn_DeleteToken = new Button
        {
            Margin = new Thickness(5),
            BackgroundColor = GetResource("Primary") as Color,
            FontSize = 16,
            HorizontalOptions = LayoutOptions.Center,
            Text = "Logout",
            TextColor = Colors.White,
            VerticalOptions = LayoutOptions.End,
            WidthRequest = 150
        };
        btn_DeleteToken.SetBinding(Button.CommandProperty, "DeleteTokenCommand");
        SemanticProperties.SetHint(btn_DeleteToken, "Logout and Delete token");
        footerGrid.Add(btn_DeleteToken, 0, 0);

        btn_SaveSettings = new Button
        {
            Margin = new Thickness(5),
            BackgroundColor = GetResource("Primary") as Color,
            FontSize = 16,
            HorizontalOptions = LayoutOptions.Center,
            Text = "Save",
            TextColor = Colors.White,
            VerticalOptions = LayoutOptions.End,
            WidthRequest = 150
        };
        btn_SaveSettings.SetBinding(Button.CommandProperty, "SaveSettingsCommand");
        SemanticProperties.SetHint(btn_SaveSettings, "Save settings to secure storage");
        footerGrid.Add(btn_SaveSettings, 1, 0);

        mainGrid.Add(footerGrid, 0, 5);

        scrollView.Content = mainGrid;
        Content = scrollView;
    }

    /// <summary>
    /// Adds a caption and a bound value label on one row of the GPS detail grid and returns the
    /// value label so the caller can keep it.
    /// </summary>
    private static Label AddGpsInfoRow(Grid grid, int row, string caption, string bindingPath)
    {
        var captionLabel = new Label
        {
            HorizontalOptions = LayoutOptions.Start,
            Text = caption,
            VerticalOptions = LayoutOptions.Start,
            VerticalTextAlignment = TextAlignment.Center
        };
        grid.Add(captionLabel, 0, row);

        var valueLabel = new Label
        {
            HorizontalOptions = LayoutOptions.Start,
            LineBreakMode = LineBreakMode.NoWrap,
            VerticalOptions = LayoutOptions.Center
        };
        valueLabel.SetBinding(Label.TextProperty, bindingPath);
        grid.Add(valueLabel, 1, row);

        return valueLabel;
    }

    /// <summary>
    /// adminOnly binds visibility to IsAdmin, so the button disappears when admin mode is off;
    /// otherwise it is always visible.
    /// </summary>
    private static Button AddToolButton(Grid grid, int row, string commandPath, string text, bool adminOnly, bool wordWrap)
    {
        var button = new Button
        {
            Margin = new Thickness(5),
            Padding = new Thickness(2),
            FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Button)),
            HorizontalOptions = LayoutOptions.Center,
            Text = text,
            WidthRequest = 150
        };
        if (wordWrap)
        {
            button.LineBreakMode = LineBreakMode.WordWrap;
        }
        button.SetBinding(Button.CommandProperty, commandPath);
        if (adminOnly)
        {
            button.SetBinding(VisualElement.IsVisibleProperty, "IsAdmin");
        }
        grid.Add(button, 0, row);
        return button;
    }

    /// <summary>
    /// Returns null when there is no current Application or the key is missing, so callers' "as
    /// Color" casts then give null colours.
    /// </summary>
    private static object? GetResource(string key)
    {
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value))
        {
            return value;
        }
        return null;
    }
}
