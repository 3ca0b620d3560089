// Replacement for CommunityToolkit.Maui's Popup, ShowPopupAsync, DrawingView and IDrawingLine
// (the package is not served here). An open popup stays in Popup.Open, on top of the page, until
// Close(result) ends the ShowPopupAsync that opened it with that result.
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CommunityToolkit.Maui.Core
{
    public interface IDrawingLine
    {
        ObservableCollection<PointF> Points { get; set; }
    }
}

namespace CommunityToolkit.Maui.Views
{
    public class Popup : ContentView
    {
        static readonly List<Popup> open = new();
        TaskCompletionSource<object?>? closed;

        /// <summary>Raised when a popup opens or closes, for the host that shows the screen.</summary>
        public static event Action? Changed;

        /// <summary>The open popups, the top one last.</summary>
        public static IReadOnlyList<Popup> Open => open;

        internal Task<object?> Show(Page page)
        {
            closed = new TaskCompletionSource<object?>();
            Parent = page;
            open.Add(this);
            Changed?.Invoke();
            return closed.Task;
        }

        public void Close(object? result = null)
        {
            if (!open.Remove(this))
                return;
            Parent = null;
            Changed?.Invoke();
            closed?.TrySetResult(result);
        }
    }

    public static class PopupExtensions
    {
        public static Task<object?> ShowPopupAsync(this Page page, Popup popup) => popup.Show(page);
    }

    public class DrawingLine : IDrawingLine
    {
        public ObservableCollection<PointF> Points { get; set; } = new();
    }

    /// <summary>The signature pad: each stroke the finger draws is added to Lines.</summary>
    public class DrawingView : View
    {
        public static readonly BindableProperty LinesProperty = BindableProperty.Create(nameof(Lines),
            typeof(ObservableCollection<IDrawingLine>), typeof(DrawingView), null, BindingMode.TwoWay,
            defaultValueCreator: _ => new ObservableCollection<IDrawingLine>());

        public ObservableCollection<IDrawingLine> Lines
        {
            get => (ObservableCollection<IDrawingLine>)GetValue(LinesProperty);
            set => SetValue(LinesProperty, value);
        }
    }
}
