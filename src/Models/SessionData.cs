/*
 * Static state shared by the whole app for the signed-in user; CloseSession returns every value to
 * its signed-out default.
 */
using SyneDex.Entities;

namespace Evvilio.Models;

/// <summary>The signed-in session: token and user from sign-in, friends from the friend list.</summary>
public static class SessionData
{
    public static string Token { get; set; }
    public static User Logged_User { get; set; }
    public static bool IsOnline { get; set; }
    public static bool IsSubscribed { get; set; }
    public static bool Premium { get; set; }
    public static int FriendRequest { get; set; }
    public static IEnumerable<Friend> FriendList { get; set; } = new List<Friend>();

    /// <summary>
    /// FriendList gets a new empty list rather than null, so code that enumerates it after sign-out
    /// still runs.
    /// </summary>
    public static void CloseSession()
    {
        Token = null;
        Logged_User = null;
        IsOnline = false;
        IsSubscribed = false;
        Premium = false;
        FriendRequest = 0;
        FriendList = new List<Friend>();
    }
}
