namespace Evvilio.Models;

/// <summary>A tournament as the tournaments page lists it (api/Tournament/GetTournaments).</summary>
public class Tournament
{
    public string Name { get; set; }
    public string Description { get; set; }
    public int ParticipantsCount { get; set; }
    public string Image { get; set; }
    public ImageSource ImageSource { get; set; }
}
