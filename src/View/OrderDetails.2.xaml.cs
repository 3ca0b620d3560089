using DrariTro.Model;
using DrariTro.ViewModel;

namespace DrariTro.View;

[QueryProperty(nameof(Refresh), "refresh")]
public partial class OrderDetails : ContentPage
{
	public OrderDetails()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Every binding is compiled against OrderDetailsViewModel, so the section only works when that
	/// type is the inherited BindingContext.
	/// </summary>
	private View CreateDeliverySection()
	{
		var alreadyDeliveredCheck = new CheckBox();
		// Two-way so that ticking the box writes AlreadyDelivered back to the view model.
		alreadyDeliveredCheck.SetBinding(CheckBox.IsCheckedProperty, static (OrderDetailsViewModel vm) => vm.AlreadyDelivered, BindingMode.TwoWay);
		// IsEnabled is bound to the same flag, so the box can only be changed while
		// AlreadyDelivered is true.
		alreadyDeliveredCheck.SetBinding(CheckBox.IsEnabledProperty, static (OrderDetailsViewModel vm) => vm.AlreadyDelivered);

		var signatureImage = new Image();
		signatureImage.SetBinding(Image.SourceProperty, static (OrderDetailsViewModel vm) => vm.PNGSource);

		var clearSignatureButton = new Button { Text = "Clear" };
		clearSignatureButton.SetBinding(Button.CommandProperty, static (OrderDetailsViewModel vm) => vm.ClearSignatureCommand);
		// Clear, Take Photo and Complete Delivery all follow ShowSignatureBox, so they appear and
		// disappear together.
		clearSignatureButton.SetBinding(Button.IsVisibleProperty, static (OrderDetailsViewModel vm) => vm.ShowSignatureBox);

		var cameraButton = new Button { Text = "Take Photo" };
		// Visibility and enablement are separate: the camera button can show yet stay disabled
		// while PODCameraEnabled is false.
		cameraButton.SetBinding(Button.IsEnabledProperty, static (OrderDetailsViewModel vm) => vm.PODCameraEnabled);
		cameraButton.SetBinding(Button.IsVisibleProperty, static (OrderDetailsViewModel vm) => vm.ShowSignatureBox);

		var photoRequiredLabel = new Label();
		photoRequiredLabel.SetBinding(Label.TextProperty, static (OrderDetailsViewModel vm) => vm.Label_PhotoOfDeliveryRequiredOrNot);

		var photosView = new CollectionView();
		photosView.SetBinding(ItemsView.ItemsSourceProperty, static (OrderDetailsViewModel vm) => vm.DisplayItems);

		var completeDeliveryButton = new Button { Text = "Complete Delivery" };
		completeDeliveryButton.SetBinding(Button.CommandProperty, static (OrderDetailsViewModel vm) => vm.CompleteDeliveryCommand);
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
}
