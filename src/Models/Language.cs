namespace Evvilio.Models
{
    /// <summary>
    /// An entry of the settings page's pickers: the text shown and the short name stored
    /// ("es"/"en" for the languages).
    /// </summary>
    public class Language
    {
        public string DisplayName { get; set; }
        public string ShortName { get; set; }
    }
}
