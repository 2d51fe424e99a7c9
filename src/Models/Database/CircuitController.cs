using SQLite;

namespace Evvilio.Models.Database;

/// <summary>A track control unit found over Bluetooth.</summary>
public class CircuitDB
{
    [PrimaryKey, AutoIncrement]
    public long ID { get; set; }
    /// <summary>The Bluetooth device id, as Guid text.</summary>
    public string GUID { get; set; }
    public string Nombre { get; set; }
    public bool Connected { get; set; }
}

public class CircuitController : BaseController
{
    public async Task<CircuitDB> Get(string guid)
        => await (await Table<CircuitDB>().ConfigureAwait(false)).Where(d => d.GUID == guid).FirstOrDefaultAsync().ConfigureAwait(false);

    /// <summary>In the order they were found: the first is the one the app reconnects to.</summary>
    public async Task<List<CircuitDB>> GetList()
        => await (await Table<CircuitDB>().ConfigureAwait(false)).OrderBy(d => d.ID).ToListAsync().ConfigureAwait(false);

    public Task<int> Insert(CircuitDB item) => Add(item, item.ID != 0);
    public Task<int> Update(CircuitDB item) => Save(item);
    public Task<int> Delete(CircuitDB item) => Remove(item);
    public Task<int> DeleteAll() => Clear<CircuitDB>();
}
