/*
 * Backs a navigation bar view with bindable state: back-button visibility, background colour and a
 * collection of bar commands. Its back command pops the current page from the navigation stack of
 * the content view passed to the constructor.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Evvilio.Views.NavigationBar;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Threading.Tasks;

namespace Evvilio.ViewModels
{
    public class NavigationBarViewModel : MasterViewModel
    {
        #region Properties

        /// <summary>
        /// Set once in the constructor; the back command uses its Navigation to leave the page.
        /// </summary>
        private ContentView Context;

        private bool hasBackButton;
        public bool HasBackButton
        {
            get { return hasBackButton; }
            set { SetProperty(ref hasBackButton, value); }
        }


        public Command BackButtonCommand { get; set; }


        private Color backgroundColor;
        public Color BackgroundColor
        {
            get { return backgroundColor; }
            set { SetProperty(ref backgroundColor, value); }
        }

        /// <summary>
        /// Starts as an empty collection, so bindings see a list before any command is added.
        /// </summary>
        private ObservableCollection<NavigationBarCommand> commands = new ObservableCollection<NavigationBarCommand>();
        public ObservableCollection<NavigationBarCommand> Commands
        {
            get { return commands; }
            set { SetProperty(ref commands, value); }
        }


        #endregion

        #region Constructor

        public NavigationBarViewModel(ContentView context)
        {
            this.Context = context;

            // The async lambda runs as a fire-and-forget action, so whoever executes the command
            // cannot await the pop.
            BackButtonCommand = new Command(async () =>
            {
                await _GoBack();
            });
        }

        #endregion

        private async Task _GoBack()
        {
            await Context.Navigation.PopAsync();
        }


        private void Commands_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnPropertyChanged(nameof(Commands));
        }

        protected override Task ExecuteLoadItemsCommand()
        {
            // This bar has nothing to load, so it returns an already completed task.
            return Task.CompletedTask;
        }
    }
}
