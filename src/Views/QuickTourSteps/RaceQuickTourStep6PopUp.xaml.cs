/*
 * Quick-tour popup that asks for a name, shows its OK button once the name has at least three
 * characters, and on OK saves a driver built from that name plus a car assignment. It then
 * replaces the input with a translated welcome and calls NextEnable.
 */
using Mopups.Pages;
using Mopups.Services;
using Evvilio.Helper;
using Evvilio.Models.Database;

namespace Evvilio.Views.QuickTourSteps;

public partial class RaceQuickTourStep6PopUp : BaseQuickTourPage, IQuickTourLauncher
{
	public RaceQuickTourStep6PopUp() : base()
	{
		InitializeComponent();
	}

    public Task LaunchAsync()
	{
        return MopupService.Instance.PushAsync(this);
    }
    private void txtName_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!string.IsNullOrEmpty(txtName.Text))
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (txtName.Text.Length >= 3)
                {
                    btnOK.IsVisible = true;
                }
                else
                {
                    btnOK.IsVisible = false;
                }
            });
        }
    }

    private async void btnOK_Clicked(object sender, EventArgs e)
    {
        if (!string.IsNullOrEmpty(txtName.Text) && txtName.Text.Length >= 3)
        {
            DriverDB tmpDriverDB = new();
            tmpDriverDB.Nombre = txtName.Text.ToUpper();
            // The length check above keeps Substring from throwing. For example, "speedy" gives
            // the alias "SPE".
            tmpDriverDB.Alias = txtName.Text.Substring(0, 3).ToUpper();
            tmpDriverDB.Dorsal = 1;
            tmpDriverDB.Color = "Orange";
            await new DriverController().Insert(tmpDriverDB);

            CarAssignedDB carAssigmentDB = new CarAssignedDB();
            // Both IDs are fixed at 1, independent of the driver just inserted.
            carAssigmentDB.CarID = 1;
            carAssigmentDB.DriverID = 1;
            await new CarController().InsertAssigment(carAssigmentDB);
            // Runs after both inserts finish, so the welcome appears only once the data is saved.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                txtNameBlock.IsVisible = false;
                btnOK.IsVisible = false;
                this.txtWelcome.Text = String.Format(ResourceManagerHelper.GetTranslation("QuickTourPage_32"), txtName.Text.ToUpper());
                this.txtWelcome.IsVisible = true;
                NextEnable();
            });

        }
    }
}
