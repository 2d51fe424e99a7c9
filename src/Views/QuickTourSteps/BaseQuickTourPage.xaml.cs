/*
 * Base class for the pages of a step-by-step quick tour that is shown as popups on the Mopups
 * stack. Each page carries bindable step counters, visibility flags and two commands that the
 * constructor creates. Next pops the current popup and pushes the page given as the command
 * parameter. When that parameter is null, Next instead sets FirstTimeConfigured on the stored
 * config through ConfigController. Skip sets the same flag and then pops.
 */
using Mopups.Pages;
using Evvilio.Models;
using Evvilio.Models.Database;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel.DataAnnotations;
using System.Windows.Input;
using static Microsoft.Maui.Controls.Button;

namespace Evvilio.Views.QuickTourSteps;

public abstract partial class BaseQuickTourPage : PopupPage
{
    public static readonly BindableProperty ActualStepProperty = BindableProperty.Create(nameof(ActualStep), //name of the property  
                                              typeof(int), // property type 
                                              typeof(BaseQuickTourPage), // properties owner 
                                              0, // default value 
                                              BindingMode.OneWay); // binding mode

    public static readonly BindableProperty TotalStepsProperty = BindableProperty.Create(nameof(TotalSteps), typeof(int), typeof(BaseQuickTourPage), 0, BindingMode.OneWay);
    public static readonly BindableProperty NextCommandProperty = BindableProperty.Create(nameof(NextCommand), typeof(ICommand), typeof(BaseQuickTourPage), null, BindingMode.OneWay);
    /// <summary>
    /// Next never reads this property; the page it shows comes only from the command parameter.
    /// </summary>
    public static readonly BindableProperty NextPageProperty = BindableProperty.Create(nameof(NextPage), typeof(BaseQuickTourPage), typeof(BaseQuickTourPage), null, BindingMode.OneWay);
    public static readonly BindableProperty NextVisibleProperty = BindableProperty.Create(nameof(NextVisible), typeof(bool), typeof(BaseQuickTourPage), false, BindingMode.OneWay);
    public static readonly BindableProperty SkipCommandProperty = BindableProperty.Create(nameof(SkipCommand), typeof(ICommand), typeof(BaseQuickTourPage), null, BindingMode.OneWay);
    public static readonly BindableProperty FinalizeVisibleProperty = BindableProperty.Create(nameof(FinalizeVisible), typeof(bool), typeof(BaseQuickTourPage), false, BindingMode.OneWay);
    /// <summary>
    /// A plain field rather than a bindable property, so changing it does not notify bindings.
    /// </summary>
    public bool IsConfiguration = false;
    /// <summary>
    /// Kept per page instance and set only by Next, while its pop and push are awaited.
    /// </summary>
    bool isNavigating;
    public BaseQuickTourPage() 
    {
        InitializeComponent();
        // Command<T> hands the CommandParameter to Next as a BaseQuickTourPage, so a null
        // parameter reaches Next as null and takes the final-step branch.
        NextCommand = new Command<BaseQuickTourPage>(async (page) => await Next(page));
        SkipCommand = new Command(async () => await Skip());
    }

    public int ActualStep
    {
        get => (int)GetValue(ActualStepProperty);
        set => SetValue(ActualStepProperty, value);
    }

    public ICommand NextCommand
    {
        get => (ICommand)GetValue(NextCommandProperty);
        set => SetValue(NextCommandProperty, value);
    }

    public BaseQuickTourPage NextPage
    {
        get => (BaseQuickTourPage)GetValue(NextPageProperty);
        set => SetValue(NextPageProperty, value);
    }

    public bool NextVisible
    {
        get => (bool)GetValue(NextVisibleProperty);
        set => SetValue(NextVisibleProperty, value);
    }

    public bool FinalizeVisible
    {
        get => (bool)GetValue(FinalizeVisibleProperty);
        set => SetValue(FinalizeVisibleProperty, value);
    }
  
    

    public ICommand SkipCommand
    {
        get => (ICommand)GetValue(SkipCommandProperty);
        set => SetValue(SkipCommandProperty, value);
    }
    public int TotalSteps
    {
        get => (int)GetValue(TotalStepsProperty);
        set => SetValue(TotalStepsProperty, value);
    }

    async Task Next(BaseQuickTourPage page)
    {
        // Repeated taps during an ongoing transition return here, so the popup is not popped
        // twice.
        if (isNavigating)
            return;
        isNavigating = true;
        // The current step is popped before the next is pushed, so tour steps replace each other
        // instead of stacking.
        await Mopups.Services.MopupService.Instance.PopAsync();
        if(page != null)
        {
            await Mopups.Services.MopupService.Instance.PushAsync(page);
        }
        else 
        {
            // With no following page this is the last step, so the loaded config is updated with
            // FirstTimeConfigured set to true.
            ConfigController ctrl = new ConfigController();
            ConfigDB ctrlC = await ctrl.Get();
            ctrlC.FirstTimeConfigured = true;
            await ctrl.Update(ctrlC);
        }
        isNavigating = false;
    }

    public int GetCurrentStep()
    {
        return ActualStep;
    }

    public void Show()
    {
        // Show and Hide only change this page's IsVisible; they do not push or pop the popup.
        this.IsVisible = true;
    }
    public void Hide()
    {
        this.IsVisible = false;
    }
    public void NextEnable()
    {
        NextVisible = true;
    }
    public void FinalizeEnable()
    {
        FinalizeVisible = true;
    }

    async Task Skip()
    {
        // Unlike Next, Skip saves the config before popping, and it does not check isNavigating.
        ConfigController ctrl = new ConfigController();
        ConfigDB ctrlC = await ctrl.Get();
        ctrlC.FirstTimeConfigured = true;
        await ctrl.Update(ctrlC);
        await Mopups.Services.MopupService.Instance.PopAsync();
    }
}
