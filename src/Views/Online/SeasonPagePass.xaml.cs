/*
 * Code-behind page whose constructor only builds its XAML-defined content.
 */
namespace Evvilio.Views.Online;

public partial class SeasonPassPage : ContentPage
{
    public SeasonPassPage()
    {
        InitializeComponent();
    }
}
