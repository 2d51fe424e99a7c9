/*
 * Runs a pursuit race in which one driver, flagged IsThief, races ahead of the others. LoadData
 * rebuilds race from the serialized copy, gives each driver a starting message by role and sends
 * car setup over Bluetooth. ProcessMessage counts laps under a lock, but ignores pursuers' laps
 * until the thief's third lap sets perseguidoresReady. The thief wins on reaching config.Laps; a
 * pursuer wins once its lap count passes the thief's. Either outcome sets final and shows the
 * finalize button. final is not checked before counting, so later messages are still processed.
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

public class RacePursuitViewModel : RaceManagerBase
{
    #region Variables
    ContentPage Context;
    EventHandler OnStartRace;
    Label txtVueltas;
    SfListView listItems;
    /// <summary>
    /// Stays false until the thief's third lap. While it is false, pursuers' crossings after their
    /// first one are dropped before Laps is increased.
    /// </summary>
    bool perseguidoresReady;
    /// <summary>
    /// Lock object that makes lap messages run one at a time over shared driver and flag state.
    /// </summary>
    private Object block = false;

    #endregion

    public override Command LoadItemsCommand { get; set; }

    public RacePursuitViewModel(ContentPage context, RaceConfig config, Race raceconfig) : base(context, config, raceconfig)
    {
        this.Context = context;
        this.config = config;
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


        // The label starts as zero out of the lap target; after that, only thief laps change it.
        txtVueltas.Text = string.Format("0/{0}", config.Laps.ToString());
    }

    private double width;
    private double height;
    private IEnumerable<Locale> locale;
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
            try
            {
                // The message is split on single spaces into car id, phantom flag and lap time.
                // With fewer than three parts, the catch below drops it.
                string[] data = msg.Split(new string[] { " " }, StringSplitOptions.None);
                //Obtengo ID coche
                string? carid = data[0].Replace("&VUEL", "").Replace("[", "").Replace("]", "");
                String phantom = data[1];
                String time = data[2];

                if (race.Drivers.Where(d => d.carid == carid).ToList().Count() > 0)
                {
                    int index = race.Drivers.IndexOf(race.Drivers.Where(d => d.carid == carid).First());
                    CultureInfo US = new CultureInfo("es-ES");
                    // Parsed with Spanish number format, so a comma is the decimal separator.
                    double lap = double.Parse(time, US);
                    // A driver's first message only stores LastLap and the timestamp. This happens
                    // before the readiness check, so pursuers are timed from their first crossing
                    // even while they are held back.
                    if (race.Drivers[index].LastLap != 0)
                    {
                        if (phantom != "I")
                        {
                            if (race.Drivers[index].SelectedCar.Sound != 0)
                                AudioService.PlayAudioFile(CarSoundUtil.ParseSound(race.Drivers[index].SelectedCar.Sound));

                            //Process Laps
                            if (!race.Drivers[index].IsThief)
                            {
                                // Pursuers return here while the thief has fewer than three laps,
                                // so their count starts from 0 only after that point. For example,
                                // a pursuer crossing during the thief's second lap adds nothing.
                                if (!perseguidoresReady)
                                {
                                    return;
                                }
                            }

                            race.Drivers[index].Laps++;
                            race.Drivers[index].lastlapTimeSpan = DateTime.UtcNow.Ticks;
                            string msgVueltas = txtVueltas.Text;
                            // Ranks by most laps first, then by earliest last-lap timestamp, and
                            // writes 1, 2, 3 and so on into each driver's Index.
                            var orderedList = ListData.OrderByDescending(d => d.Laps).ThenBy(v => v.lastlapTimeSpan);
                            int posicion = 1;
                            foreach (Drivers driver in orderedList)
                            {
                                driver.Index = posicion;
                                posicion++;
                            }

                            listItems.DataSource.Refresh();
                            // Only thief laps rewrite the label text, formatted from the thief's
                            // laps and the target; a pursuer lap keeps the text read above.
                            if (race.Drivers[index].IsThief)
                            {
                                //Update Journey
                                msgVueltas = string.Format(Helper.ResourceManagerHelper.GetTranslation("RacePursuitViewModel_01", false), race.Drivers[index].Laps.ToString(), config.Laps.ToString());

                                // On the thief's third lap, pursuers get a new message, the
                                // "police" sound plays and perseguidoresReady lets their later
                                // laps count.
                                if (race.Drivers[index].Laps == 3)
                                {
                                    foreach (Drivers driver in race.Drivers.Where(d => d.IsThief == false))
                                    {
                                        driver.Message = Helper.ResourceManagerHelper.GetTranslation("RacePursuitViewModel_02", false);
                                    }
                                    AudioService.PlayAudioFile("police");
                                    Text2Speech(Helper.ResourceManagerHelper.GetTranslation("RacePursuitViewModel_02", false));
                                    // Perpersig ha dado 3 vueltas podemos salir a empezar a perseguir
                                    perseguidoresReady = true;
                                }
                                // On the thief's second lap, every pursuer gets a message, which
                                // is also spoken.
                                if (race.Drivers[index].Laps == 2)
                                {
                                    foreach (Drivers driver in race.Drivers.Where(d => d.IsThief == false))
                                    {
                                        // Perpersig ha superado la segunda vuelta le avisamos que salga es tarde para pillarlo
                                        driver.Message = Helper.ResourceManagerHelper.GetTranslation("RacePursuitViewModel_03", false);
                                    }
                                    Text2Speech(Helper.ResourceManagerHelper.GetTranslation("RacePursuitViewModel_03", false));
                                }
                                // With config.Laps of 10, the thief's tenth lap ends the race,
                                // giving the thief one message and every pursuer another. If the
                                // target is 2 or 3, the messages set above in the same call are
                                // overwritten here.
                                if (race.Drivers[index].Laps == config.Laps)
                                {
                                    foreach (Drivers driver in race.Drivers)
                                    {
                                        //Ha ganado perpersig
                                        if (driver.IsThief)
                                        {
                                            driver.Message = Helper.ResourceManagerHelper.GetTranslation("RacePursuitViewModel_04", false);
                                        }
                                        else
                                        {
                                            driver.Message = Helper.ResourceManagerHelper.GetTranslation("RacePursuitViewModel_05", false);
                                        }
                                    }
                                    final = true;
                                    Text2Speech(Helper.ResourceManagerHelper.GetTranslation("RacePursuitViewModel_06", false));
                                }
                            }
                            else
                            {
                                //Check total laps
                                Drivers thief = race.Drivers.Where(d => d.IsThief == true).First();
                                // A pursuer wins by passing the thief's lap count; for example,
                                // with the thief on 5, the pursuer's sixth lap ends the race.
                                // Pursuers start counting only once the thief has at least three
                                // laps, so a pursuer must gain at least four laps on the thief.
                                if (race.Drivers[index].Laps > thief.Laps)
                                {
                                    foreach (Drivers driver in race.Drivers)
                                    {
                                        //Ha ganado pollo
                                        if (driver.IsThief)
                                        {
                                            driver.Message = Helper.ResourceManagerHelper.GetTranslation("RacePursuitViewModel_07", false);
                                        }
                                        else
                                        {
                                            driver.Message = Helper.ResourceManagerHelper.GetTranslation("RacePursuitViewModel_08", false);
                                        }
                                    }
                                    final = true;
                                    // The announcement is formatted with the winning pursuer's
                                    // name.
                                    Text2Speech(string.Format(Helper.ResourceManagerHelper.GetTranslation("RacePursuitViewModel_09", false), race.Drivers[index].Name));
                                }
                            }
                            // The label changes on the main thread. When final is set, the
                            // finalize button is also shown.
                            MainThread.BeginInvokeOnMainThread(() =>
                            {

                                if (!final)
                                {
                                    txtVueltas.Text = msgVueltas;
                                }
                                else
                                {
                                    txtVueltas.Text = msgVueltas;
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
                // Any failure abandons the rest of the message; changes already made, such as an
                // increased lap count, stay.
                return;
            }
        }
    }

    protected override async Task ExecuteLoadItemsCommand()
    {
        try
        {
            // Shows the start-light panel and hides the race panel on the main thread before
            // loading.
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
        // Prevents overlapping loads. An early return still reaches finally, which clears IsBusy.
        if (IsBusy)
            return;
        IsBusy = true;

        try
        {
            ListData.Clear();
            // Race is rebuilt from the serialized copy on every load, so laps, roles and messages
            // restart from that copy.
            race = JsonConvert.DeserializeObject<Race>(this.raceCopy);
            Data = race;
            foreach (var driver in race.Drivers)
            {
                ListData.Add(driver);

                await BluetoothManager.Write(driver.carid, "GASO", "0");

                // Each driver gets a starting message by role; pursuers keep theirs until the
                // thief's second lap replaces it.
                if (driver.IsThief)
                {
                    driver.Message = Helper.ResourceManagerHelper.GetTranslation("RacePursuitViewModel_10", false);
                }
                else
                {
                    driver.Message = Helper.ResourceManagerHelper.GetTranslation("RacePursuitViewModel_11", false);
                }
                // Junior cars get fixed tyre, speed and brake values before the REDU and FRENO
                // writes. Phantom cars get a hard tyre and "AUTO" with "1" instead.
                if (!driver.Phantom)
                {
                    if (!driver.Junior)
                    {
                        await WriteCarREDUVariables(driver);
                        await WriteCarFRENOVariables(driver);
                    }
                    else
                    {
                        driver.TyreShow = 100;
                        driver.currentSpeed = config.JuniorSpeed;
                        driver.currentFreno = 100;
                        await WriteCarREDUVariables(driver);
                        await WriteCarFRENOVariables(driver);
                    }
                }
                else
                {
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
