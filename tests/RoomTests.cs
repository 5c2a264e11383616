/*
 * Tests rooms by mixing taps in the app with raw HTTP calls. The calls play a friend's device, or
 * fast-forward this player's own solo turns. PrivateGame seats a friend in a new private room, Act
 * sends one room action under any token, and Turn plays a whole turn. SignedIn waits for the first
 * daily gift before a test opens any dialog. Checks read the rendered text, named GameObjects and
 * the state the app last received.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using static Jaltador.Tests.Player;

namespace Jaltador.Tests;

public class RoomTests
{
    // A friend on another device, played as HTTP calls, joins my private room.
    static JObject PrivateGame(Player player, string friend, string mode = "classic")
    {
        // The room is created with this player's token and an empty password, and the code it
        // returns is what the friend joins with.
        var code = (string)player.Call("POST", "/api/rooms", new JObject { ["mode"] = mode, ["password"] = "" })["room"]["code"];
        // The join is sent with the friend's token, so the returned room is the friend's view.
        return (JObject)player.Call("POST", "/api/rooms/join", new JObject { ["code"] = code, ["password"] = "" }, friend)["room"];
    }

    static JObject Act(Player player, string room, string action, JObject extra = null, string token = null)
    {
        // The caller's extra object is changed in place to carry the action name.
        extra ??= new JObject(); extra["action"] = action;
        return player.Call("POST", $"/api/rooms/{room}/action", extra, token);
    }

    // My solo turn as HTTP calls: roll (again after doubles), buy what is offered, end.
    static JObject Turn(Player player, string room)
    {
        JObject s;
        // A buy is sent only while the room's offered field holds an integer tile. The loop
        // repeats while the phase has returned to roll, as after doubles.
        do { s = Act(player, room, "roll"); if (s["room"]["offered"].Type == JTokenType.Integer) s = Act(player, room, "buy"); }
        while ((string)s["room"]["phase"] == "roll");
        // The end answer is returned, so callers see the room after the bots have moved.
        return Act(player, room, "end");
    }


    // The first sign-in's daily gift (1200 + 50 coins) lands before a Home dialog opens: its answer would close the dialog.
    static void Gifted() => Assert.True(Sees("۱۲۵۰"), Device.Dump());

    static Player SignedIn(params string[] settings)
    {
        var player = new Player(settings);
        player.SignIn();
        Gifted();
        return player;
    }

    /// <summary>
    /// Joins every Text under the named object as Device reads it, so card or bubble contents can
    /// be matched as one string.
    /// </summary>
    static string Texts(string name) => string.Join("\n", GameObject.Find(name).GetComponentsInChildren<Text>().Select(Device.Read));

    static void TapNamed(string name) => Assert.True(Until(() => GameObject.Find(name) is { } o && Device.Tap(Centre(o.transform))), Device.Dump());

    [Fact]
    public void PrivateRoomCodeLetsAFriendJoinAndStartsTheGame()
    {
        using var player = SignedIn();
        Press("ساخت بازی خصوصی");
        // The password "۱۲۳" goes into input field 0 of the create dialog.
        Assert.True(Device.Type("۱۲۳", 0));
        Press("ساخت اتاق");
        Assert.True(Sees("کد اتاق: "), Device.Dump());
        var room = player.State["room"];
        Assert.Equal("lobby", (string)room["status"]);
        // The code shown on screen is taken from the line after its label, and it must equal the
        // server code written in Persian digits.
        var shown = Device.Dump().Split('\n').First(l => l.StartsWith("کد اتاق: "))["کد اتاق: ".Length..];
        Assert.Equal(Persian.Digits((string)room["code"]), shown);

        // A separate prefs file gives the second launch its own device storage, without this
        // player's session; it is deleted even if an assertion fails.
        var prefs = Path.GetTempFileName();
        try
        {
            player.Launch("device-2", prefsFile: prefs);
            Press("ورود با این دستگاه");
            Press("رد کردن آموزش");
            Gifted();
            Press("پیوستن به بازی خصوصی");
            Press("پیوستن");
            // Joining with empty fields is answered with "room code not found".
            Assert.True(Sees("کد اتاق پیدا نشد."), Device.Dump());
            // The correct code goes in field 0 and a wrong password "۱۲" in field 1.
            Assert.True(Device.Type(shown, 0) && Device.Type("۱۲", 1), Device.Dump());
            Press("پیوستن");
            Assert.True(Sees("رمز اتاق درست نیست."), Device.Dump());
            Assert.True(Device.Type("۱۲۳", 1));
            Press("پیوستن");
            // With the second seat filled the game starts, and the friend sees the first
            // traveller's turn.
            Assert.True(Sees("نوبت مسافر ۱"), Device.Dump());
            var joined = player.State["room"];
            Assert.Equal((string)room["id"], (string)joined["id"]);
            Assert.Equal("playing", (string)joined["status"]);
        }
        finally { File.Delete(prefs); }
        // Relaunching with the original device shows this player's turn, with the friend at the
        // table.
        player.Launch();
        Assert.True(Sees("نوبت شماست"), Device.Dump());
        Assert.Contains("مسافر ۲", Device.Dump());
    }

    [Fact]
    public void PublicGameSearchesCancelsAndStartsWhenTheTableFills()
    {
        // Bots fill an open public table after 5 seconds.
        using var player = SignedIn("--bot-fill-seconds", "5");
        Press("بازی عمومی ۱۰ سکه");
        Press("سریع");
        Assert.True(Sees("در جست\u200Cوجوی بازیکن…"), Device.Dump());
        // While searching, the room is in the lobby and gold is still 1250, so no fee has been
        // taken yet.
        Assert.Equal(("lobby", "quick", 1250), ((string)player.State["room"]["status"], (string)player.State["room"]["mode"], (int)player.State["profile"]["gold"]));
        Press("لغو جست\u200Cوجو");
        Assert.True(Sees("درود،"), Device.Dump());
        Assert.True(Sees("۱۲۵۰"), Device.Dump());
        // Cancelling drops the room from state.
        Assert.Equal(JTokenType.Null, player.State["room"].Type);
        Press("بازی عمومی ۱۰ سکه");
        Press("کلاسیک");
        Assert.True(Sees("در جست\u200Cوجوی بازیکن…"), Device.Dump());
        Assert.True(Sees("نوبت شماست"), Device.Dump());
        var room = player.State["room"];
        // Once the bots fill the four seats the game starts and the 10-coin fee is taken: 1250 −
        // 10 = 1240.
        Assert.Equal(("playing", "classic", 4, 1240), ((string)room["status"], (string)room["mode"], room["players"].Count(), (int)player.State["profile"]["gold"]));
    }

    [Fact]
    public void ChatStickersAreSentByIndexRunOutAndFallFromTheSendersCard()
    {
        using var player = SignedIn();
        var friend = player.Account("device-2");
        var room = (string)PrivateGame(player, friend)["id"];
        Assert.True(Sees("نوبت شماست"), Device.Dump());
        // The friend sends sticker index 4 by HTTP, and the bubble must fall from the friend's
        // card, number 1.
        Act(player, room, "chat", new JObject { ["amount"] = 4 }, friend);
        Assert.True(Until(() => GameObject.Find("Falling chat bubble")), Device.Dump());
        Assert.Equal(Centre(GameObject.Find("Player card 1").transform).x, Centre(GameObject.Find("Falling chat bubble").transform).x, 1);
        Assert.Contains("مسافر ۲\nتازه\u200Cکاری؟", Texts("Falling chat bubble"));

        // Tapping this player's own card, number 0, opens the sticker panel with 3 messages left
        // and 7 options.
        TapNamed("Player card 0");
        Assert.True(Sees("۳ پیام باقی مونده"), Device.Dump());
        Assert.Equal(7, Device.Buttons().Count(b => b.name.StartsWith("Chat option")));
        foreach (var sticker in new[] { "قبوله!", "نه، مرسی", "سریع\u200Cتر!" })
        {
            // The first sticker uses the panel opened from the card; later ones reopen it with the
            // Chat button.
            if (sticker != "قبوله!") Press("Chat");
            Press(sticker);
            Assert.True(Sees(sticker), Device.Dump()); // its bubble, once the answer is applied
        }
        Press("Chat");
        // After three messages the panel says they have run out and offers no options.
        Assert.True(Sees("پیام\u200Cهات تموم شد"), Device.Dump());
        Assert.DoesNotContain(Device.Buttons(), b => b.name.StartsWith("Chat option"));
        var me = (string)player.State["profile"]["id"];
        // The three stickers went out as indexes 1, 2 and 3, in sending order.
        Assert.Equal(new[] { 1, 2, 3 }, player.State["room"]["chats"].Where(c => (string)c["playerId"] == me).Select(c => (int)c["message"]));
    }

    [Fact]
    public void EventsLogShowsTheNewestEightByAbsoluteSequenceAndPagesBack()
    {
        // Large cash keeps the solo game running long enough to pass 40 events.
        using var player = SignedIn("--cash", "100000");
        var id = player.Solo("survival");
        JObject room;
        // Whole turns are played on the server until the event sequence passes 40.
        do room = (JObject)Turn(player, id)["room"]; while ((int)room["eventSequence"] <= 40);
        var log = (JArray)room["log"];
        int last = (int)room["eventSequence"];
        Assert.True(Sees("نوبت شماست"), Device.Dump());
        Press("Events");
        Assert.True(Sees("رویدادهای بازی"), Device.Dump());
        // Finds the row whose number label is last − back and reads the event text, the row's
        // second Text.
        string Row(int back) => Device.Read(TextReading(Persian.Digits(last - back)).transform.parent.GetComponentsInChildren<Text>()[1]);
        // The log holds the newest 30 events oldest first, so row back = i is log[29 − i]. The
        // first page shows backs 0 to 7.
        for (int i = 0; i < 8; i++) Assert.Equal((string)log[29 - i], Row(i));
        Assert.Null(TextReading(Persian.Digits(last - 8)));
        Assert.DoesNotContain("] جدیدتر", Device.Dump());
        // Three older-page presses move through backs 8–15 and 16–23 to 24–29, the final 6 events
        // the log keeps.
        for (int page = 1; page < 4; page++) Press("قدیمی\u200Cتر");
        Assert.True(Until(() => TextReading(Persian.Digits(last - 29)) != null), Device.Dump());
        Assert.Equal((string)log[0], Row(29));
        Assert.Equal((string)log[5], Row(24));
        // The last page starts at back 24, so back 23 is not drawn.
        Assert.Null(TextReading(Persian.Digits(last - 23)));
        Assert.DoesNotContain("] قدیمی\u200Cتر", Device.Dump());
        Press("جدیدتر");
        // Going one page newer shows backs 16–23 again, and row 16 is log[13].
        Assert.True(Until(() => TextReading(Persian.Digits(last - 16)) != null), Device.Dump());
        Assert.Equal((string)log[13], Row(16));
    }

    [Fact]
    public void GameMenuOpensSettingsAndHelpAndSurrenderLeavesTheRoom()
    {
        using var player = SignedIn();
        var friend = player.Account("device-2");
        var room = (string)PrivateGame(player, friend)["id"];
        var me = (string)player.State["profile"]["id"];
        Assert.True(Sees("نوبت شماست"), Device.Dump());
        Press("Menu");
        Press("تنظیمات");
        Assert.True(Sees("تأیید تنظیمات"), Device.Dump());
        Press("بازگشت");
        Press("Menu");
        Press("راهنما");
        Assert.True(Sees("راهنما • صفحهٔ ۱ از"), Device.Dump());
        Press("بازگشت");
        Press("Menu");
        Press("تسلیم و خروج");
        Assert.True(Sees("از بازی خارج می\u200Cشوید؟"), Device.Dump());
        Press("بله، تسلیم می\u200Cشوم");
        Assert.True(Sees("درود،"), Device.Dump());
        Assert.Equal(JTokenType.Null, player.State["room"].Type);
        // The friend's view is read with the friend's token: the game goes on, and this player is
        // marked out.
        var left = player.Call("GET", "/api/state", token: friend)["room"];
        Assert.Equal((room, "playing"), ((string)left["id"], (string)left["status"]));
        Assert.True((bool)left["players"].First(p => (string)p["id"] == me)["out"]);
    }

    [Fact]
    public void ResultsShowEachPlayersReasonWorthAndTurnsAndGoHome()
    {
        // A one-turn limit ends the quick game after this player's first turn.
        using var player = SignedIn("--quick-turns", "1");
        var id = player.Solo("quick");
        Assert.True(Sees("نوبت شماست"), Device.Dump());
        var results = Turn(player, id)["room"]["results"];
        Assert.True(Sees("نتیجه بازی"), Device.Dump());
        Assert.Contains("سریع", Device.Dump());
        Assert.Equal(4, results.Count());
        foreach (var r in results)
        {
            // Each result line is the name, followed by a winner tag only for the winner; whole
            // lines are compared.
            Assert.Contains((string)r["name"] + ((bool)r["winner"] ? " • برنده" : ""), Device.Dump().Split('\n'));
            Assert.Contains((string)r["reason"], Device.Dump());
            // Worth and turns count are printed together on one line per player.
            Assert.Contains("دارایی: " + Persian.Digits((int)r["worth"]) + " • نوبت: " + Persian.Digits((int)r["turns"]), Device.Dump());
        }
        Assert.Single(results, r => (bool)r["winner"]);
        Press("بازگشت به خانه");
        Assert.True(Sees("درود،"), Device.Dump());
        Assert.Equal(JTokenType.Null, player.State["room"].Type);
    }

    [Fact]
    public void PlayerCardWorthCountsCashDeedsHalfWhenMortgagedAndBuildings()
    {
        // Large cash lets the player buy every offer, so a full colour group is soon deeded.
        using var player = SignedIn("--cash", "100000");
        var id = player.Solo("survival");
        var me = (string)player.State["profile"]["id"];
        var board = (JArray)player.State["board"];
        JObject room = null;
        int group = -1;
        // Plays up to 80 turns until every tile of some group from 2 to 7 has an owner; group
        // stays −1 if none does.
        for (int turn = 0; turn < 80 && group < 0; turn++)
        {
            room = (JObject)Turn(player, id)["room"];
            var deeds = (JObject)room["deeds"];
            // FirstOrDefault with −1 as the default keeps "no group yet" apart from a real group
            // number.
            group = Enumerable.Range(2, 6).FirstOrDefault(g => board.Where(t => (int)t["group"] == g).All(t => deeds[(string)t["index"]] != null), -1);
        }
        Assert.True(group >= 0);
        // Bots take any offer: I take the whole group and a station.
        var wanted = board.Where(t => (int)t["group"] == group || (string)t["kind"] == "station" && room["deeds"][(string)t["index"]] != null).Select(t => (int)t["index"]).ToList();
        // The station is the last wanted tile outside any group (group < 0); the house goes on the
        // first tile of the group.
        int station = wanted.Last(t => (int)board[t]["group"] < 0), build = wanted.First(t => (int)board[t]["group"] == group);
        // Each other owner is asked in one trade for all the wanted tiles it holds, and no trade
        // may return an error.
        foreach (var owner in wanted.GroupBy(t => (string)room["deeds"][t.ToString()]["owner"]).Where(o => o.Key != me))
            Assert.Null((string)Act(player, id, "trade", new JObject { ["target"] = owner.Key, ["takeTiles"] = new JArray(owner), ["giveTiles"] = new JArray() })["error"]);
        Assert.Null((string)Act(player, id, "build", new JObject { ["tile"] = build })["error"]);
        room = (JObject)Act(player, id, "mortgage", new JObject { ["tile"] = station })["room"];
        // Worth starts from cash plus one building, costing 50 × (group / 2 + 1) with integer
        // division. Groups 2 and 3 give 100, 4 and 5 give 150, and 6 and 7 give 200.
        int worth = (int)room["players"][0]["cash"] + 50 * (group / 2 + 1);
        foreach (var deed in ((JObject)room["deeds"]).Properties().Where(d => (string)d.Value["owner"] == me))
            worth += (int)board[int.Parse(deed.Name)]["price"] / ((bool)deed.Value["mortgaged"] ? 2 : 1);
        Assert.True(Until(() => GameObject.Find("Player card 0") && Texts("Player card 0").Contains("دارایی: " + Persian.Digits(worth))), Device.Dump());
    }

    [Fact]
    public void EventsPageWithExactlyEightEventsHasNoOtherPage()
    {
        using var player = SignedIn();
        var friend = player.Account("device-2");
        var room = (string)PrivateGame(player, friend)["id"];
        // Three rounds of one chat from each side make 6 events. The friend's leave makes the 8th,
        // after the start event numbered 1.
        for (int i = 0; i < 3; i++) { Act(player, room, "chat", new JObject { ["amount"] = i }); Act(player, room, "chat", new JObject { ["amount"] = i }, friend); }
        player.Call("POST", $"/api/rooms/{room}/leave", new JObject(), friend);
        Assert.Equal(8, (int)player.State["room"]["eventSequence"]);
        // Waits until the friend's card shows they have left, so the events screen opens on all 8
        // events.
        Assert.True(Sees("مسافر ۲ • خارج"), Device.Dump());
        Press("Events");
        Assert.True(Sees("رویدادهای بازی"), Device.Dump());
        var lines = Device.Dump().Split('\n');
        // Each event's sequence number is the line after its text: the leave is 8 and the start is
        // 1.
        Assert.Equal("۸", lines[Array.FindIndex(lines, l => l.StartsWith("مسافر ۲ از بازی بیرون رفت")) + 1]);
        Assert.Equal("۱", lines[Array.IndexOf(lines, "بازی آغاز شد.") + 1]);
        // Exactly eight events fit one page, so neither paging button is drawn.
        Assert.DoesNotContain("] قدیمی\u200Cتر", Device.Dump());
        Assert.DoesNotContain("] جدیدتر", Device.Dump());
    }

    [Fact]
    public void OpenModalClosesWhenTheRoomStopsPlaying()
    {
        // With a zero-turn limit, the friend leaving ends the quick game at once.
        using var player = SignedIn("--quick-turns", "0");
        var friend = player.Account("device-2");
        var room = (string)PrivateGame(player, friend, "quick")["id"];
        Assert.True(Sees("نوبت شماست"), Device.Dump());
        Press("Chat");
        Assert.True(Sees("حرفت رو با یک شکلک بگو!"), Device.Dump());
        player.Call("POST", $"/api/rooms/{room}/leave", new JObject(), friend);
        Assert.Equal("finished", (string)player.State["room"]["status"]);
        Assert.True(Sees("نتیجه بازی"), Device.Dump());
        // The open sticker modal is closed when the room finishes, and the results take its place.
        Assert.DoesNotContain("حرفت رو با یک شکلک بگو!", Device.Dump());
    }
}
