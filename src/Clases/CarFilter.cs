namespace Evvilio.Clases;

/// <summary>The garage filter that CarFilterPage edits; "-" or empty in a text field means any.</summary>
public class CarFilter
{
    public string Maker { get; set; }
    public string Scale { get; set; }
    public string Brand { get; set; }
    public bool Analogic { get; set; }
    public bool Digital { get; set; }
}
