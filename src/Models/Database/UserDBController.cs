using SQLite;

namespace Evvilio.Models.Database;

/// <summary>The account signed in on this device.</summary>
public class UserDB
{
    [PrimaryKey, AutoIncrement]
    public long ID { get; set; }
    public string GUID { get; set; }
    public string UserName { get; set; }
    public string Name { get; set; }
    public string FirstName { get; set; }
    public string Email { get; set; }
    public DateTime Birthday { get; set; }
    /// <summary>The photo in base64.</summary>
    public string Image { get; set; }
    /// <summary>Empty: "user;password" in base64 is kept in the phone's secure storage under this name
    /// (a database of an older version holds it here, until the next sign-in clears it).</summary>
    public string pwdhass { get; set; }
}

public class UserDBController : BaseController
{
    /// <summary>The stored account, or an empty one (no GUID) when nobody has signed in.</summary>
    public async Task<UserDB> Get()
        => await (await Table<UserDB>().ConfigureAwait(false)).FirstOrDefaultAsync().ConfigureAwait(false) ?? new UserDB();

    public Task<int> Insert(UserDB item) => Add(item, item.ID != 0);
    public Task<int> Update(UserDB item) => Save(item);
    public Task<int> DeleteAll() => Clear<UserDB>();
}
