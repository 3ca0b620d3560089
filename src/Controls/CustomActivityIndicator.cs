namespace DrariTro.Controls;

/// <summary>The busy indicator of the order list, drawn larger than the default.</summary>
public class CustomActivityIndicator : ActivityIndicator
{
	public CustomActivityIndicator()
	{
		WidthRequest = 60;
		HeightRequest = 60;
	}
}
