using Evvilio.Host;

PhonePlatform.Install(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evvilio"));
