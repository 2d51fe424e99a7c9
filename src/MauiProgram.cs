namespace Evvilio;

// The start that a phone's platform calls: the app, and the one service of the app that the code asks
// DependencyService for (the code resolves nothing through the MauiApp's services).
public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();
        DependencyService.Register<Evvilio.Services.ICloseApplication>();
        return builder.Build();
    }
}
