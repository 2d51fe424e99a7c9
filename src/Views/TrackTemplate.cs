namespace Evvilio.Views;

/// <summary>A tile of the tracks list: name and length; a tap opens the track's info.</summary>
public class TrackTemplate
{
    public TracksPage root;

    public object LoadDataTemplate()
    {
        var name = new Label();
        name.SetBinding(Label.TextProperty, new Binding("Name"));
        var length = new Label();
        length.SetBinding(Label.TextProperty, new Binding("Lenght", stringFormat: "{0} cm"));
        var frame = new Frame { Padding = new Thickness(8), Margin = new Thickness(4), Content = new StackLayout { Children = { name, length } } };
        var tap = new TapGestureRecognizer();
        tap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.InfoCommand", source: root));
        tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("ID"));
        frame.GestureRecognizers.Add(tap);
        return frame;
    }
}

/// <summary>The same tile for the catalogue's tracks.</summary>
public class CustomTrackTemplate : TrackTemplate
{
}
