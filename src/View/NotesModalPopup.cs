/*
 * Builds the driver-notes popup in code around the view model, so the notes can be edited and
 * saved only while IsEditable is true.
 */
using CommunityToolkit.Maui.Views;
using DrariTro.ViewModel;

namespace DrariTro.View;

/// <summary>The driver's notes on an order; Save closes with true, Cancel with false.</summary>
public class NotesModalPopup : Popup
{
	public NotesModalPopup(NotesModalViewModel viewModel)
	{
		BindingContext = viewModel;
		TemperaturePopup.CloseOnMessage(this);

		var notes = new Editor { Placeholder = "Driver Notes", HeightRequest = 150 };
		notes.SetBinding(Editor.TextProperty, nameof(NotesModalViewModel.DriverNotes));
		// When IsEditable is false, the editor is disabled and Save is hidden below, which leaves
		// only Cancel on screen.
		notes.SetBinding(IsEnabledProperty, nameof(NotesModalViewModel.IsEditable));
		var save = TemperaturePopup.Button("Save", nameof(NotesModalViewModel.SaveCommand));
		save.SetBinding(IsVisibleProperty, nameof(NotesModalViewModel.IsEditable));

		Content = new VerticalStackLayout
		{
			Padding = 20,
			Spacing = 10,
			BackgroundColor = Colors.White,
			Children = { new Label { Text = "Driver Notes", FontAttributes = FontAttributes.Bold }, notes, save, TemperaturePopup.Button("Cancel", nameof(NotesModalViewModel.CancelCommand)) }
		};
	}
}
