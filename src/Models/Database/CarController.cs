using SQLite;

namespace Evvilio.Models.Database;

/// <summary>A car of the garage, with its tuning, its link to the track and its totals.</summary>
public class CarDB
{
    [PrimaryKey, AutoIncrement]
    public long ID { get; set; }
    public string Nombre { get; set; }
    /// <summary>The photo in base64; empty shows the placeholder.</summary>
    public string Image { get; set; }
    public string Brand { get; set; }
    public string Maker { get; set; }
    public string Scale { get; set; }
    public bool Iman { get; set; }
    public bool Analogic { get; set; }
    public bool Digital { get; set; }
    public int Sound { get; set; }
    /// <summary>The power the race gives the car, 0-100; a new car runs at full power until tuned.</summary>
    public int SpeedLimit { get; set; } = 100;
    public int Brake { get; set; }
    public int FuelTank { get; set; }
    public bool Light { get; set; }
    public int TyreS1 { get; set; }
    public int TyreS2 { get; set; }
    public int TyreS3 { get; set; }
    public int TyreS4 { get; set; }
    public bool Phantom { get; set; }
    public long PhantomID { get; set; }
    /// <summary>The car's hardware id, as the control unit reports it.</summary>
    public string Sync { get; set; }
    /// <summary>The control unit's memory slot that holds the car.</summary>
    public string SyncID { get; set; }
    public string ControllerID { get; set; }
    public bool ObsoletedLink { get; set; }
    public double KilometrosRecorridos { get; set; }
    public int Stops { get; set; }
    public int Victory { get; set; }
    public int VictorySpecial { get; set; }
    public int VictoryClassification { get; set; }
}

/// <summary>The driver assigned to a car.</summary>
public class CarAssignedDB
{
    [PrimaryKey, AutoIncrement]
    public long ID { get; set; }
    public long CarID { get; set; }
    public long DriverID { get; set; }
}

/// <summary>Holds the pairing reply of the control unit while it is read; never stored.</summary>
public class SyncDB
{
    public string Sync { get; set; }
}

public partial class CarController : BaseController
{
    public Task<CarDB> Get(long id) => Find<CarDB>(id);

    /// <summary>The car with this hardware id, or null when it is not in the garage.</summary>
    public async Task<CarDB> Get(string carHwId)
        => await (await Table<CarDB>().ConfigureAwait(false)).Where(d => d.Sync == carHwId).FirstOrDefaultAsync().ConfigureAwait(false);

    public Task<List<CarDB>> GetList() => All<CarDB>();

    /// <summary>The cars linked to a slot of the control unit, leaving out links another car has taken over.</summary>
    public async Task<List<Car>> GetSyncList()
    {
        var db = await Db<CarDB>().ConfigureAwait(false);
        return await db.QueryAsync<Car>("SELECT * FROM CarDB WHERE SyncID <> '' AND ObsoletedLink = 0").ConfigureAwait(false);
    }

    public Task<List<CarAssignedDB>> GetAssignedSyncList() => All<CarAssignedDB>();

    /// <summary>The driver assigned to the car, or null.</summary>
    public async Task<DriverDB> GetAssignedSyncList(long carId, string isAnalogic)
    {
        var assigned = await (await Table<CarAssignedDB>().ConfigureAwait(false)).Where(d => d.CarID == carId).FirstOrDefaultAsync().ConfigureAwait(false);
        return assigned == null ? null : await new DriverController().Get(assigned.DriverID).ConfigureAwait(false);
    }

    public Task<int> Insert(CarDB item) => Add(item, item.ID != 0);
    public Task<int> Update(CarDB item) => Save(item);
    public Task<int> Delete(CarDB item) => Remove(item);
    public Task<int> DeleteAll() => Clear<CarDB>();

    public Task<int> InsertAssigment(CarAssignedDB item) => Add(item, item.ID != 0);
    public Task<int> UpdateAssigment(CarAssignedDB item) => Save(item);
    public Task<int> DeleteAssigment(CarAssignedDB item) => Remove(item);
    public Task<int> DeleteAllAssigment() => Clear<CarAssignedDB>();
}
