/*
 * Builds the delivery part of the order details page in code: a vertical stack of controls whose
 * values, visibility and commands all come from bindings to the page's OrderDetailsViewModel.
 * CreatePhotoCell serves as the item template for the photo strip. Each cell binds its display to
 * one PhotoItem but sends its commands to the page's view model.
 */
using DrariTro.Model;
using DrariTro.ViewModel;

namespace DrariTro.View;

[QueryProperty(nameof(Refresh), "refresh")]
public partial class OrderDetails : ContentPage
{
	private Microsoft.Maui.Controls.View CreateDeliverySection()
	{
		var alreadyDeliveredCheck = new CheckBox();
		alreadyDeliveredCheck.SetBinding(CheckBox.IsCheckedProperty, static (OrderDetailsViewModel vm) => vm.AlreadyDelivered, BindingMode.TwoWay);
		// Enabled state follows the same flag as the checked state, so the box can be changed from
		// the UI only while AlreadyDelivered is true.
		alreadyDeliveredCheck.SetBinding(CheckBox.IsEnabledProperty, static (OrderDetailsViewModel vm) => vm.AlreadyDelivered);

		var signatureImage = new Image();
		signatureImage.SetBinding(Image.SourceProperty, static (OrderDetailsViewModel vm) => vm.PNGSource);

		var clearSignatureButton = new Button { Text = "Clear" };
		clearSignatureButton.SetBinding(Button.CommandProperty, nameof(OrderDetailsViewModel.ClearSignatureCommand));
		// The Clear, Take Photo and Complete Delivery buttons all share ShowSignatureBox for
		// visibility, so they appear and hide together.
		clearSignatureButton.SetBinding(Button.IsVisibleProperty, static (OrderDetailsViewModel vm) => vm.ShowSignatureBox);

		var cameraButton = new Button { Text = "Take Photo" };
		cameraButton.SetBinding(Button.IsEnabledProperty, static (OrderDetailsViewModel vm) => vm.PODCameraEnabled);
		cameraButton.SetBinding(Button.IsVisibleProperty, static (OrderDetailsViewModel vm) => vm.ShowSignatureBox);
		cameraButton.SetBinding(Button.CommandProperty, nameof(OrderDetailsViewModel.AddPhotoCommand));

		var photoRequiredLabel = new Label();
		photoRequiredLabel.SetBinding(Label.TextProperty, static (OrderDetailsViewModel vm) => vm.Label_PhotoOfDeliveryRequiredOrNot);

		var photosView = new CollectionView();
		photosView.SetBinding(ItemsView.ItemsSourceProperty, static (OrderDetailsViewModel vm) => vm.DisplayItems);
		// The template calls CreatePhotoCell to build each cell the CollectionView creates.
		photosView.ItemTemplate = new DataTemplate(CreatePhotoCell);

		var completeDeliveryButton = new Button { Text = "Complete Delivery" };
		completeDeliveryButton.SetBinding(Button.CommandProperty, nameof(OrderDetailsViewModel.CompleteDeliveryCommand));
		completeDeliveryButton.SetBinding(Button.IsVisibleProperty, static (OrderDetailsViewModel vm) => vm.ShowSignatureBox);

		return new VerticalStackLayout
		{
			Children =
			{
				alreadyDeliveredCheck,
				signatureImage,
				clearSignatureButton,
				cameraButton,
				photoRequiredLabel,
				photosView,
				completeDeliveryButton
			}
		};
	}

	/// <summary>
	/// A cell of the photo strip: the thumbnail, which a tap deletes, or the button that adds a
	/// photo.
	/// </summary>
	private Microsoft.Maui.Controls.View CreatePhotoCell()
	{
		var thumbnail = new Image { HeightRequest = 80, WidthRequest = 80 };
		thumbnail.SetBinding(Image.SourceProperty, static (PhotoItem item) => item.Source);
		// The thumbnail is hidden when the item is the add-button entry, and the add button takes
		// the opposite value, so each cell shows exactly one of the two.
		thumbnail.SetBinding(Image.IsVisibleProperty, static (PhotoItem item) => item.IsAddButton, converter: new CommunityToolkit.Maui.Converters.InvertedBoolConverter());
		var delete = new TapGestureRecognizer();
		// A cell's own context is a PhotoItem, so the command comes from the page's BindingContext
		// instead. That context is captured as a fixed source when the cell is created.
		delete.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(nameof(OrderDetailsViewModel.DeletePODPhotoCommand), source: BindingContext));
		// The photo's Source is the command parameter, which tells the delete command which photo
		// was tapped.
		delete.SetBinding(TapGestureRecognizer.CommandParameterProperty, static (PhotoItem item) => item.Source);
		thumbnail.GestureRecognizers.Add(delete);

		var addButton = new Button { Text = "Add Photo" };
		addButton.SetBinding(Button.CommandProperty, new Binding(nameof(OrderDetailsViewModel.AddPhotoCommand), source: BindingContext));
		addButton.SetBinding(Button.IsVisibleProperty, static (PhotoItem item) => item.IsAddButton);

		return new HorizontalStackLayout { Children = { thumbnail, addButton } };
	}
}
