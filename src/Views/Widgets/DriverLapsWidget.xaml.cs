/*
 * Builds a driver laps card in code: a driver name header, an edit-mode panel with a driver picker
 * and assign button, and a laps list sorted by Index descending, with an empty message shown
 * instead when IsEmpty is true. The constructor builds the tree, registers the list and picker by
 * name, and then binds to a view model that receives this view. Every public widget method
 * forwards to that view model.
 */
using Evvilio.Models;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Evvilio.Controls;
using Evvilio.Converters;
using Evvilio.Helper;
using Evvilio.ViewModels;
using Syncfusion.Maui.ListView;
using Syncfusion.Maui.ListView.Helpers;
using Syncfusion.Maui.DataSource;

namespace Evvilio.Views.Widgets;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class DriverLapsWidget : ContentView, IWidget
{
	/// <summary>
	/// Set to this so the picker index and assign command can bind through the widget's own
	/// BindingContext.
	/// </summary>
	private DriverLapsWidget root;
	private Picker DriverPickerAPP;
	private SfListView SFList;

	private DriverLapsWidgetViewModel viewModel;

	public DriverLapsWidget()
	{

		// Must run first, because it assigns SFList and DriverPickerAPP; registering before it
		// would register nulls.
		InitializeComponent();
		// The list and the picker are built in code; their names are registered so that the view
		// model finds them.
		Microsoft.Maui.Controls.Internals.INameScope names = new Microsoft.Maui.Controls.Internals.NameScope();
		Microsoft.Maui.Controls.Internals.NameScope.SetNameScope(this, names);
		names.RegisterName("SFList", SFList);
		names.RegisterName("DriverPickerAPP", DriverPickerAPP);
		viewModel = new DriverLapsWidgetViewModel(this);
		BindingContext = viewModel;
	}

	public void Initialize(Race raceData, string ID, long DriverID) => viewModel.Initialize(raceData, ID, DriverID);

	public void OpenEdit() => viewModel.Edit();

	public void CloseEdit() => viewModel.IsEditing = false;

	public void Update() => viewModel.Update();

	public void Clear() => viewModel.Clear();

    private async void DriverPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
       
    }

	/// <summary>
	/// On iOS the picker text color is set to black and on Android to white, replacing the dynamic
	/// White resource set just before it; on other platforms it is set to null.
	/// </summary>
	private void InitializeComponent()
	{
		root = this;
		Resources = new ResourceDictionary();
		Resources.Add("boolInverse", new InverseBoolConverter());

		// Driver name header
		var driverNameLabel = new CustomLabel
		{
			BackgroundColor = Colors.Transparent,
			HorizontalTextAlignment = TextAlignment.Start,
			VerticalTextAlignment = TextAlignment.Center,
			Padding = new Thickness(10),
			HorizontalOptions = LayoutOptions.Fill,
			VerticalOptions = LayoutOptions.Start
		};
		driverNameLabel.SetValue(CustomLabel.MaximunSizeProperty, 24d);
		driverNameLabel.SetValue(CustomLabel.MinimunSizeProperty, 14d);
		driverNameLabel.SetBinding(Label.TextProperty, "DriverName");
		driverNameLabel.SetDynamicResource(Label.TextColorProperty, "White");
		driverNameLabel.SetValue(VisualElement.StyleProperty, FindResource("MainTitleStyle"));
		driverNameLabel.SetValue(Label.FontFamilyProperty, FindResource("ExtraBoldItalicFont"));

		var deleteButton = new ImageButton
		{
			BackgroundColor = Colors.Transparent,
			HorizontalOptions = LayoutOptions.End,
			VerticalOptions = LayoutOptions.Start,
			Source = ImageSource.FromFile("delete"),
			WidthRequest = 16,
			HeightRequest = 16,
			Aspect = Aspect.AspectFit
		};
		deleteButton.SetBinding(VisualElement.IsVisibleProperty, "IsEditing");
		deleteButton.SetBinding(ImageButton.CommandProperty, "DeleteCommand");

		// Driver assignment (edit mode)
		var assignLabel = new CustomLabel
		{
			BackgroundColor = Colors.Transparent,
			HorizontalTextAlignment = TextAlignment.Start,
			VerticalTextAlignment = TextAlignment.Center,
			Padding = new Thickness(10),
			HorizontalOptions = LayoutOptions.Fill,
			VerticalOptions = LayoutOptions.Start
		};
		assignLabel.SetValue(CustomLabel.MaximunSizeProperty, 24d);
		assignLabel.SetValue(CustomLabel.MinimunSizeProperty, 10d);
		assignLabel.SetValue(Label.TextProperty, Translate("WidgetsPage_20"));
		assignLabel.SetDynamicResource(Label.TextColorProperty, "White");
		assignLabel.SetValue(VisualElement.StyleProperty, FindResource("MainTitleStyle"));
		assignLabel.SetValue(Label.FontFamilyProperty, FindResource("ExtraBoldItalicFont"));

		DriverPickerAPP = new Picker
		{
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.CenterAndExpand,
			WidthRequest = 100
		};
		DriverPickerAPP.SetValue(VisualElement.StyleProperty, FindResource("BigTitleStyle"));
		DriverPickerAPP.SetBinding(Picker.ItemsSourceProperty, "DriverList");
		DriverPickerAPP.ItemDisplayBinding = new Binding("Nombre");
		DriverPickerAPP.SetBinding(Picker.SelectedIndexProperty, new Binding("BindingContext.AssignedIndex", source: root));
		DriverPickerAPP.SetDynamicResource(Picker.TextColorProperty, "White");
		Color pickerTextColor = DeviceInfo.Platform == DevicePlatform.iOS ? Color.FromArgb("#000000")
			: DeviceInfo.Platform == DevicePlatform.Android ? Color.FromArgb("#FFFFFF")
			: null;
		DriverPickerAPP.SetValue(Picker.TextColorProperty, pickerTextColor);

		var assignButton = new Button
		{
			HorizontalOptions = LayoutOptions.EndAndExpand,
			VerticalOptions = LayoutOptions.Center,
			Padding = new Thickness(4, 0),
			HeightRequest = 40
		};
		assignButton.SetDynamicResource(VisualElement.BackgroundColorProperty, "Dark_Gray");
		assignButton.SetValue(Button.TextProperty, Translate("WidgetsPage_16"));
		assignButton.SetValue(VisualElement.StyleProperty, FindResource("bt_BigTitleStyle"));
		assignButton.SetDynamicResource(Button.TextColorProperty, "White");
		assignButton.SetBinding(Button.CommandProperty, new Binding("BindingContext.SetPlayerCommand", source: root));
		assignButton.SetValue(Button.FontFamilyProperty, FindResource("ExtraBoldItalicFont"));

		var assignInnerLayout = new StackLayout
		{
			Orientation = StackOrientation.Vertical,
			HorizontalOptions = LayoutOptions.Fill,
			VerticalOptions = LayoutOptions.StartAndExpand
		};
		assignInnerLayout.Children.Add(assignLabel);
		assignInnerLayout.Children.Add(DriverPickerAPP);
		assignInnerLayout.Children.Add(assignButton);

		var assignLayout = new StackLayout
		{
			Orientation = StackOrientation.Vertical,
			HorizontalOptions = LayoutOptions.Fill,
			VerticalOptions = LayoutOptions.StartAndExpand
		};
		assignLayout.SetBinding(VisualElement.IsVisibleProperty, "IsEditing");
		assignLayout.Children.Add(assignInnerLayout);

		// Laps list
		SFList = new SfListView
		{
			BackgroundColor = Colors.Transparent,
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.StartAndExpand,
			SelectionMode = Syncfusion.Maui.ListView.SelectionMode.Multiple,
			IsEnabled = true,
			ItemSize = 60
		};
		SFList.SetBinding(SfListView.ItemsSourceProperty, "ListData");
		SFList.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEmpty", converter: (IValueConverter)Resources["boolInverse"]));
		SFList.SetValue(Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.ListView.RowAnimationsEnabledProperty, false);
		var lapsDataSource = new DataSource();
		lapsDataSource.SortDescriptors.Add(new SortDescriptor
		{
			PropertyName = "Index",
			Direction = ListSortDirection.Descending
		});
		SFList.DataSource = lapsDataSource;
		SFList.ItemTemplate = CreateLapTemplate();

		var contentLayout = new StackLayout
		{
			Margin = new Thickness(0),
			Orientation = StackOrientation.Vertical,
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.Fill
		};
		contentLayout.Children.Add(driverNameLabel);
		contentLayout.Children.Add(deleteButton);
		contentLayout.Children.Add(assignLayout);
		contentLayout.Children.Add(SFList);

		// Empty message
		var emptyLabel = new Label
		{
			HorizontalOptions = LayoutOptions.Center,
			HorizontalTextAlignment = TextAlignment.Center
		};
		emptyLabel.SetValue(VisualElement.StyleProperty, FindResource("MainTitleStyle"));
		emptyLabel.SetValue(Label.FontFamilyProperty, FindResource("ExtraBoldItalicFont"));
		emptyLabel.SetValue(Label.TextProperty, Translate("WidgetsPage_8"));
		emptyLabel.SetDynamicResource(Label.TextColorProperty, "Secondary");

		var emptyLayout = new StackLayout
		{
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.StartAndExpand,
			Padding = new Thickness(12, 4)
		};
		emptyLayout.SetBinding(VisualElement.IsVisibleProperty, "IsEmpty");
		emptyLayout.SetDynamicResource(VisualElement.BackgroundColorProperty, "White");
		emptyLayout.Children.Add(emptyLabel);

		var frameLayout = new StackLayout
		{
			Margin = new Thickness(0),
			Orientation = StackOrientation.Vertical,
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.FillAndExpand
		};
		frameLayout.Children.Add(contentLayout);
		frameLayout.Children.Add(emptyLayout);

		var frame = new Frame
		{
			HasShadow = false,
			HorizontalOptions = LayoutOptions.FillAndExpand,
			VerticalOptions = LayoutOptions.FillAndExpand,
			CornerRadius = 0,
			Padding = new Thickness(4),
			Margin = new Thickness(0, 2),
			Content = frameLayout
		};
		frame.SetDynamicResource(VisualElement.BackgroundColorProperty, "Primary");
		frame.SetDynamicResource(Microsoft.Maui.Controls.Frame.BorderColorProperty, "Black");

		var mainLayout = new StackLayout
		{
			Padding = new Thickness(0),
			VerticalOptions = LayoutOptions.Fill,
			HorizontalOptions = LayoutOptions.Fill
		};
		mainLayout.Children.Add(frame);

		Content = mainLayout;
	}

}
