/*
 * Runs the race screen's view model. It sizes the grid columns from the display, tracks
 * orientation and keeps the screen on while the page shows. On first setup it runs a guided tour,
 * and it routes each incoming lap message to the handler for the configured race mode. A digital
 * lap message arrives in two parts: the first is stored in the inherited car, lane and time
 * fields, and the second is dispatched. Analog laps are rebuilt into the same text form and
 * dispatched at once, with all message handling serialized under one lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics.Text;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Evvilio.Clases;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Views;
using Evvilio.Views.QuickTourSteps;
using Syncfusion.Maui.ImageEditor;
using Syncfusion.Maui.ListView;
using IDispatcher = Microsoft.Maui.Dispatching.IDispatcher;


namespace Evvilio.ViewModels
{
    public partial class RaceManagerViewModel : RaceManagerBase
    {
        private double columnwidth;
        private float imageDriverWidth;
        /// <summary>
        /// Boxed object used only as the lock in ProcessMessage, so one instance handles its lap
        /// messages one at a time; its bool value is never read.
        /// </summary>
        private object block = false;
        private ContentPage Context;
        private EventHandler OnStartRace;
        IEnumerable<Locale> locale;
        /// <summary>
        /// Last size passed to SizeChanged; starting at zero means the first nonzero size always
        /// triggers a layout update.
        /// </summary>
        private double width = 0;
        private double height = 0;
        /// <summary>
        /// Set only when the stored config says setup was never completed, which makes the
        /// constructor launch the quick tour.
        /// </summary>
        private bool isTutorial;

        public double ColumnWidth
        {
            get { return columnwidth; }
            set { SetProperty(ref columnwidth, value); }
        }

        public float ImageDriverWidth
        {
            get { return imageDriverWidth; }
            set { SetProperty(ref imageDriverWidth, value); }
        }

        public override Command LoadItemsCommand { get; set; }

        public ICommand ShowQuickTourCommand { get; }

        public RaceManagerViewModel(ContentPage context, RaceConfig config) : base(context, config, null)
        {
            Context = context;
            this.config = config;
            LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());

            // The delete-all button is shown only for analog races.
            btnDeleteAll.IsVisible = isAnalogic;
            idj = Context.FindByName<SfListView>("ItemsListView");

            // Blocks on the async lookup, so construction waits until the selected track is
            // loaded.
            selectedTrack = new TrackController().GetSelectedTrack().Result;

            if (new ConfigController().Get().Result.FirstTimeConfigured == false)
                isTutorial = true;

            if (isTutorial)
            {
                // Steps run in the order they are chained, so step 6 shows before step 4.
                // The driver and car that step 6 assigns join the grid when the tour ends.
                var lastStep = new RaceQuickTourStep4PopUp();
                lastStep.Disappearing += (s, e) => LoadItemsCommand.Execute(null);
                var quickTourLauncher = QuickTourBuilder<RaceQuickTourStep1PopUp>
                            .Initialize()
                            .Next(new RaceQuickTourStep2PopUp(), false)
                            .Next(new RaceQuickTourStep3PopUp(), false)
                            .Next(new RaceQuickTourStep6PopUp(), false)
                            .Next(lastStep, false)
                            .Build();

                // Executed right away, so the tour starts while the page is being built; outside
                // the tutorial this command stays null.
                ShowQuickTourCommand = new Command(async () => await quickTourLauncher.LaunchAsync());                
                ShowQuickTourCommand.Execute(null);
            }

            CalculateColumnsSize();

            // Hooked so that keep-screen-on is re-applied every time the page appears, not only
            // the first time.
            Context.Appearing += Context_Appearing;
        }

        private void Context_Appearing(object sender, EventArgs e)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (DeviceDisplay.Current.KeepScreenOn == false)
                    DeviceDisplay.Current.KeepScreenOn = true;
            });
        }

        private void CalculateColumnsSize()
        {
            // Pixel width divided by density gives device-independent units; for example, 1080 px
            // at density 2.75 is about 392.7, and a twelfth of that, about 32.7, becomes the
            // column width.
            double density = DeviceDisplay.MainDisplayInfo.Width / DeviceDisplay.MainDisplayInfo.Density;
            double columnWidth = density / 12;
            ColumnWidth = columnWidth;

            // Convert.ToInt32 rounds to the nearest whole number, so a column width of 32.7 gives
            // a driver image width of 33.
            ImageDriverWidth = Convert.ToInt32(ColumnWidth);
        }

        public void SizeChanged(double width, double height)
        {
            // Repeated reports of the same size are ignored, so orientation is recomputed only on
            // a real change.
            if (this.width != width || this.height != height)
            {
                this.width = width;
                this.height = height;

                UpdateLayout();
            }
        }

        private void UpdateLayout()
        {            
            // A square area counts as portrait, because only a strictly wider one sets landscape.
            if (width > height)
                IsLandscape = true;
            else
                IsLandscape = false;
        }

        protected override void ProcessMessageAnalogic(NewLapAnalogic lap)
        {
            // The line fills both the car and lane slots, so ProcessMessage finds three parts and,
            // because the race is analog, dispatches at once.
            ProcessMessage($"{lap.Line} {lap.Line} {lap.Time}");
        }

        /// <summary>
        /// A lap message "[car]&amp;VUEL lane time" keeps its car, lane and time; the time lacks its
        /// last digit, which comes as the next message "d\r\n" and is appended by the mode's
        /// handler (lap attack's here), so the crossing is handed over then. Analog laps come whole and go at once.
        /// </summary>
        protected override void ProcessMessage(string msg)
        {
            lock (block)
            {
                // Line breaks are dropped before splitting on spaces; for example, "[3]&VUEL 1
                // 1234\r\n" yields car "3", lane "1" and time "1234".
                string[] data = msg.Replace("\r\n", "").Split(' ');
                if (data.Length >= 3)
                {
                    coche = data[0].Replace("&VUEL", "").Replace("[", "").Replace("]", "");
                    pista = data[1];
                    tiempo = data[2];
                    // Digital messages stop here; the later digit message splits into fewer than
                    // three parts and skips this block.
                    if (!isAnalogic)
                        return;
                }

                switch (config.RaceMode)
                {
                    case Race.RaceMode.LapAttack:
                        // Appends the message's first character, the digit of a "d\r\n" message,
                        // so "1234" becomes "12345".
                        tiempo += msg.Substring(0, 1);
                        LapAttackGameMode(msg);
                        break;
                    case Race.RaceMode.FormulaE:
                        FormulaEGameMode(msg);
                        break;
                    case Race.RaceMode.Hunting:
                        HuntingGameMode(msg);
                        break;
                    case Race.RaceMode.Pursuit:
                        PursuitGameMode(msg);
                        break;
                    case Race.RaceMode.Online:
                        OnlineGameMode(msg);
                        break;
                    case Race.RaceMode.Ice:
                        IceGameMode(msg);
                        break;
                    // Any mode not listed above falls through to LapGameMode.
                    default:
                        LapGameMode(msg);
                        break;
                }
            }
        }
    }
}
