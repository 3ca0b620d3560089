namespace DrariTro.View;

/// <summary>
/// The page of the settings' QR configuration scan, which is disabled and hidden: it only holds
/// the route.
/// </summary>
public class CameraView : ContentPage
{
	public CameraView()
	{
		Title = "Scan QR Code";
		Content = new Label { Text = "QR configuration scan is temporarily disabled", HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
	}
}
