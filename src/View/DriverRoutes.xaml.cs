/*
 * Shows a driver's orders, each drawn by CreateOrderCard, with the view model serving as the
 * binding source and also being called directly. OnAppearing and the page-loaded handler each wait
 * 50 ms and then call Load, so Load can run twice.
 */
using System;
using System.Threading.Tasks;

using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;

using DrariTro.ViewModel;

namespace DrariTro.View;

public partial class DriverRoutes : ContentPage
{
    private DriverRoutesViewModel ViewModel;
    public DriverRoutes(DriverRoutesViewModel viewModel)
    {
        InitializeComponent();
        OrdersView.ItemTemplate = new DataTemplate(CreateOrderCard);
        BindingContext = viewModel;
        this.ViewModel = viewModel;
    }

    /// <summary>
    /// async void, so an exception from CheckOrderCount or Load is not returned to the caller.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await Task.Delay(50);
        ViewModel.CheckOrderCount();
        await ViewModel.Load();
    }

    private void OnPageLoaded(object sender, EventArgs e)
    {
		// Dispatch queues the delay and Load on the page's UI thread, running after the current
		// handler returns.
		this.Dispatcher.Dispatch(async () => {
            await Task.Delay(50);
			await this.ViewModel.Load();
        });
    }
}
