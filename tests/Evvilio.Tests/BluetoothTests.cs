using System.Collections.Concurrent;
using Evvilio.Host;
using Evvilio.Services;
using Plugin.BLE.Simulation;

namespace Evvilio.Tests;

// The link to the track's control unit: BluetoothManager (static, one link for the whole app)
// against the simulated unit of stubs/Plugin.BLE. The link is made once, for all tests here, in the
// collection of the tests that install the phone's platform, so that none runs alongside.
public class TrackLink
{
    public readonly ConcurrentQueue<string> Messages = new();
    public readonly ConcurrentQueue<string> Events = new();

    public TrackLink()
    {
        PhonePlatform.Install(Path.Combine(Path.GetTempPath(), "evvilio-tests-ble"));
        TrackUnit.Current.HasPit = false;
        var ready = new TaskCompletionSource();
        BluetoothManager.OnBLMessage += (s, msg) => Messages.Enqueue(msg);
        BluetoothManager.OnNewCircuit += (s, id) => Events.Enqueue("new circuit " + id);
        BluetoothManager.OnConnected += (s, id) => Events.Enqueue("connected " + id);
        BluetoothManager.OnHasPIT += (s, pit) => Events.Enqueue("pit " + pit);
        BluetoothManager.OnVersionUpdated += (s, updated) => Events.Enqueue("version " + updated);
        BluetoothManager.OnConnectionReady += (s, value) => ready.TrySetResult();
        BluetoothManager.Start().Wait();
        if (BluetoothManager.connected)
        {
            BluetoothManager.Disconnect().Wait();
            WaitFor(() => !BluetoothManager.connected);
        }
        BluetoothManager.autoconnect = true;
        BluetoothManager.Connect().Wait();
        ready.Task.Wait(TimeSpan.FromSeconds(30));
        TrackUnit.Current.HasPit = true;
    }

    public bool WaitFor(Func<bool> condition, int ms = 3000)
    {
        return SpinWait.SpinUntil(condition, ms);
    }
}

[Collection("App data")]
public class BluetoothTests : IClassFixture<TrackLink>
{
    private readonly TrackLink link;

    public BluetoothTests(TrackLink link)
    {
        this.link = link;
        BluetoothManager.ClearQueue();
    }

    [Fact]
    public void ConnectingFindsTheUnitAndRunsTheStartSequence()
    {
        string id = TrackUnit.Current.Id.ToString();
        Assert.True(BluetoothManager.connected);
        Assert.True(link.WaitFor(() => link.Events.Contains("connected " + id)));
        Assert.Equal(new[] { "new circuit " + id, "pit False", "version True" },
            link.Events.Where(e => !e.StartsWith("connected")).Take(3));
        Assert.False(BluetoothManager.hasPIT);
        Assert.True(BluetoothManager.isUpdated);
    }

    [Fact]
    public async Task AFirmwareOutsideTheListIsNotUpdated()
    {
        TrackUnit.Current.Firmware = "P-04.10";
        try
        {
            await BluetoothManager.Write("01", "VERS");
            Assert.True(link.WaitFor(() => link.Events.Contains("version False")));
            Assert.False(BluetoothManager.isUpdated);
        }
        finally
        {
            TrackUnit.Current.Firmware = "P-04.20";
        }
    }

    [Fact]
    public async Task TheQueueMovesOnlyOnAReplyNamingACommand()
    {
        // Replies still on their way to earlier commands would advance the queue: let them land first.
        int count;
        do
        {
            count = link.Messages.Count;
            Thread.Sleep(300);
        }
        while (count != link.Messages.Count);
        BluetoothManager.ClearQueue();
        // The unit does not answer a command it does not know, so the next one waits behind it.
        await BluetoothManager.Write("01", "XXXX");
        await BluetoothManager.Write("09", "REDU", "50");
        TrackUnit.Current.Send("&PRESENTO 0X12\r\n");
        TrackUnit.Current.Send("&APAGADO 0X12\r\n");
        Assert.True(link.WaitFor(() => link.Messages.Contains("&APAGADO 0X12\r\n")));
        Assert.False(link.WaitFor(() => link.Messages.Contains("&OK,[REDU,09]\r\n"), 500));

        TrackUnit.Current.Send("&OK,[STOP,01]\r\n");
        Assert.True(link.WaitFor(() => link.Messages.Contains("&OK,[REDU,09]\r\n")));
    }

    [Fact]
    public void ALapMessageReachesOnBLMessage()
    {
        TrackUnit.Current.Send("[0X12]&VUEL B 12,34");
        TrackUnit.Current.Send("5\r\n");
        Assert.True(link.WaitFor(() => link.Messages.Contains("5\r\n")));
        var messages = link.Messages.ToList();
        Assert.Equal(messages.IndexOf("[0X12]&VUEL B 12,34") + 1, messages.IndexOf("5\r\n"));
    }
}
