using System.Collections.Concurrent;
using SQLite;

namespace Evvilio.Models.Database;

/// <summary>
/// The local database: one SQLite file (sqlite-net) in the app-data folder, shared by every
/// controller. A table is created the first time a controller touches it. The calls never resume
/// on the caller's context, so the callers that block with .Result on the UI thread do not hang.
/// </summary>
public abstract class BaseController
{
    const string FileName = "evvilio.db3";
    static readonly object gate = new();
    static SQLiteAsyncConnection connection;
    static ConcurrentDictionary<Type, Task> tables;

    protected static async Task<SQLiteAsyncConnection> Db<T>() where T : new()
    {
        var path = Path.Combine(FileSystem.AppDataDirectory, FileName);
        SQLiteAsyncConnection db;
        ConcurrentDictionary<Type, Task> made;
        lock (gate)
        {
            // A new app-data folder (a test's own) opens the database file found there.
            if (connection?.DatabasePath != path)
            {
                connection = new SQLiteAsyncConnection(path);
                tables = new();
            }
            db = connection;
            made = tables;
        }
        await made.GetOrAdd(typeof(T), _ => db.CreateTableAsync<T>()).ConfigureAwait(false);
        return db;
    }

    protected static async Task<AsyncTableQuery<T>> Table<T>() where T : new()
        => (await Db<T>().ConfigureAwait(false)).Table<T>();

    protected static async Task<List<T>> All<T>() where T : new()
        => await (await Table<T>().ConfigureAwait(false)).ToListAsync().ConfigureAwait(false);

    /// <summary>The row with this key, or null.</summary>
    protected static async Task<T> Find<T>(object key) where T : new()
        => await (await Db<T>().ConfigureAwait(false)).FindAsync<T>(key).ConfigureAwait(false);

    /// <summary>
    /// A row without a key gets a new one; a row that carries its key (a restored backup) keeps
    /// it, so the references between tables stay valid.
    /// </summary>
    protected static async Task<int> Add<T>(T item, bool hasKey) where T : new()
    {
        var db = await Db<T>().ConfigureAwait(false);
        return hasKey ? await db.InsertOrReplaceAsync(item).ConfigureAwait(false) : await db.InsertAsync(item).ConfigureAwait(false);
    }

    protected static async Task<int> Save<T>(T item) where T : new()
        => await (await Db<T>().ConfigureAwait(false)).UpdateAsync(item).ConfigureAwait(false);

    protected static async Task<int> Remove<T>(T item) where T : new()
        => await (await Db<T>().ConfigureAwait(false)).DeleteAsync(item).ConfigureAwait(false);

    /// <summary>
    /// Empties the table and restarts its numbering, so the next row gets ID 1 again (the race
    /// quick tour assigns car 1 to driver 1 right after emptying both).
    /// </summary>
    protected static async Task<int> Clear<T>() where T : new()
    {
        var db = await Db<T>().ConfigureAwait(false);
        int count = await db.DeleteAllAsync<T>().ConfigureAwait(false);
        var map = await db.GetMappingAsync<T>().ConfigureAwait(false);
        if (map.PK?.IsAutoInc == true)
            await db.ExecuteAsync("DELETE FROM sqlite_sequence WHERE name = ?", map.TableName).ConfigureAwait(false);
        return count;
    }
}
