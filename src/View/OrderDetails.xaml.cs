using CommunityToolkit.Maui.Views;

using DrariTro.Model;
using DrariTro.Services;
using DrariTro.ViewModel;

namespace DrariTro.View
{
    [QueryProperty(nameof(Refresh), "refresh")]
    public partial class OrderDetails : ContentPage
    {
        /// <summary>
        /// Shell navigation can pass a "refresh" query value, which it assigns to Refresh.
        /// </summary>
        public OrderDetails()
        {
            // Builds the XAML-defined controls; named elements are null until this runs.
            InitializeComponent();
        }
    }
}
