/*
 * Builds in code the item template for a list of laps, where each row shows the lap index, its
 * time, its difference and its speed, each value with a caption below it. CreateLapTemplate's
 * factory puts together labels from CreateLapLabel and vertical stacks from CreateLapColumn, then
 * wraps them in a frame inside a ViewCell. Styles and fonts are looked up once through
 * FindResource, while text and background colours are linked as dynamic resources. Caption texts
 * come from Translate.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Evvilio.Controls;
using Evvilio.Converters;
using Evvilio.Helper;
using Evvilio.ViewModels;

namespace Evvilio.Views.Widgets;

public partial class DriverLapsWidget : ContentView, IWidget
{
  private DataTemplate CreateLapTemplate()
  {
    // The factory runs for each cell that is created, so every row gets its own controls. Its
    // bindings resolve against that item's Index, TimeShow, DifferenceShow and Speed.
    return new DataTemplate(() =>
    {
      var indexLabel = CreateLapLabel("BigBigTitleStyle", "ExtraBoldItalicFont", "White", TextAlignment.Center);
      indexLabel.SetBinding(Label.TextProperty, "Index");
      indexLabel.BackgroundColor = Colors.Transparent;
      indexLabel.Padding = new Thickness(8, 0, 2, 0);
      indexLabel.HorizontalOptions = LayoutOptions.Fill;
      indexLabel.VerticalOptions = LayoutOptions.FillAndExpand;

      var timeLabel = CreateLapLabel("BigTitleStyle", "ExtraBoldItalicFont", "White", TextAlignment.Center);
      // The colon is escaped so the format can hold it. If TimeShow is a TimeSpan of 1 min 23.456
      // s, this shows "01:23.456".
      timeLabel.SetBinding(Label.TextProperty, new Binding("TimeShow", stringFormat: "{0:mm\\:ss.fff}"));
      var timeCaption = CreateLapLabel("MainTitleStyle", "ItalicFont", "Light_Gray", TextAlignment.Start);
      timeCaption.SetValue(Label.TextProperty, Translate("WidgetsPage_22"));

      var timeStack = CreateLapColumn();
      timeStack.Children.Add(timeLabel);
      timeStack.Children.Add(timeCaption);

      var differenceLabel = CreateLapLabel("BigTitleStyle", "ExtraBoldItalicFont", "White", TextAlignment.Center);
      differenceLabel.SetBinding(Label.TextProperty, new Binding("DifferenceShow", stringFormat: "{0:+mm\\:ss.fff}"));
      var differenceCaption = CreateLapLabel("MainTitleStyle", "ItalicFont", "Light_Gray", TextAlignment.Start);
      differenceCaption.SetValue(Label.TextProperty, Translate("RaceResults_18"));

      var differenceStack = CreateLapColumn();
      differenceStack.Children.Add(differenceLabel);
      differenceStack.Children.Add(differenceCaption);

      var speedLabel = CreateLapLabel("BigTitleStyle", "ExtraBoldItalicFont", "White", TextAlignment.Center);
      // F2 rounds to two decimals, so 12.3456 shows as "12.35". The fixed "m/s" label sits just
      // beside it.
      speedLabel.SetBinding(Label.TextProperty, new Binding("Speed", stringFormat: "{0:F2}"));
      var unitLabel = CreateLapLabel("BigTitleStyle", "ExtraBoldItalicFont", "White", TextAlignment.Center);
      unitLabel.Text = "m/s";

      var speedRow = new StackLayout
      {
        HorizontalOptions = LayoutOptions.Center,
        VerticalOptions = LayoutOptions.Center,
        Orientation = StackOrientation.Horizontal,
        Spacing = 2
      };
      speedRow.Children.Add(speedLabel);
      speedRow.Children.Add(unitLabel);

      var speedCaption = CreateLapLabel("MainTitleStyle", "ItalicFont", "Light_Gray", TextAlignment.Start);
      speedCaption.SetValue(Label.TextProperty, Translate("WidgetsPage_23"));

      var speedStack = CreateLapColumn();
      speedStack.Children.Add(speedRow);
      speedStack.Children.Add(speedCaption);

      var row = new StackLayout
      {
        HorizontalOptions = LayoutOptions.FillAndExpand,
        VerticalOptions = LayoutOptions.FillAndExpand,
        Orientation = StackOrientation.Horizontal,
        Spacing = 4
      };
      // The order of these adds sets the columns from left to right: index, time, difference,
      // speed.
      row.Children.Add(indexLabel);
      row.Children.Add(timeStack);
      row.Children.Add(differenceStack);
      row.Children.Add(speedStack);

      var frame = new Frame
      {
        HasShadow = false,
        HorizontalOptions = LayoutOptions.FillAndExpand,
        VerticalOptions = LayoutOptions.FillAndExpand,
        BorderColor = Colors.Transparent,
        CornerRadius = 0f,
        Padding = new Thickness(0),
        Margin = new Thickness(0, 2),
        Content = row
      };
      // A dynamic resource lets the row background follow a later change to the "Dark_Gray" entry
      // instead of fixing its value now.
      frame.SetDynamicResource(VisualElement.BackgroundColorProperty, "Dark_Gray");

      // The view is wrapped in a ViewCell because a list's item template must return a cell.
      return new ViewCell { View = frame };
    });
  }

  private static StackLayout CreateLapColumn()
  {
    // A negative spacing pulls the caption up against the value above it.
    return new StackLayout
    {
      HorizontalOptions = LayoutOptions.FillAndExpand,
      VerticalOptions = LayoutOptions.Center,
      Orientation = StackOrientation.Vertical,
      Spacing = -2
    };
  }

  /// <summary>
  /// Despite its name, verticalAlignment only sets the vertical text alignment. Horizontal text is
  /// always centred. The style and font are resolved once, while the text colour stays dynamic.
  /// </summary>
  private CustomLabel CreateLapLabel(string styleKey, string fontKey, string colorKey, TextAlignment verticalAlignment)
  {
    var label = new CustomLabel();
    label.SetValue(CustomLabel.MaximunSizeProperty, 18d);
    label.SetValue(CustomLabel.MinimunSizeProperty, 10d);
    label.SetDynamicResource(Label.TextColorProperty, colorKey);
    label.SetValue(VisualElement.StyleProperty, FindResource(styleKey));
    label.HorizontalTextAlignment = TextAlignment.Center;
    label.VerticalTextAlignment = verticalAlignment;
    label.SetValue(Label.FontFamilyProperty, FindResource(fontKey));
    label.HorizontalOptions = LayoutOptions.Center;
    label.VerticalOptions = LayoutOptions.Fill;
    return label;
  }

  /// <summary>
  /// Looks in this view's own Resources first, then in the application's. It returns null when
  /// neither holds the key, so the caller then sets a null style or font.
  /// </summary>
  private object FindResource(string key)
  {
    if (Resources != null && Resources.TryGetValue(key, out var value))
      return value;
    if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
      return value;
    return null;
  }

  private static object Translate(string key)
  {
    // Calls the translation markup extension directly, with a null service provider. This sets the
    // caption text once, when the template builds the row.
    return ((IMarkupExtension)new TranslateExtension { Text = key }).ProvideValue(null);
  }
}
