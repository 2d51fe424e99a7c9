using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using Evvilio.Services;

namespace Evvilio.ViewModels;

/// <summary>
/// Backs the status list shown by the page; each load appends the same starting message.
/// </summary>
public class ConnectionStatusViewModel: BaseViewModel
{
    private string _serverMessage = "Ready to connect...";
    public ObservableCollection<string> ListData { get; set; }
    public ICommand LoadItemsCommand { get; set; }
    public ICommand SendCommand { get; set; }
    public ICommand QueueCommand { get; set; }
    public ICommand ConnectToHubCommand { get; set; }
    private Page page;

    public ConnectionStatusViewModel(Page page)
    {
        Debug.WriteLine("INIT CONNECTIONSTATUSVIEWMODEL");
        this.page = page;
        ListData = new ObservableCollection<string>();

        LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
        SendCommand = new Command(async () => await OnSend(false));
        QueueCommand = new Command(async () => await OnSend(true));
        // What the track sends is listed while the page is shown.
        page.Appearing += (s, e) => BluetoothManager.OnBLMessage += OnNewBLMessage;
        page.Disappearing += (s, e) => BluetoothManager.OnBLMessage -= OnNewBLMessage;
    }

    private void OnNewBLMessage(object sender, string msg)
    {
        MainThread.BeginInvokeOnMainThread(() => ListData.Add(msg));
    }

    /// <summary>
    /// Sends the typed command to the typed car slot (the placeholder "01" when empty): straight
    /// to the track, or through the queue that waits for each reply.
    /// </summary>
    async Task OnSend(bool queued)
    {
        Entry txtCoche = page.FindByName<Entry>("txtCoche");
        Entry txtCommand = page.FindByName<Entry>("txtCommand");
        string coche = string.IsNullOrEmpty(txtCoche.Text) ? txtCoche.Placeholder : txtCoche.Text;
        if (queued)
            await BluetoothManager.Write(coche, txtCommand.Text.ToUpper());
        else
            await BluetoothManager.WriteDirectTesting(coche, txtCommand.Text.ToUpper(), "");
    }

    /// <summary>
    /// Runs synchronously with no await, so the message is added before the command returns; each
    /// pull-to-refresh appends another copy.
    /// </summary>
    async Task ExecuteLoadItemsCommand()
    {

        ListData.Add(_serverMessage);
    }
}
