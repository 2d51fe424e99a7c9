/*
 * Stores drivers and their per-race results in SQLite tables shaped by sqlite-net attributes. The
 * controllers are thin async wrappers that pass each call to the BaseController helpers, and a
 * DriverStatsDB row points at its driver only through its DriverID value.
 */
using SQLite;

namespace Evvilio.Models.Database;

public class DriverDB
{
    /// <summary>
    /// AutoIncrement lets SQLite pick the key, so a new driver can carry the default ID of 0.
    /// </summary>
    [PrimaryKey, AutoIncrement]
    public long ID { get; set; }
    public string Nombre { get; set; }
    public string Alias { get; set; }
    /// <summary>A colour name, such as "Orange".</summary>
    public string Color { get; set; }
    public int Dorsal { get; set; }
    public string AppID { get; set; }
    /// <summary>The photo in base64.</summary>
    public string Image { get; set; }
    public int Sound { get; set; }
    public int VictoryCount { get; set; }
    public bool Junior { get; set; }
    public int JuniorSpeed { get; set; }
    public bool JuniorBox { get; set; }
    public bool JuniorPenalty { get; set; }
}

/// <summary>A driver's result in one race.</summary>
public class DriverStatsDB
{
    [PrimaryKey, AutoIncrement]
    public long ID { get; set; }
    /// <summary>
    /// Holds the ID of the DriverDB row these results belong to; DriverStatsController.Get selects
    /// rows by it.
    /// </summary>
    public long DriverID { get; set; }
    public int Position { get; set; }
    public int Stops { get; set; }
    public int Laps { get; set; }
}

public class DriverController : BaseController
{
    public Task<DriverDB> Get(long id) => Find<DriverDB>(id);
    public Task<List<DriverDB>> GetList() => All<DriverDB>();
    /// <summary>
    /// The flag passed to Add is item.ID != 0: an ID already set, such as 7, passes true, and the
    /// default 0 passes false.
    /// </summary>
    public Task<int> Insert(DriverDB item) => Add(item, item.ID != 0);
    public Task<int> Update(DriverDB item) => Save(item);
    public Task<int> Delete(DriverDB item) => Remove(item);
    public Task<int> DeleteAll() => Clear<DriverDB>();
}

public class DriverStatsController : BaseController
{
    /// <summary>The driver's results in the order they were stored.</summary>
    public async Task<List<DriverStatsDB>> Get(long driverId)
        => await (await Table<DriverStatsDB>().ConfigureAwait(false)).Where(d => d.DriverID == driverId).OrderBy(d => d.ID).ToListAsync().ConfigureAwait(false);

    public Task<int> Insert(DriverStatsDB item) => Add(item, item.ID != 0);
}
