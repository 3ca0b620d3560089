/*
 * Declares the OrderDetails page, a .NET MAUI ContentPage whose Refresh property is set from the
 * "refresh" navigation query parameter, and nests a private helper class that holds no state.
 */
using Microsoft.Maui.Controls;
using RadioButton = Microsoft.Maui.Controls.RadioButton;
using DrariTro.View;
using DrariTro.Model;
using Microsoft.Maui.Devices;
using Grid = Microsoft.Maui.Controls.Grid;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Font = Microsoft.Maui.Graphics.Font;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui;
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Storage;
using DrariTro.Service;

namespace DrariTro.View;

[QueryProperty(nameof(Refresh), "refresh")]
public partial class OrderDetails : ContentPage
{
    /// <summary>
    /// Being private and sealed, ci is reachable only inside OrderDetails and cannot be subclassed.
    /// </summary>
    private sealed class ci
    {
        /// <summary>
        /// The constructor does no work.
        /// </summary>
        public ci()
        {
        }
    }
}
