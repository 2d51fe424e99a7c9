/*
 * Stores dashboard profiles, each with a name, an Active flag and its widgets as JSON text, and
 * offers async lookups, inserts, updates and deletes through the BaseController helpers.
 * Delete(id) and SetActive work on the connection returned by Db directly instead.
 */
using SQLite;

namespace Evvilio.Models.Database;

/// <summary>A dashboard profile: its widgets as WidgetElement JSON.</summary>
public class WidgetProfileDB
{
    [PrimaryKey, AutoIncrement]
    public long ID { get; set; }
    public string Name { get; set; }
    public bool Active { get; set; }
    public string Data { get; set; }
}

public class WidgetController : BaseController
{
    public Task<List<WidgetProfileDB>> GetList() => All<WidgetProfileDB>();
    public Task<WidgetProfileDB> Get(long id) => Find<WidgetProfileDB>(id);
    public Task<int> Insert(WidgetProfileDB item) => Add(item, item.ID != 0);
    public Task<int> Update(WidgetProfileDB item) => Save(item);
    public async Task<int> Delete(long id) => await (await Db<WidgetProfileDB>().ConfigureAwait(false)).DeleteAsync<WidgetProfileDB>(id).ConfigureAwait(false);
    public Task<int> DeleteAll() => Clear<WidgetProfileDB>();

    /// <summary>Stores the profile's state; only one profile is active at a time.</summary>
    public async Task<int> SetActive(WidgetProfileDB item, bool active)
    {
        var db = await Db<WidgetProfileDB>().ConfigureAwait(false);
        // Turning a profile on first resets Active on every row whose ID differs, which switches
        // off the earlier active profile. Turning one off touches only this row.
        if (active)
            await db.ExecuteAsync("UPDATE WidgetProfileDB SET Active = 0 WHERE ID <> ?", item.ID).ConfigureAwait(false);
        item.Active = active;
        return await db.UpdateAsync(item).ConfigureAwait(false);
    }
}
