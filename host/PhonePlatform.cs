using System.Reflection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Evvilio.Host;

// What a phone's platform gives the app before it starts: the main thread (its dispatcher, its
// SynchronizationContext and MainThread's hook, one loop for posted work and timers), the Essentials
// services that throw or answer nothing on plain net10.0 (display, device, secure storage), the push service and the
// named font sizes that the app asks DependencyService for, and the snackbar drawn (printed). The host and the tests install it the same way.
public static partial class PhonePlatform
{
    static readonly object gate = new();
    static MainLoop loop;
    static readonly PhoneServices services = new();

    public static IDispatcher Dispatcher => loop;

    // Idempotent; a later call only moves the app-data folder.
    public static void Install(string dataFolder)
    {
        lock (gate)
        {
            services.DataFolder = Directory.CreateDirectory(dataFolder).FullName;
            if (loop != null)
                return;
            loop = new MainLoop();
            DispatcherProvider.SetCurrent(loop);
            SetInternal(typeof(MainThread), "SetCustomImplementation",
                new Func<bool>(() => loop.IsMainThread), new Action<Action>(a => loop.Enqueue(a)));
            SetInternal(typeof(FileSystem), "SetCurrent", services);
            SetInternal(typeof(Connectivity), "SetCurrent", services);
            SetInternal(typeof(DeviceDisplay), "SetCurrent", services);
            SetInternal(typeof(DeviceInfo), "SetCurrent", services);
            SetInternal(typeof(Preferences), "SetDefault", services);
            SetInternal(typeof(SecureStorage), "SetDefault", services);
            SetInternal(typeof(AppInfo), "SetCurrent", services);
            SetInternal(typeof(TextToSpeech), "SetDefault", services);
            SetInternal(typeof(Browser), "SetDefault", services);
            SetInternal(typeof(MediaPicker), "SetDefault", services);
            DependencyService.RegisterSingleton<Evvilio.Services.IFirebaseAnalyticsService>(services);
            DependencyService.RegisterSingleton<Microsoft.Maui.Controls.Internals.IFontNamedSizeService>(services);
            CommunityToolkit.Maui.Alerts.Snackbar.Shown += (bar, _) =>
                Console.WriteLine("[snackbar] " + ((CommunityToolkit.Maui.Alerts.Snackbar)bar).Text);
        }
    }

    // Runs the job on the main thread and blocks the caller until the job's task completes.
    public static void Run(Func<Task> job) => Run(async () => { await job(); return true; });

    public static T Run<T>(Func<Task<T>> job)
    {
        if (loop == null)
            throw new InvalidOperationException("PhonePlatform.Install first");
        if (loop.IsMainThread)
            throw new InvalidOperationException("Run cannot wait on the main thread");
        var result = new TaskCompletionSource<Task<T>>();
        loop.Enqueue(() =>
        {
            try
            {
                result.SetResult(job());
            }
            catch (Exception e)
            {
                result.SetResult(Task.FromException<T>(e));
            }
        });
        return result.Task.Result.GetAwaiter().GetResult();
    }

    // Lets the main thread run until posted work has stopped coming (timers go on), at most `max`.
    public static void Settle(TimeSpan max) => loop.WaitQuiet(TimeSpan.FromMilliseconds(150), max);

    // The host's hook after each piece of main-thread work.
    internal static Action AfterWork { set => loop.AfterWork = value; }

    static void SetInternal(Type type, string method, params object[] args) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, args);
}
