/*
 * Drives a training screen where the user picks a car, sets a pace percentage with a stepper, and
 * saves it as a new or existing PhantomDB record. Each stepper change sends a FRENO value for the
 * selected car through BluetoothManager. Finishing, leaving the page or switching cars sends FRENO
 * 100 to the car being released. Until a car is picked, stepper moves are ignored and finishing
 * only shows an error.
 */
using Mopups.Pages;
using Mopups.Services;
using Evvilio.Controls;
using Evvilio.Helper;
using Evvilio.Models;
using Evvilio.Models.Database;
using Evvilio.Services;
using Evvilio.Views.NavigationBar;
using System.Collections.ObjectModel;

namespace Evvilio.Views;

public partial class PhantomTrainingPage : ContentPage
{
    /// <summary>
    /// Empty means no car is picked yet. Otherwise it holds the chosen car's SyncID, which is the
    /// target of the Bluetooth writes.
    /// </summary>
    string selectedCar = string.Empty;
    /// <summary>
    /// Equals selectedCar after each successful pick, so on the next change it names the car being
    /// replaced.
    /// </summary>
    string OldselectedCar = string.Empty;

    CarDB cardb;
    PhantomDB phantomDB;
    /// <summary>
    /// Last stepper value applied to a selected car, stored as the record's speed when saving.
    /// </summary>
    double currentSpeed = 0;
    public PhantomTrainingPage(PhantomDB phantomdb)
    {
        InitializeComponent();
        stepper.ValueChanged += Slider_ValueChanged;

        buttonFinalize.Command = new Command(async () => await _FinishCommand());
        var command = buttonFinalize.Command;

        var actionCommands = new ObservableCollection<NavigationBarCommand>
            {
                new NavigationBarCommand { Icon = "navsave", Text = ResourceManagerHelper.GetTranslation("PhantomTrainingPage_2"), Command = command }
            };
        CustomNavigation.Initialize(true, ResourceManagerHelper.GetTranslation("PhantomTrainingPage_Title"), actionCommands, Colors.Transparent);

        phantomDB = phantomdb;
        // A saved speed such as "45" sets the stepper to 45. No car is selected yet, so the
        // ValueChanged handler sends nothing.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (phantomdb != null)
            {
                stepper.Value = Convert.ToInt32(phantomdb.speed);
                txtSpeed.Text = $"{phantomdb.speed.ToString()}%";
            }
            else
                txtSpeed.Text = $"{"30"}%";
        });
        // Fills the picker in the background, while the blocking call below decides whether any
        // car exists.
        _ = Task.Run(async () =>
        {
            var carlist = new List<Car>();
            carlist = await new CarController().GetSyncList();
            MainThread.BeginInvokeOnMainThread(() => CarPicker.ItemsSource = carlist);
        });
        var carsList = new CarController().GetSyncList().Result;
        // A null list sets neither the error dialog nor the description text.
        if (carsList != null)
        {
            // With no cars, show an error and return to the root page once this page is on the stack.
            if (carsList.Count() == 0)
            {
                MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("PhantomTrainingPage_3"), false, true));
                NavigatedTo += async (s, e) => await Navigation.PopToRootAsync();
            }
            else
                txtDescription.Text = ResourceManagerHelper.GetTranslation("PhantomTrainingPage_4");
        }
    }
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // The write runs in the background so the page can close without waiting for it.
        if (!string.IsNullOrEmpty(selectedCar))
            _ = Task.Run(async () =>
            {
                await BluetoothManager.Write(selectedCar, "FRENO", "100");
            });
    }
    private async Task _FinishCommand()
    {
        if (string.IsNullOrEmpty(selectedCar))
        {
            await MopupService.Instance.PushAsync(new CustomDialogPage(ResourceManagerHelper.GetTranslation("General_ERROR"), ResourceManagerHelper.GetTranslation("PhantomTrainingPage_3"), false, true));
            return;
        }
        // The FRENO 100 write goes out before the name prompt, whether or not the user then saves.
        await BluetoothManager.Write(selectedCar, "FRENO", "100");

        var popup = new PhantomEditControlPage(phantomDB == null ? "" : phantomDB.Nombre);
        await MopupService.Instance.PushAsync(popup);
        var resultcircuitname = await popup.PopupClosedTask;
        // A null result leaves the page open and saves nothing. Otherwise an existing record is
        // updated in place, and a missing one is inserted with the connected device ID as
        // circuitGUID.
        if (resultcircuitname != null)
        {
            var phantomController = new PhantomController();
            if (phantomDB == null)
                await phantomController.Insert(new PhantomDB { circuitGUID = BluetoothManager.connectedID.ToString(), Nombre = resultcircuitname.ToString(), speed = currentSpeed.ToString() });
            else
            {
                phantomDB.Nombre = resultcircuitname.ToString();
                phantomDB.speed = currentSpeed.ToString();
                await phantomController.Update(phantomDB);
            }
            await Navigation.PopAsync();
        }
    }
    void Slider_ValueChanged(object sender, ValueChangedEventArgs e)
    {
        // Moves made before a car is picked change neither the label nor currentSpeed.
        if (!string.IsNullOrEmpty(selectedCar))
        {
            txtSpeed.Text = $"{e.NewValue.ToString()}%";
            currentSpeed = e.NewValue;
            // Values above 30 turn the label red, while 30 itself keeps the dark colour.
            if (e.NewValue > 30)
                txtSpeed.TextColor = Colors.Red;
            else
                txtSpeed.TextColor = Color.FromHex("#27282f");
            _ = Task.Run(async () =>
            {
                // Sends the remainder to 100, negated: a value of 30 gives (100 - 30) * -1 = -70.
                await BluetoothManager.Write(selectedCar, "FRENO", ((100 - e.NewValue) * -1).ToString());
            });
        }
    }
    void CarPicker_SelectedIndexChanged(object sender, EventArgs e)
    {
        try
        {
            if (!string.IsNullOrEmpty(OldselectedCar))
            {
                // Copied to a local so the background writes target the old car even after the
                // fields below are overwritten.
                var previousCar = OldselectedCar;
                _ = Task.Run(async () =>
                {
                    await BluetoothManager.Write(previousCar, "REDU", "100");
                    await BluetoothManager.Write(previousCar, "FRENO", "100");
                });
            }
            // If the selection is cleared, the item is null and reading SyncID throws. The empty
            // catch then leaves both fields unchanged.
            selectedCar = ((Car)((Picker)sender).SelectedItem).SyncID;
            // The pace saved is the stepper's, even when it is not moved after the car is picked.
            currentSpeed = stepper.Value;

            OldselectedCar = selectedCar;
        }
        catch (Exception)
        { }
    }
}
