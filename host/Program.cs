// The host: plays the phone for the app. Starts what MauiProgram builds as a platform does, then reads one
// command a line from standard input and prints the screen after each (README.md lists the commands).
using Evvilio.Host;

string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evvilio");
string api = null, hub = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--data": data = args[i + 1]; break;
        case "--api": api = args[i + 1]; break;
        case "--hub": hub = args[i + 1]; break;
        default: Console.Error.WriteLine("usage: host [--data DIR] [--api URL] [--hub URL]"); return 2;
    }
}

PhonePlatform.Install(data);
PhonePlatform.Start(Evvilio.MauiProgram.CreateMauiApp(), app =>
{
    if (api != null)
        app.Resources["webapiurl"] = api;
    if (hub != null)
        app.Resources["signalurl"] = hub;
});
PhonePlatform.Settle(TimeSpan.FromSeconds(10));

string line;
while (!PhonePlatform.Closed && (line = Console.ReadLine()) != null)
{
    var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    if (Console.IsInputRedirected)
        Console.WriteLine("> " + line.Trim());
    string command = words[0], name = words.ElementAtOrDefault(1), rest = words.ElementAtOrDefault(2);
    if (command == "quit")
        break;
    if (command == "wait" && double.TryParse(name, System.Globalization.CultureInfo.InvariantCulture, out double seconds))
        Thread.Sleep(TimeSpan.FromSeconds(seconds));
    else if (command == "track" && name != null)
    {
        // One line is one message of the track's control unit, ended as the unit ends its lines.
        if (!Plugin.BLE.Simulation.TrackUnit.Current.Send(line.Trim()[6..] + "\r\n"))
            Console.WriteLine("? the track is not connected");
    }
    else
        PhonePlatform.Run(() =>
        {
            string error = Commands.Run(command, name, rest);
            if (error != null)
                Console.WriteLine("? " + error);
            return Task.CompletedTask;
        });
    PhonePlatform.Settle(TimeSpan.FromSeconds(5));
    if (!PhonePlatform.Closed)
        PhonePlatform.Run(() => { Screen.Print(); return Task.CompletedTask; });
}
return 0;
