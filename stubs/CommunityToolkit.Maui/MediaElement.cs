// Stands in for CommunityToolkit.Maui.MediaElement: MediaElement, the video player view, and MediaSource.
// Nothing is decoded here: the element keeps its source, state and position as a player would, so a screen can show them.
using CommunityToolkit.Maui.Core.Primitives;

namespace CommunityToolkit.Maui.Views
{
    public class MediaElement : View
    {
        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(nameof(Source), typeof(MediaSource), typeof(MediaElement));

        public static readonly BindableProperty VolumeProperty =
            BindableProperty.Create(nameof(Volume), typeof(double), typeof(MediaElement), 1.0);

        public static readonly BindableProperty ShouldShowPlaybackControlsProperty =
            BindableProperty.Create(nameof(ShouldShowPlaybackControls), typeof(bool), typeof(MediaElement), true);

        public static readonly BindableProperty CurrentStateProperty =
            BindableProperty.Create(nameof(CurrentState), typeof(MediaElementState), typeof(MediaElement), MediaElementState.None);

        public static readonly BindableProperty PositionProperty =
            BindableProperty.Create(nameof(Position), typeof(TimeSpan), typeof(MediaElement), TimeSpan.Zero);

        public MediaSource Source
        {
            get => (MediaSource)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public double Volume
        {
            get => (double)GetValue(VolumeProperty);
            set => SetValue(VolumeProperty, value);
        }

        public bool ShouldShowPlaybackControls
        {
            get => (bool)GetValue(ShouldShowPlaybackControlsProperty);
            set => SetValue(ShouldShowPlaybackControlsProperty, value);
        }

        public MediaElementState CurrentState
        {
            get => (MediaElementState)GetValue(CurrentStateProperty);
            private set => SetValue(CurrentStateProperty, value);
        }

        public TimeSpan Position
        {
            get => (TimeSpan)GetValue(PositionProperty);
            private set => SetValue(PositionProperty, value);
        }

        /// <summary>
        /// Nothing plays here. CurrentState turns to Playing at once, whether or not a Source is
        /// set, and Position changes only through SeekTo or Stop; the toolkit's player advances
        /// Position during playback.
        /// </summary>
        public void Play()
        {
            CurrentState = MediaElementState.Playing;
        }

        public void Pause()
        {
            if (CurrentState == MediaElementState.Playing)
            {
                CurrentState = MediaElementState.Paused;
            }
        }

        public void Stop()
        {
            CurrentState = MediaElementState.Stopped;
            Position = TimeSpan.Zero;
        }

        public Task SeekTo(TimeSpan position, CancellationToken token = default)
        {
            token.ThrowIfCancellationRequested();
            Position = position;
            return Task.CompletedTask;
        }
    }

    public class MediaSource
    {
        public string Path { get; private init; }

        public override string ToString() => Path;

        public static implicit operator MediaSource(string source) => source == null ? null : new MediaSource { Path = source };
    }
}

namespace CommunityToolkit.Maui.Core.Primitives
{
    public enum MediaElementState
    {
        None,
        Playing,
        Paused,
        Stopped
    }
}
