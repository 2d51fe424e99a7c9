/*
 * Backs a page that lists tracks. The constructor binds commands, sets up the page's navigation
 * bar with a single "new" action, and reloads whenever the page appears or a "TRACK_MODIFY"
 * message arrives. Every reload goes through ExecuteLoadItemsCommand, which calls LoadData and
 * discards any exception. ListTracks reports its item changes as a change of the property itself,
 * so bindings refresh.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Evvilio.Helper;
using Evvilio.Models.Database;
using Evvilio.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Threading.Tasks;
using SyneDex.Entities;
using Command = Microsoft.Maui.Controls.Command;

namespace Evvilio.ViewModels
{
    public partial class TracksViewModel : BaseViewModel<Track>
    {
        private Track selected;

        public Track Selected
        {
            get => selected;
            set => SetProperty(ref selected, value);
        }

        private bool open;

        public bool Open
        {
            get => open;
            set => SetProperty(ref open, value);
        }

        private bool hasCustom;

        public bool HasCustom
        {
            get => hasCustom;
            set => SetProperty(ref hasCustom, value);
        }


        private ObservableCollection<TrackDB> listTracks;

        public ObservableCollection<TrackDB> ListTracks
        {
            get => listTracks;
            set => SetProperty(ref listTracks, value);
        }

        private void ListTracks_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Re-raises item changes as a change of the ListTracks property, so bindings to the
            // property refresh along with those to the collection.
            OnPropertyChanged(nameof(ListTracks));
        }

        public void Init()
        {
            // Only this instance gets the handler below. A collection assigned later through the
            // ListTracks setter is not subscribed, so its item changes raise no ListTracks
            // notification.
            ListTracks = new ObservableCollection<TrackDB>();
            ListTracks.CollectionChanged += ListTracks_CollectionChanged;
        }

        public Command LoadItemsCommand { get; set; }
        public Command NewCommand { get; set; }
        public Command InfoCommand { get; set; }
        public Command DeleteCommand { get; set; }
        public Command ChangeTabCommand { get; set; }
        public Command EditCommand { get; set; }
        public Command SelectCommand { get; set; }

        ContentPage Context;

        public TracksViewModel(ContentPage context)
        {
            Context = context;
            Data = false;
            // Runs before any reload can be triggered, so ListTracks is not null when data
            // arrives.
            Init();
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
            NewCommand = new Command(async () => await _NewCommand());
            InfoCommand = new Command<string>(async (string id) => await _InfoCommand(id));
            ChangeTabCommand = new Command(async () => await _ChangeTabCommand());
            EditCommand = new Command<string>(async (string id) => await _EditCommand(id));
            SelectCommand = new Command<string>(async (string id) => await _SelectCommand(id));
            // Reloads every time the page is shown, not only the first time.
            Context.Appearing += async (s, e) => await ExecuteLoadItemsCommand();

            // The page must contain an element of this type named "CustomNavigation", or the
            // Initialize call below fails.
            var commands = Context.FindByName<Evvilio.Views.NavigationBar.CustomNavigationBar>("CustomNavigation");
            ObservableCollection<Evvilio.Views.NavigationBar.NavigationBarCommand> navigation = new ObservableCollection<Evvilio.Views.NavigationBar.NavigationBarCommand>();
            navigation.Add(new Evvilio.Views.NavigationBar.NavigationBarCommand
            {
                Icon = "navsave",
                Text = ResourceManagerHelper.GetTranslation("General_New", false),
                Command = NewCommand
            });
            commands.Initialize(true, ResourceManagerHelper.GetTranslation("TracksPage_Title", false), navigation, Colors.Transparent);

            // The payload is ignored, so any TrackDB modification triggers a full reload. That
            // reload is marshalled to the main thread because the list is bound to the UI.
            MessagingCenter.Subscribe<TrackDB>(this, "TRACK_MODIFY", (TrackDB sender) =>
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    await ExecuteLoadItemsCommand();
                });
            });
        }

        protected override async Task ExecuteLoadItemsCommand()
        {
            // Catching here keeps a failure in LoadData from escaping the async lambdas that call
            // this method.
            try
            {
                await LoadData();
            }
            catch (Exception)
            {

            }
        }
    }
}
