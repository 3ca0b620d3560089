using DrariTro.Service;
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace DrariTro.View;

/// <summary>
/// Barcode reader: takes a picture with the camera and decodes the barcode in it.
/// </summary>
public class ScannerPage : ContentPage
{
	/// <summary>The text of the barcode, or null when no picture was taken or none was found.</summary>
	public async Task<string?> ScanAsync()
	{
		var photo = await MediaPicker.Default.CapturePhotoAsync();
		if (photo == null) return null;
		using var stream = await photo.OpenReadAsync();
		using var bitmap = SKBitmap.Decode(stream);
		if (bitmap == null) return null;
		var pixels = bitmap.Copy(SKColorType.Bgra8888);
		var source = new RGBLuminanceSource(pixels.Bytes, pixels.Width, pixels.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
		var result = new MultiFormatReader().decode(new BinaryBitmap(new HybridBinarizer(source)), new Dictionary<DecodeHintType, object> { [DecodeHintType.TRY_HARDER] = true });
		LoggingService.LogInfo(result == null ? "No barcode found" : $"Scanned {result.BarcodeFormat}");
		return result?.Text;
	}
}
