// Stand-in for the app's web API (App resource "webapiurl", routes under /Api) and its SignalR hub
// (App resource "signalurl", /ApiAlerts/friendHub). Start: dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080
using Evvilio.Server;

var app = StandInServer.Build(args);
app.Run();
