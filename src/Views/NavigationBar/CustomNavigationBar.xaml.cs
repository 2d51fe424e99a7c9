using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Evvilio.Constants;
using Evvilio.Pages;
using Evvilio.ViewModels;
using Button = Microsoft.Maui.Controls.Button;

namespace Evvilio.Views.NavigationBar;

[ContentProperty(nameof(Content))]
public partial class CustomNavigationBar : ContentView
{
    /// <summary>
    /// Top bar shared by the main section pages; the page body goes in through Content, an optional
    /// strip through BottomContent, and the bar shows the section labels, the highlighted tab and
    /// the connection icon.
    /// </summary>
    public CustomNavigationBar()
    {
        InitializeComponent();
        // The handler stays subscribed to a static event and is never removed, so each bar created
        // stays referenced by GeneralSettings.
        GeneralSettings.OnLanguageChange += UpdateLanguageTexts;
        UpdateLanguageTexts();
        // Runs in the constructor, before any binding context is set, so the view model is
        // normally null here and the offline icon is shown.
        UpdateBluetoothStatus();
    }

    void UpdateLanguageTexts()
    {
        lblHome.Text = Helpers.Localization.Get("General_Home");
        lblCar.Text = Helpers.Localization.Get("General_Cars");
        lblTracks.Text = Helpers.Localization.Get("General_Tracks");
        lblMyMenu.Text = Helpers.Localization.Get("General_MyMenu");
        lblHistory.Text = Helpers.Localization.Get("General_History");
        lblSuppliers.Text = Helpers.Localization.Get("General_Suppliers");
    }
   
    public static readonly BindableProperty ContentProperty =
        BindableProperty.Create(nameof(Content), typeof(View), typeof(CustomNavigationBar), null,
            propertyChanged: OnContentChanged);

    public View Content
    {
        get => (View)GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    public static readonly BindableProperty BottomContentProperty =
    BindableProperty.Create(
        nameof(BottomContent),
        typeof(View),
        typeof(CustomNavigationBar),
        null,
        propertyChanged: OnBottomContentChanged);

    public View BottomContent
    {
        get => (View)GetValue(BottomContentProperty);
        set => SetValue(BottomContentProperty, value);
    }

    /// <summary>
    /// Opens the settings page on top of the current Shell navigation stack.
    /// </summary>
    async void OnSetupTapped(object sender,EventArgs  e)
    {
        await Shell.Current.Navigation.PushAsync(new GeneralSettingsPage());
    }
    public static readonly BindableProperty HideCenterButtonProperty =
    BindableProperty.Create(
        nameof(HideCenterButton),
        typeof(bool),
        typeof(CustomNavigationBar),
        false,
        propertyChanged: OnHideCenterButtonChanged);

    public bool HideCenterButton
    {
        get => (bool)GetValue(HideCenterButtonProperty);
        set => SetValue(HideCenterButtonProperty, value);
    }

    private static void OnHideCenterButtonChanged(BindableObject bindable, object oldValue, object newValue)
    {
       
    }

    /// <summary>
    /// Moves the assigned view into BottomContentHost; null empties the host.
    /// </summary>
    static void OnBottomContentChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (CustomNavigationBar)bindable;

        control.BottomContentHost.Content = (View)newValue;
    }
    /// <summary>
    /// Maps the button's StyleId to a tab and raises TabSelected with its integer value; an unknown
    /// id or a sender that is not a Button falls back to Home.
    /// </summary>
    private void PurchaseClicked(object sender, EventArgs e)
    {
        SelectedTab tab = SelectedTab.Home;

        Button button = sender as Button;
        if (button != null)
        {
            switch (button.StyleId)
            {
                case "lblHome":
                    tab = SelectedTab.Home;
                    break;
                case "lblCars":
                    tab = SelectedTab.Cars;
                    break;
                case "lblTracks":
                    tab = SelectedTab.Tracks;
                    break;
                case "lblSuppliers":
                    tab = SelectedTab.Suppliers;
                    break;
                case "lblMenu":
                    tab = SelectedTab.MyMenu;
                    break;
                case "lblHistory":
                    tab = SelectedTab.History;
                    break;
            }
        }
        GeneralCommand((int)tab);

    }

    /// <summary>
    /// Places the new view in ContentHost when that named element exists, then refreshes the tab
    /// colours after a 10 ms delay.
    /// </summary>
    static async void OnContentChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var control = (CustomNavigationBar)bindable;

        if (control.FindByName("ContentHost") is ContentView host)
        {
            host.Content = (View)newValue;
            await Task.Delay(10);
            UpdateColors(control);
        }
    }

    private async void OnCart(object sender, TappedEventArgs e)
    {
        await Shell.Current.Navigation.PushAsync(new TrackCartsPage());
    }

    /// <summary>
    /// Needs a DrivePageViewModel as binding context; any other context makes the loop throw a
    /// NullReferenceException.
    /// </summary>
    static void UpdateColors(CustomNavigationBar control)
    {
        SelectedTab selectedTab = SelectedTab.Home;

        foreach(var tabs in (control.BindingContext as DrivePageViewModel).mViewFactoryModel.TabsList)
        {            
            // The first tab whose font colour equals the theme's PrimaryColor becomes the view
            // model's SelectedTab, and the method returns without touching the background colours.
            if(tabs.FontColor == Helpers.ThemeHelper.GetColor("PrimaryColor"))
            {
                (control.BindingContext as DrivePageViewModel).SelectedTab = tabs.Key;
                return;
            }
        }
        
         
        control.Home.BackgroundColor = Helpers.ThemeHelper.GetColor("BackgroundNavigationBar");
        control.Cars.BackgroundColor = Helpers.ThemeHelper.GetColor("BackgroundNavigationBar");
        control.Tracks.BackgroundColor = Helpers.ThemeHelper.GetColor("BackgroundNavigationBar");

        control.Suppliers.BackgroundColor = Helpers.ThemeHelper.GetColor("BackgroundNavigationBar");
        control.MyMenu.BackgroundColor = Helpers.ThemeHelper.GetColor("BackgroundNavigationBar");
        control.History.BackgroundColor = Helpers.ThemeHelper.GetColor("BackgroundNavigationBar");
       
        // selectedTab is still Home here, so this switch always takes the default branch and
        // highlights Home.
        switch (selectedTab)
        {
            case SelectedTab.Cars:
                
                control.Cars.BackgroundColor = Helpers.ThemeHelper.GetColor("SelectedTabBackground");
                break;
            case SelectedTab.Tracks:
                
                control.Tracks.BackgroundColor = Helpers.ThemeHelper.GetColor("SelectedTabBackground");
                break;
            case SelectedTab.Suppliers:
               
                control.Suppliers.BackgroundColor = Helpers.ThemeHelper.GetColor("SelectedTabBackground");
                break;
            case SelectedTab.MyMenu:
               
                control.MyMenu.BackgroundColor = Helpers.ThemeHelper.GetColor("SelectedTabBackground");
                break;
            case SelectedTab.History:
               
                control.History.BackgroundColor = Helpers.ThemeHelper.GetColor("SelectedTabBackground");
                break;
            default:
                
                control.Home.BackgroundColor = Helpers.ThemeHelper.GetColor("SelectedTabBackground");
                break;
        }
    }

    public event EventHandler<int> TabSelected;
    void GeneralCommand(int index)
    {
        TabSelected?.Invoke(this, index);
    }

    private void OnTabSelected(object sender, TappedEventArgs e)
    {
        // The tap parameter must be an integer string; anything else makes int.Parse throw.
        int index = int.Parse(e.Parameter.ToString());

        (this.BindingContext as DrivePageViewModel).TapCommand.Execute(index);
    }

    void UpdateBluetoothStatus()
    {
        var viewModel = BindingContext as DrivePageViewModel;
        // Offline whenever there is no DrivePageViewModel context or its ID reports offline.
        bool state = viewModel != null && viewModel.ID.isOnline;

        if(state)
        {
            imgBluetooth.Source = "bluetooth_online.png";
        }
        else
        {
            imgBluetooth.Source = "bluetooth_offline.png";
        }
    }
}
