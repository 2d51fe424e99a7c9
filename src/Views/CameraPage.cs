/*
 * Shows a camera whose captured photo is handed to the caller's image helper before the page pops
 * itself; other buttons toggle flash and step the zoom.
 */
using Evvilio.Helper;

namespace Evvilio.Views;

public partial class CameraPage : ContentPage
{
	/// <summary>
	/// Set once in the constructor, it receives every captured photo.
	/// </summary>
	IImageParentHelper parentImageReceiver;
	public CameraPage(IImageParentHelper imageEdit)
	{
		InitializeComponent();
        parentImageReceiver = imageEdit;
    }

    private void MyCamera_MediaCaptured(object sender, CommunityToolkit.Maui.Views.MediaCapturedEventArgs e)
    {
        parentImageReceiver.ImageEditResult(e.Media);
		
        // Navigation runs on the main thread; the task is not awaited.
        MainThread.InvokeOnMainThreadAsync(async () => {
            await Navigation.PopAsync();
        });
    }

    private async void Button_Clicked(object sender, EventArgs e)
    {
		await MyCamera.CaptureImage(CancellationToken.None);
    }

    private void Button_Clicked_1(object sender, EventArgs e)
    {
        // Off becomes On, and any other mode becomes Off.
        MyCamera.CameraFlashMode = MyCamera.CameraFlashMode == CommunityToolkit.Maui.Core.Primitives.CameraFlashMode.Off ?
                                                                        CommunityToolkit.Maui.Core.Primitives.CameraFlashMode.On :
                                                                            CommunityToolkit.Maui.Core.Primitives.CameraFlashMode.Off;
    }

    private void Button_Clicked_2(object sender, EventArgs e)
    {
        // Each tap adds 0.1, so 1.0 becomes 1.1, with no upper bound checked here.
        MyCamera.ZoomFactor = MyCamera.ZoomFactor +0.1f;
    }
}
