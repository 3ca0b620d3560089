// The phone stand-in (the host) for DrariTro: the phone's Essentials (preferences, secure storage,
// file system, network state, device and app info, GPS, camera, dialer, maps, main thread), put in
// through the internal SetDefault/SetCurrent hooks Microsoft.Maui.Essentials has for each platform.
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;
using SkiaSharp;

namespace DeviceStandIn;

static class Essentials
{
    const BindingFlags Hidden = BindingFlags.Static | BindingFlags.NonPublic;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Install(Phone phone, UiLoop loop)
    {
        var data = phone.DataFolder;
        Set(typeof(Preferences), new Prefs(Path.Combine(data, "preferences.json")));
        Set(typeof(SecureStorage), new Secure(Path.Combine(data, "secure-storage.json")));
        Set(typeof(FileSystem), new Files(data));
        Set(typeof(Connectivity), phone.Net);
        Set(typeof(DeviceInfo), new Device());
        Set(typeof(AppInfo), new App(phone));
        Set(typeof(Geolocation), phone.Geo);
        Set(typeof(MediaPicker), new Camera(phone));
        Set(typeof(PhoneDialer), new Dialer(phone));
        Set(typeof(Map), new Maps(phone));
        typeof(MainThread).GetMethod("SetCustomImplementation", Hidden)!
            .Invoke(null, [() => loop.OnThread, (Action<Action>)(a => loop.Post(_ => a(), null))]);
    }

    static void Set(Type type, object impl) =>
        (type.GetMethod("SetDefault", Hidden) ?? type.GetMethod("SetCurrent", Hidden))!.Invoke(null, [impl]);

    /// <summary>Strings in a JSON file in the data folder, replaced whole on every change, as flash
    /// storage does, so a phone started on the same folder never reads half a file.</summary>
    class Store(string path)
    {
        protected readonly Dictionary<string, string> Values =
            File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path))! : new();
        protected T Change<T>(Func<T> change)
        {
            lock (Values)
            {
                var r = change();
                var written = path + "." + Guid.NewGuid().ToString("N");
                File.WriteAllText(written, JsonSerializer.Serialize(Values));
                File.Move(written, path, true);
                return r;
            }
        }
        protected string? Read(string key) { lock (Values) return Values.GetValueOrDefault(key); }
    }

    sealed class Prefs(string path) : Store(path), IPreferences
    {
        static string K(string key, string? shared) => shared + "/" + key;
        public bool ContainsKey(string key, string? sharedName = null) => Read(K(key, sharedName)) != null;
        public void Remove(string key, string? sharedName = null) => Change(() => Values.Remove(K(key, sharedName)));
        public void Clear(string? sharedName = null) => Change(() =>
        {
            foreach (var k in Values.Keys.Where(k => k.StartsWith(sharedName + "/")).ToList()) Values.Remove(k);
            return 0;
        });
        /// <summary>
        /// Any T is stored here as its invariant string, and Get converts back through
        /// Convert.ChangeType, whereas MAUI's Preferences throws NotSupportedException for types
        /// outside its supported set.
        /// </summary>
        public void Set<T>(string key, T value, string? sharedName = null) => Change(() => value is null ? Values.Remove(K(key, sharedName))
            : (Values[K(key, sharedName)] = value switch { DateTime d => d.ToBinary().ToString(Inv), IFormattable f => f.ToString(null, Inv), _ => value.ToString()! }) != null);
        public T Get<T>(string key, T defaultValue, string? sharedName = null)
        {
            if (Read(K(key, sharedName)) is not { } s) return defaultValue;
            var t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)(t == typeof(DateTime) ? DateTime.FromBinary(long.Parse(s, Inv))
                : t == typeof(DateTimeOffset) ? DateTimeOffset.Parse(s, Inv) : Convert.ChangeType(s, t, Inv));
        }
    }

    /// <summary>
    /// Values are written as plain JSON text, unlike platform secure storage, which encrypts them.
    /// </summary>
    sealed class Secure(string path) : Store(path), ISecureStorage
    {
        public Task<string?> GetAsync(string key) => Task.FromResult(Read(key));
        public Task SetAsync(string key, string value)
        {
            ArgumentNullException.ThrowIfNull(value);
            Change(() => Values[key] = value);
            return Task.CompletedTask;
        }
        public bool Remove(string key) => Change(() => Values.Remove(key));
        public void RemoveAll() => Change(() => { Values.Clear(); return 0; });
    }

    sealed class Files(string data) : IFileSystem
    {
        public string CacheDirectory { get; } = Directory.CreateDirectory(Path.Combine(data, "cache")).FullName;
        public string AppDataDirectory { get; } = Directory.CreateDirectory(Path.Combine(data, "appdata")).FullName;
        static string? Find(string name) => new[] { name, Path.Combine("Resources", "Raw", name) }
            .Select(n => Path.Combine(AppContext.BaseDirectory, n)).FirstOrDefault(File.Exists);
        public Task<Stream> OpenAppPackageFileAsync(string filename) =>
            Task.FromResult<Stream>(File.OpenRead(Find(filename) ?? throw new FileNotFoundException(filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(Find(filename) != null);
    }

    /// <summary>
    /// Every value is fixed, so any host reports itself as a virtual Android 14.0 phone, unlike
    /// DeviceInfo on a device.
    /// </summary>
    sealed class Device : IDeviceInfo
    {
        public string Model => "Stand-in phone";
        public string Manufacturer => "DrariTro";
        public string Name => "Device stand-in";
        public string VersionString => "14.0";
        public Version Version => new(14, 0);
        public DevicePlatform Platform => DevicePlatform.Android;
        public DeviceIdiom Idiom => DeviceIdiom.Phone;
        public DeviceType DeviceType => DeviceType.Virtual;
    }

    sealed class App(Phone phone) : IAppInfo
    {
        static readonly Assembly Asm = typeof(DrariTro.MauiProgram).Assembly;
        public string PackageName => "com.draritro." + Name.ToLowerInvariant();
        public string Name => Asm.GetName().Name!;
        public string VersionString =>
            Asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? Version.ToString();
        public Version Version => Asm.GetName().Version ?? new(1, 0);
        public string BuildString => Version.Build.ToString(Inv);
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
        /// <summary>
        /// No settings page opens here. The call is only counted in phone.SettingsOpened and
        /// reported, whereas MAUI opens the app's settings.
        /// </summary>
        public void ShowSettingsUI() { Interlocked.Increment(ref phone.SettingsOpened); phone.Say("Settings UI opened"); }
    }

    sealed class Camera(Phone phone) : IMediaPicker
    {
        public bool IsCaptureSupported => true;
        /// <summary>
        /// The options are ignored and no camera screen appears, so the result is never null,
        /// unlike a device, where cancelling gives null.
        /// </summary>
        public async Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null)
        {
            var file = Path.Combine(FileSystem.CacheDirectory, $"IMG_{DateTime.Now:yyyyMMdd_HHmmss_fff}.jpg");
            if (phone.CameraPicture is { } pic) File.Copy(pic, file, true);
            else await File.WriteAllBytesAsync(file, Picture());
            phone.Say("Camera: took " + Path.GetFileName(file));
            return (FileResult)Activator.CreateInstance(PhotoFile, file, "image/jpeg")!;
        }
        static byte[] Picture()
        {
            using var bmp = new SKBitmap(640, 480);
            using (var c = new SKCanvas(bmp))
            using (var p = new SKPaint { Color = SKColors.Orange, IsAntialias = true })
            {
                c.Clear(new SKColor(40, 90, 160));
                c.DrawRect(160, 140, 320, 200, p);
                p.Color = SKColors.White;
                c.DrawCircle(320, 240, 40 + DateTime.Now.Second, p);
            }
            return SKImage.FromBitmap(bmp).Encode(SKEncodedImageFormat.Jpeg, 85).ToArray();
        }

        /// <summary>A FileResult whose OpenReadAsync opens the file. Each platform overrides the
        /// internal FileBase.PlatformOpenReadAsync (on plain net10.0 it throws); so does this type,
        /// made at run time.</summary>
        static readonly Type PhotoFile = MakePhotoFile();
        public static Task<Stream> OpenRead(FileBase f) => Task.FromResult<Stream>(File.OpenRead(f.FullPath));
        static Type MakePhotoFile()
        {
            var asm = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("PhoneFiles"), AssemblyBuilderAccess.Run);
            foreach (var name in new[] { "Microsoft.Maui.Essentials", typeof(Camera).Assembly.GetName().Name! })
                asm.SetCustomAttribute(new CustomAttributeBuilder(typeof(IgnoresAccessChecksToAttribute).GetConstructor([typeof(string)])!, [name]));
            var type = asm.DefineDynamicModule("PhoneFiles").DefineType("PhotoFile", TypeAttributes.Public, typeof(FileResult));
            var il = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, [typeof(string), typeof(string)]).GetILGenerator();
            il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_1); il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Call, typeof(FileResult).GetConstructor([typeof(string), typeof(string)])!); il.Emit(OpCodes.Ret);
            var open = type.DefineMethod("PlatformOpenReadAsync", MethodAttributes.Assembly | MethodAttributes.Virtual | MethodAttributes.HideBySig, typeof(Task<Stream>), Type.EmptyTypes);
            il = open.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Call, typeof(Camera).GetMethod(nameof(OpenRead))!); il.Emit(OpCodes.Ret);
            type.DefineMethodOverride(open, typeof(FileBase).GetMethod("PlatformOpenReadAsync", BindingFlags.Instance | BindingFlags.NonPublic)!);
            return type.CreateType();
        }
        /// <summary>
        /// Gallery picking and video capture throw NotSupportedException here, where the platform
        /// opens a picker or camera.
        /// </summary>
        public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => throw new NotSupportedException();
        public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) => throw new NotSupportedException();
        public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => throw new NotSupportedException();
        public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => throw new NotSupportedException();
        public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => throw new NotSupportedException();
    }

    sealed class Dialer(Phone phone) : IPhoneDialer
    {
        public bool IsSupported => true;
        /// <summary>
        /// The number is only recorded in phone.Dialed and reported, and no dialer app opens.
        /// </summary>
        public void Open(string number)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(number);
            lock (phone.Dialed) phone.Dialed.Add(number);
            phone.Say("Dialer: " + number);
        }
    }

    sealed class Maps(Phone phone) : IMap
    {
        /// <summary>
        /// Every request returns true and only records the place in phone.MapsOpened, and no map
        /// app is launched.
        /// </summary>
        Task<bool> Open(MapLaunchOptions o, string where)
        {
            where = string.IsNullOrEmpty(o?.Name) ? where : $"{o.Name} ({where})";
            if (o is { NavigationMode: not NavigationMode.None }) where += $", {o.NavigationMode} directions";
            lock (phone.MapsOpened) phone.MapsOpened.Add(where);
            phone.Say("Maps: " + where);
            return Task.FromResult(true);
        }
        static string At(double lat, double lon) => string.Create(Inv, $"{lat},{lon}");
        static string At(Placemark p) => string.Join(", ", new[] { p.Thoroughfare, p.Locality, p.AdminArea, p.PostalCode, p.CountryName }
            .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct());
        public Task OpenAsync(double latitude, double longitude, MapLaunchOptions options) => Open(options, At(latitude, longitude));
        public Task OpenAsync(Placemark placemark, MapLaunchOptions options) => Open(options, At(placemark));
        public Task<bool> TryOpenAsync(double latitude, double longitude, MapLaunchOptions options) => Open(options, At(latitude, longitude));
        public Task<bool> TryOpenAsync(Placemark placemark, MapLaunchOptions options) => Open(options, At(placemark));
    }
}

/// <summary>Network state: Internet over WiFi when on, None when off.</summary>
sealed class NetState : IConnectivity
{
    bool on = true;
    public bool On
    {
        get => on;
        set { if (on != value) { on = value; ConnectivityChanged?.Invoke(this, new(NetworkAccess, ConnectionProfiles)); } }
    }
    public IEnumerable<ConnectionProfile> ConnectionProfiles => on ? [ConnectionProfile.WiFi] : [];
    public NetworkAccess NetworkAccess => on ? NetworkAccess.Internet : NetworkAccess.None;
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged;
}

/// <summary>GPS: a position ("lat,lon"), or none (location off: GetLocationAsync throws).</summary>
sealed class Gps : IGeolocation
{
    Location? at;
    public Location? Position
    {
        // Accuracy is fixed at 5 and the timestamp is the time of reading.
        get => at == null ? null : new Location(at.Latitude, at.Longitude, DateTimeOffset.Now) { Accuracy = 5 };
        set { at = value; if (IsListeningForeground && Position is { } p) LocationChanged?.Invoke(this, new(p)); }
    }
    public static Location? Parse(string? s)
    {
        if (string.IsNullOrWhiteSpace(s) || s.Trim() == "none") return null;
        var p = s.Split(',');
        return p.Length == 2 && double.TryParse(p[0], CultureInfo.InvariantCulture, out var lat) && double.TryParse(p[1], CultureInfo.InvariantCulture, out var lon)
            ? new Location(lat, lon) : throw new FormatException($"GPS \"{s}\" is neither lat,lon nor none.");
    }
    public bool IsListeningForeground { get; private set; }
    public bool IsEnabled => at != null;
    public event EventHandler<GeolocationLocationChangedEventArgs>? LocationChanged;
    /// <summary>
    /// Handlers are discarded, so this event never fires.
    /// </summary>
    public event EventHandler<GeolocationListeningFailedEventArgs>? ListeningFailed { add { } remove { } }
    public Task<Location?> GetLastKnownLocationAsync() => Task.FromResult(Position);
    /// <summary>
    /// The request and the cancellation token are ignored, and the answer is immediate.
    /// </summary>
    public Task<Location?> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) => Position is { } p
        ? Task.FromResult<Location?>(p) : Task.FromException<Location?>(new FeatureNotEnabledException("Location is off on the phone."));
    public Task<bool> StartListeningForegroundAsync(GeolocationListeningRequest request)
    {
        IsListeningForeground = true;
        Position = at;
        return Task.FromResult(true);
    }
    public void StopListeningForeground() => IsListeningForeground = false;
}
