/*
 * Runs a training session for a safety car on a connected track. The user picks a car, sets its
 * speed with the stepper and marks when it should change lane, then can replay that timing in a
 * test and save it. Speed, lane-change and stop commands go out through BluetoothManager.Write,
 * while OnNewBLMessage reads lap messages to time each lap. The lap handler, the change-lane
 * button and the test timer share lapStart, pressedBox, boxIn and the test fields, with
 * testingMode choosing which path a message takes.
 */
using System.Collections.ObjectModel;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Helper;
using Evvilio.Services;
using Evvilio.Views.NavigationBar;
using Microsoft.Maui.Controls;

namespace Evvilio.Views;

public partial class PhantomSecurityTrainingPage : ContentPage
{
    /// <summary>
    /// selectedCar is the SyncID that every command goes to; OldselectedCar keeps the last picked
    /// car so it can be stopped when the picker moves to another one.
    /// </summary>
    private string selectedCar = string.Empty;
    private string OldselectedCar = string.Empty;

    CarDB cardb;
    PhantomDB phantomDB;

    public PhantomSecurityTrainingPage(PhantomDB phantomdb)
    {
        InitializeComponent();
        stepper.ValueChanged += Slider_ValueChanged;

        buttonFinalize.Command = new Command(async () => await _FinishCommand()); ;
        btnStartTest.Command = new Command(async () => await _TestCommand()); ;
        btnFinishTest.Command = new Command(async () => await _FinishTestCommand()); ;
        btnChangeLane.Command = new Command(async () => await _ChangeLaneCommand()); ;

        // The nav bar save entry reuses buttonFinalize's command, so both run _FinishCommand.
        Command cmd_buttonFinalize = (Command)buttonFinalize.Command;
        ObservableCollection<NavigationBarCommand> nav_cmds = new ObservableCollection<NavigationBarCommand>();

        nav_cmds.Add(new NavigationBarCommand { Icon = "navsave", Text = ResourceManagerHelper.GetTranslation("PhantomTrainingPage_2", false), Command = cmd_buttonFinalize });

        CustomNavigation.Initialize(_showBackButton: true, _labelString: ResourceManagerHelper.GetTranslation("PhantomTrainingPage_Title", false), _menuBarCommands: nav_cmds, Colors.Transparent);

        // Subscribed here and removed in OnDisappearing, so messages stop reaching the page once
        // it leaves.
        BluetoothManager.OnBLMessage += OnNewBLMessage;
        phantomDB = phantomdb;

        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (phantomdb != null)
            {
                // A saved record restores its speed; without one only the label shows 30% and the
                // stepper value is left as it is.
                stepper.Value = Convert.ToInt32(phantomdb.speed);
                txtSpeed.Text = string.Format("{0}%", phantomdb.speed.ToString());
            }
            else
                txtSpeed.Text = string.Format("{0}%", "30");
        });

        Device.InvokeOnMainThreadAsync(async () =>
        {
            var output = new List<Car>();
            output = await new CarController().GetSyncList();

            CarPicker.ItemsSource = output;
        });


        // A second, blocking fetch of the same list decides whether any car exists; the picker
        // itself is filled by the async call above.
        var carList = new CarController().GetSyncList().Result;
        if (carList != null)
        {
            if (carList.Count() == 0)
            {
                // With no cars there is nothing to train, so the page shows an error and leaves once
                // it is on the stack.
                Mopups.Services.MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR", false), ResourceManagerHelper.GetTranslation("PhantomTrainingPage_3", false), isMessage: false, isPhantom: true), true);
                NavigatedTo += async (s, e) => await Navigation.PopToRootAsync();
            }
            else
            {
                txtDescription.Text = ResourceManagerHelper.GetTranslation("PhantomTrainingPage_4", false);
            }
        }

        var configController = new ConfigController();
        var dbconfig = configController.Get().Result;
        // The flag is saved before the tour launches, so the tour appears only on the first visit.
        if (!dbconfig.FirstTimeConfiguredSafetyCar)
        {
            dbconfig.FirstTimeConfiguredSafetyCar = true;
            configController.Update(dbconfig);

            IQuickTourLauncher quickTourLauncher = QuickTourBuilder<QuickTourSteps.TrainingSafetyCarStep1PopUp>.Initialize()
                                                    .Next(new QuickTourSteps.TrainingSafetyCarStep2PopUp(), false)
                                                    .Next(new QuickTourSteps.TrainingSafetyCarStep3PopUp(), false)
                                                    .Next(new QuickTourSteps.TrainingSafetyCarStep4PopUp(), false)
                                                    .Build();

            Command cmd = new Command(async () =>
            {
                await quickTourLauncher.LaunchAsync();
            });

            // Execute starts the tour without awaiting it, so the constructor returns while the
            // tour runs.
            cmd.Execute(null);
        }
    }

    /// <summary>
    /// Records the lane-change point as the time from the lap start to the press, less 300 ms.
    /// Pressing 2 s after the lap start gives 1.7 s, stored as 17,000,000 ticks in pressedBox. It
    /// does nothing while a test runs.
    /// </summary>
    private async Task _ChangeLaneCommand()
    {
        if (!testingMode)
        {
            DateTime d = DateTime.Now;
            d = d.AddMilliseconds(-300);
            long ticksNow = d.Ticks;

            // lapStart is 0 until a lap message arrives, so a press before then is ignored.
            if (lapStart > 0 && ticksNow > lapStart)
            {
                await BluetoothManager.Write(selectedCar, "SILE", "");
                pressedBox = ticksNow - lapStart;
            }
        }
    }

    bool testingMode = false;
    bool isBoxEntry = false;

    /// <summary>
    /// Times are DateTime ticks, and 0 means not yet recorded, which _TestCommand checks for all
    /// three.
    /// </summary>
    long lapStart = 0;
    long pressedBox = 0;
    long boxIn = 0;

    private void OnNewBLMessage(object sender, string msg)
    {
        if (!testingMode)
        {
            if (msg.Contains("&VUEL") && msg.Contains("B"))
            {
                Device.InvokeOnMainThreadAsync(async () =>
                {
                    await SnackBarHelper.Show(this, ResourceManagerHelper.GetTranslation("PhantomSecurityTrainingPage_5", false), 5, false);
                });
                // A new lap clears the previous lane-change and box times, so the user must press
                // change lane again on every lap.
                lapStart = DateTime.Now.Ticks;
                pressedBox = 0;
                boxIn = 0;
            }

            if (msg.Contains("&VUEL") && msg.Contains("I"))
            {
                DateTime d = DateTime.Now;
                if (lapStart > 0 && d.Ticks > lapStart)
                {
                    boxIn = d.Ticks;
                    Device.InvokeOnMainThreadAsync(async () =>
                    {
                        await BluetoothManager.Write(selectedCar, "FRENO", "100");
                        await SnackBarHelper.Show(this, ResourceManagerHelper.GetTranslation("PhantomSecurityTrainingPage_6", false), 5, false);
                    });
                }
            }
        }
        else
        {
            if (msg.Contains("&VUEL") && msg.Contains("I"))
            {
                testBoxEntry = true;
                testingMode = false;
                Device.InvokeOnMainThreadAsync(async () =>
                {
                    await BluetoothManager.Write(selectedCar, "FRENO", "100");
                });
            }

            if (msg.Contains("&VUEL") && msg.Contains("B"))
            {
                // Each B message restarts the timer's clock and lets SILE be sent once more for
                // the new lap.
                testStartTime = DateTime.Now.Ticks;
                testChangeLaneCalled = false;
                Device.InvokeOnMainThreadAsync(async () =>
                {
                    BluetoothManager.ClearQueue(); 
                });
            }
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // Leaving the page brakes the car and cuts throttle, so it does not keep driving
        // unattended; a test running ends with it.
        testingMode = false;
        if (!string.IsNullOrEmpty(selectedCar))
        {
            Task.Run(async () =>
            {
                await BluetoothManager.Write(selectedCar, "FRENO", "100");
                await BluetoothManager.Write(selectedCar, "GASO", "0");
            });
        }

        BluetoothManager.OnBLMessage -= OnNewBLMessage;
    }

    long testStartTime = 0;
    bool testChangeLaneCalled = false;
    bool testBoxEntry = false;
    private async Task _TestCommand()
    {
        if (!testingMode)
        {
            if ((lapStart == 0 || boxIn == 0 || pressedBox == 0))
            {
                await Mopups.Services.MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_Ups", false), ResourceManagerHelper.GetTranslation("PhantomSecurityTrainingPage_4", false), isMessage: false, isPhantom: true), true);
            }

            testingMode = true;
            testBoxEntry = false;
            testChangeLaneCalled = false;
            testStartTime = 0;
            // Same speed mapping as the stepper: 30% becomes (100 - 30) * -1 = -70.
            await BluetoothManager.Write(selectedCar, "FRENO", ((100 - currentSpeed) * -1).ToString());

            Device.StartTimer(TimeSpan.FromMilliseconds(100), () =>
            {
                // testStartTime stays 0 until the first B message of the test, so no SILE is sent
                // before a lap starts.
                if (testStartTime != 0)
                {
                    if (DateTime.Now.Ticks >= (testStartTime + pressedBox))
                    {
                        Task.Run(async () =>
                        {
                            // testChangeLaneCalled keeps later ticks of the same lap from sending
                            // SILE again.
                            if (!testChangeLaneCalled)
                            {
                                testChangeLaneCalled = true;
                                await BluetoothManager.Write(selectedCar, "SILE", "");
                            }
                        });
                        // The timer keeps running until the pit entry is seen or the test ends, so
                        // later laps can repeat the lane change.
                        if (testBoxEntry)
                            return false;
                    }
                }
                return testingMode;
            });
        }
    }

    /// <summary>
    /// Ends a running test and brakes the car; with no test running it does nothing.
    /// </summary>
    private async Task _FinishTestCommand()
    {
        if (testingMode)
        {
            testingMode = false;
            await BluetoothManager.Write(selectedCar, "FRENO", "100");
        }
    }

    /// <summary>
    /// Needs a selected car, brakes it, then asks for a name in a popup. A null popup result saves
    /// nothing and leaves the page open; otherwise a new record is inserted or the passed one
    /// updated, and the page closes.
    /// </summary>
    private async Task _FinishCommand()
    {
        if (string.IsNullOrEmpty(selectedCar))
        {
            await Mopups.Services.MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR", false), ResourceManagerHelper.GetTranslation("PhantomTrainingPage_3", false), isMessage: false, isPhantom: true), true);
            return;
        }

        await BluetoothManager.Write(selectedCar, "FRENO", "100");

        var popup = new PhantomEditControlPage((phantomDB == null) ? "" : phantomDB.Nombre);
        await Mopups.Services.MopupService.Instance.PushAsync(popup, true);

        string formattedResult = await popup.PopupClosedTask;

        if (formattedResult is not null)
        {
            var ctrl = new PhantomController();

            if (phantomDB == null)
            {
                // ChangeLine holds pressedBox in ticks, speed holds the stepper value as text, and
                // circuitGUID comes from BluetoothManager.connectedID.
                await ctrl.Insert(new PhantomDB()
                {
                    circuitGUID = BluetoothManager.connectedID.ToString(),
                    Nombre = formattedResult.ToString(),
                    speed = currentSpeed.ToString(),
                    IsSecurity = true,
                    ChangeLine = pressedBox
                });
            }
            else
            {
                phantomDB.Nombre = formattedResult.ToString();
                phantomDB.speed = currentSpeed.ToString();
                phantomDB.ChangeLine = pressedBox;
                phantomDB.IsSecurity = true;
                await ctrl.Update(phantomDB);
            }

            await Navigation.PopAsync();
        }
    }

    double currentSpeed = 0;
    /// <summary>
    /// Changes are ignored during a test and before a car is picked. Above 30% the label turns red.
    /// The car gets FRENO with the negated remainder to 100, so 45% sends -55.
    /// </summary>
    private void Slider_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        if (!testingMode)
        {
            if (!string.IsNullOrEmpty(selectedCar))
            {
                txtSpeed.Text = String.Format("{0}%", e.NewValue.ToString());
                currentSpeed = e.NewValue;
                if (e.NewValue > 30)
                    txtSpeed.TextColor = Colors.Red;
                else
                    txtSpeed.TextColor = Color.FromHex("#27282f");

                Device.InvokeOnMainThreadAsync(async () =>
                {
                    await BluetoothManager.Write(selectedCar, "FRENO", ((100 - e.NewValue) * -1).ToString());
                });
            }
        }
    }

    private void CarPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        try
        {
            if (!string.IsNullOrEmpty(OldselectedCar))
            {
                // A local copy, so the stop goes to the old car after the field moves on.
                var previousCar = OldselectedCar;
                // The old car gets REDU, FRENO and GASO stop values before the new car is set up.
                Task.Run(async () =>
                {
                    await BluetoothManager.Write(previousCar, "REDU", "100");
                    await BluetoothManager.Write(previousCar, "FRENO", "100");
                    await BluetoothManager.Write(previousCar, "GASO", "0");
                });
            }

            // currentSpeed is copied from the stepper here, since stepper changes made before a
            // car was chosen never reached it.
            selectedCar = (((Picker)sender).SelectedItem as Car).SyncID;
            currentSpeed = stepper.Value;
            OldselectedCar = selectedCar;
            Task.Run(async () =>
            {
                await BluetoothManager.Write(selectedCar, "GASO", "1");
            });
        }
        catch (Exception)
        { }
    }
}
