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

        private bool OnEdit;
        private bool needsUpdate;
        private List<Line> lines = [];
        private List<Line> matched = [];
    }
}
