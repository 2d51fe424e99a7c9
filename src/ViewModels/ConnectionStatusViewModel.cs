using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows.Input;
using Microsoft.Maui.Controls;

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

    public ConnectionStatusViewModel(Page page)
    {
        Debug.WriteLine("INIT CONNECTIONSTATUSVIEWMODEL");
        ListData = new ObservableCollection<string>();

        LoadItemsCommand = new Command(async () => await ExecuteLoadItemsCommand());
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
