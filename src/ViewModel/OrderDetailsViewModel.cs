/*
 * Drives the order details page: Shell navigation hands in an order and the count of orders still
 * to deliver, and the page binds to the flags, captions, photo tiles and commands defined here.
 * Assigning Order derives the extra-carton flags, reloads photos from the order's photo path
 * properties and copies its lines, while ResetState restores a finished delivery or clears the
 * inputs. Photos are captured with the camera, rotated, resized and saved as JPEG files in app
 * data, and the Photos collection and the order's five path slots are kept in step both ways.
 * CompleteDelivery checks name, signature, photo, end temperature and storage prompts in turn,
 * then stores the signature as a PNG data string and an SVG, stamps the order, saves it and
 * navigates back.
 */
using Microsoft.Maui.Controls;
using System.Collections.ObjectModel;
using System.Windows.Input;
using DrariTro.Service;
using DrariTro.Services;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Graphics;
using DrariTro.View;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui.Core;
using System.Text.Json;
using System.Text;
using DrariTro.Messages;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;

using Application = Microsoft.Maui.Controls.Application;
using FileSystem = Microsoft.Maui.Storage.FileSystem;

namespace DrariTro.ViewModel
{
	[QueryProperty(nameof(Order), "Order")]
	[QueryProperty(nameof(RemainingOrders), "RemainingOrders")]
	public partial class OrderDetailsViewModel : ObservableObject
	{
		/// <summary>
		/// Setting this runs OnHasArrivedChanged, which refreshes IsArrivedButtonVisible so the
		/// arrive button hides as soon as Arrive starts.
		/// </summary>
		[ObservableProperty]
		bool hasArrived = false;

        public ICommand TriggerAnimationCommand { get; }

		[ObservableProperty]
		public bool topSectionVisible = false;

		[ObservableProperty]
		public bool productsVisible = false;

        /// <summary>
        /// The starting caption and arrow match TopSectionVisible being false; ShowHideTopSection
        /// keeps all three in step.
        /// </summary>
        [ObservableProperty]
        public string showHideTopSectionCaption = "Show Invoice Details";

		[ObservableProperty]
		public string showHideTopSectionImage = "angle_small_down.svg";

        [ObservableProperty]
        public string showHideProductsCaption = "Show Products";

        [ObservableProperty]
        public string showHideProductsImage = "angle_small_down.svg";

        [ObservableProperty]
        public string enteredName = "";

        /// <summary>
        /// Copied to Order.PaymentAmount only when ShowCashOnDelivery is on; ResetState fills it
        /// back from a delivered order.
        /// </summary>
        [ObservableProperty]
        public float enteredCashOnDelivery = 0;

        /// <summary>
        /// Set by ConvertBase64ToImageStream so a delivered order shows its stored signature image
        /// instead of the drawing box.
        /// </summary>
        [ObservableProperty]
		private ImageSource? pNGSource;

		/// <summary>
		/// Strokes of the customer's signature; CompleteDelivery refuses to finish with none and
		/// renders these same lines to both PNG and SVG.
		/// </summary>
		public ObservableCollection<IDrawingLine> drawingLines { get; set; } = [];

		/// <summary>
		/// Prepended to the PNG base64 when the signature is saved and stripped again before any
		/// decoding.
		/// </summary>
		private readonly string base64pngPrefix = "data:image/png;base64,";

		/// <summary>
		/// Set by ResetState for a delivered order that has a stored SVG; once true, photos cannot
		/// be deleted, credits cannot be made and the add-photo tile disappears.
		/// </summary>
		[ObservableProperty]
		bool alreadyDelivered = false;

		[ObservableProperty]
		bool showSignatureBox = false;

		[ObservableProperty]	
		bool isBusy;

		[ObservableProperty]
		bool photoImagePath1Set = false;

		[ObservableProperty]
		private bool showCartonsDryChilledFrozen;

		[ObservableProperty]
		private bool showCartonQuantities;

		[ObservableProperty]
		private bool showCashOnDelivery;

		[ObservableProperty]
		private bool hasAdditionalCartonsDry;
		[ObservableProperty]
		private bool hasAdditionalCartonsChilled;
		[ObservableProperty]
		private bool hasAdditionalCartonsFrozen;

		private int _currentRotation = 0;


		/// <summary>
		/// Secure storage key read in CompleteDelivery to see whether the end temperature was
		/// recorded before the last order.
		/// </summary>
		private string endTempKey = "EndTemperature";


		/// <summary>
		/// Created in the constructor rather than injected, and used for the display flags; the
		/// injected settingsService is used only for the temperature-tracking check.
		/// </summary>
		private readonly SettingsService _settingsService;

		private readonly DBStorageService _dbStorageService;

		private readonly DrariTro.Service.ISettingsService settingsService;
        /// <summary>
        /// Shared with the temperature popup and read for the auto-rotation setting and the stored
        /// end temperature.
        /// </summary>
        private readonly DrariTro.Service.ISecureStorageService secureStorageService;

        [ObservableProperty]
		private string photoImagePath1;

		[ObservableProperty]
		private string label_PhotoOfDeliveryRequiredOrNot = "Photo of Delivery";

		/// <summary>
		/// The constructor writes this and pODPhotoRequired through their fields, so no change
		/// notification is raised for them at that point.
		/// </summary>
		[ObservableProperty]
		private bool pODCameraEnabled;

		[ObservableProperty]
		private bool pODPhotoRequired;

        [ObservableProperty]
        private ObservableCollection<ImageSource> photos = new();

		/// <summary>
		/// Matches the five PhotoImagePath slots on the order; CanAddPhoto, DisplayItems and
		/// UpdateOrderInfo all cap at this value.
		/// </summary>
		private const int MaxPhotos = 5;
        public bool CanAddPhoto => Photos.Count < MaxPhotos;

		/// <summary>
		/// Rewrites all five slots from the current Photos order, so the nth file photo lands in
		/// slot n and later slots become null. With three file photos, slots 1 to 3 hold their
		/// paths and slots 4 and 5 are cleared; images that are not file-based are skipped and do
		/// not take a slot.
		/// </summary>
		private void UpdateOrderInfo()
		{
			var paths = Photos
            .OfType<FileImageSource>()       // only take file-based images
            .Select(p => p.File)             // get the path string
            .Take(MaxPhotos)                 // use up to MaxPhotos paths
            .ToList();

            Order.PhotoImagePath1 = paths.Count > 0 ? paths[0] : null;
            Order.PhotoImagePath2 = paths.Count > 1 ? paths[1] : null;
            Order.PhotoImagePath3 = paths.Count > 2 ? paths[2] : null;
            Order.PhotoImagePath4 = paths.Count > 3 ? paths[3] : null;
            Order.PhotoImagePath5 = paths.Count > 4 ? paths[4] : null;
        }

		/// <summary>
		/// CanAddPhoto and DisplayItems are computed, so they are raised by hand after the add; a
		/// cancelled capture or a full set of five leaves everything unchanged.
		/// </summary>
		[RelayCommand]
        async Task AddPhotoAsync()
        {
            var photo = await CapturePhotoAsync();
            if (photo is not null && Photos.Count < MaxPhotos)
            {
                Photos.Add(photo);
                OnPropertyChanged(nameof(CanAddPhoto));
                OnPropertyChanged(nameof(DisplayItems));
                UpdateOrderInfo();
                LoggingService.LogInfo($"Photo added at {DateTime.Now}");
            }
        }

        /// <summary>
        /// Sends UnfocusMessage before opening the camera so whatever entry holds focus gives it up
        /// first.
        /// </summary>
        async Task<ImageSource?> CapturePhotoAsync()
        {
			WeakReferenceMessenger.Default.Send(new UnfocusMessage());

            return await TakePhoto();
        }

        /// <summary>
        /// Builds a new collection on every read, so bindings see changes only when PropertyChanged
        /// is raised for this name. With two photos and an undelivered order it yields three items,
        /// the last being the add button; with five photos, or after delivery, no add button is
        /// appended.
        /// </summary>
        public ObservableCollection<PhotoItem> DisplayItems
        {
            get {
                // Convert the real photos to “display items”, not add button
                var realItems = Photos.Select(p => new PhotoItem { Source = p, IsAddButton = false });

                // If under the max, append one more “add button” item at the end
                var addItems = (Photos.Count < MaxPhotos && !AlreadyDelivered)
                               ? new[] { new PhotoItem { IsAddButton = true } }
                               : Enumerable.Empty<PhotoItem>();

                // Concatenate and return as ObservableCollection
                return new ObservableCollection<PhotoItem>(realItems.Concat(addItems));
            }
        }
	
		/// <summary>
		/// Clears only the stored Delivered and Updated flags and saves; the signature, photos and
		/// AlreadyDelivered stay as they are.
		/// </summary>
		[RelayCommand]
		async Task UnDeliver()
        {
			Order.Delivered = false;
            Order.Updated = false;
            await _dbStorageService.Update(Order);
        }

		/// <summary>
		/// Clears only the first slot holding the path; blank paths are ignored.
		/// </summary>
		public void RemovePhotoPath(string deletedPath)
        {
            if (string.IsNullOrWhiteSpace(deletedPath)) return;

            if (Order.PhotoImagePath1 == deletedPath)
                Order.PhotoImagePath1 = null;
            else if (Order.PhotoImagePath2 == deletedPath)
                Order.PhotoImagePath2 = null;
            else if (Order.PhotoImagePath3 == deletedPath)
                Order.PhotoImagePath3 = null;
            else if (Order.PhotoImagePath4 == deletedPath)
                Order.PhotoImagePath4 = null;
            else if (Order.PhotoImagePath5 == deletedPath)
                Order.PhotoImagePath5 = null;
        }

        /// <summary>
        /// Returns false without touching anything once the order is delivered. For a file image it
        /// deletes the file if present (a missing file only shows a message), clears the matching
        /// slot, removes the image and rewrites the slots; an image that is not file-based is left
        /// in place but still reports true.
        /// </summary>
        private async Task<bool> DeletePhotoFromDevice(ImageSource image)
        {
			if (AlreadyDelivered)
            {
                return false;
            }

            if (image is FileImageSource fileImage)
            {
                var path = fileImage.File;

                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                else {
                    ToastService.DisplaySnackMessage("File already deleted - Removing Thumbnail");
                    LoggingService.LogInfo("Image already deleted - only deleting thumbnail");
                }
                
                RemovePhotoPath(path);

                // Remove image; the slots are written again from the photos left, so none is empty
                // before a filled one.
                Photos.Remove(image);
                UpdateOrderInfo();
            }
			
			return true;

        }

		/// <summary>
		/// Runs only before delivery and after the user confirms, and only for a photo still in the
		/// collection; it raises DisplayItems afterwards, which the device helper does not do.
		/// </summary>
		[RelayCommand]
        async Task DeletePODPhoto(ImageSource photo)
        {
            if (AlreadyDelivered)
                return;

            bool result = await Shell.Current.DisplayAlert(
                "Delete Photo?",
                "Delete Photo?",
                "Yes",
                "No");

			if (result)
			{
                if (photo != null && Photos.Contains(photo))
                {
					var deleteResult = await DeletePhotoFromDevice(photo);

					if (deleteResult)
					{
                        Photos.Remove(photo);
                        OnPropertyChanged(nameof(DisplayItems));
                    }
					else
						ToastService.DisplaySnackMessage($"Failed to delete photo {photo}");
				
				}
			}
        }

		/// <summary>
		/// Computed from HasArrived; the generated change hook below raises it.
		/// </summary>
		public bool IsArrivedButtonVisible => !HasArrived;

		partial void OnHasArrivedChanged(bool value)
		{
			OnPropertyChanged(nameof(IsArrivedButtonVisible));
		}

		/// <summary>
		/// Display flags come from a new SettingsService. The photo label depends on two settings:
		/// camera on and photo required gives the "(Required)" caption, camera on alone gives the
		/// plain caption, and camera off gives an empty label.
		/// </summary>
		public OrderDetailsViewModel(DBStorageService dbStorageService, DrariTro.Service.ISettingsService settingsService, DrariTro.Service.ISecureStorageService secureStorageService)
		{
			_dbStorageService = dbStorageService;
            
            _settingsService = new SettingsService();

            ShowCartonsDryChilledFrozen = _settingsService.ShowCartonsDryChilledFrozen;
			ShowCartonQuantities = _settingsService.ShowCartonQuantities;
			ShowCashOnDelivery = _settingsService.ShowCashOnDelivery;
			pODCameraEnabled = _settingsService.PODCameraEnabled;
			pODPhotoRequired = _settingsService.PODPhotoRequired;

			if (pODCameraEnabled && pODPhotoRequired)
			{
				Label_PhotoOfDeliveryRequiredOrNot = "Photo of Delivery (Required)";
			}
			else if (pODCameraEnabled && !pODPhotoRequired)
			{
                Label_PhotoOfDeliveryRequiredOrNot = "Photo of Delivery";
            }
            else {
                Label_PhotoOfDeliveryRequiredOrNot = "";
			}

			this.settingsService = settingsService;
			this.secureStorageService = secureStorageService;
        }


        /// <summary>
        /// Writes one black polyline per stroke. Points are formatted with the invariant culture,
        /// so (1.5, 2) then (3, 4) become "1.5,2 3,4" whatever the device's decimal separator.
        /// </summary>
        string ConvertDrawingToSvg(IEnumerable<IDrawingLine> drawingLines, Microsoft.Maui.Graphics.Size size)
        {
            var svgBuilder = new StringBuilder();
            svgBuilder.AppendLine($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{size.Width}\" height=\"{size.Height}\">");

            foreach (var line in drawingLines)
            {
                string points = string.Join(" ", line.Points.Select(p => FormattableString.Invariant($"{p.X},{p.Y}")));
                svgBuilder.AppendLine($"<polyline points=\"{points}\" stroke=\"black\" stroke-width=\"4\" fill=\"none\" />");
            }

            svgBuilder.AppendLine("</svg>");
            return svgBuilder.ToString();
        }


     

        /// <summary>
        /// Strips the data prefix, decodes base64 to UTF-8 JSON and deserializes a collection of
        /// drawing lines; any exception is shown as a message and null is returned.
        /// </summary>
        public ObservableCollection<IDrawingLine> DecodeBase64String(string base64String)
	    {

		    try
		    {
			    base64String = base64String.Replace(base64pngPrefix, string.Empty);

			    byte[] drawingLineByteArray = Convert.FromBase64String(base64String);
			    string drawingLinesJson = Encoding.UTF8.GetString(drawingLineByteArray);

			    var list = System.Text.Json.JsonSerializer.Deserialize<ObservableCollection<IDrawingLine>>(drawingLinesJson);

			    return list;
		    }
		    catch (Exception ex)
		    {
				ToastService.DisplaySnackMessage(ex.Message);
                return null;
		    }
	    }

        /// <summary>
        /// The PNG bytes are copied into a new MemoryStream so the returned stream outlives the
        /// disposed image and data objects; the caller owns it.
        /// </summary>
        public Stream ConvertBitmapToImageStream(SKBitmap bitmap)
        {
            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            return new MemoryStream(data.ToArray());
        }

        /// <summary>
        /// The bytes are decoded once, and the factory wraps them in a fresh MemoryStream on each
        /// call so the image can be loaded again. A decode failure is only written to the console
        /// and leaves PNGSource unchanged.
        /// </summary>
        public void ConvertBase64ToImageStream(string base64String)
		{
			try
			{
				base64String = base64String.Replace(base64pngPrefix, string.Empty);

                byte[] imageBytes = Convert.FromBase64String(base64String);
				PNGSource =  ImageSource.FromStream(() => new MemoryStream(imageBytes));

			}
			catch (Exception ex)
			{
				Console.WriteLine("Error decoding Base64: " + ex.Message);
			}
		}

        /// <summary>
        /// Reads every Order property whose name starts with PhotoImagePath, sorted by name so
        /// slots 1 to 5 come in order, skipping blank values. Photos is cleared first so repeated
        /// loads do not add duplicates.
        /// </summary>
        private void LoadPhotos()
        {
			if (Photos.Count > 0)
			{
				Photos.Clear();
			}
               
            var paths = typeof(Model.Order)
                .GetProperties()
                .Where(p => p.Name.StartsWith("PhotoImagePath"))
                .OrderBy(p => p.Name)
                .Select(p => p.GetValue(Order) as string)
                .Where(path => !string.IsNullOrWhiteSpace(path));


            foreach (var path in paths)
            {
                Photos.Add(ImageSource.FromFile(path));
            }

			OnPropertyChanged(nameof(DisplayItems));
        }


        /// <summary>
        /// A stored order that is both updated and delivered gets its arrival, name and payment
        /// restored; the stored signature image and read-only state apply only when it also has an
        /// SVG. Any other order has its inputs cleared and the signature box shown. The display
        /// flags are read again from settings, and photos are reloaded in both cases.
        /// </summary>
        public async void ResetState()
        {
            if (Order.Updated && Order.Delivered)
            {
                HasArrived = true;
                EnteredName = Order.ReceivedBy;
                EnteredCashOnDelivery = (float)Order.PaymentAmount;

                if (Order.TempSVG != null)
                {
                    AlreadyDelivered = true;
                    ShowSignatureBox = false;

                    ConvertBase64ToImageStream(Order.SignatureSVG);
                }
            }
			else
			{
                EnteredName = "";
                EnteredCashOnDelivery = 0;
				HasArrived = false;
				AlreadyDelivered = false;
				ShowSignatureBox = true;
            }

			ShowCartonsDryChilledFrozen = _settingsService.ShowCartonsDryChilledFrozen;
			ShowCartonQuantities = _settingsService.ShowCartonQuantities;
			ShowCashOnDelivery = _settingsService.ShowCashOnDelivery;

            LoadPhotos();
        }


        /// <summary>
        /// HasArrived is set before any check, so the button hides even if the GPS lookup fails.
        /// The order is changed in memory only; the save methods further down write the whole order
        /// later.
        /// </summary>
        [RelayCommand]
		async Task Arrive()
		{
			HasArrived = true;
            
			LoggingService.LogInfo("Arrive button clicked");
            // Check if order already marked as arrived; an arrival whose GPS lookup failed may be
            // pressed again to record its position, keeping its first time.
			if (Order.ArrivedTime != DateTime.MinValue && Order.ArrivedGPSCoords != null)
			{
				LoggingService.LogInfo("Order already marked as arrived");
				ToastService.DisplaySnackMessage($"You already marked this as arrived at {Order.ArrivedTime:HH:mm:ss}");
				return;
			}

			LoggingService.LogInfo("Marking order as arrived");
			if (Order.ArrivedTime == DateTime.MinValue)
				Order.ArrivedTime = DateTime.Now;

            LoggingService.LogInfo("Getting GPS Location on arrival");
            var gpsService = new DrariTro.Service.GPSService();
            var currentLocation = await gpsService.GetCurrentLocation();
			if (currentLocation == null) 
			{
                LoggingService.LogInfo("Failed to get GPS Location on arrival");
                ToastService.DisplaySnackMessage("Unable to get current location. Please check your GPS settings.");
                return;
			}
			LoggingService.LogInfo("GPS Location obtained on arrival");
			// Stored as latitude and longitude joined by a pipe in invariant culture, for example
			// 51.5 and -0.12 give "51.5|-0.12".
			Order.ArrivedGPSCoords = currentLocation.Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + currentLocation.Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Filled from the "RemainingOrders" query parameter; CompleteDelivery treats a value of 1
		/// as the last order of the route.
		/// </summary>
		int _remainingOrders;
		public int RemainingOrders
		{
			get => _remainingOrders;
			set => SetProperty(ref _remainingOrders, value);
		}

		/// <summary>
		/// Filled from the "Order" query parameter. The setter acts only when a different reference
		/// is assigned: it raises Order, sets each extra-carton flag when its count is above zero,
		/// reloads photos from the path slots and copies the lines into a new collection, which is
		/// empty when the order has no lines.
		/// </summary>
		Model.Order _order;
		public Model.Order Order
		{
			get => _order;
			set 
			{
				if (_order != value)
				{
					_order = value;
					OnPropertyChanged(); // Notify UI that Order has changed
					
					HasAdditionalCartonsDry = _order.AdditionalCartonsDry > 0;
					HasAdditionalCartonsChilled = _order.AdditionalCartonsChilled > 0;
					HasAdditionalCartonsFrozen = _order.AdditionalCartonsFrozen > 0;

					LoadPhotos();

					if (_order?.Lines != null)
					{
						Lines = new ObservableCollection<DrariTro.Model.Line>(_order.Lines);
					}
					else
					{
						Lines = new ObservableCollection<DrariTro.Model.Line>();
					}

					OnPropertyChanged(nameof(Lines)); // Notify UI
				}
			}
		}


        /// <summary>
        /// Emptying the collection clears the drawing bound to it, and CompleteDelivery will then
        /// report the signature as missing.
        /// </summary>
        [RelayCommand]
		public void ClearSignature()
		{
			// Clear list
			drawingLines.Clear();
		}

		/// <summary>
		/// Flips the section and sets the arrow and caption to match the new state.
		/// </summary>
		[RelayCommand]
		public void ShowHideTopSection()
		{
            TopSectionVisible = !TopSectionVisible;

			if (TopSectionVisible)
			{
				ShowHideTopSectionImage = "angle_small_up.svg";
				ShowHideTopSectionCaption = "Hide Invoice Details";
			}
			else
			{
				ShowHideTopSectionCaption = "Show Invoice Details";
				ShowHideTopSectionImage = "angle_small_down.svg"; 
			}
		}

		/// <summary>
		/// Draws each stroke on a white canvas as connected black segments 4 pixels wide, encodes
		/// it as PNG and returns plain base64 with no data prefix; the caller adds it. Sizes are
		/// cut to whole pixels, and any failure returns an empty string.
		/// </summary>
		public string ConvertDrawingLinesToBase64(IEnumerable<IDrawingLine> drawingLines, Microsoft.Maui.Graphics.Size size)
        {
            try
            {
                // Define bitmap dimensions
                using var skBitmap = new SKBitmap((int)size.Width, (int)size.Height);
                using var canvas = new SKCanvas(skBitmap);
                canvas.Clear(SKColors.White);

                // Draw each line
                foreach (var line in drawingLines)
                {
                    using var paint = new SKPaint
                    {
                        Color = SKColors.Black,
                        StrokeWidth = 4,
                        IsAntialias = true,
                        Style = SKPaintStyle.Stroke
                    };

                    var points = line.Points.Select(p => new SKPoint((float)p.X, (float)p.Y)).ToArray();
                    canvas.DrawPoints(SKPointMode.Polygon, points, paint);
                }

                // Encode SKBitmap to Base64
                using var image = SKImage.FromBitmap(skBitmap);
                using var data = image.Encode(SKEncodedImageFormat.Png, 100);
               
				var bytes = data.ToArray();

                return Convert.ToBase64String(bytes);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error encoding drawing lines to Base64: " + ex.Message);
                return string.Empty;
            }
        }


        /// <summary>
        /// Returns true only when the popup closes with a bool true; a false, null or any other
        /// result counts as not saved.
        /// </summary>
        private async Task<bool> ShowTemperaturePopup() {
            
            var isSaveAction = false;

            var temperaturePopupViewModel = new TemperaturePopupViewModel(secureStorageService);
            var temperaturePopup = new TemperaturePopup(temperaturePopupViewModel);
            var result = await Shell.Current.ShowPopupAsync(temperaturePopup);

            if (result is bool)
            {
                isSaveAction = (bool)result;

                if (isSaveAction)
                {
                    // Only return true if the save button was clicked
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else {
                return false;
            }

        }

        /// <summary>
        /// Scales so the longer side equals maxDimension and keeps the aspect ratio: 4000 x 3000
        /// gives a ratio of 0.256 and 1024 x 768, and 800 x 600 gives 1.28 and also 1024 x 768. The
        /// caller owns and disposes the returned bitmap.
        /// </summary>
        private SKBitmap ResizeHelper(SKBitmap originalBitmap, int maxDimension = 1024)
        {
            int originalWidth = originalBitmap.Width;
            int originalHeight = originalBitmap.Height;

            // Calculate scale ratio
            float ratio = (float)maxDimension / Math.Max(originalWidth, originalHeight);

            int newWidth = (int)(originalWidth * ratio);
            int newHeight = (int)(originalHeight * ratio);

            // Create resized bitmap
            var resizedBitmap = new SKBitmap(newWidth, newHeight);
            using (var canvas = new SKCanvas(resizedBitmap))
            {
                canvas.DrawBitmap(originalBitmap, new SKRect(0, 0, newWidth, newHeight));
            }

            return resizedBitmap;
        }


        /// <summary>
        /// When the secure storage value is exactly "true", width and height are swapped and the
        /// image is turned about its centre; otherwise it is copied as it is. For 4000 x 3000 at 90
        /// degrees the canvas is 3000 x 4000, the origin moves to its centre (1500, 2000), rotates,
        /// then shifts back by (2000, 1500) so the old centre lands on the new one. The result is
        /// resized to 1024 on the long side and written as JPEG at quality 60 or 100; any error
        /// shows an alert and returns false.
        /// </summary>
        private async Task<bool> RotateAndCompressImage(FileResult tempPhoto, string localPath, float degrees, bool compressImage=false)
        {
            try
            {
                using var stream = await tempPhoto.OpenReadAsync();

                using var original = SKBitmap.Decode(stream);
                
                if (original == null)
                {
                    throw new InvalidOperationException("Failed to decode image from the provided stream.");
                }

                int originalHeight = original.Height;
                int originalWidth = original.Width;

                string doAutoImageRotate = await this.secureStorageService.Get("AutoPODImageRotation");

                SKBitmap rotated;

                if (doAutoImageRotate == "true")
                {
                    rotated = new SKBitmap(original.Height, original.Width);
                }
                else
                {
                    rotated = new SKBitmap(original.Width, original.Height);
                }
               
                using (var canvas = new SKCanvas(rotated))
                {
                    canvas.Clear();
                    if (doAutoImageRotate == "true")
                    {
                        canvas.Translate(rotated.Width / 2f, rotated.Height / 2f);
                        canvas.RotateDegrees(degrees);
                        canvas.Translate(-originalWidth / 2f, -originalHeight / 2f);
                    }
                    canvas.DrawBitmap(original, 0, 0);
                    canvas.Save();
                }

                using var outputStream = new MemoryStream();

                
                // Disposes the full-size bitmap once the resized copy exists; from here on rotated
                // refers to the resized bitmap.
                using (var fullSize = rotated)
                    rotated = ResizeHelper(fullSize);
                   
                


                rotated.Encode(outputStream, SKEncodedImageFormat.Jpeg, compressImage ? 60:100);

                outputStream.Seek(0, SeekOrigin.Begin);
                using var newStream = File.OpenWrite(localPath);
                await outputStream.CopyToAsync(newStream);

                // Cleanup
                stream.Close();
                original?.Dispose();
                rotated?.Dispose();
                outputStream.Close();
                newStream.Close();

                return true;
            }
            catch (Exception ex)
            {
                await Shell.Current.DisplayAlert("Error", "Failed to process image: " + ex.Message, "OK");
                return false;
            }
        }



        /// <summary>
        /// Returns null when the camera is unsupported, the capture is cancelled or processing
        /// fails. The file name joins the captured file's name, a timestamp to the second and the
        /// order's DocumentId, and the file is saved under app data. It is returned as a
        /// FileImageSource so UpdateOrderInfo can read its path.
        /// </summary>
        [RelayCommand]

        async Task<ImageSource> TakePhoto()
        {
            try
            {

                if (MediaPicker.Default.IsCaptureSupported)
                {
                    FileResult tempPhoto = await MediaPicker.Default.CapturePhotoAsync();

                    

                    if (tempPhoto != null)
                    {
                        // Unique filename
                        var fileName = $"ZEDS_{Path.GetFileNameWithoutExtension(tempPhoto.FileName)}_{DateTime.Now:yyyyMMddHHmmss}_{Order.DocumentId}.jpg";
                        var localPath = Path.Combine(FileSystem.AppDataDirectory, fileName);


                        var result = await RotateAndCompressImage(tempPhoto, localPath, 90, true); // Rotate 90 and compress
                        if (!result)
						{
							return null;
						}

                        return ImageSource.FromFile(localPath);
                    }
                }
                else
                {
                    ToastService.DisplaySnackMessage("Camera capture is not supported on this device.", 2);
                }
            }
            catch (Exception ex)
            {
                await Shell.Current.DisplayAlert("Error", "Error " + ex.Message, "OK");
            }


            return null;
        }

		/// <summary>
		/// A copy of the order's lines for binding; CreateCredit replaces an edited line in both
		/// this collection and Order.Lines.
		/// </summary>
		public ObservableCollection<DrariTro.Model.Line> Lines { get; set; } = new ObservableCollection<DrariTro.Model.Line>();



		/// <summary>
		/// Checks run in order, and each failure returns before the order is changed: name, at
		/// least one stroke, then a first photo slot when the camera is on and a photo is required.
		/// On the last order with temperature tracking on, the stored end temperature must exist or
		/// the popup must be saved.
		/// </summary>
		[RelayCommand]
		public async Task CompleteDelivery()
		{
			if (EnteredName == "")
			{
                ToastService.DisplaySnackMessage("Name Is Required");
				return;
			}
			if (drawingLines.Count == 0)
			{
                ToastService.DisplaySnackMessage("Signature Is Required");
				return;
			}
            if (PODCameraEnabled && PODPhotoRequired)
			{
                if (string.IsNullOrEmpty(Order.PhotoImagePath1))
                {
                    // If visible PhotoImagePath1 but photo not set, show error
                    ToastService.DisplaySnackMessage("Photo Of Delivery Is Required");
                    return;
                }
            }

			// Check if the last delivery in route
			if (RemainingOrders == 1)
			{
				// Check if the app is configured to track temperatures
				if (settingsService.TemperatureTrackingEnabled)
				{
					// Check if the end temperature has already been set
					string? tempEndTemperature = await secureStorageService.Get(endTempKey);
                    // A missing or non-integer value counts as not set: "-18" parses to -18, while
                    // "3.5" or null leaves it unset.
                    int? endTemperature = int.TryParse(tempEndTemperature, out int endTemp) ? endTemp : null ;

                    if (endTemperature == null)
					{

                        // end temperature not set
                        await Shell.Current.DisplayAlert("Truck Temperature Required",
                            "This is your last order, please enter the truck temperature first",
                            "OK");

                        // Show temperature popup
                        var result = await ShowTemperaturePopup();
                        // Only the popup's save result is checked here; the stored value is not
                        // read again.
                        if (!result)
						{
							await Shell.Current.DisplayAlert("Temperature Recording is Mandatory",
                            "You haven't entered a start and end time\n\nClick 'Complete Delivery' and ensure Start and End temperatures are set",
                            "OK");
							return;
						}
					}

				}
			}

			// Rendered at 450 x 120 before the storage prompts, so answering No discards it and
			// nothing is saved.
			string pngString = ConvertDrawingLinesToBase64(drawingLines, new Microsoft.Maui.Graphics.Size(450, 120));

			// Only one prompt is shown: the combined one when both kinds are present, otherwise
			// the one for whichever is present.
			if (ShowCartonsDryChilledFrozen)
			{
				if (Order.ContainsChilled && Order.ContainsFrozen)
				{

					var result = await Shell.Current.DisplayAlert("Contains Chilled and Frozen", "Have you put the chilled products in the chiller and frozen products in the freezer?", "Yes", "No");
					if (!result)
					{
						return;
					}

				}
				else if (Order.ContainsChilled)
				{
					var result = await Shell.Current.DisplayAlert("Contains Chilled", "Have you put the chilled products in the chiller?", "Yes", "No");
					if (!result)
					{
						return;
					}
				}
				else if (Order.ContainsFrozen)
				{
					var result = await Shell.Current.DisplayAlert("Contains Frozen", "Have you put the frozen products in the freezer?", "Yes", "No");
					if (!result)
					{
						return;
					}
				}
			}

			Order.Delivered = true;
			Order.SignatureSVG = base64pngPrefix + pngString;
			Order.TempSVG = ConvertDrawingToSvg(drawingLines, new Microsoft.Maui.Graphics.Size(450, 120));

			// Updated and Delivered together are what ResetState checks to restore this order as
			// completed.
			Order.Updated = true;
			Order.ReceivedBy = EnteredName;

			if (ShowCashOnDelivery)
			{
				Order.PaymentAmount = EnteredCashOnDelivery;
			}
			Order.CompletedTime = DateTime.Now;

			await _dbStorageService.Update(Order);

			
			// Display message and then wait 1 second
			ToastService.DisplayMessage("Delivery Complete", ToastDuration.Short);
			// Waits so the toast can be seen before the page is popped.
			await Task.Delay(1000);

			// Navigate back
			await Shell.Current.GoToAsync("..");
			


		}

		/// <summary>
		/// The popup gets the current notes and whether the signature box is shown. The notes are
		/// copied back and saved only on a bool true result; any other result leaves the order
		/// unchanged.
		/// </summary>
		[RelayCommand]
		public async Task AddNotes()
		{
			var isSaveAction = false;

			var notesPopupViewModel = new NotesModalViewModel(Order.DriverNotes, ShowSignatureBox);
            var notesPopup = new NotesModalPopup(notesPopupViewModel);
            var result = await Shell.Current.ShowPopupAsync(notesPopup);
			
			if (result is bool)
			{
				isSaveAction = (bool)result;

				if (isSaveAction)
				{
					// Only save if the save button was clicked
                    Order.DriverNotes = notesPopupViewModel.DriverNotes;
                    await _dbStorageService.Update(Order);
					ToastService.DisplayMessage("Driver Note Saved", ToastDuration.Short);
				}
				else
				{
					return;
				}
			}
				

		}


        /// <summary>
        /// Blocked after delivery. The popup edits the given line; only a true result replaces the
        /// first line with the same LineId in both Order.Lines and Lines, and then the whole order
        /// is saved.
        /// </summary>
        [RelayCommand]
        public async Task CreateCredit(Model.Line line)
        {
			if (AlreadyDelivered)
				return;

			var isSaveAction = false;

			var creditPopupViewModel = new CreditModalPopupViewModel(line, _dbStorageService);
			var creditPopup = new CreditModalPopup(creditPopupViewModel);
			var result = await Shell.Current.ShowPopupAsync(creditPopup);

			if (result is bool)
			{
				isSaveAction = (bool)result;

				if (isSaveAction)
				{
					// No need to return/exit code, we need to execute the rest of the code
					
				}
				else
				{
					return;
				}
			}
			else
			{
				return;
			}

			// Replace line in order
			for (int i = 0; i < Order.Lines.Count; i++)
			{
			    if (Order.Lines[i].LineId == line.LineId) 
				{
			        Order.Lines[i] = line;
			        break;
			    }
			}

			// Replace line in lines
			for (int i = 0; i < Lines.Count; i++)
			{
			    if (Lines[i].LineId == line.LineId) 
				{
			        // Assigning by index raises a replace notification, so the bound row redraws
			        // with the credited line.
			        Lines[i] = line;
			        break;
			    }
			}

			await _dbStorageService.Update(Order);
			ToastService.DisplayMessage("Credit Saved", ToastDuration.Short);
				

		}

		/// <summary>
		/// Flips the products list and sets the arrow and caption to match the new state.
		/// </summary>
		[RelayCommand]
		public void ShowHideProducts()
		{
			ProductsVisible = !ProductsVisible;

			if (ProductsVisible)
			{
				ShowHideProductsImage = "angle_small_up.svg";
				ShowHideProductsCaption = "Hide Products";
			}
			else
			{
				ShowHideProductsCaption = "Show Products";
				ShowHideProductsImage = "angle_small_down.svg"; 
			}
		}

	}


}
