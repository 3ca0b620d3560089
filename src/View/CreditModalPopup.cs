/*
 * Builds the credit popup in code: a description label, an entry for the rejected quantity and two
 * buttons, all bound to the view model.
 */
using CommunityToolkit.Maui.Views;
using DrariTro.ViewModel;

namespace DrariTro.View;

/// <summary>A credit on a product line; Save closes with true, Cancel with false.</summary>
public class CreditModalPopup : Popup
{
	public CreditModalPopup(CreditModalPopupViewModel viewModel)
	{
		BindingContext = viewModel;
		// Uses TemperaturePopup's static helpers to close the popup on a message and to build the
		// buttons.
		TemperaturePopup.CloseOnMessage(this);

		var description = new Label();
		description.SetBinding(Label.TextProperty, nameof(CreditModalPopupViewModel.Description));
		var rejected = new Entry { Placeholder = "Quantity Rejected", Keyboard = Keyboard.Numeric };
		// Keyboard.Numeric only chooses the on-screen keyboard; the text is bound to
		// QuantityRejected as typed.
		rejected.SetBinding(Entry.TextProperty, nameof(CreditModalPopupViewModel.QuantityRejected));

		Content = new VerticalStackLayout
		{
			Padding = 20,
			Spacing = 10,
			BackgroundColor = Colors.White,
			Children =
			{
				new Label { Text = "Credit", FontAttributes = FontAttributes.Bold }, description, rejected,
				TemperaturePopup.Button("Save", nameof(CreditModalPopupViewModel.SaveCommand)),
				TemperaturePopup.Button("Cancel", nameof(CreditModalPopupViewModel.CancelCommand)),
			}
		};
	}
}
