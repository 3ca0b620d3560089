namespace DrariTro.ViewModel;

/// <summary>One cell of the delivery photo strip: a taken photo, or the button that adds one.</summary>
public class PhotoItem
{
    public ImageSource Source { get; set; }
    public bool IsAddButton { get; set; }
}
