/*
 * Keeps finished races as rows holding a date and a JSON text payload, with a controller that
 * lists, appends or clears them through the BaseController helpers.
 */
using SQLite;

namespace Evvilio.Models.Database;

/// <summary>A finished race, as RaceStatistics JSON.</summary>
public class RaceResultsDB
{
    [PrimaryKey, AutoIncrement]
    public long ID { get; set; }
    public DateTime Date { get; set; }
    public string Data { get; set; }
}

public class RaceResultsController : BaseController
{
    public Task<List<RaceResultsDB>> GetList() => All<RaceResultsDB>();
    public Task<int> Insert(RaceResultsDB item) => Add(item, item.ID != 0);
    public Task<int> DeleteAll() => Clear<RaceResultsDB>();
}
