// Stands in for Mopups (NuGet "Mopups"): MopupService.Instance, the popup stack drawn over the current page.
// PushAsync puts a popup on top and sends it Appearing; PopAsync takes the top one off (RemovePageAsync the given one)
// and sends it Disappearing.
// Nothing is drawn or animated here: PopupStack is what a screen would show, the last one on top.
using Mopups.Interfaces;
using Mopups.Pages;

namespace Mopups.Services
{
    public static class MopupService
    {
        public static IPopupNavigation Instance { get; } = new PopupNavigation();

        private sealed class PopupNavigation : IPopupNavigation
        {
            private readonly List<PopupPage> stack = new List<PopupPage>();

            public IReadOnlyList<PopupPage> PopupStack => stack.AsReadOnly();

            public async Task PushAsync(PopupPage page, bool animate = true)
            {
                await page.Dispatcher.DispatchAsync(() =>
                {
                    if (stack.Contains(page))
                    {
                        throw new InvalidOperationException("The popup is already shown.");
                    }

                    // Shown over the window's page: resources, Window and Appearing come from there.
                    page.Parent = Application.Current?.Windows.FirstOrDefault()?.Page;
                    stack.Add(page);
                    page.SendAppearing();
                });
            }

            public async Task PopAsync(bool animate = true)
            {
                var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.GetForCurrentThread();
                await dispatcher.DispatchAsync(() =>
                {
                    var page = stack.LastOrDefault() ?? throw new InvalidOperationException("No popup to close.");
                    stack.Remove(page);
                    page.SendDisappearing();
                    page.Parent = null;
                });
            }

            public async Task RemovePageAsync(PopupPage page, bool animate = true)
            {
                await page.Dispatcher.DispatchAsync(() =>
                {
                    if (!stack.Remove(page))
                    {
                        throw new InvalidOperationException("The popup is not shown.");
                    }

                    page.SendDisappearing();
                    page.Parent = null;
                });
            }

            public async Task PopAllAsync(bool animate = true)
            {
                while (stack.Count > 0)
                {
                    await PopAsync(animate);
                }
            }
        }
    }
}

namespace Mopups.Interfaces
{
    public interface IPopupNavigation
    {
        IReadOnlyList<PopupPage> PopupStack { get; }

        Task PushAsync(PopupPage page, bool animate = true);

        Task PopAsync(bool animate = true);

        Task RemovePageAsync(PopupPage page, bool animate = true);

        Task PopAllAsync(bool animate = true);
    }
}
