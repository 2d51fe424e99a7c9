// Stand-in for the Plugin.InAppBilling package (the phone's app store billing): a store that answers unpaid.
// A purchase is cancelled (null) and no purchase is found, unless a test's own call recorded one (RecordPurchase).
namespace Plugin.InAppBilling;

public enum ItemType
{
    InAppPurchase,
    Subscription
}

public enum PurchaseState
{
    Purchased,
    Canceled,
    Pending
}

public class InAppBillingPurchase
{
    public string Id { get; set; }
    public string ProductId { get; set; }
    public PurchaseState State { get; set; }
    public DateTime TransactionDateUtc { get; set; }
}

public class InAppBillingProduct
{
    public string ProductId { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string LocalizedPrice { get; set; }
}

public interface IInAppBilling
{
    Task<bool> ConnectAsync();
    Task DisconnectAsync();
    Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds);
    Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);
    Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType);
}

public static class CrossInAppBilling
{
    public static IInAppBilling Current { get; } = new InAppBillingImplementation();
}

public class InAppBillingImplementation : IInAppBilling
{
    private readonly List<(ItemType Type, InAppBillingPurchase Purchase)> purchases = new();

    /// <summary>For tests only: records a purchase as the store would after a payment.</summary>
    public void RecordPurchase(string productId, ItemType itemType)
    {
        lock (purchases)
            purchases.Add((itemType, new InAppBillingPurchase { Id = Guid.NewGuid().ToString(), ProductId = productId, State = PurchaseState.Purchased, TransactionDateUtc = DateTime.UtcNow }));
    }

    public Task<bool> ConnectAsync() => Task.FromResult(true);

    public Task DisconnectAsync() => Task.CompletedTask;

    /// <summary>The store lists each asked product with no price: nothing is for sale here.</summary>
    public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds) =>
        Task.FromResult(productIds.Select(id => new InAppBillingProduct { ProductId = id, Name = id }));

    public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
    {
        lock (purchases)
            return Task.FromResult<IEnumerable<InAppBillingPurchase>>(purchases.Where(p => p.Type == itemType).Select(p => p.Purchase).ToList());
    }

    /// <summary>No payment can be made: every purchase comes back cancelled.</summary>
    public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType)
    {
        Console.WriteLine($"[billing] purchase of {productId} cancelled: no payment here");
        return Task.FromResult<InAppBillingPurchase>(null);
    }
}
