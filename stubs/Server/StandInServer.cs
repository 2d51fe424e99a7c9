// Stand-in for the app's web API and SignalR hub: the routes the app calls,
// answered from the in-memory State. Hand-built bodies ({Email:'x'}) are read leniently with Newtonsoft.
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evvilio.Server;

public static class StandInServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<State>();
        builder.Services.AddSignalR();
        var app = builder.Build();
        var state = app.Services.GetRequiredService<State>();

        app.MapHub<FriendHub>("/ApiAlerts/friendHub");
        var api = app.MapGroup("/Api");

        // OAuth2 password grant: only activated, not deactivated accounts with the right password.
        api.MapPost("/Token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (state.Lock)
            {
                var account = state.ByName(form["username"]);
                if (form["grant_type"] != "password" || account == null || !account.Active || account.Deactivated || account.Password != form["password"])
                    return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
                var token = Guid.NewGuid().ToString("N");
                state.Tokens[token] = account;
                return Json(new { access_token = token, token_type = "bearer", userName = account.UserName });
            }
        });

        // Registration and activation: no token is needed.
        api.MapGet("/api/Profile/UserExist", (string user) => Locked(state, () => Json(state.ByName(user) != null)));
        api.MapGet("/api/Profile/EmailExist", (string email) => Locked(state, () => Json(state.ByEmail(email) != null)));
        api.MapPost("/api/Profile/Add", async (HttpRequest request) =>
        {
            var body = await Body(request);
            lock (state.Lock)
            {
                string userName = Str(body, "UserName"), email = Str(body, "Email"), password = Str(body, "Password");
                if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password) || state.ByName(userName) != null || state.ByEmail(email) != null)
                    return Json(false);
                var account = new Account
                {
                    UserName = userName, Email = email, Password = password, Name = Str(body, "NameSurname"), FirstName = Str(body, "FirstName"),
                    Birthday = body.GetValue("Birthday", StringComparison.OrdinalIgnoreCase)?.ToObject<DateTime>() ?? default,
                    ActivationCode = State.NewCode()
                };
                state.Accounts.Add(account);
                // The code is not delivered anywhere. State.Mail only prints it to the console and
                // records it, and a loopback caller reads it back through /test/mail.
                state.Mail(email, "activation code", account.ActivationCode);
                return Json(true);
            }
        });
        api.MapPost("/api/Profile/Activate", async (HttpRequest request) =>
        {
            var body = await Body(request);
            lock (state.Lock)
            {
                var account = state.ByEmail(Str(body, "email"));
                if (account == null || account.Active || !string.Equals(account.ActivationCode, Str(body, "token"), StringComparison.OrdinalIgnoreCase))
                    return Json(false);
                account.Active = true;
                account.ActivationCode = null;
                return Json(true);
            }
        });

        // Forgotten password: a code is mailed, then the code sets a new password.
        api.MapPost("/api/Profile/ForgotPasswordStart", async (HttpRequest request) =>
        {
            var body = await Body(request);
            lock (state.Lock)
            {
                var account = state.ByEmail(Str(body, "Email"));
                if (account == null || account.Deactivated)
                    return Json(false);
                account.RecoveryCode = State.NewCode();
                state.Mail(account.Email, "password recovery code", account.RecoveryCode);
                return Json(true);
            }
        });
        api.MapPost("/api/Profile/Recovery", async (HttpRequest request) =>
        {
            var body = await Body(request);
            lock (state.Lock)
            {
                var account = state.ByEmail(Str(body, "email"));
                string password = Str(body, "newPassword");
                if (account == null || account.RecoveryCode == null || string.IsNullOrEmpty(password) || !string.Equals(account.RecoveryCode, Str(body, "token"), StringComparison.OrdinalIgnoreCase))
                    return Json(false);
                account.Password = password;
                account.RecoveryCode = null;
                return Json(true);
            }
        });

        // The signed-in user's own profile.
        api.MapGet("/api/Profile/Get", (HttpContext c) => Authorized(state, c, me => Json(me.Profile(true))));
        api.MapPost("/api/Profile/ChangePassword", async (HttpContext c) =>
        {
            var body = await Body(c.Request);
            return Authorized(state, c, me =>
            {
                string password = Str(body, "newPassword");
                if (me.Password != Str(body, "oldPassword") || string.IsNullOrEmpty(password))
                    return Json(false);
                me.Password = password;
                return Json(true);
            });
        });
        api.MapPost("/api/Profile/UpdateUserImage", async (HttpContext c) =>
        {
            var body = await Body(c.Request);
            return Authorized(state, c, me =>
            {
                me.Image = Str(body, "image");
                return Json(true);
            });
        });
        api.MapPost("/api/Profile/Desactivate", (HttpContext c) => Authorized(state, c, me =>
        {
            me.Deactivated = true;
            foreach (var token in state.Tokens.Where(t => t.Value == me).Select(t => t.Key).ToList())
                state.Tokens.Remove(token);
            return Json(true);
        }));
        api.MapPost("/api/Profile/Backup", async (HttpContext c) =>
        {
            var body = await Body(c.Request);
            return Authorized(state, c, me =>
            {
                me.Backup = body.Properties().ToDictionary(p => p.Name, p => p.Value.Type == JTokenType.Null ? null : p.Value.ToString());
                return Json(true);
            });
        });
        api.MapGet("/api/Profile/RestoreBackup", (HttpContext c) => Authorized(state, c, me =>
        {
            if (me.Backup == null)
                return Json(null);
            var backup = new JObject { ["ID"] = 1, ["USERID"] = me.GUID };
            foreach (var entry in me.Backup)
                backup[entry.Key] = entry.Value;
            return Json(backup);
        }));

        // Other users, rankings and lap times.
        api.MapGet("/api/Profile/GetOtherUser", (HttpContext c, string USERID) => Authorized(state, c, me => Json(state.ById(USERID)?.Profile(false))));
        api.MapGet("/api/Track/GetGlobalRanking", (HttpContext c, string USERID) => Authorized(state, c, me => Json(state.TotalPoints(USERID))));
        api.MapGet("/api/Track/GetUserGlobalRanking", (HttpContext c, string USERID) => Authorized(state, c, me => Json(state.Position(USERID))));
        api.MapGet("/api/Track/GetProfileTracks", (HttpContext c, string USERID) => Authorized(state, c, me =>
            Json(state.Tracks(USERID).Select(t => new { t.Best.ID, Name = t.Best.TRACKID, t.Best.Time, t.Points }))));
        api.MapGet("/api/Track/GetFriend_Comparative", (HttpContext c, string USERID) => Authorized(state, c, me =>
            Json(state.Friends.Where(f => f.Item1 == USERID).Select(f => state.ById(f.Item2)).Where(a => a != null)
                .Select(a => new { User_ID = a.GUID, User_Name = a.UserName, Points = state.TotalPoints(a.GUID) }))));
        api.MapGet("/api/Track/GetVideo", (HttpContext c, int id) => Authorized(state, c, me => Json(state.Times.FirstOrDefault(t => t.ID == id)?.Video)));
        api.MapGet("/api/Track/GetTimeByTrack", (HttpContext c, string TRACKID) => Authorized(state, c, me =>
            Json(state.Times.Where(t => t.TRACKID == TRACKID).OrderBy(t => t.Time).Select(t => new { t.ID, t.TRACKID, t.USERID, t.Time, t.Speed, t.Video, User = state.ById(t.USERID)?.UserName }).FirstOrDefault())));
        api.MapPost("/api/Track/AddNewTime", async (HttpContext c) =>
        {
            var body = await Body(c.Request);
            return Authorized(state, c, me =>
            {
                string track = Str(body, "TRACKID");
                double time = body.GetValue("Time", StringComparison.OrdinalIgnoreCase)?.ToObject<double>() ?? 0;
                if (string.IsNullOrEmpty(track) || time <= 0)
                    return Json(false);
                state.Times.Add(new LapTime { ID = state.Times.Count + 1, TRACKID = track, USERID = me.GUID, Time = time, Video = Str(body, "Video"),
                    Speed = body.GetValue("Speed", StringComparison.OrdinalIgnoreCase)?.ToObject<double>() ?? 0 });
                return Json(true);
            });
        });

        // Friends: a request by id or by name, and removal.
        api.MapPost("/api/User/AddFriendRequest", async (HttpContext c) =>
        {
            var body = await Body(c.Request);
            return Authorized(state, c, me => Json(Request(state, me, state.ById(Str(body, "USERID")))));
        });
        api.MapPost("/api/User/AddFriendRequestByName", async (HttpContext c) =>
        {
            var body = await Body(c.Request);
            return Authorized(state, c, me => Json(Request(state, me, state.ByName(Str(body, "userName")))));
        });
        api.MapPost("/api/User/DeleteFriend", async (HttpContext c) =>
        {
            var body = await Body(c.Request);
            return Authorized(state, c, me =>
            {
                string other = Str(body, "USERID");
                bool removed = state.Friends.Remove((me.GUID, other)) | state.Friends.Remove((other, me.GUID));
                return Json(removed);
            });
        });

        // Friend list (friends Type 1, requests received Type 0), answering a request, user search, global ranking,
        // tournaments: forms that no file of the app shows (README.md).
        var hub = app.Services.GetRequiredService<IHubContext<FriendHub>>();
        api.MapGet("/api/User/GetFriendList", (HttpContext c) => Authorized(state, c, me => Json(
            state.Friends.Where(f => f.Item1 == me.GUID).Select(f => (Id: f.Item2, Type: 1))
                .Concat(state.Requests.Where(r => r.To == me.GUID).Select(r => (Id: r.From, Type: 0)))
                .Select(f => (Account: state.ById(f.Id), f.Type)).Where(f => f.Account != null)
                .Select(f => new { FriendID = f.Account.GUID, f.Account.UserName, f.Account.Image, f.Type }))));
        api.MapPost("/api/User/AcceptFriendRequest", async (HttpContext c) =>
        {
            var body = await Body(c.Request);
            return Authorized(state, c, me =>
            {
                string other = Str(body, "USERID");
                if (!state.Requests.Remove((other, me.GUID)))
                    return Json(false);
                state.Requests.Remove((me.GUID, other));
                state.Friends.Add((me.GUID, other));
                state.Friends.Add((other, me.GUID));
                _ = hub.Clients.Group(other).SendAsync("ACCEPT_FRIENDREQUEST", me.GUID);
                return Json(true);
            });
        });
        api.MapPost("/api/User/RejectFriendRequest", async (HttpContext c) =>
        {
            var body = await Body(c.Request);
            return Authorized(state, c, me => Json(state.Requests.Remove((Str(body, "USERID"), me.GUID))));
        });
        api.MapGet("/api/User/SearchUser", (HttpContext c, string userName) => Authorized(state, c, me =>
            Json(state.Accounts.Where(a => a != me && a.Active && !a.Deactivated && a.UserName.Contains(userName ?? "", StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Profile(false)))));
        api.MapGet("/api/Track/GetGlobalRankingList", (HttpContext c) => Authorized(state, c, me =>
            Json(state.Accounts.Where(a => a.Active && !a.Deactivated).Select(a => new { User = a.Profile(false), Points = state.TotalPoints(a.GUID) })
                .OrderByDescending(r => r.Points))));
        // Always an empty list here, since nothing in this server adds to State.Tournaments.
        api.MapGet("/api/Tournament/GetTournaments", (HttpContext c) => Authorized(state, c, me => Json(state.Tournaments)));

        // Support request: "mailed" to the support desk.
        api.MapPost("/api/Support/SendMail", async (HttpRequest request) =>
        {
            var body = await Body(request);
            // Nothing is mailed. The request is only printed to the console and always answered
            // true, even when fields are missing.
            Console.WriteLine($"[support] from {Str(body, "Name")} <{Str(body, "Email")}>: {Str(body, "Message")}");
            return Json(true);
        });

        // Loopback-only test endpoints: the last code mailed to an address, and a subscription set by a test.
        app.MapGet("/test/mail", (HttpContext c, string to) => Loopback(c, () => Locked(state, () =>
            Results.Text(state.Mails.LastOrDefault(m => string.Equals(m.To, to, StringComparison.OrdinalIgnoreCase)).Code ?? ""))));
        // A test hook mapped outside /Api. It sets IsSubscribed directly, and Profile(true) then
        // reports that value as both Premium and IsSubscribed. Unknown names and non-loopback
        // callers both get 404.
        app.MapPost("/test/subscribe", (HttpContext c, string user, bool on) => Loopback(c, () => Locked(state, () =>
        {
            var account = state.ByName(user);
            if (account == null)
                return Results.NotFound();
            account.IsSubscribed = on;
            return Results.Ok();
        })));
        return app;
    }

    static bool Request(State state, Account me, Account other)
    {
        if (other == null || other == me || !other.Active || other.Deactivated || state.Friends.Contains((me.GUID, other.GUID)))
            return false;
        state.Requests.Add((me.GUID, other.GUID));
        return true;
    }

    static IResult Json(object value) => Results.Text(JsonConvert.SerializeObject(value), "application/json");

    static IResult Locked(State state, Func<IResult> answer)
    {
        lock (state.Lock)
            return answer();
    }

    static IResult Authorized(State state, HttpContext c, Func<Account, IResult> answer)
    {
        string header = c.Request.Headers.Authorization.ToString();
        lock (state.Lock)
        {
            if (!header.StartsWith("Bearer ") || !state.Tokens.TryGetValue(header.Substring(7), out var me))
                return Results.Unauthorized();
            return answer(me);
        }
    }

    static IResult Loopback(HttpContext c, Func<IResult> answer) =>
        c.Connection.RemoteIpAddress != null && System.Net.IPAddress.IsLoopback(c.Connection.RemoteIpAddress) ? answer() : Results.NotFound();

    static async Task<JObject> Body(HttpRequest request)
    {
        string text = await new StreamReader(request.Body).ReadToEndAsync();
        try
        {
            return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
        }
        catch (JsonException)
        {
            return new JObject();
        }
    }

    static string Str(JObject body, string name) => body.GetValue(name, StringComparison.OrdinalIgnoreCase)?.ToString();
}

/// <summary>Friend notices: Hello names the user of a connection; SendFriendRequest tells that user's connections.</summary>
public class FriendHub : Hub
{
    public async Task Hello(string json)
    {
        string userId = JObject.Parse(json).Value<string>("UserID");
        Context.Items["user"] = userId;
        await Groups.AddToGroupAsync(Context.ConnectionId, userId);
    }

    public Task SendFriendRequest(string userId) =>
        Clients.Group(userId).SendAsync("NEWFRIEND_REQUESTRECEIVED", Context.Items.TryGetValue("user", out var me) ? me as string : "");
}
