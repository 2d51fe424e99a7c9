/*
 * Shows a popup where the user edits a CarFilter, and gives the result to the caller through an
 * awaitable task. The constructor copies an incoming filter onto the controls. The digital and
 * analogic buttons are greyed when their flag is off, and each picker selects the item equal to
 * the filter's value or falls back to index 0. The picker and button handlers then write each
 * change straight into the shared filter field. OK completes the task with that filter and Cancel
 * completes it with null, and both then pop the popup.
 */
using Mopups.Services;

using Evvilio.Clases;
using Evvilio.Helper;

namespace Evvilio.Views;

public partial class CarFilterPage : Mopups.Pages.PopupPage
{
    private TaskCompletionSource<CarFilter> _taskCompletionSource;
    /// <summary>
    /// Awaiting this yields the edited filter after OK or null after Cancel. Close pops the popup
    /// without setting a result.
    /// </summary>
    public Task<CarFilter>? PopupClosedTask => _taskCompletionSource.Task;
    CarFilter filter = new CarFilter();
    Color RedSCX = Color.FromHex("C13635");
    Color Light_Gray = Color.FromHex("e2e2e2");
    public CarFilterPage(CarFilter _filter, bool IsCancellable = false, bool canDismiss = true)
    {
		InitializeComponent();
        _taskCompletionSource = new TaskCompletionSource<CarFilter>();
        if (!IsCancellable)
        {
            btnCancel.IsVisible = false;
        }
        if (!canDismiss)
        {
            btnOK.IsVisible = false;
        }
        var displayInfo = DeviceDisplay.MainDisplayInfo;
        // With no incoming filter, the fresh filter starts with both flags on and the buttons keep
        // their markup colours.
        if (_filter != null)
        {
            filter = _filter;
            if (filter.Digital == false)
            {
                filterDigital.BackgroundColor = Light_Gray;
            }
            if (filter.Analogic == false)
            {
                filterAnalogic.BackgroundColor = Light_Gray;
            }
            // A change to SelectedIndex raises the matching SelectedIndexChanged handler, which
            // writes the item back into filter. So an unmatched Maker is replaced by the first
            // item whenever the fallback changes the index.
            bool Seleccionado = false;
            for (int i=0;i<pickerMaker.Items.Count();i++)
            {
                if (pickerMaker.Items[i] == filter.Maker)
                {
                    Seleccionado = true;
                    pickerMaker.SelectedIndex = i;
                    break;
                }
            }
            if (!Seleccionado)
            {
                pickerMaker.SelectedIndex = 0;
            }
            Seleccionado = false;
            for (int i = 0; i < pickerScale.Items.Count(); i++)
            {
                if (pickerScale.Items[i] == filter.Scale)
                {
                    Seleccionado = true;
                    pickerScale.SelectedIndex = i;
                    break;
                }
            }
            if (!Seleccionado)
            {
                pickerScale.SelectedIndex = 0;
            }
            Seleccionado = false;
            for (int i = 0; i < pickerBrand.Items.Count(); i++)
            {
                if (pickerBrand.Items[i] == filter.Brand)
                {
                    Seleccionado = true;
                    pickerBrand.SelectedIndex = i;
                    break;
                }
            }
            if (!Seleccionado)
            {
                pickerBrand.SelectedIndex = 0;
            }

        }
        else
        {
            filter.Digital = true;
            filter.Analogic = true;
        }
    }
    private void ButtonOK_Clicked(object sender, EventArgs e)
    {
        // The message goes out before the task completes or the popup is popped.
        MessagingCenter.Send<object>(this, "HideOsNavigationBar");
        if (_taskCompletionSource != null)
        {
            // TrySetResult does not throw if the task already has a result, so a repeated tap is
            // ignored.
            _taskCompletionSource.TrySetResult(filter);
        }
        MopupService.Instance.PopAsync(true);

    }

    private void ButtonCancel_Clicked(object sender, EventArgs e)
    {
        MessagingCenter.Send<object>(this, "HideOsNavigationBar");
        if (_taskCompletionSource != null)
        {
            _taskCompletionSource.TrySetResult(null);
        }
        MopupService.Instance.PopAsync(true);
    }
    public void Close()
    {
        // Any exception from popping is swallowed, so Close never throws.
        try
        {
            MopupService.Instance.PopAsync(true);
        }
        catch(Exception e)
        {
        }
    }
    void pickerMaker_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Reads the item at the new index and expects that index to lie within Items.
        filter.Maker = pickerMaker.Items[pickerMaker.SelectedIndex];
    }
    void pickerScale_SelectedIndexChanged(object sender, EventArgs e)
    {
        filter.Scale = pickerScale.Items[pickerScale.SelectedIndex];
    }
    void pickerBrand_SelectedIndexChanged(object sender, EventArgs e)
    {
        filter.Brand = pickerBrand.Items[pickerBrand.SelectedIndex];
    }
    /// <summary>
    /// Flips the flag and recolours the button, using RedSCX for on and Light_Gray for off.
    /// </summary>
    void filterDigital_Clicked(object sender, EventArgs e)
    {
        if (filter.Digital)
        {
            filter.Digital = false;
            filterDigital.BackgroundColor = Light_Gray;
        }
        else
        {
            filter.Digital = true;
            filterDigital.BackgroundColor = RedSCX;
        }
    }
    void filterAnalogic_Clicked(object sender, EventArgs e)
    {
        if (filter.Analogic)
        {
            filter.Analogic = false;
            filterAnalogic.BackgroundColor = Light_Gray;
        }
        else
        {
            filter.Analogic = true;
            filterAnalogic.BackgroundColor = RedSCX;
        }
    }
} 
