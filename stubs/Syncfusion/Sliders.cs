// Stands in for Syncfusion.Maui.Sliders: SfSlider (here a MAUI Slider) and SfRangeSlider (an SfSlider), with their track and thumb styles.
// ValueChanging is raised, as on a phone, only while the user drags: for Value changes between the Slider's DragStarted and DragCompleted
// (what a platform's slider handler sends), not when code sets Value.
namespace Syncfusion.Maui.Sliders
{
    public class SfSlider : Slider
    {
        /// <summary>
        /// Interval and ShowLabels are only stored and no labels are drawn, whereas Syncfusion's
        /// SfSlider labels the track at each Interval when ShowLabels is set.
        /// </summary>
        public static readonly BindableProperty IntervalProperty =
            BindableProperty.Create(nameof(Interval), typeof(double), typeof(SfSlider), 0.0);

        public static readonly BindableProperty ShowLabelsProperty =
            BindableProperty.Create(nameof(ShowLabels), typeof(bool), typeof(SfSlider), false);

        /// <summary>
        /// TrackStyle and ThumbStyle are only stored. Their fills are not applied to the Slider,
        /// whereas Syncfusion's slider draws them.
        /// </summary>
        public static readonly BindableProperty TrackStyleProperty =
            BindableProperty.Create(nameof(TrackStyle), typeof(SliderTrackStyle), typeof(SfSlider));

        public static readonly BindableProperty ThumbStyleProperty =
            BindableProperty.Create(nameof(ThumbStyle), typeof(SliderThumbStyle), typeof(SfSlider));

        private bool dragging;

        public event EventHandler<SliderValueChangingEventArgs> ValueChanging;

        public SfSlider()
        {
            DragStarted += (s, e) => dragging = true;
            DragCompleted += (s, e) => dragging = false;
            ValueChanged += (s, e) =>
            {
                if (dragging)
                {
                    ValueChanging?.Invoke(this, new SliderValueChangingEventArgs { NewValue = e.NewValue });
                }
            };
        }

        public double Interval
        {
            get => (double)GetValue(IntervalProperty);
            set => SetValue(IntervalProperty, value);
        }

        public bool ShowLabels
        {
            get => (bool)GetValue(ShowLabelsProperty);
            set => SetValue(ShowLabelsProperty, value);
        }

        public SliderTrackStyle TrackStyle
        {
            get => (SliderTrackStyle)GetValue(TrackStyleProperty);
            set => SetValue(TrackStyleProperty, value);
        }

        public SliderThumbStyle ThumbStyle
        {
            get => (SliderThumbStyle)GetValue(ThumbStyleProperty);
            set => SetValue(ThumbStyleProperty, value);
        }
    }

    /// <summary>A slider whose upper thumb (RangeEnd) is the slider's Value.</summary>
    public class SfRangeSlider : SfSlider
    {
        public static readonly BindableProperty EnableIntervalSelectionProperty =
            BindableProperty.Create(nameof(EnableIntervalSelection), typeof(bool), typeof(SfRangeSlider), false);

        public bool EnableIntervalSelection
        {
            get => (bool)GetValue(EnableIntervalSelectionProperty);
            set => SetValue(EnableIntervalSelectionProperty, value);
        }

        /// <summary>
        /// There is one thumb only and no RangeStart, whereas Syncfusion's SfRangeSlider has two
        /// thumbs, RangeStart and RangeEnd. EnableIntervalSelection is likewise only stored.
        /// </summary>
        public double RangeEnd
        {
            get => Value;
            set => Value = value;
        }
    }

    public class SliderTrackStyle : BindableObject
    {
        public static readonly BindableProperty ActiveFillProperty =
            BindableProperty.Create(nameof(ActiveFill), typeof(Brush), typeof(SliderTrackStyle));

        public static readonly BindableProperty InactiveFillProperty =
            BindableProperty.Create(nameof(InactiveFill), typeof(Brush), typeof(SliderTrackStyle));

        public Brush ActiveFill
        {
            get => (Brush)GetValue(ActiveFillProperty);
            set => SetValue(ActiveFillProperty, value);
        }

        public Brush InactiveFill
        {
            get => (Brush)GetValue(InactiveFillProperty);
            set => SetValue(InactiveFillProperty, value);
        }
    }

    public class SliderThumbStyle : BindableObject
    {
        public static readonly BindableProperty FillProperty =
            BindableProperty.Create(nameof(Fill), typeof(Brush), typeof(SliderThumbStyle));

        public Brush Fill
        {
            get => (Brush)GetValue(FillProperty);
            set => SetValue(FillProperty, value);
        }
    }

    public class SliderValueChangingEventArgs : EventArgs
    {
        public double NewValue { get; init; }
    }
}
