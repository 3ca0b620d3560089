/*
 * Builds the truck-temperature popup in code over a TemperaturePopupViewModel: two numeric entries
 * and a date picker bound to its properties, and buttons bound to its commands by name. The
 * constructor sets BindingContext, then registers the popup to close on the next
 * ClosePopupMessage. CloseOnMessage and Button are internal static helpers that take any popup or
 * command name.
 */
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Mvvm.Messaging;
using DrariTro.Messages;
using DrariTro.ViewModel;

namespace DrariTro.View;

/// <summary>Start and end truck temperatures of the shift; closes with the view model's ClosePopupMessage.</summary>
public class TemperaturePopup : Popup
{
	public TemperaturePopup(TemperaturePopupViewModel viewModel)
	{
		BindingContext = viewModel;
		// The registration is on the global Default messenger with no token, so a
		// ClosePopupMessage from any sender reaches every popup registered at that moment.
		TemperaturePopup.CloseOnMessage(this);

		var start = new Entry { Placeholder = "Start Temperature", Keyboard = Keyboard.Numeric };
		start.SetBinding(Entry.TextProperty, nameof(TemperaturePopupViewModel.StartTemperature), converter: new ReadingConverter());
		var end = new Entry { Placeholder = "End Temperature", Keyboard = Keyboard.Numeric };
		end.SetBinding(Entry.TextProperty, nameof(TemperaturePopupViewModel.EndTemperature), converter: new ReadingConverter());
		var date = new DatePicker();
		date.SetBinding(DatePicker.DateProperty, nameof(TemperaturePopupViewModel.TemperatureDate));

		Content = new VerticalStackLayout
		{
			Padding = 20,
			Spacing = 10,
			BackgroundColor = Colors.White,
			Children =
			{
				new Label { Text = "Truck Temperatures", FontAttributes = FontAttributes.Bold },
				start,
				Button("Clear Start", nameof(TemperaturePopupViewModel.ClearStartTemperatureCommand)),
				end,
				Button("Clear End", nameof(TemperaturePopupViewModel.ClearEndTemperatureCommand)),
				date,
				Button("Save", nameof(TemperaturePopupViewModel.SaveTemperatureCommand)),
				Button("Close", nameof(TemperaturePopupViewModel.ClosePopupCommand)),
			}
		};
	}

	/// <summary>Closes the popup with the result of the next ClosePopupMessage its view model sends.</summary>
	internal static void CloseOnMessage(Popup popup) =>
		WeakReferenceMessenger.Default.Register<ClosePopupMessage>(popup, (recipient, message) =>
		{
			// Because the registration is removed first, this popup handles at most one message,
			// and later messages go only to popups registered after it.
			WeakReferenceMessenger.Default.Unregister<ClosePopupMessage>(recipient);
			((Popup)recipient).Close(message.Result);
		});

	internal static Button Button(string text, string command)
	{
		var button = new Button { Text = text };
		// The type name is written out because inside this class the bare name Button means the
		// static method, so Button.CommandProperty would not find the control's property.
		button.SetBinding(Microsoft.Maui.Controls.Button.CommandProperty, command);
		return button;
	}

	/// <summary>An emptied entry is no reading (null); the binding alone cannot turn "" into an int?.</summary>
	sealed class ReadingConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value;

		/// <summary>
		/// Clearing an entry gives "", which becomes null, while "12" passes through unchanged for
		/// the binding to turn into a number.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
			string.IsNullOrEmpty(value as string) ? null : value;
	}
}
