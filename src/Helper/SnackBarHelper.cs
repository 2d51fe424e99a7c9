/*
 * Shows a snackbar with white text for the given number of seconds and an OK button. The
 * background is red for errors and green otherwise.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using System;
using System.Threading.Tasks;

namespace Evvilio.Helper;

public class SnackBarHelper
{
    public static async Task Show(ContentPage context, string message, int seconds = 5, bool error = false)
    {
        // Any exception from building or showing the snackbar is caught and dropped, so callers
        // never see a failure.
        try
        {
            var snackbarOptions = new SnackbarOptions
            {
                BackgroundColor = error ? Color.FromRgb(192, 57, 43) :  Color.FromRgb(22, 160, 133),
                TextColor = Colors.White
            };

            await Snackbar.Make(message,
                                visualOptions: snackbarOptions,
                                duration: TimeSpan.FromSeconds(seconds),
                                action: async () => await DoNothing(),
                                actionButtonText: "OK")
                  .Show();
        }
        catch (Exception ex)
        {
        }
    }

    /// <summary>
    /// Gives the OK button an action that does no work.
    /// </summary>
    private static async Task DoNothing()
    {
    }
}
