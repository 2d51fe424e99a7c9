/*
 * Builds the ordered onboarding pages, tracks which one is showing, and drives one button that
 * either skips ahead or finishes. The constructor fills ListData with eleven entries of translated
 * title, content and an image name, sets the starting button label, and wires SkipCommand. Each
 * press advances Position by one or, on the last entry, saves the first-time-configured flag and
 * closes the modal page. Changing Position refreshes the label, so it switches once the final
 * index is reached and switches back if the user moves off it.
 */
using System.Collections.ObjectModel;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;

namespace Evvilio.ViewModels
{
    public class OnBoardingViewModel: BaseViewModel<OnBoardingModel>
    {
        #region Attributes
        ContentPage Context;

        #endregion

        #region Commands
        public Command LoadItemsCommand { get; set; }
        #endregion

        #region Constructor
        public OnBoardingViewModel(ContentPage context)
        {
            Context = context;
            Data = false;
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());

            // The label is set directly because Position starts at 0, and its setter refreshes the
            // label only when the value changes, so the first page would otherwise have no text.
            SetSkipButtonText(ResourceManagerHelper.GetTranslation("OnBoardingViewModel7_0"));
            
            InitializeOnBoarding();
            InitializeSkipCommand();
        }

        void SetSkipButtonText(string skipButtonText)
        {
            SkipButtonText = skipButtonText;
        }

        void InitializeOnBoarding()
        {
            // The order here is the page order, and the last index (10 for these eleven entries)
            // is what ends onboarding, so adding or removing entries moves the finish point.
            ListData = new ObservableCollection<OnBoardingModel>
            {
                new OnBoardingModel { Title = ResourceManagerHelper.GetTranslation("OnBoardingViewModel0_1"), Content = ResourceManagerHelper.GetTranslation("OnBoardingViewModel0_2"), ImageUrl = "healthy_habits.svg" },
                new OnBoardingModel { Title = ResourceManagerHelper.GetTranslation("OnBoardingViewModel0_3"), Content = ResourceManagerHelper.GetTranslation("OnBoardingViewModel1_0"), ImageUrl = "time.svg" },
                new OnBoardingModel { Title = ResourceManagerHelper.GetTranslation("OnBoardingViewModel1_1"), Content = ResourceManagerHelper.GetTranslation("OnBoardingViewModel1_2"), ImageUrl = "time.svg" },
                new OnBoardingModel { Title = ResourceManagerHelper.GetTranslation("OnBoardingViewModel2_0"), Content = ResourceManagerHelper.GetTranslation("OnBoardingViewModel2_1"), ImageUrl = "visual_data.svg" },
                new OnBoardingModel { Title = ResourceManagerHelper.GetTranslation("OnBoardingViewModel2_2"), Content = ResourceManagerHelper.GetTranslation("OnBoardingViewModel3_0"), ImageUrl = "racetrack" },
                new OnBoardingModel { Title = ResourceManagerHelper.GetTranslation("OnBoardingViewModel3_1"), Content = ResourceManagerHelper.GetTranslation("OnBoardingViewModel3_2"), ImageUrl = "helmet" },
                new OnBoardingModel { Title = ResourceManagerHelper.GetTranslation("OnBoardingViewModel4_0"), Content = ResourceManagerHelper.GetTranslation("OnBoardingViewModel4_1"), ImageUrl = "racingcar" },
                new OnBoardingModel { Title = ResourceManagerHelper.GetTranslation("OnBoardingViewModel4_2"), Content = ResourceManagerHelper.GetTranslation("OnBoardingViewModel5_0"), ImageUrl = "carcrash" },
                new OnBoardingModel { Title = ResourceManagerHelper.GetTranslation("OnBoardingViewModel5_1"), Content = ResourceManagerHelper.GetTranslation("OnBoardingViewModel5_2"), ImageUrl = "confetti" },
                new OnBoardingModel { Title = "SXDriver", Content = ResourceManagerHelper.GetTranslation("OnBoardingViewModel6_0"), ImageUrl = "visual_data.svg" },
                new OnBoardingModel { Title = ResourceManagerHelper.GetTranslation("OnBoardingViewModel6_1"), Content = "", ImageUrl = "visual_data.svg" }
            };
        }

        void InitializeSkipCommand()
        {
            // One command serves both roles: before the last page it steps forward, and on the
            // last page it finishes instead of stepping.
            SkipCommand = new Command(() =>
            {
                if (LastPositionReached())
                    ExitOnBoarding();
                else
                    MoveToNextPosition();
            });
        }

        /// <summary>
        /// The configuration row is read, flagged and written back before the modal page is popped,
        /// so the flag is stored before onboarding disappears.
        /// </summary>
        private async void ExitOnBoarding()
        {
            ConfigController configController = new ConfigController();
            ConfigDB cnf = configController.Get().Result;
            cnf.FirstTimeConfigured = true;

            await configController.Update(cnf);

            await Application.Current.MainPage.Navigation.PopModalAsync();
        }

        private void MoveToNextPosition()
        {
            // No upper bound is checked here; SkipCommand calls this only after
            // LastPositionReached returned false.
            int newPosition = Position + 1;
            Position = newPosition;
        }

        /// <summary>
        /// For the eleven entries this is true only when Position is exactly 10.
        /// </summary>
        private bool LastPositionReached() => Position == ListData.Count-1;
        #endregion

        #region Properties

        private string _skipButtonText;
        public string SkipButtonText
        {
            get => _skipButtonText;
            set => SetProperty(ref _skipButtonText, value);
        }

        private int _position;
        public int Position
        {
            get => _position;
            set
            {
                // The label is recomputed only when SetProperty reports that the value actually
                // changed.
                if (SetProperty(ref _position, value))
                {
                    UpdateSkipButtonText();
                }
            }
        }

        private void UpdateSkipButtonText()
        {
            // For example, moving from 9 to 10 shows the finishing label, and moving from 10 back
            // to 9 restores the skip label.
            if (LastPositionReached())
                SetSkipButtonText(ResourceManagerHelper.GetTranslation("OnBoardingViewModel6_2"));
            else
                SetSkipButtonText(ResourceManagerHelper.GetTranslation("OnBoardingViewModel7_0"));
                
        }

        /// <summary>
        /// Assigned once in the constructor; the private setter keeps views from replacing it.
        /// </summary>
        public System.Windows.Input.ICommand SkipCommand { get; private set; }

        #endregion

        /// <summary>
        /// Any exception raised by LoadData is caught and discarded, so the command never surfaces
        /// an error to its caller.
        /// </summary>
        async protected override Task ExecuteLoadItemsCommand()
        {
            try
            {
                await LoadData();
            }
            catch (Exception) { }
        }

        public async Task LoadData()
        {
            if (IsBusy)
                return;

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
}
