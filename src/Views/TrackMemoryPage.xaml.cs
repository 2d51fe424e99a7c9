using Mopups.Pages;

namespace Evvilio.Views;

public partial class TrackMemoryPage : PopupPage
{
    public TrackMemoryPage()
    {
        // Named elements such as btnReset and frameRoot stay null until this runs.
        InitializeComponent();
    }
}
