namespace Evvilio.Views;

// Opened from the main menu; no file says what it shows.
public partial class SXAnalogicPage : ContentPage
{
    public SXAnalogicPage()
    {
        InitializeComponent();
    }
}
