using SQLite;

namespace Evvilio.Models.Database;

/// <summary>The race settings saved for one mode key, as RaceConfig JSON.</summary>
public class RaceConfigDB
{
    [PrimaryKey, AutoIncrement]
    public long ID { get; set; }
    public int Mode { get; set; }
    public string Config { get; set; }
}

public class RaceConfigController : BaseController
{
    /// <summary>The row of this mode key, or null when the mode still has its defaults.</summary>
    public async Task<RaceConfigDB> Get(int mode)
        => await (await Table<RaceConfigDB>().ConfigureAwait(false)).Where(d => d.Mode == mode).FirstOrDefaultAsync().ConfigureAwait(false);

    public Task<int> Insert(RaceConfigDB item) => Add(item, item.ID != 0);
    public Task<int> Update(RaceConfigDB item) => Save(item);
    public Task<int> DeleteAll() => Clear<RaceConfigDB>();
}
