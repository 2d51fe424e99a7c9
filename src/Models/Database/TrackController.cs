using Evvilio.Utils;
using SQLite;

namespace Evvilio.Models.Database;

/// <summary>A track layout made by the user.</summary>
public class TrackDB
{
    [PrimaryKey]
    public string ID { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    /// <summary>The length in cm.</summary>
    public double Lenght { get; set; }
    public int Level { get; set; }
    public string Sections { get; set; }
    /// <summary>The photo in base64.</summary>
    public string Image { get; set; }
    [Ignore]
    public ImageSource ImageSource { get; set; }
    public bool IsCustom { get; set; }
    /// <summary>The track the races are run on.</summary>
    public bool Selected { get; set; }
}

/// <summary>A best lap on a track; Online marks a time whose upload failed.</summary>
public class TrackTimeDB
{
    [PrimaryKey, AutoIncrement]
    public int ID { get; set; }
    public string TRACKID { get; set; }
    public string USERID { get; set; }
    public long LocalUserID { get; set; }
    public long LocalCarID { get; set; }
    public string Description { get; set; }
    public string Video { get; set; }
    public double Time { get; set; }
    public double Speed { get; set; }
    public bool Online { get; set; }
    [Ignore]
    public DateTime TimeFormatted => DateUtils.DateFromDouble(Time);
}

public class TrackController : BaseController
{
    /// <summary>The track the races are run on, or null when none is chosen.</summary>
    public async Task<TrackDB> GetSelectedTrack()
        => await (await Table<TrackDB>().ConfigureAwait(false)).Where(d => d.Selected).FirstOrDefaultAsync().ConfigureAwait(false);

    public Task<List<TrackDB>> GetList() => All<TrackDB>();

    public async Task<List<TrackTimeDB>> GetTrackTimes(string trackId)
        => await (await Table<TrackTimeDB>().ConfigureAwait(false)).Where(d => d.TRACKID == trackId).ToListAsync().ConfigureAwait(false);

    public Task<List<TrackTimeDB>> GetListTrackTimes() => All<TrackTimeDB>();

    /// <summary>The times kept after a failed upload.</summary>
    public async Task<List<TrackTimeDB>> GetTrackTimesWithError()
        => await (await Table<TrackTimeDB>().ConfigureAwait(false)).Where(d => d.Online).ToListAsync().ConfigureAwait(false);

    /// <summary>A new track gets its ID here; a restored one keeps its own.</summary>
    public Task<int> Insert(TrackDB item)
    {
        if (string.IsNullOrEmpty(item.ID))
            item.ID = Guid.NewGuid().ToString();
        return Add(item, true);
    }

    public Task<int> Insert(TrackTimeDB item) => Add(item, item.ID != 0);
    public Task<int> Update(TrackDB item) => Save(item);
    public Task<int> Delete(TrackDB item) => Remove(item);
    public Task<int> Delete(TrackTimeDB item) => Remove(item);
    public Task<int> DeleteAll() => Clear<TrackDB>();
    public Task<int> DeleteAllTimes() => Clear<TrackTimeDB>();
}
