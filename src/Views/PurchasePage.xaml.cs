/*
 * Lists the two subscription products from the store and buys one on tap. OnAppearing connects to
 * billing, reloads the products and disconnects again. Buy goes through PurchaseService; on
 * success it notifies listeners and leaves the page, and on failure it shows an error.
 */
using System.Collections.ObjectModel;
using Evvilio.Helper;
using Evvilio.Services;
using Mopups.Services;
using Plugin.InAppBilling;

namespace Evvilio.Views;

/// <summary>
/// The Paddock pass in the store: its subscriptions, each bought with one tap. A purchase sets the pass
/// (PurchaseService.online) and sends PURCHASE_PADDOCK; a refused one shows an error.
/// </summary>
public partial class PurchasePage : ContentPage
{
    public ObservableCollection<InAppBillingProduct> Products { get; } = new ObservableCollection<InAppBillingProduct>();
    public Command<string> BuyCommand { get; }

    public PurchasePage()
    {
        InitializeComponent();
        BuyCommand = new Command<string>(async (string productId) => await Buy(productId));
        // The page is its own binding context, so the XAML binds Products and BuyCommand directly.
        BindingContext = this;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        var billing = CrossInAppBilling.Current;
        try
        {
            // Cleared on each appearance, so returning to the page does not duplicate products.
            Products.Clear();
            // When the connection fails, the list stays empty.
            if (await billing.ConnectAsync())
                foreach (var product in await billing.GetProductInfoAsync(ItemType.Subscription, "paddockpass", "paddockpassyear"))
                    Products.Add(product);
        }
        catch (Exception ex)
        {
        }
        finally
        {
            // Runs in finally, so billing is disconnected after a failed connect or lookup as
            // well.
            await billing.DisconnectAsync();
        }
    }

    private async Task Buy(string productId)
    {
        if (await PurchaseService.PurchaseItem(productId, ItemType.Subscription))
        {
            // The message goes out before the page is popped.
            MessagingCenter.Send<PurchasePage>(this, "PURCHASE_PADDOCK");
            await Navigation.PopAsync();
        }
        else
        {
            await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("PurchasePage_28")));
        }
    }
}
