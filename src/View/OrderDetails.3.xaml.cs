using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Storage;
using DrariTro.Data;
using DrariTro.MVVM.Model;
using DrariTro.Model.Feature_Storage;
using DrariTro.Model.Globals;
using DrariTro.NetworkCom.Service;
using DrariTro.NetworkCom.Service.Services;
using DrariTro.Service;
using DrariTro.ViewModel;

namespace DrariTro.View;

[QueryProperty(nameof(Refresh), "refresh")]
public partial class OrderDetails : ContentPage
{
}
