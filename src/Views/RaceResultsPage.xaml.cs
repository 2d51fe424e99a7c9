using Evvilio.Models;

namespace Evvilio.Views;

/// <summary>
/// The result of one race: from the race screen just after it (fromRace) or from the race history.
/// </summary>
public partial class RaceResultsPage : ContentPage
{
    public RaceResultsPage(RaceStatistics statistics, bool fromRace = false)
    {
        InitializeComponent();
        BindingContext = statistics;
    }
}
