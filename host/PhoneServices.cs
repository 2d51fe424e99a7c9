/*
 * One instance stands behind every Essentials interface and both app services, so each
 * registration in PhonePlatform gets the same object. Its state has three parts. DataFolder is set
 * by Install before the app runs, and every file path here builds on it. The preferences
 * dictionary is kept in memory only. The secure-storage JSON file persists on disk. The
 * preferences dictionary also serves as the lock for that file, so each read-modify-write of
 * secure storage finishes before the next one starts.
 */
using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Evvilio.Host;

// What the phone's platform gives the Essentials calls of the app: the app-data folder, the network, the display
// (a phone held landscape), the device (this machine's OS version), the preferences and app version (under
// VersionTracking), the secure storage (the phone's keystore: a file of the data folder here, kept across starts),
// speech, the browser, the camera and gallery, the push topics and the named font sizes (FontSize="Small" ...).
// Speech, the browser and the topics are printed where a phone would speak, open or subscribe; the camera and the
// gallery give a plain grey picture.
sealed class PhoneServices : IFileSystem, IConnectivity, IPreferences, ISecureStorage, IAppInfo, ITextToSpeech, IBrowser, IDeviceDisplay, IDeviceInfo,
    IMediaPicker, Evvilio.Services.IFirebaseAnalyticsService, Microsoft.Maui.Controls.Internals.IFontNamedSizeService
{
    /// <summary>
    /// Keys are sharedName, a slash and key; a null sharedName gives "/key".
    /// </summary>
    readonly Dictionary<string, object> preferences = new();

    public string DataFolder { get; set; }

    public string AppDataDirectory => DataFolder;
    /// <summary>
    /// Creates the folder on each access; a folder that already exists is no error.
    /// </summary>
    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(DataFolder, "cache")).FullName;
    /// <summary>
    /// Package files come from the host's own output folder; a missing file throws from
    /// File.OpenRead.
    /// </summary>
    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));

    public NetworkAccess NetworkAccess => NetworkAccess.Internet;
    public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.WiFi];
    /// <summary>
    /// The accessors are empty, so handlers are never kept and no change is ever raised.
    /// </summary>
    public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged { add { } remove { } }

    public bool ContainsKey(string key, string sharedName) { lock (preferences) return preferences.ContainsKey(sharedName + "/" + key); }
    public void Remove(string key, string sharedName) { lock (preferences) preferences.Remove(sharedName + "/" + key); }
    public void Clear(string sharedName)
    {
        // The keys are copied first because removing while enumerating the dictionary would throw.
        // The trailing slash keeps Clear("a") away from keys under "ab/".
        lock (preferences)
            foreach (var key in preferences.Keys.Where(k => k.StartsWith(sharedName + "/")).ToList())
                preferences.Remove(key);
    }
    public void Set<T>(string key, T value, string sharedName) { lock (preferences) preferences[sharedName + "/" + key] = value; }
    public T Get<T>(string key, T defaultValue, string sharedName)
    {
        // A stored value of another type reads as the default: Set an int, then Get<long>, and the
        // result is defaultValue.
        lock (preferences)
            return preferences.TryGetValue(sharedName + "/" + key, out var value) && value is T t ? t : defaultValue;
    }

    string SecureFile => Path.Combine(DataFolder, "securestorage.json");
    /// <summary>
    /// A missing file reads as an empty dictionary; the whole file is read and rewritten on each
    /// call.
    /// </summary>
    Dictionary<string, string> ReadSecure() => File.Exists(SecureFile)
        ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SecureFile)) : new();
    void WriteSecure(Dictionary<string, string> values) => File.WriteAllText(SecureFile, System.Text.Json.JsonSerializer.Serialize(values));
    /// <summary>
    /// A missing key gives null.
    /// </summary>
    public Task<string> GetAsync(string key) { lock (preferences) return Task.FromResult(ReadSecure().GetValueOrDefault(key)); }
    public Task SetAsync(string key, string value)
    {
        lock (preferences)
        {
            var values = ReadSecure();
            values[key] = value;
            WriteSecure(values);
        }
        return Task.CompletedTask;
    }
    public bool Remove(string key)
    {
        lock (preferences)
        {
            var values = ReadSecure();
            bool removed = values.Remove(key);
            // Writes back even when nothing was removed.
            WriteSecure(values);
            return removed;
        }
    }
    /// <summary>
    /// File.Delete does not throw when the file is already gone.
    /// </summary>
    public void RemoveAll() { lock (preferences) File.Delete(SecureFile); }

    public string PackageName => "com.evvilio.app";
    public string Name => "Evvilio";
    public Version Version => Assembly.Load("Evvilio").GetName().Version;
    public string VersionString => Version.ToString(3);
    public string BuildString => Version.Revision.ToString();
    public void ShowSettingsUI() { }
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Packaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

    /// <summary>
    /// Implemented explicitly, because IAppInfo also declares Name, VersionString and Version.
    /// </summary>
    string IDeviceInfo.Model => "host";
    string IDeviceInfo.Manufacturer => "";
    string IDeviceInfo.Name => Environment.MachineName;
    string IDeviceInfo.VersionString => Environment.OSVersion.Version.ToString();
    Version IDeviceInfo.Version => Environment.OSVersion.Version;
    DevicePlatform IDeviceInfo.Platform => DevicePlatform.Unknown;
    DeviceIdiom IDeviceInfo.Idiom => DeviceIdiom.Phone;
    DeviceType IDeviceInfo.DeviceType => DeviceType.Physical;

    public bool KeepScreenOn { get; set; }
    /// <summary>
    /// At density 2.625, the 1080 by 2400 pixels come to about 411 by 914 device-independent units.
    /// </summary>
    public DisplayInfo MainDisplayInfo => new(1080, 2400, 2.625, DisplayOrientation.Landscape, DisplayRotation.Rotation0);
    public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged { add { } remove { } }

    /// <summary>
    /// These are text-to-speech's locales; Locale has no public constructor, so NewLocale builds
    /// them.
    /// </summary>
    public Task<IEnumerable<Locale>> GetLocalesAsync() =>
        Task.FromResult<IEnumerable<Locale>>([NewLocale("en", "US", "English"), NewLocale("es", "ES", "Español")]);

    public Task SpeakAsync(string text, SpeechOptions options = null, CancellationToken cancelToken = default)
    {
        Console.WriteLine("[speech] " + text);
        return Task.CompletedTask;
    }

    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
    {
        Console.WriteLine("[browser] " + uri);
        return Task.FromResult(true);
    }

    public bool IsCaptureSupported => true;
    public Task<FileResult> PickPhotoAsync(MediaPickerOptions options = null) => Task.FromResult(Photo("gallery"));
    public Task<FileResult> CapturePhotoAsync(MediaPickerOptions options = null) => Task.FromResult(Photo("camera"));
    public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions options = null) => Task.FromResult(new List<FileResult> { Photo("gallery") });
    /// <summary>
    /// There is no video source: single picks give null, and multiple picks give an empty list.
    /// </summary>
    public Task<FileResult> PickVideoAsync(MediaPickerOptions options = null) => Task.FromResult<FileResult>(null);
    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions options = null) => Task.FromResult(new List<FileResult>());
    public Task<FileResult> CaptureVideoAsync(MediaPickerOptions options = null) => Task.FromResult<FileResult>(null);

    FileResult Photo(string from)
    {
        // Each source writes one fixed file in the cache folder, so a new photo overwrites the
        // last one from the same source.
        string path = Path.Combine(CacheDirectory, from + ".png");
        using (var bitmap = new SkiaSharp.SKBitmap(64, 64))
        using (var file = File.Create(path))
        {
            bitmap.Erase(SkiaSharp.SKColors.Gray);
            bitmap.Encode(file, SkiaSharp.SKEncodedImageFormat.Png, 100);
        }
        Console.WriteLine("[" + from + "] a photo");
        return new FileResult(path);
    }

    public void SubscribeFCMToDiscount() => Console.WriteLine("[push] subscribed to the discount topic");
    public void UnSubscribeFCMToDiscount() => Console.WriteLine("[push] unsubscribed from the discount topic");

    /// <summary>
    /// Default, Small and any size not listed fall through to 14.
    /// </summary>
    public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
    {
        NamedSize.Micro => 10,
        NamedSize.Medium => 17,
        NamedSize.Large => 22,
        NamedSize.Header => 96,
        NamedSize.Title => 24,
        NamedSize.Subtitle => 16,
        NamedSize.Caption => 12,
        _ => 14,
    };

    /// <summary>
    /// Calls Locale's non-public constructor with the language, the country, the name and an id
    /// joined by a hyphen, such as "en-US".
    /// </summary>
    static Locale NewLocale(string language, string country, string name) =>
        (Locale)Activator.CreateInstance(typeof(Locale), BindingFlags.Instance | BindingFlags.NonPublic, null,
            [language, country, name, language + "-" + country], null);
}
