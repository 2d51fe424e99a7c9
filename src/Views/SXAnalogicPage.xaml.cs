namespace Evvilio.Views;

// Opened from the main menu; the first commit holds nothing of what it shows.
public partial class SXAnalogicPage : ContentPage
{
    public SXAnalogicPage()
    {
        InitializeComponent();
    }
}
