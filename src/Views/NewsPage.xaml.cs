namespace Evvilio.Views;

// Opened from the main menu; the first commit holds nothing of what it shows.
public partial class NewsPage : ContentPage
{
    public NewsPage()
    {
        InitializeComponent();
    }
}
