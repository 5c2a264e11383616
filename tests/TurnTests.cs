/*
 * Tests one player's turn in a solo game. PlayUntil fast-forwards the server by HTTP actions,
 * while App takes no frames. The UI steps (Roll, EndTurn and TapTile) first wait in Ready until
 * App is idle. Ready reads App's private busy and presenting flags and the 3D board's IsAnimating,
 * because App drops a tap made while any of these is active. The last test reads App's room field
 * and calls CanFinishTurn by reflection.
 */
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static Jaltador.Tests.Player;

namespace Jaltador.Tests;

/// <summary>A turn in a solo game in Tehran, where the player holds seat 0 and bots play at once after the player's turn.</summary>
public class TurnTests
{
    /// <summary>
    /// Null while no board is in the scene; Ready's "!= true" check treats a missing board as idle.
    /// </summary>
    static Board3D Board => GameObject.Find("Persistent 3D board")?.GetComponent<Board3D>();
    static JObject Room(Player p) => (JObject)p.State["room"];
    static JToken Me(JObject room) => room["players"][0];
    /// <summary>
    /// Offered holds an integer tile index while a purchase offer stands.
    /// </summary>
    static bool Offered(JObject room) => room["offered"].Type == JTokenType.Integer;
    static bool MyRoll(JObject room) => (int)room["turn"] == 0 && (string)room["phase"] == "roll";
    /// <summary>
    /// Decimal arithmetic avoids float error before rounding up: a price of 200 gives 110, and 150
    /// gives 82.5, rounded up to 83.
    /// </summary>
    static int Exact55(int price) => (int)Math.Ceiling(price * 0.55m);

    static Player Solo(params string[] settings)
    {
        // SignIn returns the player, so the solo room opens for the same session.
        var player = new Player(settings).SignIn();
        player.Solo();
        return player;
    }

    static JObject Act(Player p, string action, JObject extra = null)
    {
        extra ??= new JObject(); extra["action"] = action;
        return (JObject)p.Call("POST", "/api/rooms/" + Room(p)["id"] + "/action", extra)["room"];
    }

    /// <summary>Plays the player's turns on the server alone (App takes no frames meanwhile), buying what is offered, until done.</summary>
    static JObject PlayUntil(Player p, Func<JObject, bool> done)
    {
        var room = Room(p);
        // Stops after 600 actions. Each step buys if offered, rolls in the roll phase, and
        // otherwise ends the turn.
        for (int step = 0; step < 600 && !done(room); step++)
            room = Act(p, Offered(room) ? "buy" : (string)room["phase"] == "roll" ? "roll" : "end");
        // Fails with the room's JSON if the goal was not reached within 600 steps.
        Assert.True(done(room), room.ToString());
        return room;
    }

    /// <summary>Waits until App takes a tap: it drops one made while a request or a presentation is under way.</summary>
    static void Ready(Player p) =>
        Assert.True(Until(() => Board?.IsAnimating != true && !Flag(p.App, "busy") && !Flag(p.App, "presenting")), Device.Dump());

    /// <summary>Taps the dock die; the server takes the roll and the board plays the move.</summary>
    static JObject Roll(Player p)
    {
        Ready(p);
        // A higher rollSequence proves the server took the roll, and the board must then animate
        // the move.
        int sequence = (int)Room(p)["rollSequence"];
        Press("Dice action");
        Assert.True(Until(() => (int)Room(p)["rollSequence"] > sequence), Device.Dump());
        Assert.True(Until(() => Board.IsAnimating), "the board did not animate\n" + Device.Dump());
        Ready(p);
        return Room(p);
    }

    static void EndTurn(Player p)
    {
        Ready(p);
        // The tap ends the turn, as the modal's 5 s countdown does when a slow tap comes late; either way the bots' moves show.
        // It is made only while App takes it, since the modal may open a few frames after Ready, as a poll is being presented.
        Assert.True(Until(() => Board.IsAnimating || !Flag(p.App, "busy") && !Flag(p.App, "presenting") && Device.TapText("کارم تمام شد.")), "no end-turn modal\n" + Device.Dump());
        // Ending the turn lets the bots move, and their moves must animate before the next Ready.
        Assert.True(Until(() => Board.IsAnimating), "the bots' moves did not show\n" + Device.Dump());
        Ready(p);
    }

    /// <summary>Taps a tile where the 3D board draws it.</summary>
    static void TapTile(Player p, int tile)
    {
        Ready(p);
        // TileOnScreen maps the tile to where the 3D board currently draws it.
        Assert.True(Device.Tap(TileOnScreen(tile)));
    }

    [Fact]
    public void DieRollsBuyingTakesTheDeedAndTheEndTurnModalEndsTheTurn()
    {
        using var player = Solo();
        Assert.True(Sees("نوبت شماست"), Device.Dump());
        var room = Roll(player);
        // Rolls up to 20 times until a purchase is offered, ending each turn whose phase reaches
        // end.
        for (int rolls = 1; rolls < 20 && !Offered(room); rolls++)
        {
            if ((string)room["phase"] == "end") EndTurn(player);
            room = Roll(player);
        }
        Assert.True(Offered(room), "no purchase offer in 20 rolls");
        int tile = (int)room["offered"], price = (int)player.State["board"][tile]["price"], cash = (int)Me(room)["cash"];
        Assert.Contains("مزایده", Device.Dump());
        // The buy button carries the tile's price in Persian digits.
        Press("خرید • " + Persian.Digits(price));
        Assert.True(Until(() => (string)Room(player)["deeds"][tile.ToString()]?["owner"] == (string)Me(room)["id"]));
        Assert.Equal(cash - price, (int)Me(Room(player))["cash"]);
        int turns = (int)Me(room)["turnsPlayed"];
        EndTurn(player);
        room = Room(player);
        // Ending the turn counts one more turn played and comes back to this player's roll.
        Assert.Equal(turns + 1, (int)Me(room)["turnsPlayed"]);
        Assert.True(MyRoll(room));
        Assert.DoesNotContain("کارم تمام شد.", Device.Dump());
    }

    [Fact]
    public void AuctionModalIgnoresTextAndTakesAPersianDigitBid()
    {
        // A 60-second auction leaves time to type bids before it closes.
        using var player = Solo("--auction-seconds", "60");
        var room = PlayUntil(player, Offered);
        int tile = (int)room["offered"], cash = (int)Me(room)["cash"];
        Assert.True(Sees("مزایده"), Device.Dump());
        Ready(player);
        Press("مزایده");
        Ready(player);
        // With the auction open, the dice action opens the bid modal, which starts at a highest
        // bid of 0.
        Press("Dice action");
        Assert.True(Sees("بالاترین پیشنهاد: ۰"), Device.Dump());
        Assert.True(Device.Type("abc"));
        Press("ثبت پیشنهاد");
        // A non-digit bid is not sent, and the auction modal stays open.
        Assert.Contains("مزایده ملک", Device.Dump());
        Assert.True(Device.Type("۱۲۰"));
        Press("ثبت پیشنهاد");
        Assert.True(Until(() => Room(player)["deeds"][tile.ToString()] != null), Device.Dump());
        room = Room(player);
        // bidSequence 1 shows that only the 120 bid reached the server.
        Assert.Equal(1, (int)room["bidSequence"]);
        Assert.Equal((string)Me(room)["id"], (string)room["deeds"][tile.ToString()]["owner"]);
        Assert.Equal(cash - 120, (int)Me(room)["cash"]);
    }

    [Fact]
    public void BidParsingIgnoresJunkAndSendsArabicIndicDigitsWhoseRefusalIsToasted()
    {
        using var player = Solo("--auction-seconds", "60");
        PlayUntil(player, Offered);
        Assert.True(Sees("مزایده"), Device.Dump());
        Ready(player);
        Press("مزایده");
        Ready(player);
        Press("Dice action");
        // Each junk input is not sent, and the modal stays: empty text, a space between digits, a
        // decimal separator, and a number beyond int range.
        foreach (var junk in new[] { "", "۱۲ ۰", "۱۲٫۵", "99999999999" })
        {
            Assert.True(Device.Type(junk));
            Press("ثبت پیشنهاد");
            Assert.Contains("مزایده ملک", Device.Dump());
        }
        // An Arabic-Indic zero is parsed and sent; the server refuses it, and the refusal is shown
        // as a toast.
        Assert.True(Device.Type("٠"));
        Press("ثبت پیشنهاد");
        Assert.True(Sees("پیشنهاد باید بیشتر از ۰ باشد."), Device.Dump());
        // No bid was counted, because every input was either kept back or refused.
        Assert.Equal(0, (int)Room(player)["bidSequence"]);
    }

    [Fact]
    public void OwnerBuildsSellsMortgagesAndUnmortgagesFromTheTappedTile()
    {
        using var player = Solo("--cash", "100000");
        string me = (string)player.State["profile"]["id"];
        var board = (JArray)player.State["board"];
        // A colour group held whole, part of it by the player; the bots give theirs in a trade.
        IEnumerable<JToken> Group(JObject room) => board.Where(t => (string)t["kind"] == "property").GroupBy(t => (int)t["group"])
            .FirstOrDefault(g => g.All(t => room["deeds"][(string)t["index"]] != null) && g.Any(t => (string)room["deeds"][(string)t["index"]]["owner"] == me));
        var room = PlayUntil(player, r => MyRoll(r) && (int)Me(r)["jail"] == 0 && Group(r) != null);
        // Each bot that owns part of the group gives all its tiles in that group in one trade,
        // with nothing asked in return.
        foreach (var owned in Group(room).GroupBy(t => (string)room["deeds"][(string)t["index"]]["owner"]).Where(o => o.Key != me))
            Act(player, "trade", new JObject { ["target"] = owned.Key, ["takeTiles"] = new JArray(owned.Select(t => (int)t["index"])) });
        var tile = Group(room).First();
        // The building cost per level is 50 × (group / 2 + 1), with integer division.
        int index = (int)tile["index"], price = (int)tile["price"], cost = 50 * ((int)tile["group"] / 2 + 1);
        Assert.True(Sees("نوبت شماست"), Device.Dump());

        TapTile(player, index);
        Assert.True(Sees("مالک: " + player.State["profile"]["name"]), Device.Dump());
        var rent = player.State["rents"].First(r => (int)r["tile"] == index);
        var dump = Device.Dump();
        Assert.Contains("ساخت هر خانه / هتل: " + Persian.Digits(cost) + " اعتبار", dump);
        Assert.Contains("اجاره فعلی: " + Persian.Digits((int)rent["currentRent"]) + " اعتبار", dump);
        // Every rent for a building level must appear on the tile's card.
        foreach (var r in rent["buildingRents"]) Assert.Contains(Persian.Digits((int)r) + " اعتبار", dump);

        int cash = (int)Me(Room(player))["cash"];
        Press("ساخت خانه / هتل");
        Assert.True(Until(() => (int)Room(player)["deeds"][index.ToString()]["level"] == 1));
        Assert.Equal(cash - cost, (int)Me(Room(player))["cash"]);
        TapTile(player, index);
        Press("فروش ساختمان");
        Assert.True(Until(() => (int)Room(player)["deeds"][index.ToString()]["level"] == 0));
        TapTile(player, index);
        Press("رهن به بانک");
        Assert.True(Until(() => (bool)Room(player)["deeds"][index.ToString()]["mortgaged"]));
        // The unmortgage confirmation appears only after the tile's button is pressed.
        Assert.DoesNotContain("آزادسازی رهن", Device.Dump());

        cash = (int)Me(Room(player))["cash"];
        TapTile(player, index);
        Press("آزادسازی • " + Persian.Digits(Exact55(price)));
        Assert.True(Sees("آزادسازی رهن"), Device.Dump());
        Assert.Contains("، " + Persian.Digits(Exact55(price)) + " از پول بازی شما کم می\u200Cشود.", Device.Dump());
        Press("تأیید و پرداخت");
        Assert.True(Until(() => !(bool)Room(player)["deeds"][index.ToString()]["mortgaged"]));
        Assert.Equal(cash - Exact55(price), (int)Me(Room(player))["cash"]);
    }

    [Fact]
    public void UnmortgageFigureIsCeilOf55PercentInBothModalsAndIsWhatIsCharged()
    {
        using var player = Solo("--cash", "100000");
        string me = (string)player.State["profile"]["id"];
        var board = (JArray)player.State["board"];
        // A station (price 200) and a utility (150): the player's, or taken from a bot in a trade; then mortgaged.
        int Deeded(JObject room, params int[] tiles) => tiles.FirstOrDefault(t => room["deeds"][t.ToString()] != null, -1);
        int[] tiles = null;
        // Plays until this player can roll, is out of jail, and some station and some utility both
        // have owners. The assignment inside the predicate keeps the chosen tiles.
        var room = PlayUntil(player, r => MyRoll(r) && (int)Me(r)["jail"] == 0 && (tiles = new[] { Deeded(r, 5, 15, 25, 35), Deeded(r, 12, 28) }).All(t => t >= 0));
        foreach (int t in tiles)
        {
            string owner = (string)room["deeds"][t.ToString()]["owner"];
            // A tile held by a bot is taken in a trade before it is mortgaged.
            if (owner != me) Act(player, "trade", new JObject { ["target"] = owner, ["takeTiles"] = new JArray(t) });
            Act(player, "mortgage", new JObject { ["tile"] = t });
        }
        Assert.True(Sees("نوبت شماست"), Device.Dump());
        foreach (int t in tiles)
        {
            int cost = Exact55((int)board[t]["price"]), cash = (int)Me(Room(player))["cash"];
            TapTile(player, t);
            // The tile card's button and the confirmation both show ceil(55% of price), and that
            // amount is what gets charged.
            Press("آزادسازی • " + Persian.Digits(cost));
            Assert.True(Sees(Persian.Digits(cost) + " از پول بازی شما کم می\u200Cشود."), Device.Dump());
            Press("تأیید و پرداخت");
            Assert.True(Until(() => !(bool)Room(player)["deeds"][t.ToString()]["mortgaged"]));
            Assert.Equal(cash - cost, (int)Me(Room(player))["cash"]);
        }
    }

    [Fact]
    public void JailModalShowsOncePerRollDecliningRollsAndAcceptingPaysBail()
    {
        using var player = Solo("--cash", "100000");
        bool declined = false;
        // Up to six jail stays: the first is declined and the next is accepted; the test fails if
        // a second stay never comes.
        for (int stay = 0; stay < 6; stay++)
        {
            var room = PlayUntil(player, r => MyRoll(r) && (int)Me(r)["jail"] > 0);
            int cards = (int)Me(room)["jailCards"], cash = (int)Me(room)["cash"];
            // The modal offers a jail card if the player holds one, and otherwise 50 bail.
            Assert.True(Sees(cards > 0 ? "استفاده از کارت آزادی؟" : "پرداخت وثیقه ۵۰ اعتبار و آزادی؟"), Device.Dump());
            Ready(player);
            if (declined)
            {
                Press("قبول و آزادی");
                Assert.True(Until(() => (int)Me(Room(player))["jail"] == 0), Device.Dump());
                room = Room(player);
                // A card leaves cash untouched; bail takes 50. The card count drops by one, but
                // not below 0.
                Assert.Equal(cards > 0 ? cash : cash - 50, (int)Me(room)["cash"]);
                Assert.Equal(Math.Max(0, cards - 1), (int)Me(room)["jailCards"]);
                return;
            }
            // Declining re-renders the game without the modal: the die is free and rolls from jail.
            Press("رد • تلاش با تاس");
            room = Roll(player);
            declined = true;
            // If the roll from jail did not free the player, the turn is ended so play goes on.
            if ((int)Me(room)["jail"] > 0) EndTurn(player);
        }
        Assert.Fail("never jailed twice");
    }

    [Fact]
    public void EndTurnModalWaitsWhileAnOfferAuctionOrCardIsPending()
    {
        // A 3-second auction closes quickly with no bids.
        using var player = Solo("--auction-seconds", "3");
        PlayUntil(player, Offered);
        Assert.True(Sees("مزایده"), Device.Dump());
        Assert.DoesNotContain("کارم تمام شد.", Device.Dump());
        Ready(player);
        Press("مزایده");
        // No end-turn modal while the auction stands; it comes once the auction closes unsold.
        Assert.True(Until(() => Device.Dump().Contains("کارم تمام شد.")), Device.Dump());
        // Once it closes unsold, the room no longer holds an auction object.
        Assert.Null(Room(player)["auction"] as JObject);
        // A card, like an offer, trade, media pause or doubles, keeps the turn open (App shows a card only within its own roll).
        var room = (JObject)typeof(App).GetField("room", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(player.App);
        var canFinish = typeof(App).GetMethod("CanFinishTurn", BindingFlags.NonPublic | BindingFlags.Instance);
        // With nothing pending, the turn can be finished.
        Assert.True((bool)canFinish.Invoke(player.App, null));
        foreach (var (key, pending) in new (string, JToken)[] { ("pendingCard", new JObject { ["text"] = "" }), ("offered", 1), ("auction", new JObject()), ("trade", new JObject()), ("mediaPause", new JObject()), ("doubles", 1) })
        {
            // Each pending key is set alone and restored afterwards, so each false result comes
            // from that key only.
            var was = room[key]; room[key] = pending;
            Assert.False((bool)canFinish.Invoke(player.App, null), key);
            room[key] = was;
        }
    }
}
