using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

// The tests share the engine stand-in's static state, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jaltador.Tests;

/// <summary>
/// A player's device: App started the way the example host starts it, against a stand-in server of
/// its own on a free loopback port, with its own PlayerPrefs file and device identifier.
/// </summary>
public sealed class Player : IDisposable
{
    static readonly HttpClient http = new HttpClient();
    readonly WebApplication server;
    readonly string prefs = Path.GetTempFileName();
    public readonly string Url;
    public App App { get; private set; }
    /// <summary>The server's game state, for a test that changes its settings or a profile mid-test.</summary>
    public Jaltador.Server.Game Game => (Jaltador.Server.Game)server.Services.GetService(typeof(Jaltador.Server.Game));

    public Player(params string[] serverSettings)
    {
        server = StandInServer.Create(new[] { "--urls", "http://127.0.0.1:0", "--seed", "7" }.Concat(serverSettings).ToArray());
        server.StartAsync().GetAwaiter().GetResult();
        Url = server.Services.GetService(typeof(Microsoft.AspNetCore.Hosting.Server.IServer)) is Microsoft.AspNetCore.Hosting.Server.IServer s ? s.Features.Get<IServerAddressesFeature>().Addresses.First() : null;
    }

    /// <summary>Starts App on this device (or another one), as the example host does.</summary>
    public Player Launch(string device = "device-1", int width = 1080, int height = 1920, string prefsFile = null)
    {
        Engine.Reset();
        Engine.PrefsFile = prefsFile ?? prefs; Engine.DeviceId = device; Engine.SetScreen(width, height); Engine.Version = ReleaseInfo.Version;
        App = new GameObject("App").AddComponent<App>();
        App.endpoint = Url; App.probeHost = "127.0.0.1"; App.probePort = ClosedPort();
        return this;
    }

    /// <summary>Signs a new device in and passes the first-run tutorial.</summary>
    public Player SignIn(string device = "device-1")
    {
        Launch(device);
        Press("ورود با این دستگاه");
        Press("رد کردن آموزش");
        Assert.True(Sees("درود،"), Device.Dump());
        return this;
    }

    public static bool Until(Func<bool> condition, float seconds = 20) => Engine.RunUntil(condition, seconds);
    public static bool Sees(string text, float seconds = 20) => Until(() => Device.Dump().Contains(text), seconds);
    /// <summary>Taps a button once App takes taps: it drops an action tapped while a snapshot is being presented.</summary>
    public static void Press(string caption, float seconds = 20) => Assert.True(Until(() => !Presenting() && Device.TapText(caption), seconds), "no button «" + caption + "» on\n" + Device.Dump());
    static bool Presenting() => UnityEngine.Object.FindFirstObjectByType<App>() is { } app && Flag(app, "presenting");
    /// <summary>One of App's private bool fields, such as busy or presenting.</summary>
    public static bool Flag(App app, string name) => (bool)typeof(App).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(app);
    public static string Token => PlayerPrefs.GetString("session", "");

    /// <summary>The screen point at the centre of what a component draws (the canvas maps world units to pixels).</summary>
    public static Vector2 Centre(Component c)
    {
        var corners = new Vector3[4]; ((RectTransform)c.transform).GetWorldCorners(corners);
        return (corners[0] + corners[2]) / 2;
    }

    /// <summary>The active Text on the stage that reads as the given text.</summary>
    public static UnityEngine.UI.Text TextReading(string text) =>
        GameObject.Find("Stage canvas").GetComponentsInChildren<UnityEngine.UI.Text>().FirstOrDefault(t => t.gameObject.activeInHierarchy && Device.Read(t) == text);

    /// <summary>What the server holds, asked as the signed-in player (or with another token).</summary>
    public JObject Call(string method, string path, JObject body = null, string token = null)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), Url + path);
        request.Headers.Add("X-App-Version", ReleaseInfo.Code.ToString());
        if ((token ?? Token) != "") request.Headers.Add("Authorization", "Bearer " + (token ?? Token));
        if (body != null) request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
        var text = http.Send(request).Content.ReadAsStringAsync().GetAwaiter().GetResult();
        return JObject.Parse(text);
    }
    public JObject State => Call("GET", "/api/state");

    /// <summary>Signs another device in over HTTP; answers its token.</summary>
    public string Account(string device) => (string)Call("POST", "/api/auth/device", new JObject { ["device"] = device }, "")["token"];

    /// <summary>Starts a solo game in Tehran over HTTP (as this player, or another token's); answers the room's id.</summary>
    public string Solo(string mode = "survival", string token = null) => (string)Call("POST", "/api/solo", new JObject { ["cityLevel"] = 0, ["mode"] = mode }, token)["room"]["id"];

    /// <summary>Where the 3D board draws a tile on the screen.</summary>
    public static Vector2 TileOnScreen(int tile)
    {
        Assert.True(GameObject.Find("Persistent 3D board").GetComponent<Board3D>().ProjectText(Board3D.TilePosition(tile), out var at));
        return at;
    }

    static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        return port;
    }

    public void Dispose()
    {
        Engine.Reset();
        server.StopAsync().GetAwaiter().GetResult();
        File.Delete(prefs);
    }
}
