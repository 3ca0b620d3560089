using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Storage;
using DrariTro.Service;
using DrariTro.ViewModel;

namespace DrariTro.View;

[QueryProperty(nameof(Refresh), "refresh")]
public partial class OrderDetails : ContentPage
{
}
