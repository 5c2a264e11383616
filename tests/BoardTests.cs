using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using static Jaltador.Tests.Player;

namespace Jaltador.Tests;

public class BoardTests
{
    // Seats this device (u1) and a second person (u2, by HTTP) in a private classic room with two bots; answers u2's token.
    static string PrivateTable(Player player)
    {
        // The second person signs in over HTTP as device-2. The room is created with this device's
        // default token, and only then joined with the other token, so this device takes the first
        // seat.
        string other = player.Account("device-2");
        // Joining takes the room's code, not its id. Both calls send an empty password for the
        // private room.
        var code = (string)player.Call("POST", "/api/rooms", new JObject { ["mode"] = "classic", ["password"] = "" })["room"]["code"];
        player.Call("POST", "/api/rooms/join", new JObject { ["code"] = code, ["password"] = "" }, other);
        return other;
    }

    // Plays the persons' turns by HTTP (buying what they can afford, else auctioning it; bots play by themselves) until done holds.
    static JObject PlayUntil(Player player, Func<JObject, bool> done, params string[] tokens)
    {
        // Maps each profile id to its token, so the loop can post the turn holder's action with
        // that person's own token.
        var seat = tokens.ToDictionary(t => (string)player.Call("GET", "/api/state", null, t)["profile"]["id"]);
        // Caps the run at 400 polls. Each step reads the state once and posts at most one action.
        for (int step = 0; step < 400; step++)
        {
            // The room looks the same from any seat, so the first token is enough for reading it.
            var state = player.Call("GET", "/api/state", null, tokens[0]);
            var room = (JObject)state["room"];
            if (done(room)) return room;
            var me = room["players"][(int)room["turn"]];
            // When a tile is on offer, "offered" holds its board index and the holder's cash is
            // compared with that tile's price. For example, 150 cash against a 200 price gives
            // "auction". With no offer, the phase picks "roll", and anything else ends the turn.
            string action = room["offered"].Type == JTokenType.Integer ? ((int)me["cash"] >= (int)state["board"][(int)room["offered"]]["price"] ? "buy" : "auction")
                : (string)room["phase"] == "roll" ? "roll" : "end";
            // While an auction runs, nothing is posted and the loop keeps polling until the room
            // has no auction.
            if (room["auction"].Type == JTokenType.Null) player.Call("POST", $"/api/rooms/{room["id"]}/action", new JObject { ["action"] = action }, seat[(string)me["id"]]);
        }
        // Reached only after all 400 steps pass without the condition holding.
        throw new Xunit.Sdk.XunitException("the game never reached the wanted state");
    }

    /// <summary>
    /// The deeds object is keyed by tile index as text. This returns the indices whose owner
    /// matches, in the object's property order.
    /// </summary>
    static int[] Deeds(JObject room, string owner) =>
        ((JObject)room["deeds"]).Properties().Where(d => (string)d.Value["owner"] == owner).Select(d => int.Parse(d.Name)).ToArray();

    // Waits until this device shows the room's turn (classic rooms count the turns on the status panel).
    // The screen changes when the presenter applies a polled snapshot; a player's tap comes at least a frame later.
    static void Shown(JObject room)
    {
        // The count is written in Persian digits and followed by the bullet, so a shorter count
        // cannot match a longer one by its prefix.
        Assert.True(Sees("نوبت‌های گذشته: " + Persian.Digits((int)room["turnCount"]) + " •"), Device.Dump());
        Engine.Frame();
    }

    /// <summary>
    /// Looks the board component up by its object name each time it is read.
    /// </summary>
    static Board3D Board => GameObject.Find("Persistent 3D board").GetComponent<Board3D>();


    [Fact]
    public void BoardPansAndZoomsWithinLimitsAndATappedTileOpensItsProperty()
    {
        using var player = new Player();
        player.SignIn();
        player.Solo();
        Assert.True(Sees("نوبت شماست"), Device.Dump());
        // The tap lands on the point where the 3D board projects tile 1. The sheet that opens
        // reads bank ownership and a price of 60.
        Assert.True(Device.Tap(TileOnScreen(1)));
        Assert.True(Sees("مالک: بانک ارزش خرید: ۶۰ اعتبار"), Device.Dump());
        Assert.Contains("شوش", Device.Dump());
        Press("بازگشت");
        var camera = GameObject.Find("Tabletop Camera").GetComponent<Camera>();
        var labels = GameObject.Find("Crafted game table").GetComponentsInChildren<BoardNastaliq>();
        // Counts the labels whose MeshRenderer is disabled. At the default zoom all of them are
        // expected in that state.
        int Laid() => labels.Count(l => !l.GetComponent<MeshRenderer>().enabled);
        // Subtracts the camera's fixed offset, so zero means the camera is centred on the board.
        Vector3 Focus() => camera.transform.position - new Vector3(0, 22, -12);
        Assert.True(Until(() => Laid() == labels.Length), Laid() + " of " + labels.Length);
        var centre = Centre(GameObject.Find("3D board viewport").transform);
        // At the default zoom a drag leaves the focus at zero, so the whole board leaves no room
        // to pan.
        Device.Drag(centre, centre + new Vector2(300, 200));
        Assert.Equal(Vector3.zero, Focus());
        // Ten wheel notches reach the closest orthographic size, 3.
        Device.Scroll(centre, 10);
        Assert.Equal(3f, camera.orthographicSize);
        Engine.Frame();
        // One frame after the zoom, some labels have switched state and some have not.
        Assert.InRange(Laid(), 1, labels.Length - 1);
        // A drag far past the edge still pans, but the focus is clamped to 2.311 on each axis at
        // size 3.
        Device.Drag(centre, centre + new Vector2(3000, 2000));
        Assert.True(Focus().magnitude > 1, Focus().ToString());
        Assert.True(Mathf.Abs(Focus().x) <= 2.311f && Mathf.Abs(Focus().z) <= 2.311f, Focus().ToString());
        // Two fingers coming together (300 apart, then 100) zoom out by 2.4.
        Engine.SetTouches(new Touch { position = centre - new Vector2(50, 0), deltaPosition = new Vector2(100, 0) }, new Touch { position = centre + new Vector2(50, 0), deltaPosition = new Vector2(-100, 0) });
        Engine.Frame();
        // Clearing the touches before the next frame ends the pinch, so the size is read after
        // exactly one pinch step.
        Engine.SetTouches();
        Engine.Frame();
        // The size goes from 3 to 5.4, checked to three decimals.
        Assert.Equal(5.4f, camera.orthographicSize, 3);
        // The wider view tightens the pan clamp to .871, so the earlier offset is pulled back
        // inside it.
        Assert.True(Mathf.Abs(Focus().x) <= .871f && Mathf.Abs(Focus().z) <= .871f, Focus().ToString());
        // Ten notches outward stop at the widest size, 6.85, where the focus snaps back to the
        // centre.
        Device.Scroll(centre, -10);
        Assert.Equal(6.85f, camera.orthographicSize);
        Assert.Equal(Vector3.zero, Focus());
    }

    // Taps until the named object shows: a tap while App still waits on a request is dropped, and a player taps again.
    static void TapUntil(Vector2 at, string shows) => Assert.True(Until(() => GameObject.Find(shows) || Device.Tap(at) && false), Device.Dump());

    [Fact]
    public void PlaceMediaViewerFitsZoomsPagesAndPausesTheSoloTurnUntilClosed()
    {
        using var player = new Player();
        player.SignIn();
        // Keeps the solo room's id so the pause can be closed over HTTP later.
        string id = player.Solo();
        Assert.True(Sees("نوبت شماست"), Device.Dump());
        // Tile 27's first picture is cached first, so it is the oldest entry when its own gallery pages on below.
        Assert.True(Device.Tap(TileOnScreen(27)));
        Assert.True(Until(() => GameObject.Find("Place image")), Device.Dump());
        Press("بازگشت");
        Assert.True(Device.Tap(TileOnScreen(1)));
        Assert.True(Until(() => GameObject.Find("Place image")), Device.Dump());
        TapUntil(Centre(GameObject.Find("Place media thumbnail").transform), "Full screen place media");
        // The viewer's opening pauses the turn clock, and the server records a mediaPause object
        // for the room.
        Assert.True(Sees("زمان بازی متوقف است؛ تماشا زمان کم نمی\u200Cکند."), Device.Dump());
        Assert.NotNull(player.State["room"]["mediaPause"] as JObject);
        RectTransform Picture() => (RectTransform)GameObject.Find("Full screen picture").transform;
        var area = (RectTransform)Picture().parent;
        // The 320×200 image fits the area, then two wheel notches double it and a long drag stops at the overflow's edge.
        var fit = new Vector2(320, 200) * Mathf.Min(area.rect.width / 320, area.rect.height / 200);
        Assert.Equal(fit, Picture().sizeDelta);
        var centre = Centre(area);
        Device.Scroll(centre, 4);
        Assert.Equal(fit * 2, Picture().sizeDelta);
        Device.Drag(centre, centre + new Vector2(3000, 3000));
        // The pan is clamped to half the overflow on each axis, and to zero where the picture is
        // smaller. In that 1000×500 example, 1600×1000 leaves (300, 250).
        Assert.Equal(Vector2.Max(Vector2.zero, (fit * 2 - area.rect.size) / 2), Picture().anchoredPosition);
        Engine.Frame(); // the viewer's captions are drawn by the Nastaliq overlay from the frame after it opens
        Press("بعدی");
        // The next item is a portrait picture. Waiting until it is taller than wide shows it has
        // loaded.
        Assert.True(Until(() => Picture().sizeDelta.y > Picture().sizeDelta.x), Device.Dump());
        Press("قبلی");
        // Paging back restores the fitted size, so the earlier zoom is not kept.
        Assert.True(Until(() => Picture().sizeDelta == fit), Device.Dump());
        // The pause ended elsewhere comes back with the viewer's heartbeat.
        player.Call("POST", $"/api/rooms/{id}/action", new JObject { ["action"] = "mediaClose" });
        Assert.True(Until(() => player.State["room"]["mediaPause"] is JObject), Device.Dump());
        Press("بستن");
        // Only the viewer's own close button clears the pause for good and removes the full screen
        // object.
        Assert.True(Until(() => player.State["room"]["mediaPause"].Type == JTokenType.Null && !GameObject.Find("Full screen place media")), Device.Dump());
        // A fourth picture in the three-entry cache leaves the thumbnail under the viewer its texture.
        Press("بازگشت");
        Assert.True(Device.Tap(TileOnScreen(27)));
        Assert.True(Until(() => GameObject.Find("Place image")), Device.Dump());
        // The thumbnail's texture is read before paging, so the later check can tell the viewer's
        // new texture apart from it.
        var thumbnail = GameObject.Find("Place image").GetComponent<RawImage>();
        TapUntil(Centre(GameObject.Find("Place media thumbnail").transform), "Full screen place media");
        Engine.Frame();
        Press("بعدی");
        Assert.True(Until(() => Picture().GetComponent<RawImage>().texture is var shown && shown && shown != thumbnail.texture), Device.Dump());
        Engine.Frame();
        Assert.True(thumbnail.texture);
        Press("بستن");
        // A video item plays in the viewer's player.
        Press("بازگشت");
        Assert.True(Device.Tap(TileOnScreen(29)));
        Assert.True(Sees("ویدیو"), Device.Dump());
        TapUntil(Centre(GameObject.Find("Place media thumbnail").transform), "Full screen place media");
        // Finds any VideoPlayer in the scene and waits until it reports that it is playing.
        Assert.True(Until(() => UnityEngine.Object.FindFirstObjectByType<UnityEngine.Video.VideoPlayer>()?.isPlaying == true), Device.Dump());
        Engine.Frame();
        Press("پخش / توقف");
        Assert.False(UnityEngine.Object.FindFirstObjectByType<UnityEngine.Video.VideoPlayer>().isPlaying);
    }

    [Fact]
    public void NoticesShowTheRoomLogBidsErrorsAndTurnReminders()
    {
        // Sets the turn and auction timers through the server settings.
        using var player = new Player("--turn-seconds", "40", "--auction-seconds", "20");
        player.SignIn();
        string id = player.Solo();
        Assert.True(Sees("برای تاس ریختن، دکمه وسط پایین صفحه رو بزن."), Device.Dump());
        // Plays until it is this device's roll again after doubles, which should show the
        // roll-again prompt.
        var room = PlayUntil(player, r => (int)r["turn"] == 0 && (string)r["phase"] == "roll" && (int)r["doubles"] > 0, Token);
        Assert.True(Sees("جفت آوردی! دوباره تاس بریز."), Device.Dump());
        var shown = new List<string>();
        // Picks the newest log line the notice should show, skipping the same kinds of line that
        // VisibleEvent hides below.
        string last = room["log"].Select(l => (string)l).Last(l => !l.Contains("تاس آورد") && !l.StartsWith("کارت جدید:") && !l.Contains("ملک خودش") && !l.Contains("در رهن"));
        // Notices replace each other, so every text read on each poll is collected. The line is
        // expected without its " اعتبار" word, as PopupText does.
        Assert.True(Until(() =>
        {
            var notice = GameObject.Find("Board event notice");
            if (notice) shown.AddRange(notice.GetComponentsInChildren<Text>().Select(Device.Read));
            return shown.Contains(last.Replace(" اعتبار", ""));
        }), string.Join("\n", shown) + "\n---\n" + last);
        // Across everything collected, no dice line and no credit word appeared.
        Assert.DoesNotContain(shown, l => l.Contains("تاس آورد") || l.Contains("اعتبار"));
        room = PlayUntil(player, r => r["offered"].Type == JTokenType.Integer, Token);
        // The auction is started over HTTP, and the device must announce it by the tile's name.
        player.Call("POST", $"/api/rooms/{id}/action", new JObject { ["action"] = "auction" });
        Assert.True(Sees("مزایدهٔ «" + player.State["board"][(int)room["offered"]]["name"] + "» آغاز شد."), Device.Dump());
        Engine.Frame();
        Press("Dice action");
        Assert.True(Device.Type("0"));
        Press("ثبت پیشنهاد");
        // A bid of 0 is refused with a toast that keeps the auction open.
        Assert.True(Sees("پیشنهاد باید بیشتر از ۰ باشد."), Device.Dump());
        Press("Dice action");
        Press("ثبت پیشنهاد");
        // The second submit, with nothing typed, posts a bid of 10 under the first seat's name.
        // Right after, the server shows u1 as the deed's owner.
        Assert.True(Sees("پیشنهاد مزایده: " + room["players"][0]["name"] + " • ۱۰"), Device.Dump());
        Assert.Equal("u1", (string)player.State["room"]["deeds"][room["offered"].ToString()]["owner"]);
    }

    [Fact]
    public void PlayerGoingOutFallsFromTheTableAndTheirDeedsFlyToTheCreditor()
    {
        // Starts with little cash, and auctions get no time to run.
        using var player = new Player("--cash", "300", "--auction-seconds", "0");
        player.SignIn();
        player.Solo();
        Assert.True(Sees("نوبت شماست"), Device.Dump());
        // Waits until some player has a creditor and a non-empty list of transferred tiles.
        var room = PlayUntil(player, r => r["players"].Any(p => p["creditorId"] != null && p["transferredTiles"].Any()), Token);
        var loser = room["players"].First(p => p["creditorId"] != null);
        var creditor = room["players"].First(p => (string)p["id"] == (string)loser["creditorId"]);
        Assert.True(Until(() => GameObject.Find("Departing player card")), Device.Dump());
        // The tile count in the message is written in Persian digits.
        Assert.True(Sees("دارایی\u200Cهای " + loser["name"] + " به " + creditor["name"] + " منتقل شد: " + Persian.Digits(loser["transferredTiles"].Count()) + " ملک"), Device.Dump());
    }

    [Fact]
    public void TradeOfferMovesDeedsAndCashAndTheReceiverAnswersAfterAConfirm()
    {
        using var player = new Player("--cash", "3000", "--trade-seconds", "30");
        player.SignIn();
        string other = PrivateTable(player);
        // It must be this device's roll with no tile on offer, and seats 0 to 2 must each own at
        // least one deed, so there is something to give and to take.
        var room = PlayUntil(player, r => (int)r["turn"] == 0 && (string)r["phase"] == "roll" && r["offered"].Type == JTokenType.Null
            && new[] { 0, 1, 2 }.All(seat => Deeds(r, (string)r["players"][seat]["id"]).Length > 0), Token, other);
        var board = (JArray)player.State["board"];
        string Name(int tile) => (string)board[tile]["name"];
        string bot = (string)room["players"][2]["id"];
        // Gives this device's first deed and asks for the first deed of the bot in seat 2.
        int give = Deeds(room, "u1")[0], take = Deeds(room, bot)[0];
        Shown(room);
        Press("Assets");
        // Each asset row is captioned with the tile's name and its price in Persian digits.
        Press(Name(give) + " • " + Persian.Digits((int)board[give]["price"]));
        Press("پیشنهاد معامله");
        Press((string)room["players"][2]["name"]);
        Press(Name(take));
        var slider = GameObject.Find("Stage canvas").GetComponentInChildren<Slider>();
        var corners = new Vector3[4]; ((RectTransform)slider.handleRect.parent).GetWorldCorners(corners);
        // Taps three quarters of the way along the track's diagonal, from the bottom-left to the
        // top-right corner. The payment this sets is read back from the "پرداخت شما: " line of the
        // dump.
        Assert.True(Device.Tap(Vector2.Lerp(corners[0], corners[2], .75f)));
        int cash = int.Parse(Persian.LatinDigits(Device.Dump().Split('\n').First(l => l.StartsWith("پرداخت شما: "))["پرداخت شما: ".Length..]));
        Assert.True(cash > 0);
        Press("ارسال پیشنهاد • مهلت پاسخ ۱۰ ثانیه");
        // The bot's acceptance shows as the given deed passing to it. The asserts that follow
        // check the taken deed and that the cash moved by exactly the amount paid.
        Assert.True(Until(() => player.State["room"]["deeds"][give.ToString()]["owner"].ToString() == bot));
        var after = (JObject)player.State["room"];
        Assert.Equal("u1", (string)after["deeds"][take.ToString()]["owner"]);
        Assert.Equal((int)room["players"][0]["cash"] - cash, (int)after["players"][0]["cash"]);
        Assert.Equal((int)room["players"][2]["cash"] + cash, (int)after["players"][2]["cash"]);
        // Out of turn: the offer from the property modal is refused with a toast.
        room = PlayUntil(player, r => (int)r["turn"] == 1 && (string)r["phase"] == "roll", Token, other);
        Shown(room);
        Press("Assets");
        Press("جزئیات");
        Press("پیشنهاد معامله");
        Assert.True(Sees("معامله فقط در نوبت شما ممکن است."), Device.Dump());
        // The other person offers a deed; this device answers after a confirm.
        int gift = Deeds(room, "u2")[0];
        // The second person offers one deed for nothing in return, posted with their own token.
        player.Call("POST", $"/api/rooms/{room["id"]}/action", new JObject { ["action"] = "trade", ["target"] = "u1", ["giveTiles"] = new JArray(gift), ["takeTiles"] = new JArray(), ["amount"] = 0, ["takeCash"] = 0 }, other);
        Assert.True(Sees("پیشنهاد معامله از " + room["players"][1]["name"]), Device.Dump());
        Assert.Contains("واگذاری: " + Name(gift), Device.Dump());
        Assert.True(Sees("مهلت پاسخ: "), Device.Dump());
        Press("پذیرش");
        Assert.True(Sees("معامله را تأیید می\u200Cکنید؟"), Device.Dump());
        // Before the confirm, the deed has not moved.
        Assert.Equal("u2", (string)player.State["room"]["deeds"][gift.ToString()]["owner"]);
        Press("تأیید");
        Assert.True(Until(() => (string)player.State["room"]["deeds"][gift.ToString()]["owner"] == "u1"));
    }

    [Fact]
    public void TilesRunAroundTheBoardEdgeFromTheStartCorner()
    {
        // Computes the positions of all 40 tiles. The corner tiles 0, 10, 20 and 30 sit at (±5,
        // ±5).
        var tiles = Enumerable.Range(0, 40).Select(Board3D.TilePosition).ToArray();
        Assert.Equal(new Vector3(5, .06f, -5), tiles[0]);
        Assert.Equal(new Vector3(-5, .06f, -5), tiles[10]);
        Assert.Equal(new Vector3(-5, .06f, 5), tiles[20]);
        Assert.Equal(new Vector3(5, .06f, 5), tiles[30]);
        Assert.Equal(40, tiles.Distinct().Count());
        for (int i = 0; i < 40; i++)
        {
            // Every tile lies on the board's edge, and each is exactly one unit from the next,
            // including the wrap from 39 to 0.
            Assert.True(Mathf.Abs(tiles[i].x) == 5 || Mathf.Abs(tiles[i].z) == 5, i + ": " + tiles[i]);
            Assert.Equal(1f, (tiles[i] - tiles[(i + 1) % 40]).magnitude, 4);
        }
    }

    /// <summary>
    /// Calls one of App's private static methods by name with a single string and casts its result.
    /// </summary>
    static T Rule<T>(string name, string line) => (T)typeof(App).GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { line });

    [Fact]
    public void EventNoticesSkipDiceCardsTimeoutsOwnAndMortgagedLandingsAndDropTheCreditWord()
    {
        // Dice, new-card, turn-timeout, own-property and mortgaged-landing lines are all hidden.
        foreach (var hidden in new[] { "رستم تاس آورد: ۱ و ۲", "کارت جدید: ۵۰ اعتبار جایزه", "زمان نوبت تمام شد؛ نوبت رستم گذشت.", "رستم روی ملک خودش «شوش» ایستاد.", "«شوش» در رهن است؛ رستم اجاره\u200Cای نداد." })
            Assert.False(Rule<bool>("VisibleEvent", hidden), hidden);
        foreach (var shown in new[] { "زمان نوبت دوباره روان شد.", "رستم «شوش» را با ۳۳ اعتبار از رهن آزاد کرد.", "پیشنهاد مزایده: رستم • ۱۰ برای «شوش»" })
            Assert.True(Rule<bool>("VisibleEvent", shown), shown);
        // PopupText drops the credit word together with one adjacent space, wherever the word
        // appears in the line.
        Assert.Equal("رستم ۱۴ اجارهٔ «شوش» را به زال داد.", Rule<string>("PopupText", "رستم ۱۴ اعتبار اجارهٔ «شوش» را به زال داد."));
        Assert.Equal("کافی ندارید.", Rule<string>("PopupText", "اعتبار کافی ندارید."));
        Assert.Equal("+۵۰", Rule<string>("PopupText", "+۵۰ اعتبار"));
    }

    [Fact]
    public void TradeSliderLeftOfZeroAsksTheTargetForCashAndZeroAloneIsRefused()
    {
        using var player = new Player();
        player.SignIn();
        player.Solo();
        Assert.True(Sees("نوبت شماست"), Device.Dump());
        // The bot in seat 1 is the target of both offers.
        var bot = player.State["room"]["players"][1];
        void Offer(float at)
        {
            Engine.Frame();
            Press("Assets");
            Press("پیشنهاد معامله");
            Press((string)bot["name"]);
            var corners = new Vector3[4]; ((RectTransform)GameObject.Find("Stage canvas").GetComponentInChildren<Slider>().handleRect.parent).GetWorldCorners(corners);
            Assert.True(Device.Tap(Vector2.Lerp(corners[0], corners[2], at)));
        }
        // The midpoint of the track means no payment either way, so sending it is refused as an
        // empty offer.
        Offer(.5f);
        Assert.Contains("پرداخت شما: ۰", Device.Dump());
        Press("ارسال پیشنهاد");
        Assert.True(Sees("پیشنهاد معامله خالی است."), Device.Dump());
        // A quarter along the track asks the bot for 750.
        Offer(.25f);
        Assert.Contains("دریافت شما: ۷۵۰", Device.Dump());
        Press("ارسال پیشنهاد");
        // With 1500 at the start, this device ends with 1500 + 750 = 2250 and the bot with 1500 −
        // 750 = 750.
        Assert.True(Until(() => (int)player.State["room"]["players"][0]["cash"] == 2250), Device.Dump());
        Assert.Equal(750, (int)player.State["room"]["players"][1]["cash"]);
    }
}
