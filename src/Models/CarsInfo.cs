namespace Evvilio.Models;

/// <summary>A catalogue car as its info popup shows it: the shop page to open.</summary>
public class CarsInfo
{
    public string Url { get; set; }
}
