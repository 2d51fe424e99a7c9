namespace Evvilio.Models;

/// <summary>A user as the web API returns it (api/Profile/Get, GetOtherUser); ID is the GUID in the session.</summary>
public class User
{
    public string ID { get; set; }
    public string GUID { get; set; }
    public string UserName { get; set; }
    public string Name { get; set; }
    public string FirstName { get; set; }
    public string Email { get; set; }
    public string Image { get; set; }
    public DateTime Birthday { get; set; }
    public bool Premium { get; set; }
    public bool IsSubscribed { get; set; }
}

/// <summary>The sign-in form.</summary>
public class UserLogin
{
    public string UserName { get; set; }
    public string Password { get; set; }
}

/// <summary>The token reply of sign-in.</summary>
public class Login
{
    public string access_token { get; set; }
}
