/*
 * Runs an elimination race driven by lap messages from the cars. The constructor finds the page
 * controls and sets the lap target from the driver count. LoadItemsCommand shows the start-light
 * panel; LoadData then rebuilds race from the base class's serialized copy, fills ListData with
 * the same driver objects and sends each car its setup over Bluetooth. ProcessMessage counts laps
 * under a lock, re-ranks ListData and stops the last active car each time the leader finishes a
 * tenth lap. Once the shared final flag is set, ProcessMessage ignores further messages and the
 * finalize button is shown.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using Newtonsoft.Json;
using Evvilio.Clases;
using Evvilio.Models;
using Evvilio.Platform.Services;
using Evvilio.Services;
using Evvilio.Utils;
using Syncfusion.Maui.ListView;
using System.Globalization;

namespace Evvilio.ViewModels;

public class RaceLapAttackViewModel : RaceManagerBase
{
    #region Variables
    ContentPage Context;
    EventHandler OnStartRace;
    Label txtVueltas;
    Label txtMessage;
    SfListView listItems;
    /// <summary>
    /// Lock object that makes lap messages run one at a time, because ranking and elimination both
    /// read and change shared driver state.
    /// </summary>
    private Object block = false;

    #endregion

    public override Command LoadItemsCommand { get; set; }

    public RaceLapAttackViewModel(ContentPage context, RaceConfig config, Race raceconfig) : base(context, config, raceconfig)
    {
        this.Context = context;
        this.config = config;
        config.Laps = 0;
        LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());

        //Get Visual elements on page
        this.stackSemaforo = this.Context.FindByName<StackLayout>("stackSemaforo");
        this.stackCarrera = this.Context.FindByName<StackLayout>("stackCarrera");
        this.stackExit = this.Context.FindByName<StackLayout>("stackExit");
        this.imgSemaforo = this.Context.FindByName<MediaElement>("imgSemaforo");
        this.btnStart = this.Context.FindByName<Button>("btnStart");
        this.btnFinalize = this.Context.FindByName<Grid>("btnFinalize");

        txtVueltas = Context.FindByName<Label>("txtVueltas");
        listItems = Context.FindByName<SfListView>("ItemsListView");

        //Set number de vueltas del Juez
        config.Laps = raceconfig.Drivers.Count() * 10 - 10;
        txtVueltas.Text = string.Format("{0}", config.Laps.ToString());
    }

    private double width;
    private double height;
    private IEnumerable<Locale> locale;
    /// <summary>
    /// Orientation is re-evaluated only when the size really changes. A square area counts as
    /// portrait because width must exceed height.
    /// </summary>
    public void SizeChanged(double width, double height)
    {
        if (this.width != width || this.height != height)
        {
            this.width = width;
            this.height = height;
            UpdateLayout();
        }
    }
    private void UpdateLayout()
    {
        if (width > height)
        {
            IsLandscape = true;
        }
        else
        {
            IsLandscape = false;
        }
    }
    protected override void ProcessMessage(string msg)
    {
        lock (block)
        {
            if (!final)
            {
                try
                {
                    // The message is split on single spaces into car id, phantom flag and lap
                    // time. With fewer than three parts an exception is thrown and the catch below
                    // drops the message.
                    string[] data = msg.Split(new string[] { " " }, StringSplitOptions.None);
                    //Obtengo ID coche
                    string? carid = data[0].Replace("&VUEL", "").Replace("[", "").Replace("]", "");
                    String phantom = data[1];
                    String time = data[2];

                    if (race.Drivers.Where(d => d.carid == carid).ToList().Count() > 0)
                    {
                        int index = race.Drivers.IndexOf(race.Drivers.Where(d => d.carid == carid).First());
                        CultureInfo US = new CultureInfo("es-ES");
                        // Parsed with Spanish number format, where the comma is the decimal
                        // separator, so "12,345" reads as 12.345.
                        double lap = double.Parse(time, US);
                        // A driver's first message only stores LastLap and the timestamp, so the
                        // first crossing starts timing and counts no lap. Later messages flagged
                        // "I" are never counted.
                        if (race.Drivers[index].LastLap != 0)
                        {
                            if (phantom != "I")
                            {
                                if (race.Drivers[index].SelectedCar.Sound != 0)
                                    AudioService.PlayAudioFile(CarSoundUtil.ParseSound(race.Drivers[index].SelectedCar.Sound));

                                race.Drivers[index].Laps++;
                                race.Drivers[index].lastlapTimeSpan = DateTime.UtcNow.Ticks;
                                // This ordering is deferred, so every later enumeration re-sorts
                                // ListData. The sort uses only Laps and lastlapTimeSpan, not Active,
                                // so the last car still running is taken from the active ones.
                                var orderedList = ListData.OrderByDescending(d => d.Laps).ThenBy(v => v.lastlapTimeSpan);
                                int posicion = 1;
                                foreach (Drivers driver in orderedList)
                                {
                                    driver.Index = posicion;
                                    posicion++;
                                }

                                listItems.DataSource.Refresh();

                                // Reference comparison works because ListData holds the same
                                // objects as race.Drivers, added in LoadData. Only a lap by the
                                // leader clears messages, updates the label and can trigger an
                                // elimination.
                                if (race.Drivers[index] == orderedList.First())
                                {
                                    foreach (Drivers driver in orderedList)
                                    {
                                        driver.Message = string.Empty;
                                    }
                                    MainThread.BeginInvokeOnMainThread(() =>
                                    {
                                        // Shows the laps left to the target; for example, a target
                                        // of 30 with the leader on 12 shows 18.
                                        txtVueltas.Text = (config.Laps - race.Drivers[index].Laps).ToString();
                                    });

                                    if (race.Drivers[index].Laps % 10 == 0)
                                    {

                                        // Active cars are counted before the elimination. With 2
                                        // or fewer active, this elimination is the last one and
                                        // final is set, leaving one active car.
                                        int cocheenpista = orderedList.Where(d => d.Active == true).Count();
                                        // The last active car in the ranking has the fewest laps,
                                        // or among equal laps the latest timestamp.
                                        Drivers ultimo = orderedList.Where(d => d.Active == true).Last();
                                        if (cocheenpista <= 2)
                                            final = true;
                                        ultimo.currentSpeed = 30;
                                        ultimo.Active = false;
                                        // Not awaited, so ProcessMessage does not wait for the
                                        // Bluetooth write while holding the lock.
                                        Task.Run(async () => await BluetoothManager.Write(ultimo.carid, "STOP", ""));
                                        Text2Speech(string.Format(Helper.ResourceManagerHelper.GetTranslation("RaceLapAttackViewModel_01", false), ultimo.Name));
                                        ultimo.Message = Helper.ResourceManagerHelper.GetTranslation("RaceLapAttackViewModel_02", false);
                                    }
                                    else
                                    {
                                        // Between eliminations, every lap by the leader gives the
                                        // last active car a separate translated message.
                                        orderedList.Where(d => d.Active == true).Last().Message = Helper.ResourceManagerHelper.GetTranslation("RaceLapAttackViewModel_03", false);
                                    }
                                }
                                // Queued on every counted lap but acts only once final is set.
                                // orderedList is re-sorted when this runs, and its first entry is
                                // announced as the winner and given the closing message.
                                MainThread.BeginInvokeOnMainThread(() =>
                                {
                                    if (final)
                                    {
                                        Text2Speech(string.Format(Helper.ResourceManagerHelper.GetTranslation("RaceLapAttackViewModel_05", false), orderedList.First().Name));
                                        orderedList.First().Message = Helper.ResourceManagerHelper.GetTranslation("RaceLapAttackViewModel_04", false);
                                        btnFinalize.IsVisible = true;
                                    }
                                });
                            }
                        }
                        else
                        {
                            race.Drivers[index].LastLap = lap;
                            race.Drivers[index].lastlapTimeSpan = DateTime.UtcNow.Ticks;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure abandons the rest of the message; changes already made, such as
                    // an increased lap count, stay.
                    return;
                }
            }
        }
    }

    protected override async Task ExecuteLoadItemsCommand()
    {
        try
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                stackSemaforo.IsVisible = true;
                stackCarrera.IsVisible = false;
            });

            locale = await TextToSpeech.GetLocalesAsync();
            await LoadData();
        }


        catch (Exception ex)
        {
        }
    }

    public async Task LoadData()
    {
        // Prevents a second load from overlapping one that is still writing to the cars. An early
        // return still reaches finally, which clears IsBusy.
        if (IsBusy)
            return;
        IsBusy = true;

        try
        {
            ListData.Clear();
            // Race is rebuilt from the serialized copy on every load, so laps, messages and flags
            // restart from that copy rather than from the last race.
            race = JsonConvert.DeserializeObject<Race>(this.raceCopy);
            Data = race;
            foreach (var driver in race.Drivers)
            {
                ListData.Add(driver);

                // Every car first gets "GASO" with "0", before its type-specific setup.
                await BluetoothManager.Write(driver.carid, "GASO", "0");

                if (!driver.Phantom)
                {
                    if (!driver.Junior)
                    {
                        await WriteCarREDUVariables(driver);
                        await WriteCarFRENOVariables(driver);
                    }
                    else
                    {
                        // Junior cars get a tyre display of 100, a speed of config.JuniorSpeed and
                        // a brake value of 100 before the same REDU and FRENO writes.
                        driver.TyreShow = 100;
                        driver.currentSpeed = config.JuniorSpeed;
                        driver.currentFreno = 100;
                        await WriteCarREDUVariables(driver);
                        await WriteCarFRENOVariables(driver);
                    }
                }
                else
                {
                    // Phantom cars get a hard tyre, a full tyre display and "AUTO" with "1"
                    // instead of the REDU and FRENO writes.
                    SetNewTyre(driver, enumTyre.Duro, true);
                    driver.TyreShow = 100;
                    await BluetoothManager.Write(driver.carid, "AUTO", "1");
                }
            }
        }


        catch (Exception ex)
        {
            // A failed write stops setup of the remaining drivers; ListData keeps the drivers
            // added so far.
            return;
        }

        finally
        {
            IsBusy = false;
        }
    }

    protected override void EndOfTime()
    {
    }

    protected override void ProcessMessageAnalogic(NewLapAnalogic msg)
    {
    }
}
