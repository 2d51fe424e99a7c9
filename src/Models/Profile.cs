namespace Evvilio.Models;

/// <summary>The sign-up form.</summary>
public class Profile
{
    public string UserName { get; set; }
    public string NameSurname { get; set; }
    public string FirstName { get; set; }
    public DateTime Birthday { get; set; }
    public string Email { get; set; }
    public string EmailRepeat { get; set; }
    public string Password { get; set; }
    public string RepeatPassword { get; set; }
    public bool CheckConditions { get; set; }
}

/// <summary>What api/Profile/Add receives of the sign-up form.</summary>
public class ProfileSerialized
{
    public string UserName { get; set; }
    public string NameSurname { get; set; }
    public string FirstName { get; set; }
    public DateTime Birthday { get; set; }
    public string Email { get; set; }
    public string Password { get; set; }
}

/// <summary>Body of api/Profile/Activate: the e-mail and the mailed code.</summary>
public class ActivateModel
{
    public string email { get; set; }
    public string token { get; set; }
}
