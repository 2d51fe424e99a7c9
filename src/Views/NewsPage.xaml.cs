namespace Evvilio.Views;

// Opened from the main menu; no file says what it shows.
public partial class NewsPage : ContentPage
{
    public NewsPage()
    {
        InitializeComponent();
    }
}
