using Plugin.InAppBilling;

namespace Evvilio.Services;

/// <summary>The Paddock pass: online is true once a purchase of it is found (or the account is subscribed).</summary>
public static class PurchaseService
{
    public static bool online { get; set; }

    /// <summary>Asks the store for the user's purchases; a purchased product of productIds sets online.</summary>
    public static async Task WasItemPurchased(string[] productIds, ItemType type)
    {
        var billing = CrossInAppBilling.Current;
        try
        {
            if (!await billing.ConnectAsync())
                return;
            var purchases = await billing.GetPurchasesAsync(type);
            if (purchases.Any(p => productIds.Contains(p.ProductId) && p.State == PurchaseState.Purchased))
                online = true;
        }
        finally
        {
            await billing.DisconnectAsync();
        }
    }

    /// <summary>Buys productId; true (and online) only when the store returns it purchased.</summary>
    public static async Task<bool> PurchaseItem(string productId, ItemType type)
    {
        var billing = CrossInAppBilling.Current;
        try
        {
            if (!await billing.ConnectAsync())
                return false;
            var purchase = await billing.PurchaseAsync(productId, type);
            if (purchase == null || purchase.State != PurchaseState.Purchased)
                return false;
            online = true;
            return true;
        }
        finally
        {
            await billing.DisconnectAsync();
        }
    }
}
