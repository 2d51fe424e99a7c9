/*
 * Keeps one app-wide SignalR hub connection and the page whose view model is refreshed when the
 * server sends friend events. Init must run first: it builds the connection from the URL in the
 * app resource signalurl, registers the event and reconnect handlers, starts the connection and
 * announces a user who is already signed in. Connect announces the user by sending Hello with the
 * connection id and user id, and it runs again after every automatic reconnect. Disconnect stops
 * the connection, and the next Connect starts it again.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;

namespace EvneTix.Providers
{
    internal static class HubConnectionProvider
    {
        /// <summary>
        /// Null until Init runs, so Init must come before Connect, Disconnect and Send.
        /// </summary>
        private static HubConnection hubConnection;
        /// <summary>
        /// Its BindingContext must be a MainPageViewModel, because both friend handlers cast it to
        /// that type.
        /// </summary>
        private static ContentPage Context;

        public static async Task Init(ContentPage context)
        {
            Context = context;
            var httpClientHandler = new HttpClientHandler();
            httpClientHandler.ClientCertificateOptions = ClientCertificateOption.Manual;

            try
            {
                string path = Application.Current.Resources["signalurl"].ToString();
                hubConnection = new HubConnectionBuilder()
                    .AddJsonProtocol(options => {
                        // A null naming policy keeps property names as declared instead of the
                        // camel case System.Text.Json uses by default.
                        options.PayloadSerializerOptions.PropertyNamingPolicy = null;
                    })
                    .WithUrl(path)
                    .WithAutomaticReconnect()
                    .Build();
                hubConnection.Reconnected += HubConnection_Reconnected;

                // The string payload is ignored; the friend list refresh is queued on the main
                // thread and the handler does not wait for it.
                hubConnection.On<string>("NEWFRIEND_REQUESTRECEIVED", user =>
                {
                    Device.InvokeOnMainThreadAsync(async () =>
                    {
                        await ((Evvilio.ViewModels.MainPageViewModel)Context.BindingContext).UpdateGetFriendList();
                    });
                });

                hubConnection.On<string>("ACCEPT_FRIENDREQUEST", user =>
                {
                    Device.InvokeOnMainThreadAsync(async () =>
                    {
                        await ((Evvilio.ViewModels.MainPageViewModel)Context.BindingContext).UpdateGetFriendList();
                    });
                });

                await hubConnection.StartAsync();
                // A sign-in made before the connection existed (the automatic one) is announced now.
                if (Evvilio.Models.SessionData.Logged_User != null)
                    await Connect();
            }
            catch (Exception ex)
            {
            }

        }

        /// <summary>
        /// The server sees a new connection id after an automatic reconnect, so the user is
        /// announced again.
        /// </summary>
        private static async Task HubConnection_Reconnected(string arg)
        {
            await Connect();
        }

        public static async Task Connect()
        {
            try
            {
                // A connection stopped at log-out is started again for the next sign-in.
                if (hubConnection.State == HubConnectionState.Disconnected)
                    await hubConnection.StartAsync();
                // ConnectionId is null while not connected, and then nothing is sent.
                if (hubConnection.ConnectionId != null)
                {
                    // Requires a signed-in user, because Logged_User.ID is read here.
                    Evvilio.Models.UserHub data = new Evvilio.Models.UserHub()
                    {
                        ConnectionId = hubConnection.ConnectionId,
                        UserID = Evvilio.Models.SessionData.Logged_User.ID
                    };
                    // The payload goes as one JSON string argument serialized with Newtonsoft, not
                    // as an object.
                    await Send("Hello", JsonConvert.SerializeObject(data));
                }
            }
            catch (Exception ex)
            {

            }
        }

        public static async Task Disconnect()
        {
            try
            {
                await hubConnection.StopAsync();
            }
            catch (Exception ex)
            {
            }
        }

        public static async Task Send(string Method, string data)
        {
            try
            {
                await hubConnection.InvokeAsync(Method, data);
            }
            catch (Exception ex)
            {
            }
        }

    }
}
