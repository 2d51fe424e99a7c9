/*
 * Shows a full-page media player for a given URI and broadcasts a HideOsNavigationBar message
 * through MessagingCenter whenever the page appears or disappears.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;

namespace Evvilio.Views.Online;

public partial class VideoPlayerPage : ContentPage
{
    public VideoPlayerPage(string fileUri)
	{
		InitializeComponent();
        // The string converts implicitly to a MediaSource.
        mediaElement.Source= fileUri;
	}

    protected override void OnAppearing()
    {
        base.OnAppearing();
        MessagingCenter.Send<object>(this, "HideOsNavigationBar");

    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        MessagingCenter.Send<object>(this, "HideOsNavigationBar");
    }
}
