using System.Text.RegularExpressions;

namespace Evvilio.Providers;

public static class ValidatorProvider
{
    /// <summary>A password has at least 6 characters.</summary>
    public static bool PasswordValidator(string password) =>
        password != null && password.Length >= 6;

    public static bool EmailValidator(string email) => email != null && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
}
