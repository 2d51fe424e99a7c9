/*
 * Drives an eight-page online tutorial. It builds the translated page list once, tracks the
 * current Position, and exposes a skip command whose behaviour depends on that position. Any
 * change to Position, whether from the skip command or another setter, re-checks whether the last
 * page is showing and swaps the button caption. On the last page, the skip command records in both
 * the stored config and GlobalSettings that the tutorial has been seen, then closes the modal
 * page. The load command runs LoadData and discards any exception it throws.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;

namespace Evvilio.ViewModels.Online;

public class OnlineTutorialViewModel : BaseViewModel<OnBoardingModel>
{
    private ContentPage Context;

    private int position;

    private string skipButtonText;

    public Command LoadItemsCommand { get; set; }

    public OnlineTutorialViewModel(ContentPage context)
    {
        Context = context;
        Data = false;
        LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
        // The caption is set directly here because the Position setter only refreshes it when the
        // value changes, and Position starts at 0 without ever being assigned.
        SetSkipButtonText(ResourceManagerHelper.GetTranslation("OnBoardingViewModel7_0"));
        InitializeOnBoarding();
        InitializeSkipCommand();
    }

    // This method for simply cleaner, readable code.
    private void SetSkipButtonText(string skipButtonText)
    {
        SkipButtonText = skipButtonText;
    }

    // This method for simply cleaner, readable code.
    private void InitializeOnBoarding()
    {
        ListData = new ObservableCollection<OnBoardingModel>
        {
            new()
            {
                Title = ResourceManagerHelper.GetTranslation("OnlineTutorialPage_0"),
                Content = ResourceManagerHelper.GetTranslation("OnlineTutorialPage_1"),
                ImageUrl = "healthy_habits.svg"
            },
            new()
            {
                Title = ResourceManagerHelper.GetTranslation("OnlineTutorialPage_2"),
                Content = ResourceManagerHelper.GetTranslation("OnlineTutorialPage_3"),
                ImageUrl = "time.svg"
            },
            new()
            {
                Title = ResourceManagerHelper.GetTranslation("OnlineTutorialPage_4"),
                Content = ResourceManagerHelper.GetTranslation("OnlineTutorialPage_5"),
                ImageUrl = "time.svg"
            },
            new()
            {
                Title = ResourceManagerHelper.GetTranslation("OnlineTutorialPage_6"),
                Content = ResourceManagerHelper.GetTranslation("OnlineTutorialPage_7"),
                ImageUrl = "time.svg"
            },
            new()
            {
                Title = ResourceManagerHelper.GetTranslation("OnlineTutorialPage_8"),
                Content = ResourceManagerHelper.GetTranslation("OnlineTutorialPage_9"),
                ImageUrl = "time.svg"
            },
            new()
            {
                Title = ResourceManagerHelper.GetTranslation("OnlineTutorialPage_10"),
                Content = ResourceManagerHelper.GetTranslation("OnlineTutorialPage_11"),
                ImageUrl = "time.svg"
            },
            new()
            {
                Title = ResourceManagerHelper.GetTranslation("OnlineTutorialPage_12"),
                Content = ResourceManagerHelper.GetTranslation("OnlineTutorialPage_13"),
                ImageUrl = "time.svg"
            },
            new()
            {
                Title = ResourceManagerHelper.GetTranslation("OnlineTutorialPage_14"),
                Content = ResourceManagerHelper.GetTranslation("OnlineTutorialPage_15"),
                ImageUrl = "time.svg"
            }
        };
    }

    // This method for simply cleaner, readable code.
    private void InitializeSkipCommand()
    {
        SkipCommand = new Command(() =>
        {
            // With eight pages the last index is 7: pressing at 6 moves to 7, and pressing at 7
            // exits instead of moving past the end.
            if (LastPositionReached())
                ExitOnBoarding();
            else
                MoveToNextPosition();
        });
    }

    /// <summary>
    /// Declared async void, so the skip command cannot await it or observe its failures.
    /// </summary>
    private async void ExitOnBoarding()
    {
        var _configController = new ConfigController();

        // The config is fetched by blocking on the task, then FirstTimeOnline is set both on it
        // and on the in-memory GlobalSettings so the two agree.
        var config = _configController.Get().Result;
        config.FirstTimeOnline = true;
        Evvilio.Clases.GlobalSettings.FirstTimeOnline = true;
        await _configController.Update(config);

        // The modal is popped only after the update is awaited, so the page closes once the flag
        // has been saved.
        await Application.Current.MainPage.Navigation.PopModalAsync();
    }

    private void MoveToNextPosition()
    {
        Position += 1;
    }

    private bool LastPositionReached()
    {
        // True only on exactly the last index; a Position beyond the end, such as 8 with eight
        // pages, is not treated as last.
        return Position == ListData.Count - 1;
    }

    public string SkipButtonText
    {
        get => skipButtonText;
        set => SetProperty(ref skipButtonText, value);
    }

    public int Position
    {
        get => position;
        set
        {
            // SetProperty returns false when the value is unchanged, so the caption is recomputed
            // only on a real move.
            if (SetProperty(ref position, value))
                UpdateSkipButtonText();
        }
    }

    private void UpdateSkipButtonText()
    {
        // Shows the finishing caption on the last page and the skip caption on every other page.
        if (LastPositionReached())
            SetSkipButtonText(ResourceManagerHelper.GetTranslation("OnBoardingViewModel6_2"));
        else
            SetSkipButtonText(ResourceManagerHelper.GetTranslation("OnBoardingViewModel7_0"));
    }

    public ICommand SkipCommand { get; private set; }

    protected override async Task ExecuteLoadItemsCommand()
    {
        try
        {
            // Any exception from LoadData is discarded, so the command never faults.
            await LoadData();
        }
        catch (Exception ex)
        {
        }
    }

    public async Task LoadData()
    {
        if (IsBusy) return;

        IsBusy = false;

        try
        {
        }
        finally
        {
            IsBusy = false;
        }
    }
}
