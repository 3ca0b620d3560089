/*
 * Shows short on-screen messages from static helpers: a plain toast with fixed 14-point text, or a
 * rounded snackbar whose colors come from a theme number and whose display time comes from a count
 * of seconds.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Threading;

namespace DrariTro.Service
{
    public class ToastService
    {
      
       
        /// <summary>
        /// Because this is async void, callers cannot await it or catch its failures; the local
        /// token source is never cancelled, so the toast stays for its full duration.
        /// </summary>
        public static async void DisplayMessage(string message, ToastDuration duration = ToastDuration.Short)
        {
            var cancellationTokenSource = new CancellationTokenSource();
            var fontSize = 14.0;
            var toast = Toast.Make(message, duration, fontSize);
            await toast.Show(cancellationTokenSource.Token);
            
         
        }

        public static async void DisplaySnackMessage(string text, int Theme = 1, int duration=3, IView Anchor = null)
        {
            var cancellationTokenSource = new CancellationTokenSource();
           
            var bgColor = Colors.IndianRed;
            var textColor = Colors.White;
            bool primaryColor = Application.Current.Resources.TryGetValue("Primary01", out object colorvalue);

            // Only Theme 2 gives light green with black text; any other value, such as the default
            // 1, keeps the indian-red background with white text.
            if (Theme == 2)
            {
                bgColor = Colors.LightGreen;
                textColor = Colors.Black;
            }


            var snackbarOptions = new SnackbarOptions
            {
                BackgroundColor = bgColor,
                TextColor = textColor,
                ActionButtonTextColor = Colors.Black,
                CornerRadius = new CornerRadius(10),
                Font = Microsoft.Maui.Font.SystemFontOfSize(14),
                ActionButtonFont = Microsoft.Maui.Font.SystemFontOfSize(14),
            };

            string actionButtonText = "";
            // The integer is read as whole seconds, so the default 3 gives a three-second
            // snackbar.
            var snackbarDuration = TimeSpan.FromSeconds(duration);

            var snackbar = Snackbar.Make(text, null, actionButtonText, snackbarDuration, snackbarOptions, Anchor);
            await snackbar.Show(cancellationTokenSource.Token);
           


        }
    }
}
