// Stands in for CommunityToolkit.Maui (Alerts): Snackbar.Make(...).Show(), the bar with a message shown at the bottom of the screen.
// There is no screen here: Show raises Snackbar.Shown with the snackbar, so that the host prints its text.
using CommunityToolkit.Maui.Core;

namespace CommunityToolkit.Maui.Alerts
{
    public class Snackbar : ISnackbar
    {
        /// <summary>Raised by Show, with the snackbar as sender, where a phone draws the bar.</summary>
        public static event EventHandler Shown;

        public string Text { get; init; }

        public string ActionButtonText { get; init; }

        public TimeSpan Duration { get; init; }

        public SnackbarOptions VisualOptions { get; init; }

        public static ISnackbar Make(string message, Action action = null, string actionButtonText = "OK", TimeSpan? duration = null,
            SnackbarOptions visualOptions = null, IView anchor = null)
        {
            return new Snackbar
            {
                Text = message,
                ActionButtonText = actionButtonText,
                Duration = duration ?? TimeSpan.FromSeconds(3),
                VisualOptions = visualOptions ?? new SnackbarOptions()
            };
        }

        public Task Show(CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            Shown?.Invoke(this, EventArgs.Empty);
            return Task.CompletedTask;
        }
    }
}

namespace CommunityToolkit.Maui.Core
{
    public interface ISnackbar
    {
        string Text { get; }

        Task Show(CancellationToken token = default);
    }

    public class SnackbarOptions
    {
        public Color BackgroundColor { get; set; } = Colors.LightGray;

        public Color TextColor { get; set; } = Colors.Black;
    }
}
