// A plain stand-in for the game server: the profiles, rooms and game rules, all kept in memory.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Jaltador.Server;

public sealed class Settings
{
    public int Seed, LatestCode, MinimumCode, Cash, QuickTurns, BotFillSeconds, TurnSeconds, AuctionSeconds, TradeSeconds, WelcomeCoins;
    public string LatestName, Epoch;
    public bool Mandatory, Deferred;
}

/// <summary>A refused request: the status and the Persian message the client toasts.</summary>
public sealed class GameError(int status, string message) : Exception(message) { public readonly int Status = status; }

public sealed class Profile
{
    public string Id, Name, RoomId;
    public int Avatar, Gold, Score;
    public DateTimeOffset? LastDaily;
    public DateTimeOffset Seen;
    public List<int> Won = new(), Unlocked = new() { 0 }, AvatarRows = new() { 0, 1 };
    public List<(int Amount, string Reason, DateTimeOffset At)> Ledger = new();
    public List<DateTimeOffset> Chats = new();
}

sealed class Player
{
    public string Id, Name, Piece, CreditorId, Reason;
    public int Avatar, Cash, Position, Jail, JailCards, TurnsPlayed, Paid;
    public bool Out, IsBot;
    public List<int> Transferred;
}

sealed class Deed { public string Owner; public int Level; public bool Mortgaged; }
sealed class Auction { public int Tile, Bid; public string Bidder; public List<string> Passed; public DateTimeOffset Deadline; }
sealed class Trade { public string From, To; public List<int> Give, Take; public int GiveCash, TakeCash; public DateTimeOffset ExpiresAt; public double Remaining; }
record Result(string Id, string Name, bool Winner, string Reason, int Worth, int Turns);

sealed class Room
{
    public string Id, Code, Password, Status = "lobby", Mode, Phase = "roll", MovingPlayerId, LastBidder;
    public bool Solo, Public, TurnActionTaken;
    public int CityLevel, Pot, Turn, TurnCount, Doubles, RollSequence, DiceA, DiceB, BidSequence, LastBid, EventSequence, ChatSequence;
    public int? Offered;
    public double? MediaPause;
    public DateTimeOffset Created, MediaUntil;
    public DateTimeOffset? TurnDeadline;
    public List<Player> Players = new();
    public List<int> MovePath = new();
    public Auction Auction;
    public Trade Trade;
    public Dictionary<int, Deed> Deeds = new();
    public List<string> Log = new();
    public List<(int Sequence, string PlayerId, int Message)> Chats = new();
    public List<Result> Results;
}

public sealed class Game(Settings settings)
{
    public readonly Settings Settings = settings;
    readonly Random rng = new(settings.Seed);
    readonly Dictionary<string, Profile> byDevice = new(), byToken = new(), byId = new();
    readonly List<Room> rooms = new();
    int profileCount, roomCount;
    // The card drawn by this request's own roll: shown once, in the answer to that roll.
    (Room Room, string Text) card;

    static DateTimeOffset Now => DateTimeOffset.UtcNow;
    static string Iso(DateTimeOffset t) => t.ToString("o");
    static string Fa(int n) => string.Concat(n.ToString().Select(c => char.IsAsciiDigit(c) ? (char)('۰' + c - '0') : c));
    static GameError Bad(string message) => new(400, message);
    static JsonArray Arr<T>(IEnumerable<T> items) => new(items.Select(x => (JsonNode)JsonValue.Create(x)).ToArray());
    static Tile T(int index) => Content.Board[index];
    static Player Cur(Room r) => r.Players[r.Turn];

    // ---- Accounts -------------------------------------------------------------------------------

    public Profile Authorize(string header)
    {
        if (header == null || !header.StartsWith("Bearer ") || !byToken.TryGetValue(header[7..].Trim(), out var p)) return null;
        p.Seen = Now;
        return p;
    }

    /// <summary>Called once a request is let in: checks every room's deadlines and lets bots play.</summary>
    public void Begin() { card = default; Advance(); }

    public JsonObject SignIn(string device)
    {
        if (string.IsNullOrWhiteSpace(device)) throw Bad("شناسه دستگاه لازم است.");
        if (!byDevice.TryGetValue(device, out var p))
        {
            p = new Profile { Id = "u" + ++profileCount, Name = "مسافر " + Fa(profileCount) };
            byDevice[device] = byId[p.Id] = p;
            Credit(p, Settings.WelcomeCoins, "welcome");
        }
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        byToken[token] = p; p.Seen = Now;
        var snapshot = Snapshot(p);
        snapshot["token"] = token;
        return snapshot;
    }

    public JsonObject Version() => new()
    {
        ["membershipEpoch"] = Settings.Epoch, ["deferred"] = Settings.Deferred, ["mandatory"] = Settings.Mandatory,
        ["downloadPath"] = "/downloads/Jaltador.apk", ["latest"] = new JsonObject { ["code"] = Settings.LatestCode, ["name"] = Settings.LatestName },
    };

    static void Credit(Profile p, int amount, string reason) { p.Gold += amount; p.Ledger.Add((amount, reason, Now)); }
    static void Charge(Profile p, int amount, string reason)
    {
        if (p.Gold < amount) throw Bad("سکهٔ کافی ندارید.");
        Credit(p, -amount, reason);
    }

    /// <summary>The gift once per Iran day (UTC+3:30).</summary>
    public void Daily(Profile p)
    {
        var iran = TimeSpan.FromHours(3.5);
        if (p.LastDaily is { } last && last.ToOffset(iran).Date == Now.ToOffset(iran).Date) throw Bad("هدیهٔ امروز را گرفته\u200Cاید.");
        p.LastDaily = Now;
        Credit(p, 50, "daily");
    }

    public void Avatar(Profile p, int avatar, bool unlock)
    {
        if (avatar < 0 || avatar > 47) throw Bad("چهره نامعتبر است.");
        int row = avatar / 6;
        if (!p.AvatarRows.Contains(row))
        {
            if (!unlock) throw Bad("این ردیف چهره هنوز باز نشده است.");
            Charge(p, 200 << Math.Max(0, row - 1), "avatar-row:" + row);
            p.AvatarRows.Add(row);
        }
        p.Avatar = avatar;
    }

    public void Rename(Profile p, string name)
    {
        name = name.Trim();
        if (name == "" || name.Length > 30) throw Bad("نام نامعتبر است.");
        Charge(p, 10, "rename");
        p.Name = name;
    }

    public void Unlock(Profile p, int level)
    {
        if (level < 0 || level >= Content.Cities.Length) throw Bad("منطقه نامعتبر است.");
        if (p.Unlocked.Contains(level)) throw Bad("این منطقه باز است.");
        Charge(p, 1000, "province:" + level);
        p.Unlocked.Add(level);
    }

    public JsonObject Wallet(Profile p) => new()
    {
        ["profile"] = ProfileJson(p),
        ["ledger"] = new JsonArray(Enumerable.Reverse(p.Ledger).Select(e => (JsonNode)new JsonObject { ["amount"] = e.Amount, ["reason"] = e.Reason, ["at"] = Iso(e.At) }).ToArray()),
    };

    public JsonObject Leaderboard(Profile p)
    {
        var order = byId.Values.OrderByDescending(x => x.Score).ToList();
        return new JsonObject
        {
            ["top"] = new JsonArray(order.Take(10).Select((x, i) => (JsonNode)new JsonObject { ["id"] = x.Id, ["name"] = x.Name, ["avatar"] = x.Avatar, ["rank"] = i + 1, ["score"] = x.Score }).ToArray()),
            ["self"] = new JsonObject { ["rank"] = order.IndexOf(p) + 1 },
            ["total"] = order.Count,
            ["percentile"] = Math.Round(100.0 * order.Count(x => x.Score < p.Score) / order.Count, 1),
        };
    }

    // ---- Rooms ----------------------------------------------------------------------------------

    Room Current(Profile p) => rooms.FirstOrDefault(r => r.Id == p.RoomId);

    /// <summary>A player in a lobby or a game can't start another; a finished room is let go.</summary>
    void Free(Profile p)
    {
        if (Current(p) is { Status: "lobby" or "playing" }) throw Bad("شما هنوز در یک بازی هستید.");
        p.RoomId = null;
    }

    static string Mode(string mode, string fallback) =>
        mode is "quick" or "classic" or "survival" ? mode : mode == "" ? fallback : throw Bad("حالت بازی نامعتبر است.");

    Room NewRoom(string mode, bool solo, bool isPublic)
    {
        var r = new Room { Id = "r" + ++roomCount, Mode = mode, Solo = solo, Public = isPublic, Created = Now };
        rooms.Add(r);
        return r;
    }

    static void Seat(Room r, Profile p, int paid)
    {
        r.Players.Add(new Player { Id = p.Id, Name = p.Name, Avatar = p.Avatar, Paid = paid });
        r.Pot += paid;
        p.RoomId = r.Id;
    }

    /// <summary>Bots with Shahnameh names take the empty seats, then the game starts.</summary>
    void FillAndStart(Room r)
    {
        var free = Content.Names.Where(n => r.Players.All(x => x.Name != n)).OrderBy(_ => rng.Next()).ToList();
        while (r.Players.Count < 4)
            r.Players.Add(new Player { Id = r.Id + "-bot" + r.Players.Count, Name = free[r.Players.Count], Avatar = rng.Next(48), IsBot = true });
        for (int i = 0; i < r.Players.Count; i++) { r.Players[i].Piece = Content.Pieces[i]; r.Players[i].Cash = Settings.Cash; }
        // A public table takes its 10-coin entries when it starts, as the search page promises.
        if (r.Public) foreach (var x in r.Players.Where(x => !x.IsBot)) { Credit(byId[x.Id], -10, "entry:" + r.Id); x.Paid = 10; r.Pot += 10; }
        r.Status = "playing";
        Log(r, r.Solo ? "سفر در " + Content.Cities[r.CityLevel] + " آغاز شد." : "بازی آغاز شد.");
        r.Turn = 0;
        StartTurn(r);
    }

    public void Solo(Profile p, int level, string mode)
    {
        Free(p);
        if (!p.Unlocked.Contains(level)) throw Bad("این منطقه هنوز باز نشده است.");
        var r = NewRoom(Mode(mode, "survival"), true, false);
        r.CityLevel = level;
        Seat(r, p, 0);
        FillAndStart(r);
    }

    /// <summary>A private room costs its maker 10 coins (ledger "private-create:&lt;room&gt;"), which go to the pot.</summary>
    public void CreateRoom(Profile p, string mode, string password)
    {
        Free(p);
        mode = Mode(mode, "classic");
        if (p.Gold < 10) throw Bad("سکهٔ کافی ندارید.");
        var r = NewRoom(mode, false, false);
        do r.Code = rng.Next(100000, 1000000).ToString(); while (rooms.Count(x => x.Code == r.Code) > 1);
        r.Password = password;
        Credit(p, -10, "private-create:" + r.Id);
        Seat(r, p, 10);
    }

    public void JoinRoom(Profile p, string code, string password)
    {
        var r = rooms.FirstOrDefault(x => code != "" && x.Code == code && x.Status is "lobby" or "playing") ?? throw new GameError(404, "کد اتاق پیدا نشد.");
        if (r.Players.Any(x => x.Id == p.Id)) return;
        if (r.Password != password) throw new GameError(403, "رمز اتاق درست نیست.");
        if (r.Status != "lobby") throw Bad("این بازی آغاز شده است.");
        Free(p);
        Seat(r, p, 0);
        FillAndStart(r);
    }

    public void Match(Profile p, string mode)
    {
        Free(p);
        mode = Mode(mode, "classic");
        if (p.Gold < 10) throw Bad("سکهٔ کافی ندارید.");
        var r = rooms.FirstOrDefault(x => x.Public && x.Status == "lobby" && x.Mode == mode && x.Players.Count < 4) ?? NewRoom(mode, false, true);
        Seat(r, p, 0);
        if (r.Players.Count == 4) FillAndStart(r);
    }

    /// <summary>In a lobby the leaver is refunded and an empty lobby is cancelled; in a game the leaver is out.</summary>
    public void Leave(Profile p, string roomId)
    {
        var r = Current(p);
        if (r == null) return;
        if (r.Id != roomId) throw new GameError(404, "اتاق پیدا نشد.");
        p.RoomId = null;
        var me = r.Players.First(x => x.Id == p.Id);
        if (r.Status == "lobby")
        {
            r.Players.Remove(me);
            r.Pot -= me.Paid;
            if (me.Paid > 0) Credit(p, me.Paid, "refund:" + r.Id);
            if (r.Players.Count == 0) r.Status = "cancelled";
        }
        else if (r.Status == "playing" && !me.Out) GoOut(r, me, null, "تسلیم");
    }

    // ---- Time -----------------------------------------------------------------------------------

    void Advance()
    {
        foreach (var r in rooms.Where(x => x.Status is "lobby" or "playing").ToList())
        {
            if (r.Status == "lobby" && r.Public && Now >= r.Created.AddSeconds(Settings.BotFillSeconds)) FillAndStart(r);
            if (r.Status != "playing") continue;
            if (r.Auction is { } a && (Now >= a.Deadline || AllPassed(r))) CloseAuction(r);
            if (r.Trade is { } t && Now >= t.ExpiresAt) { Log(r, "مهلت پاسخ به پیشنهاد معامله تمام شد."); EndTrade(r); }
            if (r.MediaPause != null && Now >= r.MediaUntil) Resume(r);
            if (!r.Solo && r.Auction == null && r.Trade == null && r.MediaPause == null && Now >= r.TurnDeadline)
            {
                Log(r, "زمان نوبت تمام شد؛ نوبت " + Cur(r).Name + " گذشت.");
                r.Offered = null;
                EndTurn(r);
            }
            // Bots play at once, until a person's turn.
            for (int guard = 0; guard < 1000 && r.Status == "playing" && Cur(r).IsBot; guard++) BotStep(r);
        }
    }

    void BotStep(Room r)
    {
        var bot = Cur(r);
        Roll(r, bot);
        if (r.Status != "playing" || Cur(r) != bot) return;
        if (r.Offered is int t)
        {
            if (bot.Cash >= T(t).Price) Buy(r, bot);
            else r.Offered = null;
        }
        if (r.Phase == "end") EndTurn(r);
    }

    void StartTurn(Room r)
    {
        r.Phase = "roll"; r.Doubles = 0; r.TurnActionTaken = false; r.Offered = null;
        r.TurnDeadline = Now.AddSeconds(Settings.TurnSeconds);
    }

    void EndTurn(Room r)
    {
        Cur(r).TurnsPlayed++;
        r.TurnCount++;
        if (!CheckFinish(r)) NextTurn(r);
    }

    void NextTurn(Room r)
    {
        do r.Turn = (r.Turn + 1) % r.Players.Count; while (r.Players[r.Turn].Out);
        StartTurn(r);
    }

    static double Left(Room r) => r.TurnDeadline is { } d ? Math.Max(0, (d - Now).TotalSeconds) : 0;

    // ---- Game end -------------------------------------------------------------------------------

    int Worth(Room r, Player p) => p.Cash + r.Deeds.Where(d => d.Value.Owner == p.Id).Sum(d => (d.Value.Mortgaged ? T(d.Key).Price / 2 : T(d.Key).Price) + d.Value.Level * Content.BuildCost(T(d.Key)));

    /// <summary>
    /// The last player standing wins; with no person standing, a quick game's turns played or a
    /// classic game's 200 turns, the richest player standing wins.
    /// </summary>
    bool CheckFinish(Room r)
    {
        var standing = r.Players.Where(x => !x.Out).ToList();
        var people = standing.Where(x => !x.IsBot).ToList();
        if (standing.Count <= 1) Finish(r, standing.FirstOrDefault(), "آخرین بازمانده");
        else if (people.Count == 0 || r.Mode == "quick" && people.All(x => x.TurnsPlayed >= Settings.QuickTurns) || r.Mode == "classic" && r.TurnCount >= 200)
            Finish(r, standing.OrderByDescending(x => Worth(r, x)).First(), "بیشترین دارایی");
        else return false;
        return true;
    }

    void Finish(Room r, Player winner, string why)
    {
        r.Status = "finished"; r.Auction = null; r.Trade = null; r.Offered = null; r.MediaPause = null; r.TurnDeadline = null;
        Log(r, "بازی تمام شد؛ برنده: " + winner?.Name);
        r.Results = r.Players.Select(x => new Result(x.Id, x.Name, x == winner, x == winner ? why : x.Out ? x.Reason : "دارایی کمتر از برنده", Worth(r, x), x.TurnsPlayed))
            .OrderByDescending(x => x.Winner).ThenByDescending(x => x.Worth).ToList();
        foreach (var x in r.Players.Where(x => !x.IsBot)) byId[x.Id].Score += x == winner ? 100 : 10;
        if (winner == null || winner.IsBot) return;
        var p = byId[winner.Id];
        // The prize is 80% of the pot, as the game screen shows it.
        if (r.Pot > 0) Credit(p, r.Pot * 80 / 100, "prize:" + r.Id);
        if (!r.Solo) return;
        if (!p.Won.Contains(r.CityLevel)) p.Won.Add(r.CityLevel);
        int next = r.CityLevel + 1;
        if (next < Content.Cities.Length && !p.Unlocked.Contains(next)) { p.Unlocked.Add(next); Credit(p, 50, "province-reward:" + next); }
    }

    /// <summary>A player who can't pay, or who surrenders, is out: deeds go to the creditor, or to the bank.</summary>
    void GoOut(Room r, Player p, Player creditor, string reason)
    {
        p.Out = true; p.Reason = reason;
        var tiles = r.Deeds.Where(d => d.Value.Owner == p.Id).Select(d => d.Key).OrderBy(t => t).ToList();
        if (creditor != null)
        {
            creditor.Cash += p.Cash;
            p.CreditorId = creditor.Id; p.Transferred = tiles;
            foreach (var t in tiles) r.Deeds[t].Owner = creditor.Id;
        }
        else foreach (var t in tiles) r.Deeds.Remove(t);
        p.Cash = 0;
        Log(r, p.Name + " از بازی بیرون رفت (" + reason + ")" + (creditor != null ? "؛ دارایی\u200Cهایش به " + creditor.Name + " رسید." : "."));
        if (r.Trade is { } trade && (trade.From == p.Id || trade.To == p.Id)) EndTrade(r);
        if (r.Auction != null && Cur(r) == p) CloseAuction(r);
        if (CheckFinish(r)) return;
        if (Cur(r) == p) NextTurn(r);
    }

    bool Pay(Room r, Player p, int amount, Player creditor)
    {
        if (p.Cash < amount) { GoOut(r, p, creditor, "ورشکستگی"); return false; }
        p.Cash -= amount;
        if (creditor != null) creditor.Cash += amount;
        return true;
    }

    void Log(Room r, string line)
    {
        r.Log.Add(line); r.EventSequence++;
        if (r.Log.Count > 30) r.Log.RemoveAt(0);
    }

    // ---- Moves ----------------------------------------------------------------------------------

    void Roll(Room r, Player p)
    {
        int a = rng.Next(1, 7), b = rng.Next(1, 7);
        r.DiceA = a; r.DiceB = b; r.RollSequence++; r.MovingPlayerId = p.Id; r.MovePath = new(); r.TurnActionTaken = true; r.Phase = "end";
        Log(r, p.Name + " تاس آورد: " + Fa(a) + " و " + Fa(b));
        if (p.Jail > 0)
        {
            if (a == b) { p.Jail = 0; Log(r, p.Name + " با جفت از زندان آزاد شد."); }
            else if (--p.Jail > 0) { Log(r, p.Name + " در زندان ماند."); return; }
            else { Log(r, p.Name + " پس از سه نوبت ۵۰ اعتبار داد و از زندان آزاد شد."); if (!Pay(r, p, 50, null)) return; }
            Move(r, p, a + b);
            r.Doubles = 0;
            return;
        }
        if (a == b && ++r.Doubles == 3) { Log(r, p.Name + " سه بار پشت سر هم جفت آورد."); GoToJail(r, p); return; }
        Move(r, p, a + b);
        if (a == b && r.Status == "playing" && Cur(r) == p && p.Jail == 0) r.Phase = "roll";
        else if (Cur(r) == p) r.Doubles = 0;
    }

    void Move(Room r, Player p, int steps)
    {
        for (int i = 0; i < steps; i++)
        {
            p.Position = (p.Position + 1) % 40;
            r.MovePath.Add(p.Position);
            if (p.Position == 0) { p.Cash += 200; Log(r, p.Name + " از آغاز گذشت و ۲۰۰ اعتبار گرفت."); }
        }
        var tile = T(p.Position);
        switch (tile.Kind)
        {
            case "property" or "station" or "utility":
                if (!r.Deeds.TryGetValue(tile.Index, out var deed)) r.Offered = tile.Index;
                else if (deed.Owner == p.Id) Log(r, p.Name + " روی ملک خودش «" + tile.Name + "» ایستاد.");
                else if (deed.Mortgaged) Log(r, "«" + tile.Name + "» در رهن است؛ " + p.Name + " اجاره\u200Cای نداد.");
                else
                {
                    var owner = r.Players.First(x => x.Id == deed.Owner);
                    int rent = Rent(r, tile.Index);
                    if (Pay(r, p, rent, owner)) Log(r, p.Name + " " + Fa(rent) + " اعتبار اجارهٔ «" + tile.Name + "» را به " + owner.Name + " داد.");
                }
                break;
            case "tax":
                int tax = tile.Index == 4 ? 200 : 100;
                if (Pay(r, p, tax, null)) Log(r, p.Name + " " + Fa(tax) + " اعتبار " + tile.Name + " پرداخت.");
                break;
            case "card":
                var c = Content.Cards[rng.Next(Content.Cards.Length)];
                Log(r, "کارت جدید: " + c.Text);
                if (!p.IsBot) card = (r, c.Text);
                if (c.JailCard) p.JailCards++;
                else if (c.Cash >= 0) p.Cash += c.Cash;
                else Pay(r, p, -c.Cash, null);
                break;
            case "gojail":
                GoToJail(r, p);
                break;
        }
    }

    void GoToJail(Room r, Player p)
    {
        p.Position = 10; p.Jail = 3; r.Doubles = 0; r.Phase = "end";
        Log(r, p.Name + " به زندان رفت.");
    }

    // ---- Rents ----------------------------------------------------------------------------------

    bool FullGroup(Room r, int group, string owner) => Content.Group(group).All(t => r.Deeds.TryGetValue(t.Index, out var d) && d.Owner == owner);
    int Active(Room r, Deed deed, string kind) => r.Deeds.Count(d => d.Value.Owner == deed.Owner && !d.Value.Mortgaged && T(d.Key).Kind == kind);

    /// <summary>Stations 25/50/100/200, utilities 4 or 10 × the last dice; a deed doubles on a full group until built on.</summary>
    int Multiplier(Room r, int index)
    {
        var tile = T(index); var deed = r.Deeds[index];
        return tile.Kind switch
        {
            "station" => 1 << Math.Max(0, Active(r, deed, "station") - 1),
            "utility" => Active(r, deed, "utility") >= 2 ? 10 : 4,
            _ => deed.Level == 0 && FullGroup(r, tile.Group, deed.Owner) ? 2 : 1,
        };
    }

    int Rent(Room r, int index)
    {
        var tile = T(index); var deed = r.Deeds[index];
        if (deed.Mortgaged) return 0;
        return tile.Kind switch
        {
            "station" => 25 * Multiplier(r, index),
            "utility" => Multiplier(r, index) * (r.DiceA + r.DiceB),
            _ => deed.Level > 0 ? Content.BuildingRents(tile)[deed.Level - 1] : tile.Rent * Multiplier(r, index),
        };
    }

    // ---- Actions --------------------------------------------------------------------------------

    public void Act(Profile profile, string roomId, JsonObject body)
    {
        var r = Current(profile);
        if (r == null || r.Id != roomId) throw new GameError(404, "اتاق پیدا نشد.");
        var me = r.Players.First(x => x.Id == profile.Id);
        string action = Body.Str(body, "action");
        int tile = Body.Int(body, "tile");
        if (action == "chat") { Chat(r, profile, me, Body.Int(body, "amount")); return; }
        if (r.Status != "playing") throw Bad("بازی در جریان نیست.");
        if (me.Out) throw Bad("شما از بازی بیرون رفته\u200Cاید.");
        if (action is "mediaOpen")
        {
            if (!r.Solo) throw Bad("توقف زمان فقط در بازی تک\u200Cنفره است.");
            if (r.MediaPause == null) { r.MediaPause = Left(r); Log(r, me.Name + " نگاره\u200Cهای «" + T(Math.Clamp(tile, 0, 39)).Name + "» را باز کرد؛ زمان نوبت ایستاد."); }
            r.MediaUntil = Now.AddSeconds(30);
            return;
        }
        if (r.MediaPause != null) Resume(r);
        switch (action)
        {
            case "mediaClose": return;
            case "bid": Bid(r, me, Body.Int(body, "amount")); return;
            case "acceptTrade" or "rejectTrade":
                if (r.Trade?.To != me.Id) throw Bad("پیشنهاد معامله\u200Cای برای شما نیست.");
                if (action == "acceptTrade") Exchange(r); else Log(r, me.Name + " پیشنهاد معامله را رد کرد.");
                EndTrade(r);
                return;
        }
        if (Cur(r) != me) throw Bad(action == "trade" ? "معامله فقط در نوبت شما ممکن است." : "نوبت شما نیست.");
        if (r.Trade != null) throw Bad("منتظر پاسخ پیشنهاد معامله بمانید.");
        if (r.Auction != null) throw Bad("مزایده هنوز باز است.");
        switch (action)
        {
            case "roll":
                if (r.Phase != "roll") throw Bad("در این نوبت تاس ریخته\u200Cاید.");
                if (r.Offered != null) throw Bad("اول دربارهٔ خرید ملک تصمیم بگیرید.");
                Roll(r, me);
                break;
            case "buy": Buy(r, me); break;
            case "auction":
                if (r.Offered is not int offered) throw Bad("ملکی برای مزایده نیست.");
                r.Offered = null;
                r.Auction = new Auction { Tile = offered, Deadline = Now.AddSeconds(Settings.AuctionSeconds), Passed = r.Players.Where(x => x.IsBot || x.Out).Select(x => x.Id).ToList() };
                Log(r, "مزایدهٔ «" + T(offered).Name + "» آغاز شد.");
                break;
            case "end":
                if (r.Phase != "end") throw Bad("اول تاس بریزید.");
                if (r.Offered != null) throw Bad("اول دربارهٔ خرید ملک تصمیم بگیرید.");
                EndTurn(r);
                break;
            case "bail":
                if (me.Jail == 0 || r.Phase != "roll") throw Bad("شما در زندان نیستید.");
                if (me.JailCards > 0) { me.JailCards--; Log(r, me.Name + " با کارت آزادی از زندان آزاد شد."); }
                else if (me.Cash >= 50) { me.Cash -= 50; Log(r, me.Name + " ۵۰ اعتبار وثیقه داد و از زندان آزاد شد."); }
                else throw Bad("اعتبار کافی برای وثیقه ندارید.");
                me.Jail = 0; r.TurnActionTaken = true;
                break;
            case "build" or "sell" or "mortgage": Property(r, me, action, tile); break;
            case "trade": Propose(r, me, body); break;
            default: throw Bad("این کار شناخته نیست.");
        }
    }

    void Buy(Room r, Player p)
    {
        if (r.Offered is not int index) throw Bad("ملکی برای خرید نیست.");
        var tile = T(index);
        if (p.Cash < tile.Price) throw Bad("اعتبار کافی ندارید.");
        p.Cash -= tile.Price;
        r.Deeds[index] = new Deed { Owner = p.Id };
        r.Offered = null;
        Log(r, p.Name + " «" + tile.Name + "» را به " + Fa(tile.Price) + " اعتبار خرید.");
    }

    bool AllPassed(Room r) => r.Players.Where(x => !x.Out && x.Id != r.Auction.Bidder).All(x => r.Auction.Passed.Contains(x.Id));

    void Bid(Room r, Player p, int amount)
    {
        if (r.Auction is not { } a) throw Bad("مزایده\u200Cای در جریان نیست.");
        if (a.Passed.Contains(p.Id)) throw Bad("شما از این مزایده گذشته\u200Cاید.");
        if (amount <= a.Bid) throw Bad("پیشنهاد باید بیشتر از " + Fa(a.Bid) + " باشد.");
        if (amount > p.Cash) throw Bad("اعتبار کافی ندارید.");
        a.Bid = amount; a.Bidder = p.Id;
        r.BidSequence++; r.LastBid = amount; r.LastBidder = p.Id;
        Log(r, "پیشنهاد مزایده: " + p.Name + " • " + Fa(amount) + " برای «" + T(a.Tile).Name + "»");
        if (AllPassed(r)) CloseAuction(r);
    }

    void CloseAuction(Room r)
    {
        var a = r.Auction; r.Auction = null;
        var winner = r.Players.FirstOrDefault(x => x.Id == a.Bidder && !x.Out && x.Cash >= a.Bid);
        if (winner == null) { Log(r, "مزایدهٔ «" + T(a.Tile).Name + "» بی\u200Cنتیجه ماند."); return; }
        winner.Cash -= a.Bid;
        r.Deeds[a.Tile] = new Deed { Owner = winner.Id };
        Log(r, winner.Name + " «" + T(a.Tile).Name + "» را در مزایده به " + Fa(a.Bid) + " اعتبار خرید.");
    }

    /// <summary>Build and sell evenly over a whole, unmortgaged group; mortgage for half the price, unmortgage for ceil(price × 0.55).</summary>
    void Property(Room r, Player me, string action, int index)
    {
        if (index < 0 || index >= 40 || !r.Deeds.TryGetValue(index, out var deed) || deed.Owner != me.Id) throw Bad("این ملک مال شما نیست.");
        var tile = T(index);
        var group = Content.Group(tile.Group).Select(t => r.Deeds.GetValueOrDefault(t.Index)).ToList();
        int cost = Content.BuildCost(tile);
        if (action == "mortgage" && deed.Mortgaged)
        {
            int price = (int)Math.Ceiling(tile.Price * 0.55m);
            if (me.Cash < price) throw Bad("اعتبار کافی ندارید.");
            me.Cash -= price; deed.Mortgaged = false;
            Log(r, me.Name + " «" + tile.Name + "» را با " + Fa(price) + " اعتبار از رهن آزاد کرد.");
        }
        else if (action == "mortgage")
        {
            if (tile.Kind == "property" && group.Any(d => d?.Level > 0)) throw Bad("اول ساختمان\u200Cهای این رنگ را بفروشید.");
            me.Cash += tile.Price / 2; deed.Mortgaged = true;
            Log(r, me.Name + " «" + tile.Name + "» را به بانک سپرد و " + Fa(tile.Price / 2) + " اعتبار گرفت.");
        }
        else if (tile.Kind != "property") throw Bad("روی این ملک نمی\u200Cتوان ساخت.");
        else if (action == "build")
        {
            if (!FullGroup(r, tile.Group, me.Id)) throw Bad("برای ساخت، همهٔ املاک این رنگ باید مال شما باشد.");
            if (group.Any(d => d.Mortgaged)) throw Bad("ملکی از این رنگ در رهن است.");
            if (deed.Level >= 5) throw Bad("این ملک هتل دارد.");
            if (deed.Level > group.Min(d => d.Level)) throw Bad("ساخت باید یکنواخت باشد.");
            if (me.Cash < cost) throw Bad("اعتبار کافی ندارید.");
            me.Cash -= cost; deed.Level++;
            Log(r, me.Name + " در «" + tile.Name + "» " + (deed.Level == 5 ? "هتل" : "خانه") + " ساخت.");
        }
        else
        {
            if (deed.Level == 0) throw Bad("ساختمانی برای فروش نیست.");
            if (deed.Level < group.Max(d => d?.Level ?? 0)) throw Bad("فروش باید یکنواخت باشد.");
            deed.Level--; me.Cash += cost / 2;
            Log(r, me.Name + " ساختمانی در «" + tile.Name + "» را به " + Fa(cost / 2) + " اعتبار فروخت.");
        }
    }

    /// <summary>A bot accepts at once; a person gets the offer until expiresAt, with the turn's clock stopped.</summary>
    void Propose(Room r, Player me, JsonObject body)
    {
        var to = r.Players.FirstOrDefault(x => x.Id == Body.Str(body, "target") && !x.Out && x != me) ?? throw Bad("طرف معامله پیدا نشد.");
        List<int> give = Body.Ints(body, "giveTiles"), take = Body.Ints(body, "takeTiles");
        int cash = Body.Int(body, "amount"), takeCash = Body.Int(body, "takeCash");
        bool Owns(Player p, int t) => r.Deeds.TryGetValue(t, out var d) && d.Owner == p.Id;
        if (!give.All(t => Owns(me, t)) || !take.All(t => Owns(to, t))) throw Bad("فقط املاک خود دو طرف معامله می\u200Cشوند.");
        if (give.Concat(take).Any(t => r.Deeds[t].Level > 0)) throw Bad("ملک ساختمان\u200Cدار را نمی\u200Cتوان معامله کرد.");
        if (cash < 0 || takeCash < 0 || cash > me.Cash || takeCash > to.Cash) throw Bad("اعتبار کافی نیست.");
        if (give.Count + take.Count + cash + takeCash == 0) throw Bad("پیشنهاد معامله خالی است.");
        r.Trade = new Trade { From = me.Id, To = to.Id, Give = give, Take = take, GiveCash = cash, TakeCash = takeCash, ExpiresAt = Now.AddSeconds(Settings.TradeSeconds), Remaining = Left(r) };
        Log(r, me.Name + " به " + to.Name + " پیشنهاد معامله داد.");
        if (to.IsBot) { Exchange(r); EndTrade(r); }
    }

    void Exchange(Room r)
    {
        var t = r.Trade;
        Player from = r.Players.First(x => x.Id == t.From), to = r.Players.First(x => x.Id == t.To);
        foreach (var i in t.Give) r.Deeds[i].Owner = to.Id;
        foreach (var i in t.Take) r.Deeds[i].Owner = from.Id;
        from.Cash += t.TakeCash - t.GiveCash; to.Cash += t.GiveCash - t.TakeCash;
        Log(r, to.Name + " معامله با " + from.Name + " را پذیرفت.");
    }

    void EndTrade(Room r)
    {
        if (r.Trade == null) return;
        r.TurnDeadline = Now.AddSeconds(r.Trade.Remaining);
        r.Trade = null;
    }

    void Resume(Room r)
    {
        r.TurnDeadline = Now.AddSeconds(r.MediaPause.Value);
        r.MediaPause = null;
        Log(r, "زمان نوبت دوباره روان شد.");
    }

    static int ChatRemaining(Profile p)
    {
        p.Chats.RemoveAll(t => Now - t > TimeSpan.FromMinutes(5));
        return 3 - p.Chats.Count;
    }

    void Chat(Room r, Profile profile, Player me, int sticker)
    {
        if (sticker < 0 || sticker >= Content.Phrases.Length) throw Bad("شکلک نامعتبر است.");
        if (ChatRemaining(profile) <= 0) throw Bad("پیام\u200Cهایت تمام شد؛ کمی بعد دوباره امتحان کن.");
        profile.Chats.Add(Now);
        r.Chats.Add((++r.ChatSequence, me.Id, sticker));
        if (r.Chats.Count > 20) r.Chats.RemoveAt(0);
        Log(r, me.Name + ": «" + Content.Phrases[sticker] + "»");
    }

    // ---- Snapshot -------------------------------------------------------------------------------

    JsonObject ProfileJson(Profile p) => new()
    {
        ["id"] = p.Id, ["name"] = p.Name, ["avatar"] = p.Avatar, ["gold"] = p.Gold, ["score"] = p.Score,
        ["lastDaily"] = p.LastDaily is { } d ? Iso(d) : null,
        ["wonProvinces"] = Arr(p.Won), ["unlockedProvinces"] = Arr(p.Unlocked), ["avatarRows"] = Arr(p.AvatarRows),
    };

    public JsonObject Snapshot(Profile p)
    {
        Advance();
        var r = Current(p);
        return new JsonObject
        {
            ["now"] = Iso(Now),
            ["profile"] = ProfileJson(p),
            ["room"] = r == null ? null : RoomJson(r),
            ["board"] = Content.BoardJson(),
            ["cities"] = new JsonArray(Content.Cities.Select(c => (JsonNode)new JsonObject { ["name"] = c }).ToArray()),
            ["names"] = Arr(Content.Names),
            ["chatRemaining"] = ChatRemaining(p),
            ["presence"] = new JsonArray((r?.Players ?? new()).Select(x => (JsonNode)new JsonObject
                { ["id"] = x.Id, ["online"] = x.IsBot || Now - byId[x.Id].Seen < TimeSpan.FromSeconds(30) }).ToArray()),
            ["rents"] = new JsonArray((r?.Deeds.Keys.Order() ?? Enumerable.Empty<int>()).Select(i => (JsonNode)RentJson(r, i)).ToArray()),
            ["media"] = Content.MediaJson(),
        };
    }

    JsonObject RentJson(Room r, int index)
    {
        var tile = T(index);
        int current = Rent(r, index);
        var levels = tile.Kind == "property" ? Content.BuildingRents(tile) : Array.Empty<int>();
        int? next = tile.Kind == "property" && r.Deeds[index].Level < 5 ? levels[r.Deeds[index].Level] : null;
        return new JsonObject
        {
            ["tile"] = index, ["baseRent"] = tile.Rent, ["currentRent"] = current, ["multiplier"] = Multiplier(r, index),
            ["buildingRents"] = Arr(levels), ["nextRent"] = next, ["nextIncrease"] = next - current ?? 0,
        };
    }

    JsonObject RoomJson(Room r)
    {
        var a = r.Auction; var t = r.Trade;
        string turnDeadline = r.TurnDeadline is { } d ? Iso(d) : null;
        return new JsonObject
        {
            ["id"] = r.Id, ["code"] = r.Code, ["status"] = r.Status, ["mode"] = r.Mode, ["solo"] = r.Solo, ["cityLevel"] = r.CityLevel, ["pot"] = r.Pot,
            ["players"] = new JsonArray(r.Players.Select(x =>
            {
                var o = new JsonObject
                {
                    ["id"] = x.Id, ["name"] = x.Name, ["avatar"] = x.Avatar, ["piece"] = x.Piece, ["cash"] = x.Cash, ["position"] = x.Position,
                    ["jail"] = x.Jail, ["jailCards"] = x.JailCards, ["out"] = x.Out, ["isBot"] = x.IsBot, ["turnsPlayed"] = x.TurnsPlayed,
                };
                if (x.CreditorId != null) { o["creditorId"] = x.CreditorId; o["transferredTiles"] = Arr(x.Transferred); }
                return (JsonNode)o;
            }).ToArray()),
            ["turn"] = r.Turn, ["turnCount"] = r.TurnCount, ["phase"] = r.Phase, ["doubles"] = r.Doubles, ["rollSequence"] = r.RollSequence,
            ["diceA"] = r.DiceA, ["diceB"] = r.DiceB, ["movingPlayerId"] = r.MovingPlayerId, ["movePath"] = Arr(r.MovePath),
            ["turnDeadline"] = turnDeadline, ["deadline"] = a != null ? Iso(a.Deadline) : t != null ? Iso(t.ExpiresAt) : turnDeadline,
            ["turnActionTaken"] = r.TurnActionTaken, ["offered"] = r.Offered,
            ["auction"] = a == null ? null : new JsonObject { ["tile"] = a.Tile, ["bid"] = a.Bid, ["passed"] = Arr(a.Passed) },
            ["bidSequence"] = r.BidSequence, ["lastBid"] = r.LastBid, ["lastBidder"] = r.LastBidder,
            ["trade"] = t == null ? null : new JsonObject
            {
                ["from"] = t.From, ["to"] = t.To, ["giveTiles"] = Arr(t.Give), ["takeTiles"] = Arr(t.Take), ["giveCash"] = t.GiveCash, ["takeCash"] = t.TakeCash,
                ["expiresAt"] = Iso(t.ExpiresAt), ["remainingTurnSeconds"] = Math.Round(t.Remaining, 1),
            },
            ["deeds"] = new JsonObject(r.Deeds.OrderBy(x => x.Key).Select(x => KeyValuePair.Create(x.Key.ToString(), (JsonNode)new JsonObject
                { ["owner"] = x.Value.Owner, ["level"] = x.Value.Level, ["mortgaged"] = x.Value.Mortgaged }))),
            ["pendingCard"] = card.Room == r ? new JsonObject { ["text"] = card.Text } : null,
            ["mediaPause"] = r.MediaPause is double m ? new JsonObject { ["remainingTurnSeconds"] = Math.Round(m, 1) } : null,
            ["log"] = Arr(r.Log), ["eventSequence"] = r.EventSequence,
            ["chats"] = new JsonArray(r.Chats.Select(c => (JsonNode)new JsonObject { ["sequence"] = c.Sequence, ["playerId"] = c.PlayerId, ["message"] = c.Message }).ToArray()),
            ["results"] = r.Results == null ? null : new JsonArray(r.Results.Select(x => (JsonNode)new JsonObject
                { ["id"] = x.Id, ["name"] = x.Name, ["winner"] = x.Winner, ["reason"] = x.Reason, ["worth"] = x.Worth, ["turns"] = x.Turns }).ToArray()),
        };
    }
}
