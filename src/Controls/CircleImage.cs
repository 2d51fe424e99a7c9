/*
 * Builds a page with a 150-unit image clipped inside a rounded, bordered frame, centred on the
 * page and given a tap recognizer.
 */
using CommunityToolkit.Maui.Markup;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Evvilio.Controls;

public class CircleImage : ContentPage
{
    public CircleImage()
    {
        // The frame is sized to 150 later, so a corner radius of 75 rounds it into a circle.
        // Clipping to bounds makes the square photo follow that curve.
        Frame borderFrame = new Frame
        {
            BorderColor = Colors.Red,
            BackgroundColor = Colors.CornflowerBlue,
            IsClippedToBounds = true,
            CornerRadius = 75 // Should be half of Height/Width to make it circle
        };

        borderFrame.Content = new Image
        {
            Source = ImageSource.FromFile("stockphoto.jpg"),
            Aspect = Aspect.AspectFill,
            HeightRequest = 150,
            WidthRequest = 150
        };

        // These markup helpers return the same frame they configure, so image refers to
        // borderFrame.
        var image = borderFrame
            .Margin(20)
            .Height(150)
            .CenterHorizontal()
            .CenterVertical()
            .Padding(2)
            .Width(150);


        var tapGestureRecognizer = new TapGestureRecognizer();
        tapGestureRecognizer.Tapped += async (sender, e) =>
        {
        };
        image.GestureRecognizers.Add(tapGestureRecognizer);

        Content = new VerticalStackLayout
        {
            Children =
            {
                image
            }
        };
    }
}
