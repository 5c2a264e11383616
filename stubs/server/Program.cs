// A plain stand-in for the game server: its settings, its routes and the program that runs them.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Jaltador.Server;

/// <summary>
/// Builds the stand-in server from its command line. Every setting has a default, so a plain start
/// listens on http://127.0.0.1:5080 and just works.
/// </summary>
public static class StandInServer
{
    static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        var config = builder.Configuration;
        if (string.IsNullOrEmpty(config["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
        int Int(string key, int fallback) => int.TryParse(config[key], out var v) ? v : fallback;
        var settings = new Settings
        {
            Seed = Int("seed", 1), LatestCode = Int("latest-code", 16), LatestName = config["latest-name"] ?? "0.9.1",
            MinimumCode = Int("minimum-code", 1), Mandatory = config["mandatory"] == "true", Deferred = config["deferred"] == "true",
            Epoch = config["epoch"] ?? "1", Cash = Int("cash", 1500), QuickTurns = Int("quick-turns", 15),
            BotFillSeconds = Int("bot-fill-seconds", 3), TurnSeconds = Int("turn-seconds", 60), AuctionSeconds = Int("auction-seconds", 10),
            TradeSeconds = Int("trade-seconds", 10), WelcomeCoins = Int("welcome-coins", 1200),
        };
        builder.Services.AddSingleton(new Game(settings));
        var app = builder.Build();
        var game = app.Services.GetRequiredService<Game>();

        // A handler answers null for "the caller's snapshot".
        void Map(string method, string path, Func<Profile, JsonObject, HttpContext, JsonNode> run) =>
            app.MapMethods(path, new[] { method }, context => Api(context, game, run));
        Map("GET", "/api/app/version", (p, b, c) => game.Version());
        Map("POST", "/api/auth/device", (p, b, c) => game.SignIn(Body.Str(b, "device")));
        Map("GET", "/api/state", (p, b, c) => null);
        Map("POST", "/api/daily", (p, b, c) => { game.Daily(p); return null; });
        Map("GET", "/api/wallet", (p, b, c) => game.Wallet(p));
        Map("GET", "/api/leaderboard", (p, b, c) => game.Leaderboard(p));
        Map("GET", "/api/help", (p, b, c) => Content.Help());
        Map("POST", "/api/profile/avatar", (p, b, c) => { game.Avatar(p, Body.Int(b, "avatar"), Body.Bool(b, "unlock")); return null; });
        Map("POST", "/api/profile/name", (p, b, c) => { game.Rename(p, Body.Str(b, "name")); return null; });
        Map("POST", "/api/solo", (p, b, c) => { game.Solo(p, Body.Int(b, "cityLevel"), Body.Str(b, "mode")); return null; });
        Map("POST", "/api/province/unlock", (p, b, c) => { game.Unlock(p, Body.Int(b, "province")); return null; });
        Map("POST", "/api/rooms", (p, b, c) => { game.CreateRoom(p, Body.Str(b, "mode"), Body.Str(b, "password")); return null; });
        Map("POST", "/api/rooms/join", (p, b, c) => { game.JoinRoom(p, Body.Str(b, "code").Trim(), Body.Str(b, "password")); return null; });
        Map("POST", "/api/match", (p, b, c) => { game.Match(p, Body.Str(b, "mode")); return null; });
        Map("POST", "/api/rooms/{id}/action", (p, b, c) => { game.Act(p, (string)c.Request.RouteValues["id"], b); return null; });
        Map("POST", "/api/rooms/{id}/leave", (p, b, c) => { game.Leave(p, (string)c.Request.RouteValues["id"]); return null; });
        app.MapGet("/media/{file}", (string file) => Content.MediaFile(file) is { } m ? Results.Bytes(m.Bytes, m.Type) : Results.NotFound());
        return app;
    }

    /// <summary>
    /// Every /api route but the version check answers 426 below the minimum version; every route but
    /// it and the sign-in needs a known token (else 401). One lock keeps the game state consistent.
    /// </summary>
    static async Task Api(HttpContext context, Game game, Func<Profile, JsonObject, HttpContext, JsonNode> run)
    {
        JsonObject body = null;
        using (var reader = new StreamReader(context.Request.Body))
            try { body = JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject; } catch (JsonException) { }
        body ??= new JsonObject();
        string path = context.Request.Path.Value, answer; int status = 200;
        lock (game)
        {
            try
            {
                Profile profile = null;
                if (path != "/api/app/version")
                {
                    if (int.TryParse(context.Request.Headers["X-App-Version"], out var installed) && installed < game.Settings.MinimumCode)
                        throw new GameError(426, "نسخه برنامه قدیمی است؛ لطفاً آن را به\u200Cروز کنید.");
                    if (path != "/api/auth/device")
                        profile = game.Authorize(context.Request.Headers.Authorization) ?? throw new GameError(401, "نشست شما معتبر نیست؛ دوباره وارد شوید.");
                }
                game.Begin();
                answer = (run(profile, body, context) ?? game.Snapshot(profile)).ToJsonString(Json);
            }
            catch (GameError e) { status = e.Status; answer = new JsonObject { ["error"] = e.Message }.ToJsonString(Json); }
        }
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.Response.WriteAsync(answer);
    }
}

namespace Jaltador.Server
{
    public static class Program
    {
        public static void Main(string[] args) => StandInServer.Create(args).Run();
    }

    /// <summary>Reads the fields of a request body; a missing or mistyped field reads as empty.</summary>
    static class Body
    {
        public static int Int(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue<int>(out var i) ? i : 0;
        public static bool Bool(JsonObject b, string key) => b[key] is JsonValue v && v.TryGetValue<bool>(out var x) && x;
        public static string Str(JsonObject b, string key) => b[key] is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : "";
        public static List<int> Ints(JsonObject b, string key) => (b[key] as JsonArray)?.Select(x => x is JsonValue v && v.TryGetValue<int>(out var i) ? i : -1).Distinct().ToList() ?? new();
    }
}
