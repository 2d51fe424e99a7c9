using SQLite;

namespace Evvilio.Models.Database;

/// <summary>A ghost car trained on one control unit.</summary>
public class PhantomDB
{
    [PrimaryKey, AutoIncrement]
    public long ID { get; set; }
    public string Nombre { get; set; }
    public string circuitGUID { get; set; }
    /// <summary>The speed in percent, as text.</summary>
    public string speed { get; set; }
    public bool IsSecurity { get; set; }
    /// <summary>Ticks from the lap start to the lane change.</summary>
    public long ChangeLine { get; set; }
}

public class PhantomController : BaseController
{
    public Task<PhantomDB> Get(long id) => Find<PhantomDB>(id);
    public Task<List<PhantomDB>> GetList() => All<PhantomDB>();

    /// <summary>The ghosts trained on this control unit.</summary>
    public async Task<List<PhantomDB>> GetList(string circuitGuid)
        => await (await Table<PhantomDB>().ConfigureAwait(false)).Where(d => d.circuitGUID == circuitGuid).ToListAsync().ConfigureAwait(false);

    public Task<int> Insert(PhantomDB item) => Add(item, item.ID != 0);
    public Task<int> Update(PhantomDB item) => Save(item);
    public Task<int> Delete(PhantomDB item) => Remove(item);
    public Task<int> DeleteAll() => Clear<PhantomDB>();
}
