using SQLite;

namespace Evvilio.Models.Database;

/// <summary>A product bought in the store.</summary>
public class StoreDB
{
    [PrimaryKey]
    public string ProductId { get; set; }
}

public class StoreController : BaseController
{
    /// <summary>The bought product, or null when it has not been bought.</summary>
    public Task<StoreDB> Get(string productId) => Find<StoreDB>(productId);
}
