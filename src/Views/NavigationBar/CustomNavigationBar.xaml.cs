using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using System.Collections.ObjectModel;
using Evvilio.ViewModels;
using Button = Microsoft.Maui.Controls.Button;

namespace Evvilio.Views.NavigationBar;

public partial class CustomNavigationBar : ContentView
{
    /// <summary>
    /// Top bar shared by the main section pages; an optional strip goes in through BottomContent,
    /// and the bar shows the back button, the page title and the
    /// page's command buttons.
    /// </summary>
    public CustomNavigationBar()
    {
        InitializeComponent();
        viewModel = new NavigationBarViewModel(this);
        Header.BindingContext = viewModel;
    }

    private readonly NavigationBarViewModel viewModel;

    /// <summary>
    /// Sets up the header of a page: back button, title, the buttons on the right and the
    /// background colour.
    /// </summary>
    public void Initialize(bool _showBackButton, string _labelString, ObservableCollection<NavigationBarCommand> _menuBarCommands, Color color = default)
    {
        viewModel.HasBackButton = _showBackButton;
        TitleLabel.Text = _labelString;
        viewModel.Commands = _menuBarCommands;
        viewModel.BackgroundColor = color;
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
    public event EventHandler<int> TabSelected;
    void GeneralCommand(int index)
    {
        TabSelected?.Invoke(this, index);
    }
}
