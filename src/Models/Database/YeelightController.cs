using SQLite;

namespace Evvilio.Models.Database;

/// <summary>The light effect a bulb plays on one race event.</summary>
public class YeelightDB
{
    [PrimaryKey, AutoIncrement]
    public long ID { get; set; }
    /// <summary>The bulb's device id.</summary>
    public string InternalID { get; set; }
    public string Name { get; set; }
    /// <summary>A YeelightEventsEnum name.</summary>
    public string Trigger { get; set; }
    /// <summary>A YeelightEffectEnum name.</summary>
    public string Effect { get; set; }
    public string Color { get; set; }
    public int Intensity { get; set; }
}

/// <summary>The name the user gave a bulb.</summary>
public class YeelightDeviceDB
{
    [PrimaryKey, AutoIncrement]
    public long ID { get; set; }
    public string InternalID { get; set; }
    public string Name { get; set; }
}

public class YeelightController : BaseController
{
    public Task<List<YeelightDB>> GetList() => All<YeelightDB>();

    public async Task<List<YeelightDB>> FindEffectByTrigger(string trigger)
        => await (await Table<YeelightDB>().ConfigureAwait(false)).Where(d => d.Trigger == trigger).ToListAsync().ConfigureAwait(false);

    /// <summary>The bulb's effect for the event, or null.</summary>
    public async Task<YeelightDB> FindEffect(string internalId, string trigger)
        => await (await Table<YeelightDB>().ConfigureAwait(false)).Where(d => d.InternalID == internalId && d.Trigger == trigger).FirstOrDefaultAsync().ConfigureAwait(false);

    public async Task<List<YeelightDeviceDB>> GetDeviceByInternalID(string internalId)
        => await (await Table<YeelightDeviceDB>().ConfigureAwait(false)).Where(d => d.InternalID == internalId).ToListAsync().ConfigureAwait(false);

    public Task<int> Insert(YeelightDB item) => Add(item, item.ID != 0);

    /// <summary>A row without ID (the effect editor builds a new one) updates the bulb's row for that event.</summary>
    public async Task<int> Update(YeelightDB item)
    {
        if (item.ID == 0)
        {
            var stored = await FindEffect(item.InternalID, item.Trigger).ConfigureAwait(false);
            if (stored == null)
                return 0;
            item.ID = stored.ID;
        }
        return await Save(item).ConfigureAwait(false);
    }

    public Task<int> Delete(YeelightDB item) => Remove(item);
    public Task<int> InsertDevice(YeelightDeviceDB item) => Add(item, item.ID != 0);
    public Task<int> UpdateDevice(YeelightDeviceDB item) => Save(item);
    public async Task<int> DeleteAll() => await Clear<YeelightDB>().ConfigureAwait(false) + await Clear<YeelightDeviceDB>().ConfigureAwait(false);
}
