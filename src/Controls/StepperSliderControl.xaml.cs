/*
 * Presents a four-step slider whose steps are labelled by Option1 to Option4 and explained by
 * Option1Description to Option4Description. Option texts reach their labels through
 * OnPropertyChanged; the description label changes only in the slider handler. Each slider move
 * snaps to 25, 50, 75 or 100, shows the matching description and writes the step to the two-way
 * Value. InitializeComponent must run before the slider lookup, since named elements exist only
 * after the XAML loads.
 */
using Microsoft.Maui.Controls.Xaml;

namespace Evvilio.Controls;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class StepperSliderControl : ContentView
{
    /// <summary>
    /// Text property declarations.
    /// </summary>
    public static readonly BindableProperty Option1Property =
        BindableProperty.Create("Option1", typeof(string), typeof(StepperSliderControl), default(string), BindingMode.OneWay);

    public static readonly BindableProperty Option2Property =
                BindableProperty.Create("Option2", typeof(string), typeof(StepperSliderControl), default(string), BindingMode.OneWay);

    public static readonly BindableProperty Option3Property =
            BindableProperty.Create("Option3", typeof(string), typeof(StepperSliderControl), default(string), BindingMode.OneWay);

    public static readonly BindableProperty Option4Property =
            BindableProperty.Create("Option4", typeof(string), typeof(StepperSliderControl), default(string), BindingMode.OneWay);

    /// <summary>
    /// Accessors for the option texts.
    /// </summary>
    public string Option1
    {
        get => (string)GetValue(Option1Property);
        set => SetValue(Option1Property, value);
    }

    public string Option2
    {
        get => (string)GetValue(Option2Property);
        set => SetValue(Option2Property, value);
    }

    public string Option3
    {
        get => (string)GetValue(Option3Property);
        set => SetValue(Option3Property, value);
    }

    public string Option4
    {
        get => (string)GetValue(Option4Property);
        set => SetValue(Option4Property, value);
    }

    // Type declarations for description text
    public static readonly BindableProperty Option1DescriptionProperty =
         BindableProperty.Create("Option1Description", typeof(string), typeof(StepperSliderControl), default(string), BindingMode.OneWay);

    /// <summary>
    /// Descriptions are read only inside Slider_ValueChanged, so changing one has no visible effect
    /// until the slider next moves into that option's band.
    /// </summary>
    public static readonly BindableProperty Option2DescriptionProperty =
            BindableProperty.Create("Option2Description", typeof(string), typeof(StepperSliderControl), default(string), BindingMode.OneWay);

    public static readonly BindableProperty Option3DescriptionProperty =
            BindableProperty.Create("Option3Description", typeof(string), typeof(StepperSliderControl), default(string), BindingMode.OneWay);

    public static readonly BindableProperty Option4DescriptionProperty =
           BindableProperty.Create("Option4Description", typeof(string), typeof(StepperSliderControl), default(string), BindingMode.OneWay);

    // Accesor propertirs for type descriptions
    public string Option1Description
    {
        get => (string)GetValue(Option1DescriptionProperty);
        set => SetValue(Option1DescriptionProperty, value);
    }

    public string Option2Description
    {
        get => (string)GetValue(Option2DescriptionProperty);
        set => SetValue(Option2DescriptionProperty, value);
    }

    public string Option3Description
    {
        get => (string)GetValue(Option3DescriptionProperty);
        set => SetValue(Option3DescriptionProperty, value);
    }

    public string Option4Description
    {
        get => (string)GetValue(Option4DescriptionProperty);
        set => SetValue(Option4DescriptionProperty, value);
    }

    /// <summary>
    /// Value property declarations.
    /// </summary>
    public static readonly BindableProperty ValueProperty =
        BindableProperty.Create("Value", typeof(float), typeof(StepperSliderControl), default(float), BindingMode.TwoWay);

    /// <summary>
    /// Accessors for Value.
    /// </summary>
    public float Value
    {
        // ValueProperty has no change callback and OnPropertyChanged ignores it, so setting Value
        // from code or a binding moves neither the slider nor the description; data flows from
        // slider to Value only.
        get => (float)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>
    /// Updates the option labels when an option text property changes.
    /// </summary>
    protected override void OnPropertyChanged(string propertyName = null)
    {
        // Also copies the text directly into the labels, since their XAML bindings read from the
        // inherited BindingContext, not from this control. The base call is made first.
        base.OnPropertyChanged(propertyName);
        // Only the four option texts are matched here; description and Value changes get just the
        // base call.
        if (propertyName == Option1Property.PropertyName)
        {
            lblOption1.Text = Option1;
        }
        else if (propertyName == Option2Property.PropertyName)
        {
            lblOption2.Text = Option2;
        }
        else if (propertyName == Option3Property.PropertyName)
        {
            lblOption3.Text = Option3;
        }
        else if (propertyName == Option4Property.PropertyName)
        {
            lblOption4.Text = Option4;
        }
    }

    public StepperSliderControl()
	{
        InitializeComponent();
        // If the XAML holds no element named slider, FindByName returns null and the subscription
        // below throws.
        _slider = this.FindByName<Slider>("slider");
        _slider.ValueChanged += Slider_ValueChanged;
    }

    Slider _slider;

    private void Slider_ValueChanged(object sender, ValueChangedEventArgs e)
    {
       double val = e.NewValue;
        // Thresholds sit halfway between steps, so a raw value maps to the nearest one: 40 is
        // above 37 and at most 62, so it snaps to 50 and shows Option2Description, while exactly
        // 37 still snaps to 25.
        if (val <= 37)
        {
            // Assigning a different slider value raises ValueChanged again; the nested call lands
            // in the same band, assigns the same value and raises nothing further.
            _slider.Value = 25;
            lblDescription.Text = Option1Description;
            Value = 25;
        }
        else if (val > 37 && val <= 62)
        {
            _slider.Value = 50;
            lblDescription.Text = Option2Description;
            Value = 50;
        }
        else if (val > 62 && val <= 87)
        {
            _slider.Value = 75;
            lblDescription.Text = Option3Description;
            Value = 75;
        }
        else if (val > 87 && val <= 100)
        {
            _slider.Value = 100;
            lblDescription.Text = Option4Description;
            Value = 100;
        }
        else
        {
            // Reached for values above 100 or NaN; slider and Value reset to 50 while the
            // description label keeps its previous text.
            _slider.Value = 50;
            Value = 50;
        }
    }
}
