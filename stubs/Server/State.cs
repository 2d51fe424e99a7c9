// Stand-in server's in-memory state: accounts, tokens, friend requests, friends, lap times, tournaments, backups, mails sent.
using System.Security.Cryptography;

namespace Evvilio.Server;

public class Account
{
    public string GUID { get; } = Guid.NewGuid().ToString();
    public string UserName, Name, FirstName, Email, Password, Image;
    public DateTime Birthday;
    public bool Active, Deactivated, IsSubscribed;
    public string ActivationCode, RecoveryCode;
    public Dictionary<string, string> Backup;

    public object Profile(bool own) => own
        ? new { GUID, ID = GUID, UserName, Name, FirstName, Birthday, Image, Email, Premium = IsSubscribed, IsSubscribed }
        : new { GUID, ID = GUID, UserName, Name, FirstName, Image };
}

public class LapTime
{
    public int ID;
    public string TRACKID, USERID, Video;
    public double Time, Speed;
}

public class State
{
    public readonly object Lock = new();
    public readonly List<Account> Accounts = new();
    public readonly Dictionary<string, Account> Tokens = new();
    public readonly HashSet<(string From, string To)> Requests = new();
    public readonly HashSet<(string, string)> Friends = new();
    public readonly List<LapTime> Times = new();
    /// <summary>Tournaments as the app lists them (Name, Description, ParticipantsCount, Image); none is created here.</summary>
    public readonly List<object> Tournaments = new();
    public readonly List<(string To, string Code)> Mails = new();

    public static string NewCode() => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 5);

    /// <summary>"Mails" a code: printed on the console and kept for the loopback test endpoint.</summary>
    public void Mail(string to, string what, string code)
    {
        Mails.Add((to, code));
        Console.WriteLine($"[mail] to {to}: {what} {code}");
    }

    public Account ByName(string userName) => Accounts.FirstOrDefault(a => string.Equals(a.UserName, userName, StringComparison.OrdinalIgnoreCase));
    public Account ByEmail(string email) => Accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
    public Account ById(string id) => Accounts.FirstOrDefault(a => a.GUID == id);

    /// <summary>Best lap of each user on each track.</summary>
    IEnumerable<LapTime> Bests() => Times.GroupBy(t => (t.TRACKID, t.USERID)).Select(g => g.OrderBy(t => t.Time).First());

    /// <summary>Points on a track: one for each user whose best lap there is slower, plus one for the lap.</summary>
    public decimal Points(LapTime best) => 1 + Bests().Count(b => b.TRACKID == best.TRACKID && b.Time > best.Time);

    public List<(LapTime Best, decimal Points)> Tracks(string userId) => Bests().Where(b => b.USERID == userId).Select(b => (b, Points(b))).ToList();

    public decimal TotalPoints(string userId) => Tracks(userId).Sum(t => t.Points);

    /// <summary>1-based place among users with points; 0 when unranked.</summary>
    public int Position(string userId)
    {
        var ranking = Times.Select(t => t.USERID).Distinct().OrderByDescending(TotalPoints).ToList();
        return ranking.IndexOf(userId) + 1;
    }
}
