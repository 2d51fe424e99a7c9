using SQLite;

namespace Evvilio.Models.Database;

/// <summary>A hand controller paired with the control unit.</summary>
public class MandoDB
{
    [PrimaryKey, AutoIncrement]
    public long ID { get; set; }
    public string GUID { get; set; }
    public string Color { get; set; }
    public int Number { get; set; }
}

public class MandoController : BaseController
{
    /// <summary>The controller with this id, or null when it is unknown.</summary>
    public async Task<MandoDB> GetByGUID(string controllerId)
        => await (await Table<MandoDB>().ConfigureAwait(false)).Where(d => d.GUID == controllerId).FirstOrDefaultAsync().ConfigureAwait(false);

    public Task<List<MandoDB>> GetList() => All<MandoDB>();
    public Task<int> Insert(MandoDB item) => Add(item, item.ID != 0);
    public Task<int> Delete(MandoDB item) => Remove(item);
    public Task<int> DeleteAll() => Clear<MandoDB>();
}
