using System.Collections;
using System.Reflection;
using Jaltador.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static Jaltador.Tests.Player;

namespace Jaltador.Tests;

public class AccountTests
{
    [Fact]
    public void UpdateWallOffersTheNewVersionAndStopsOldClients()
    {
        using var player = new Player("--latest-code", "17", "--latest-name", "0.9.2");
        var game = player.Game;
        player.Launch();
        Assert.True(Sees("نسخه 0.9.2 آماده دریافت است."), Device.Dump());
        Press("دریافت و نصب به‌روزرسانی");
        Assert.Equal(new[] { player.Url + "/#desktop" }, Engine.OpenedUrls);
        Press("فعلاً ادامه می‌دهم");
        Assert.True(Sees("ورود با این دستگاه"), Device.Dump());
        // Each change is made under the game's lock, the same lock the server's request handler
        // holds, so no request reads half-changed settings.
        lock (game) game.Settings.LatestCode = 16;
        player.SignIn();
        // The server now requires the new version: the next poll is answered 426 and the client checks its version.
        lock (game) { game.Settings.MinimumCode = game.Settings.LatestCode = 17; game.Settings.Mandatory = true; }
        Assert.True(Sees("برای ادامه بازی، نصب این نسخه الزامی است."), Device.Dump());
        // With Mandatory set, the continue button is gone and only exit remains.
        Assert.DoesNotContain("فعلاً ادامه می‌دهم", Device.Dump());
        Press("خروج");
        Assert.True(Engine.QuitRequested);
        // A new membership epoch: the session the server still knows is dropped at the next start.
        lock (game) { game.Settings.MinimumCode = 1; game.Settings.LatestCode = 16; game.Settings.Mandatory = false; game.Settings.Epoch = "2"; }
        player.Launch();
        Assert.True(Sees("ورود با این دستگاه"), Device.Dump());
        Assert.Equal("", Token);
    }

    [Fact]
    public void ConnectionTroubleShowsMaintenanceOrOfflineAndRetryBootsAgain()
    {
        using var player = new Player();
        player.SignIn();
        // The gate is created after SignIn, so sign-in went straight to the server; from here
        // every request but the version check gets 503.
        using var gate = new Gate(player.Url) { Down = true };
        player.Launch(); player.App.endpoint = gate.Url;
        Assert.True(Sees("اتصال اینترنت برقرار نیست."), Device.Dump());
        player.Launch(); player.App.endpoint = gate.Url; player.App.probePort = new Uri(player.Url).Port;
        Assert.True(Sees("در حال نگهداری و به‌روزرسانی هستیم"), Device.Dump());
        Press("باشه");
        Assert.True(Sees("اتصال برقرار نشد"), Device.Dump());
        Assert.DoesNotContain("وضعیت اتصال", Device.Dump());
        // A retry while the server still fails, within the notice's cool-down: the connection page again, without the modal.
        int reads = gate.Count("GET /api/state");
        Press("تلاش دوباره و ادامه بازی");
        Assert.True(Until(() => gate.Count("GET /api/state") > reads), "the retry asked for no state");
        Assert.True(Sees("اتصال برقرار نشد"), Device.Dump());
        gate.Down = false;
        Press("تلاش دوباره و ادامه بازی");
        // Once the gate passes requests through, a retry boots to the greeting, whose name comes
        // from the server's profile.
        Assert.True(Sees("درود، " + player.State["profile"]["name"]), Device.Dump());
        // A session the server does not know (say, from another server) is answered 401.
        player.Launch(); PlayerPrefs.SetString("session", "from-another-server");
        Assert.True(Sees("ورود با این دستگاه"), Device.Dump());
        Assert.Equal("", Token);
    }

    [Fact]
    public void DailyGiftIsClaimedOnceAnIranDayAtMostOnceAMinute()
    {
        using var player = new Player();
        var game = player.Game;
        player.SignIn();
        using var gate = new Gate(player.Url);
        // The profile is looked up with the same header the server reads, so the test can edit its
        // gift time directly.
        var profile = game.Authorize("Bearer " + Token);
        // Signing in claims the first gift on its own; waiting for that claim keeps it from
        // landing after the edits below.
        Assert.True(Until(() => { lock (game) return profile.LastDaily != null; }), "the first gift was not claimed");
        var iran = TimeSpan.FromHours(3.5);
        // Start of today in Iran: if it is 10:00 on day D in Iran, this is D 00:00 +03:30, which
        // is 20:30 UTC on the day before.
        var midnight = new DateTimeOffset(DateTimeOffset.UtcNow.ToOffset(iran).Date, iran);
        // Claimed just after midnight in Iran (the day before in UTC): nothing to claim.
        lock (game) profile.LastDaily = midnight.AddMinutes(1);
        player.Launch(); player.App.endpoint = gate.Url;
        // Two state reads prove the client started and polled, so the missing daily request is not
        // just a slow start.
        Assert.True(Until(() => gate.Count("GET /api/state") >= 2), "no poll after the start");
        Assert.Equal(0, gate.Count("POST /api/daily"));
        // One minute before midnight falls on the previous Iran day, so the gift is due again.
        lock (game) profile.LastDaily = midnight.AddMinutes(-1);
        int gold; lock (game) gold = profile.Gold;
        player.Launch(); player.App.endpoint = gate.Url;
        Assert.True(Sees("+۵۰ سکه"), Device.Dump());
        Assert.Equal(1, gate.Count("POST /api/daily"));
        lock (game) Assert.Equal(gold + 50, profile.Gold);
        // Within the minute the client does not ask again, even when it reads an old claim.
        int reads = gate.Count("GET /api/state");
        // The state now shows an old claim again; only the client's one-minute wait keeps it from
        // claiming a second time.
        lock (game) profile.LastDaily = midnight.AddMinutes(-1);
        Assert.True(Until(() => gate.Count("GET /api/state") >= reads + 2), "no polls");
        Assert.Equal(1, gate.Count("POST /api/daily"));
    }

    [Fact]
    public void PersianShapesDigitsAndReadsDigitsBack()
    {
        Assert.Equal("\uFEE1\uFE8E\uFEE0\uFEB3", Persian.Shape("سلام"));
        // A parenthesised number moves to the front as one block with its digits in order; a
        // Latin-only line is left unchanged, since lines are shaped one by one.
        Assert.Equal("(12) \uFEE5\uFE8D\uFEAE\uFEEC\uFE97", Persian.Shape("تهران (12)"));
        Assert.Equal("\uFEED\uFEA9\nabc (1)", Persian.Shape("دو\nabc (1)"));
        // Null gives an empty string from each of the three helpers.
        Assert.Equal("", Persian.Shape(null));
        Assert.Equal("۱۲۳۴", Persian.Digits(1234));
        // Only digits are replaced; the sign, letters and spaces pass through.
        Assert.Equal("-۵ x۰", Persian.Digits("-5 x0"));
        Assert.Equal("", Persian.Digits(null));
        // Both Persian and Arabic-Indic digits are read back as Latin ones.
        Assert.Equal("1234 a9", Persian.LatinDigits("۱۲٣٤ a۹"));
        Assert.Equal("", Persian.LatinDigits(null));
    }

    [Fact]
    public void JalaliDatesAreIranTimeAndSquareCropTakesTheCentre()
    {
        // 20:30 UTC plus Iran's 3:30 is midnight on 20 March 2024, the first day of 1403.
        Assert.Equal("۱۴۰۳/۰۱/۰۱  ۰۰:۰۰", App.Jalali(new DateTimeOffset(2024, 3, 19, 20, 30, 0, TimeSpan.Zero)));
        // 00:29 at +04:00 is 20:29 UTC, so 23:59 on 19 March in Iran: the input's own offset is
        // replaced by Iran's, landing on the last day of 1402.
        Assert.Equal("۱۴۰۲/۱۲/۲۹  ۲۳:۵۹", App.Jalali(new DateTimeOffset(2024, 3, 20, 0, 29, 0, TimeSpan.FromHours(4))));
        // A 400 by 200 image keeps its central 200-pixel square: half the width, starting a
        // quarter in; a tall image is cropped in height the same way, and a square one is kept
        // whole.
        Assert.Equal(new Rect(.25f, 0, .5f, 1), App.SquareCrop(400, 200));
        Assert.Equal(new Rect(0, .25f, 1, .5f), App.SquareCrop(200, 400));
        Assert.Equal(new Rect(0, 0, 1, 1), App.SquareCrop(300, 300));
    }

    [Fact]
    public void ReadOvertakenByANewerReadOrWriteIsDropped()
    {
        using var player = new Player();
        player.Launch();
        Assert.True(Sees("ورود با این دستگاه"), Device.Dump());
        var answered = new List<string>(); int finished = 0;
        // Track counts a request as finished whether or not its callback ran, so the waits below
        // also cover the dropped ones.
        IEnumerator Track(IEnumerator request) { yield return request; finished++; }
        void Start(string method, string path, string name) =>
            player.App.StartCoroutine(Track(Request(player.App, method, path, new JObject { ["device"] = "device-2" }, s => answered.Add(name), false)));
        // Two reads of one path started together: only the later one's callback runs.
        Start("GET", "/api/app/version", "old read"); Start("GET", "/api/app/version", "new read");
        Assert.True(Until(() => finished == 2));
        // A write started after a read overtakes it too, so the read's callback is dropped and the
        // write's runs.
        Start("GET", "/api/app/version", "read"); Start("POST", "/api/auth/device", "write");
        Assert.True(Until(() => finished == 4));
        Assert.Equal(new[] { "new read", "write" }, answered);
    }

    [Fact]
    public void RequestToastsTheServersErrorElseTheGenericMessage()
    {
        using var player = new Player();
        player.Launch();
        Assert.True(Sees("ورود با این دستگاه"), Device.Dump());
        // No route matches this path, so the answer carries no error field and the generic message
        // is shown.
        player.App.StartCoroutine(Request(player.App, "POST", "/api/missing", new JObject(), s => { }, true));
        Assert.True(Sees("ارتباط با سرور برقرار نشد. اتصال و آدرس سرور را بررسی کنید."), Device.Dump());
        player.SignIn();
        Press("پیوستن به بازی خصوصی");
        // An unknown room code is answered with the server's own error text, which is shown
        // instead of the generic one.
        Assert.True(Device.Type("999"));
        Press("پیوستن");
        Assert.True(Sees("کد اتاق پیدا نشد."), Device.Dump());
    }

    [Fact]
    public void UnknownDownloadPathFallsBackToTheKnownOne()
    {
        using var player = new Player();
        using var gate = new Gate(player.Url);
        var path = typeof(App).GetField("updateDownloadPath", BindingFlags.NonPublic | BindingFlags.Instance);
        // A relative path from the server is kept; an absolute address on another host falls back
        // to the known path.
        foreach (var (answer, kept) in new[] { ("/downloads/Jaltador-release.apk", "/downloads/Jaltador-release.apk"), ("https://elsewhere/x.apk", "/downloads/Jaltador.apk") })
        {
            // The gate answers the version check itself with this object, leaving the server's
            // settings untouched.
            gate.Version = new JObject { ["membershipEpoch"] = "1", ["downloadPath"] = answer, ["latest"] = new JObject { ["code"] = 17, ["name"] = "0.9.2" } };
            player.Launch(); player.App.endpoint = gate.Url;
            Assert.True(Sees("نسخه 0.9.2 آماده دریافت است."), Device.Dump());
            Assert.Equal(kept, path.GetValue(player.App));
        }
    }

    /// <summary>
    /// App.Request is private; invoking it by reflection returns the coroutine for the caller to
    /// start.
    /// </summary>
    static IEnumerator Request(App app, string method, string path, JObject payload, Action<JObject> done, bool announce) =>
        (IEnumerator)typeof(App).GetMethod("Request", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, new object[] { method, path, payload, done, announce });

    /// <summary>
    /// A front for a stand-in server on its own loopback port: passes requests through, answers 503 to all but the
    /// version check while Down (a server in trouble), and answers the version check itself while Version is set.
    /// It counts the requests it sees.
    /// </summary>
    sealed class Gate : IDisposable
    {
        static readonly HttpClient http = new HttpClient(new SocketsHttpHandler { UseProxy = false });
        readonly WebApplication app;
        readonly List<string> seen = new List<string>();
        public readonly string Url;
        /// <summary>
        /// Down and Version are set on the test thread and read on request threads.
        /// </summary>
        public volatile bool Down;
        public volatile JObject Version;

        public Gate(string server)
        {
            // Port 0 lets the system pick a free port; the real address is read from Urls once
            // started.
            var builder = WebApplication.CreateBuilder(new[] { "--urls", "http://127.0.0.1:0" });
            builder.Logging.ClearProviders();
            app = builder.Build();
            app.Run(async c =>
            {
                // Each request is recorded first, so Count includes those the gate answers itself;
                // the lock guards against concurrent requests.
                lock (seen) seen.Add(c.Request.Method + " " + c.Request.Path);
                bool version = c.Request.Path == "/api/app/version";
                if (version && Version != null) { await c.Response.WriteAsync(Version.ToString()); return; }
                // Down never fails the version check, and the 503 has no body.
                if (Down && !version) { c.Response.StatusCode = 503; return; }
                var request = new HttpRequestMessage(new HttpMethod(c.Request.Method), server + c.Request.Path + c.Request.QueryString);
                foreach (var name in new[] { "Authorization", "X-App-Version" })
                    if (c.Request.Headers.TryGetValue(name, out var value)) request.Headers.TryAddWithoutValidation(name, value.ToString());
                if (c.Request.Method != "GET") request.Content = new StringContent(await new StreamReader(c.Request.Body).ReadToEndAsync());
                using var answer = await http.SendAsync(request);
                c.Response.StatusCode = (int)answer.StatusCode;
                c.Response.ContentType = "application/json; charset=utf-8";
                await answer.Content.CopyToAsync(c.Response.Body);
            });
            // Starting synchronously means the gate is listening when the constructor returns.
            app.StartAsync().GetAwaiter().GetResult();
            Url = app.Urls.First();
        }

        /// <summary>
        /// Matches exact method-and-path strings; query strings are never recorded.
        /// </summary>
        public int Count(string request) { lock (seen) return seen.Count(r => r == request); }

        public void Dispose() => app.StopAsync().GetAwaiter().GetResult();
    }
}
