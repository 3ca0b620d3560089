using DrariTro.Model;
using DrariTro.ViewModel;

namespace DrariTro.View;

public partial class DriverRoutes : ContentPage
{
    private readonly DriverRoutesViewModel ViewModel;
    public DriverRoutes()
	{
		InitializeComponent();

		// Bindings below resolve by property name against this shared locator view model, so it
		// must be set after building.
		base.BindingContext = App.ViewModelLocator.DriverRoutesViewModel;
		ViewModel = App.ViewModelLocator.DriverRoutesViewModel;
    }

    /// <summary>
    /// Builds the page in code; rows are header, no-orders notice, stretching order list, busy
    /// panel.
    /// </summary>
    private void InitializeComponent()
    {
        var syncItem = new ToolbarItem { Text = "Sync" };
        syncItem.SetBinding(MenuItem.CommandProperty, nameof(DriverRoutesViewModel.Sync_ClickedCommand));
        ToolbarItems.Add(syncItem);

        var refreshItem = new ToolbarItem { Text = "Refresh" };
        refreshItem.SetBinding(MenuItem.CommandProperty, nameof(DriverRoutesViewModel.RefreshOrdersCommand));
        ToolbarItems.Add(refreshItem);

        var toggleDeliveredItem = new ToolbarItem();
        toggleDeliveredItem.SetBinding(MenuItem.CommandProperty, nameof(DriverRoutesViewModel.ToggleShowDeliveredOrdersCommand));
        toggleDeliveredItem.SetBinding(MenuItem.TextProperty, nameof(DriverRoutesViewModel.ShowDeliveredOrdersText));
        ToolbarItems.Add(toggleDeliveredItem);

        var temperatureButton = new Button { Text = "Temperature" };
        temperatureButton.SetBinding(Button.CommandProperty, nameof(DriverRoutesViewModel.ShowTemperaturePopupCommand));
        temperatureButton.SetBinding(VisualElement.IsVisibleProperty, nameof(DriverRoutesViewModel.TemperatureTrackingEnabled));

        var syncDateLabel = new Label { VerticalOptions = LayoutOptions.Center };
        syncDateLabel.SetBinding(Label.TextProperty, nameof(DriverRoutesViewModel.SyncDateString));

        var header = new HorizontalStackLayout { Spacing = 10, Padding = new Thickness(10) };
        header.Add(temperatureButton);
        header.Add(syncDateLabel);

        var noOrdersLabel = new Label { Text = "No orders", HorizontalOptions = LayoutOptions.Center };
        noOrdersLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(DriverRoutesViewModel.ShowNoOrdersMessage));

        var ordersView = new CollectionView();
        ordersView.SetBinding(ItemsView.ItemsSourceProperty, nameof(DriverRoutesViewModel.Orders));

        var busyIndicator = new ActivityIndicator { HorizontalOptions = LayoutOptions.Center };
        busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(DriverRoutesViewModel.IsBusy));
        busyIndicator.SetBinding(VisualElement.IsVisibleProperty, nameof(DriverRoutesViewModel.IsBusy));

        var statusLabel = new Label { HorizontalOptions = LayoutOptions.Center };
        statusLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(DriverRoutesViewModel.IsBusy));
        statusLabel.SetBinding(Label.TextProperty, nameof(DriverRoutesViewModel.StatusText));

        var busyPanel = new VerticalStackLayout { Padding = new Thickness(10) };
        busyPanel.Add(busyIndicator);
        busyPanel.Add(statusLabel);

        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };
        grid.Add(header, 0, 0);
        grid.Add(noOrdersLabel, 0, 1);
        grid.Add(ordersView, 0, 2);
        grid.Add(busyPanel, 0, 3);

        Content = grid;
    }
}
