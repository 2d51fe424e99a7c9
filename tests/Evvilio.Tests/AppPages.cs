using Evvilio.Host;
using System.Windows.Input;
using Mopups.Services;

namespace Evvilio.Tests;

/// <summary>
/// Pages of the app opened in tests as the app opens them: on the phone's main thread, inside a
/// navigation stack, with the styles and font keys that App.xaml gives the pages.
/// </summary>
public static class AppPages
{
    /// <summary>A new data folder (returned), App's style dictionaries for the phone's display and App.xaml's font keys
    /// (App itself is not built: its constructor starts the whole app).</summary>
    public static string Install(string name)
    {
        string folder = Path.Combine(Path.GetTempPath(), name + Guid.NewGuid().ToString("N"));
        PhonePlatform.Install(folder);
        PhonePlatform.Run(() =>
        {
            Application.Current ??= new Application();
            var resources = Application.Current.Resources;
            if (!resources.ContainsKey("BoldFont"))
            {
                resources.MergedDictionaries.Add(GeneralDevicesStyle.SharedInstance);
                resources.MergedDictionaries.Add(GeneralDevicesButtonStyle.SharedInstance);
                foreach (var font in new[] { "BoldFont", "BoldItalicFont", "ExtraBoldFont", "ExtraBoldItalicFont", "SemiBoldFont", "SemiBoldItalicFont", "NormalFont", "ItalicFont", "LightFont" })
                    resources[font] = font;
            }
            return MopupService.Instance.PopAllAsync();
        });
        return folder;
    }

    /// <summary>Builds the page on the main thread and pushes it on a navigation stack.</summary>
    public static T Open<T>(Func<T> create) where T : Page => PhonePlatform.Run(async () =>
    {
        var page = create();
        await new NavigationPage(new ContentPage()).Navigation.PushAsync(page);
        return page;
    });

    /// <summary>On the main thread: waits (up to 5 s) for what a tap or a command sets off.</summary>
    public static async Task Until(Func<bool> done)
    {
        for (int i = 0; i < 250 && !done(); i++)
            await Task.Delay(20);
    }

    /// <summary>Runs a command of the page's view model on the main thread.</summary>
    public static void Execute(ICommand command, object parameter = null)
        => PhonePlatform.Run(() => { command.Execute(parameter); return Task.CompletedTask; });

    /// <summary>The message of the dialog on top, or null when no popup is shown.</summary>
    public static string Dialog() => PhonePlatform.Run(() => Task.FromResult(
        (MopupService.Instance.PopupStack.LastOrDefault() as Evvilio.Views.CustomDialogPage)?.FindByName<Label>("lblMessage").Text));

    public static void CloseDialogs() => PhonePlatform.Run(() => MopupService.Instance.PopAllAsync());
}
