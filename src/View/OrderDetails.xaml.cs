using CommunityToolkit.Maui.Views;

using DrariTro.Model;
using DrariTro.Services;
using DrariTro.ViewModel;
using MvvmHelpers;

namespace DrariTro.View
{
    [QueryProperty(nameof(Refresh), "refresh")]
    public partial class OrderDetails : ContentPage
    {
        /// <summary>The rows of the purchase-order lookup, shown in PoLinesView.</summary>
        private readonly ObservableRangeCollection<string> PoLines = new();

        private bool onEdit;
        /// <summary>Edit mode shows the order's lines as editable rows.</summary>
        private bool OnEdit
        {
            get => onEdit;
            set
            {
                onEdit = value;
                EditLines.ItemsSource = value ? lines : null;
                EditLines.IsVisible = value;
            }
        }
        private bool needsUpdate;
        private List<Line> lines = [];
        private List<Line> matched = [];
    }
}
