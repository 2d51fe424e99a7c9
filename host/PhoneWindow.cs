using Microsoft.Maui.Hosting;

namespace Evvilio.Host;

// The phone's window: the app that MauiProgram builds, started as a platform starts it, and the page
// lifecycle a platform drives (Shell's current content created, Appearing / Disappearing as pages come and go).
public static partial class PhonePlatform
{
    static Page shownPage;
    static IShellContentController failed; // a page that threw when created is not tried again

    public static Window Window { get; private set; }

    // Builds the App from the MauiApp's services, lets `configure` adjust it (resources), opens its window.
    public static Window Start(MauiApp mauiApp, Action<Application> configure = null)
    {
        Closed = false;
        Window = Run(() =>
        {
            var context = new MauiContext(mauiApp.Services);
            var app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
            app.Handler = new Handler(context);
            configure?.Invoke(app);
            // An Android phone's compiled XAML keeps of each OnPlatform resource (the font names) Android's value.
            foreach (var (key, value) in app.Resources.ToList())
                if (value is OnPlatform<string> font)
                    app.Resources[key] = font.Platforms.First(on => on.Platform.Contains("Android")).Value.ToString();
            var window = (Window)((IApplication)app).CreateWindow(new ActivationState(context));
            window.Handler = new Handler(context);
            ((IWindow)window).Created();
            ((IWindow)window).Activated();
            return Task.FromResult(window);
        });
        AfterWork = Present;
        Run(() => { Present(); return Task.CompletedTask; });
        return Window;
    }

    // The page the user sees under any popup: the shell's current page (its content created on demand) or
    // the top of the window page's navigation stack.
    public static Page CurrentPage
    {
        get
        {
            if (Window?.Page is Shell shell)
            {
                if (shell.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content && content.Page == null && content != failed)
                {
                    failed = content;
                    content.GetOrCreateContent();
                    failed = null;
                }
                return shell.CurrentPage;
            }
            var stack = Window?.Page?.Navigation.NavigationStack;
            return stack?.Count > 0 ? stack[^1] : Window?.Page;
        }
    }

    // The current page gets Appearing, the one it replaces Disappearing (Mopups sends them to popups).
    static void Present()
    {
        var page = CurrentPage;
        if (page != shownPage)
        {
            var old = shownPage;
            shownPage = page;
            old?.SendDisappearing();
            page?.SendAppearing();
        }
    }

    // The popups over the page (Mopups' stack), the last one on top.
    public static IReadOnlyList<Page> Popups => Mopups.Services.MopupService.Instance.PopupStack;

    // Set when the app quits (Application.Quit, as ICloseApplication does).
    public static bool Closed { get; internal set; }

    sealed class Handler(IMauiContext context) : IElementHandler
    {
        public object PlatformView => null;
        public IElement VirtualView { get; private set; }
        public IMauiContext MauiContext => context;
        public void SetMauiContext(IMauiContext mauiContext) { }
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void Invoke(string command, object args = null) => Closed |= command == "Terminate";
        public void DisconnectHandler() => VirtualView = null;
    }
}
