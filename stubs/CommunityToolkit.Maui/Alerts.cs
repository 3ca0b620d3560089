// Replacement for CommunityToolkit.Maui's Toast and Snackbar (the package is not served here).
// Showing raises Showing: the host (the phone, here the device stand-in) puts the message on screen.
using CommunityToolkit.Maui.Core;
using Microsoft.Maui;
using Microsoft.Maui.Graphics;

namespace CommunityToolkit.Maui.Core
{
    public enum ToastDuration { Short, Long }

    public class SnackbarOptions
    {
        public Color BackgroundColor { get; set; } = Colors.LightGray;
        public Color TextColor { get; set; } = Colors.Black;
        public Color ActionButtonTextColor { get; set; } = Colors.Black;
        public CornerRadius CornerRadius { get; set; }
        public Microsoft.Maui.Font Font { get; set; }
        public Microsoft.Maui.Font ActionButtonFont { get; set; }
    }
}

namespace CommunityToolkit.Maui.Alerts
{
    public class Toast
    {
        public static event Action<Toast>? Showing;

        public string Text { get; private init; } = "";
        public ToastDuration Duration { get; private init; }
        public double TextSize { get; private init; }

        public static Toast Make(string message, ToastDuration duration = ToastDuration.Short, double textSize = 14) =>
            new() { Text = message, Duration = duration, TextSize = textSize };

        /// <summary>
        /// Show here returns an already completed task after raising Showing, unlike the toolkit's
        /// Toast, which displays a platform toast.
        /// </summary>
        public Task Show(CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            Showing?.Invoke(this);
            return Task.CompletedTask;
        }
    }

    public class Snackbar
    {
        public static event Action<Snackbar>? Showing;

        public string Text { get; private init; } = "";
        public Action? Action { get; private init; }
        public string ActionButtonText { get; private init; } = "";
        public TimeSpan Duration { get; private init; }
        public SnackbarOptions VisualOptions { get; private init; } = new();
        public IView? Anchor { get; private init; }

        public static Snackbar Make(string message, Action? action = null, string actionButtonText = "OK",
            TimeSpan? duration = null, SnackbarOptions? visualOptions = null, IView? anchor = null) =>
            new()
            {
                Text = message, Action = action, ActionButtonText = actionButtonText,
                Duration = duration ?? TimeSpan.FromSeconds(3), VisualOptions = visualOptions ?? new(), Anchor = anchor
            };

        /// <summary>
        /// The stub itself never runs Action, unlike the toolkit's Snackbar, whose action button
        /// runs it when tapped.
        /// </summary>
        public Task Show(CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            Showing?.Invoke(this);
            return Task.CompletedTask;
        }
    }
}
