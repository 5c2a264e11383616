/*
 * Drives the home screen end to end through the Player harness. Each test signs in or launches the
 * app, taps the UI by text or object name, and waits on Sees or Until. It then checks both the
 * rendered text from Device.Dump() and the server's view, read through player.State or direct
 * player.Call requests. Small helpers set up the preconditions: AtHome waits for the daily gift,
 * Surrender records finished solo games by leaving them, and Tehran formats a ledger time as the
 * wallet prints it. Some tests call private App members by reflection or drive an IranMap
 * component directly, with no player.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using static Jaltador.Tests.Player;

namespace Jaltador.Tests;

public class HomeTests
{
    // Signed in, with the daily gift's write settled (App drops a second write while one is in flight).
    static void AtHome(Player player)
    {
        player.SignIn();
        // The dump is passed as the failure message, so a timed-out wait reports the screen as it
        // stood; every later Sees check does the same.
        Assert.True(Sees("+۵۰ سکه"), Device.Dump());
    }

    /// <summary>
    /// Until keeps retrying until the label exists and the tap lands on its centre, so it returns
    /// false only if the province never shows or never takes the tap.
    /// </summary>
    static bool TapProvince(string name) => Until(() => TextReading(name) is { } label && Device.Tap(Centre(label)));
    /// <summary>
    /// This is a property, so every read re-dumps the screen and reflects the UI at that moment,
    /// not when the test started.
    /// </summary>
    static string[] Lines => Device.Dump().Split('\n');

    static string Tehran(JToken at)
    {
        // The ledger time goes to UTC, then to a fixed +03:30 offset with no daylight-saving
        // shift. For example, 20:45 UTC becomes 00:15, and the Persian day moves forward with it.
        var t = new DateTimeOffset(((DateTime)at).ToUniversalTime()).ToOffset(TimeSpan.FromHours(3.5)).DateTime;
        var c = new PersianCalendar();
        // Lines are compared whole, so the shape must match the wallet row exactly: a four-digit
        // year, two-digit month and day, two spaces, and HH:mm, all in Persian digits.
        return Persian.Digits($"{c.GetYear(t):0000}/{c.GetMonth(t):00}/{c.GetDayOfMonth(t):00}  {t.Hour:00}:{t.Minute:00}");
    }

    static void Surrender(Player player, string token, int games)
    {
        // Each pass opens a solo room under the given account's token and leaves it at once. This
        // adds one finished game per pass to that account's record.
        for (int i = 0; i < games; i++)
            player.Call("POST", $"/api/rooms/{player.Solo(token: token)}/leave", new JObject(), token);
    }

    [Fact]
    public void TappingAnUnlockedProvinceStartsItsSurvivalSoloGame()
    {
        using var player = new Player();
        AtHome(player);
        Assert.True(TapProvince("تهران"));
        Assert.True(Sees("نوبت شماست"), Device.Dump());
        Assert.Contains("آخرین بازمانده", Device.Dump());
        var room = player.State["room"];
        Assert.True((bool)room["solo"]);
        // Tehran plays at cityLevel 0, while an unlocked province plays at its own id; see the
        // cityLevel 20 check in the next test.
        Assert.Equal(0, (int)room["cityLevel"]);
        Assert.Equal("survival", (string)room["mode"]);
    }

    [Fact]
    public void LockedProvinceOpensForAThousandCoinsAndThenPlays()
    {
        using var player = new Player();
        AtHome(player);
        // The locked colour is kept so the label can later be shown to change once the unlock is
        // applied.
        var locked = TextReading("قم").color;
        Assert.True(TapProvince("قم"));
        Assert.True(Sees("با پیروزی در یکی از همسایه"), Device.Dump());
        Press("باز کردن منطقه • ۱۰۰۰ سکه");
        Assert.True(Sees("منطقه باز شد"), Device.Dump());
        var profile = player.State["profile"];
        Assert.Contains(20, profile["unlockedProvinces"].Values<int>());
        // The first sign-in leaves 1200 + 50 = 1250 coins, and the unlock takes 1000, which leaves
        // 250.
        Assert.Equal(250, (int)profile["gold"]);
        // Waits because the map is repainted only after the unlock answer arrives.
        Assert.True(Until(() => TextReading("قم") is { } qom && qom.color != locked));
        Assert.Equal(locked, TextReading("همدان").color);
        Assert.True(TapProvince("همدان"));
        Assert.True(Sees("باز کردن منطقه • ۱۰۰۰ سکه"), Device.Dump());
        // With 250 coins left the unlock button is still drawn, but TapText reports that it cannot
        // be tapped.
        Assert.False(Device.TapText("باز کردن منطقه"));
        Press("بازگشت");
        Assert.True(TapProvince("قم"));
        Assert.True(Sees("نوبت شماست"), Device.Dump());
        // The room's cityLevel equals the unlocked province id, 20.
        Assert.Equal(20, (int)player.State["room"]["cityLevel"]);
    }

    [Fact]
    public void CoinPurseShowsTheLedgerEightRowsAPageInPersianWithTehranDates()
    {
        // The welcome gift is set to 0 coins, so the purse shows only the 50-coin daily gift.
        using var player = new Player("--welcome-coins", "0");
        AtHome(player);
        for (int i = 0; i < 4; i++)
            player.Call("POST", $"/api/rooms/{player.Call("POST", "/api/rooms", new JObject { ["mode"] = "quick", ["password"] = "" })["room"]["id"]}/leave", new JObject());
        var ledger = (JArray)player.Call("GET", "/api/wallet")["ledger"];
        // The ledger holds 10 rows: 4 creations + 4 refunds + daily + welcome. The zero-amount
        // welcome row is not shown, which leaves 9 rows on screen.
        Assert.Equal(10, ledger.Count);
        Press(Persian.Digits(50));
        Assert.True(Sees("کیف پول • ۵۰ سکه"), Device.Dump());
        Assert.Equal(4, Lines.Count(l => l == "بازپرداخت"));
        Assert.Equal(4, Lines.Count(l => l == "ساخت اتاق"));
        // The ledger is newest first, so ledger[0] is on page one and ledger[8], the daily gift,
        // opens page two.
        Assert.Contains(Tehran(ledger[0]["at"]), Lines);
        Assert.DoesNotContain("هدیه روزانه", Lines);
        Press("بعدی");
        Assert.True(Sees("هدیه روزانه"), Device.Dump());
        Assert.Contains(Tehran(ledger[8]["at"]), Lines);
        // Page two holds only the daily row, because the zero welcome row is skipped.
        Assert.DoesNotContain("هدیه ورود", Lines);
        Assert.DoesNotContain("بازپرداخت", Lines);
        // A false return means there is no third page to move to.
        Assert.False(Device.TapText("بعدی"));
        Press("قبلی");
        Assert.True(Sees("بازپرداخت"), Device.Dump());
    }

    [Fact]
    public void ScoreButtonRanksMeAmongAllPlayersWithMyRowHighlighted()
    {
        using var player = new Player();
        // The rival finishes two games, the idle account none, and after sign-in this player
        // finishes one, giving three ranked players.
        Surrender(player, player.Account("rival"), 2);
        player.Account("idle");
        AtHome(player);
        Surrender(player, Token, 1);
        // Relaunching reloads the home screen so the score button reflects the new finished game.
        player.Launch();
        Press(Persian.Digits(10));
        Assert.True(Sees("جدول برترین بازیکنان"), Device.Dump());
        Assert.Contains("رتبه شما: ۲ از ۳", Lines);
        // One of the three players scores below this player, and 1/3 is shown as 33%.
        Assert.Contains("امتیاز شما از ۳۳٪ بازیکنان بیشتر است.", Lines);
        // Row order is the ranking; this player, whose row is compared below, is the second entry.
        Assert.Equal(new[] { "مسافر ۱", "مسافر ۳", "مسافر ۲" }, Lines.Where(l => l.StartsWith("مسافر")));
        // A row's background is the Image on the label's parent.
        Color Row(string name) => TextReading(name).transform.parent.GetComponent<Image>().color;
        // Only this player's row has a different background from the other two.
        Assert.NotEqual(Row("مسافر ۱"), Row("مسافر ۳"));
        Assert.Equal(Row("مسافر ۱"), Row("مسافر ۲"));
    }

    [Fact]
    public void SettingsChooseAvatarsRenameAndKeepTheVolume()
    {
        using var player = new Player();
        AtHome(player);
        Press("Settings gear");
        Press("انتخاب چهره");
        Press("Avatar 7");
        // Avatar 7 costs nothing: the choice is saved at once and the settings screen comes back.
        Assert.True(Until(() => (int)player.State["profile"]["avatar"] == 7));
        Assert.True(Sees("تنظیمات"), Device.Dump());
        Press("انتخاب چهره");
        Press("Avatar 18");
        Assert.True(Sees("با پرداخت ۸۰۰ سکه"), Device.Dump());
        Press("پرداخت و انتخاب چهره");
        Assert.True(Sees("چهره‌های ایرانی"), Device.Dump());
        var profile = player.State["profile"];
        Assert.Equal(18, (int)profile["avatar"]);
        // Avatar 18 costs 800, so 1250 − 800 = 450 coins remain.
        Assert.Equal(450, (int)profile["gold"]);
        Press("Avatar 24");
        Assert.True(Sees("با پرداخت ۱۶۰۰ سکه"), Device.Dump());
        // Avatar 24 asks 1600, more than the 450 held, so the pay button cannot be tapped.
        Assert.False(Device.TapText("پرداخت و انتخاب چهره"));
        Press("بازگشت");
        Press("Settings gear");
        Press("تغییر نام • ۱۰ سکه");
        // The rename list is read from state so the test can pick the second offered name.
        var name = (string)player.State["names"][1];
        Press(name);
        Assert.True(Sees("تأیید تغییر نام"), Device.Dump());
        Press("تأیید و پرداخت");
        Assert.True(Until(() => (string)player.State["profile"]["name"] == name));
        // The rename costs 10 coins: 450 − 10 = 440.
        Assert.Equal(440, (int)player.State["profile"]["gold"]);
        Assert.True(Sees("بلندی صدای بازی"), Device.Dump());
        Assert.Contains(name, Device.Dump());
        var slider = UnityEngine.Object.FindFirstObjectByType<Slider>();
        // The slider's left edge is its centre minus half its width; dragging there sets volume 0
        // and turns on mute.
        var left = Centre(slider) - new Vector2(((RectTransform)slider.transform).rect.width / 2, 0);
        Device.Drag(Centre(slider), left);
        Assert.Equal((0f, 1), (PlayerPrefs.GetFloat("soundVolume"), PlayerPrefs.GetInt("soundMuted")));
        Device.Drag(left, Centre(slider));
        // Dragging back to the centre gives 0.5 and clears the mute flag.
        Assert.Equal((.5f, 0), (PlayerPrefs.GetFloat("soundVolume"), PlayerPrefs.GetInt("soundMuted")));
        Assert.Contains("۵۰٪", Device.Dump());
        Press("تأیید تنظیمات");
        // Relaunching shows that both the name and the saved volume settings persist.
        player.Launch();
        Assert.True(Sees("درود، " + name), Device.Dump());
        Assert.Equal((.5f, 0), (PlayerPrefs.GetFloat("soundVolume"), PlayerPrefs.GetInt("soundMuted")));
    }

    [Fact]
    public void HelpShowsTheBundledSlidesAtOnceThenTheServersAndPages()
    {
        using var player = new Player();
        AtHome(player);
        Assert.True(Device.TapText("؟"));
        // The bundled help, 10 pages, appears at once, before any server answer arrives.
        Assert.Contains("راهنما • صفحهٔ ۱ از ۱۰", Device.Dump());
        Assert.Contains("تاس و نوبت", Device.Dump());
        // The server's 6 pages then replace the bundled set.
        Assert.True(Sees("راهنما • صفحهٔ ۱ از ۶"), Device.Dump());
        Assert.Contains("تاس و حرکت", Device.Dump());
        // The first page offers no previous-page tap.
        Assert.False(Device.TapText("قبلی"));
        Press("بعدی");
        Assert.True(Sees("راهنما • صفحهٔ ۲ از ۶"), Device.Dump());
        Assert.Contains("خرید و مزایده", Device.Dump());
        Press("قبلی");
        Assert.True(Sees("تاس و حرکت"), Device.Dump());
    }

    [Fact]
    public void SpeakerButtonMutesAndSoundsPlayAtTheStoredVolume()
    {
        using var player = new Player();
        AtHome(player);
        PlayerPrefs.SetFloat("soundVolume", .5f);
        AudioSource.Played.Clear();
        // Returns the volume of the most recent play of the named clip.
        float Heard(string clip) => AudioSource.Played.LastOrDefault(p => p.clip.name == clip).volume;
        // The speaker is the single button whose icon is texture 13 or 14. The checks below pair
        // 13 with sound on and 14 with mute.
        RawImage Speaker() => Device.Buttons().Select(b => b.GetComponentInChildren<RawImage>()).Single(r => r && (r.texture == RuntimeArt.Icon(13) || r.texture == RuntimeArt.Icon(14)));
        Assert.True(TapProvince("تهران"));
        Assert.Equal(.5f, Heard("Province touch"));
        Assert.True(Sees("نوبت شماست"), Device.Dump());
        Press("Events");
        Press("بازگشت");
        Assert.Equal(.5f, Heard("click"));
        Assert.Same(RuntimeArt.Icon(13), Speaker().texture);
        Assert.True(Device.Tap(Centre(Speaker())));
        Assert.Equal(1, PlayerPrefs.GetInt("soundMuted"));
        Assert.Same(RuntimeArt.Icon(14), Speaker().texture);
        AudioSource.Played.Clear();
        Press("Dice action");
        // While muted, the dice action plays no sound at all.
        Assert.Empty(AudioSource.Played);
        Assert.True(Device.Tap(Centre(Speaker())));
        Assert.Equal(0, PlayerPrefs.GetInt("soundMuted"));
        Assert.Same(RuntimeArt.Icon(13), Speaker().texture);
        // Once sound is back on, the next event sound plays at the stored 0.5.
        Assert.True(Until(() => Heard("event") > 0), Device.Dump());
        Assert.Equal(.5f, Heard("event"));
        // The dice clip plays at 0.275, which is 0.55 of the stored 0.5, checked to three
        // decimals.
        Assert.Equal(.275f, Heard("Dice on felt"), 3);
    }

    [Fact]
    public void MapTapPrefersTheIslandsAndTellsOpenFromLocked()
    {
        // The map is built on a fresh engine with sound on, because each accepted tap's touch
        // sound is the signal that the tap was taken.
        Engine.Reset();
        PlayerPrefs.SetInt("soundMuted", 0);
        var picks = new List<(int, bool)>();
        var map = new GameObject("Iran province map", typeof(RectTransform)).AddComponent<IranMap>();
        ((RectTransform)map.transform).sizeDelta = new Vector2(1000, 1000);
        // Only provinces 0 and 31 are passed as open, and each pick is recorded as an (id, open)
        // pair.
        map.Initialize(null, new JArray(0, 31), null, (id, open) => picks.Add((id, open)));
        // A map point on the screen: 92% of the shorter side about the centre, raised 6 by the relief.
        Vector2 At(float x, float y) => new Vector2((x - .5f) * 920, (y - .5f) * 920 + 6);
        // Returns false so that Until keeps clicking until the touch sound shows the tap was
        // accepted.
        bool Click(Vector2 at) { map.OnPointerClick(new PointerEventData(EventSystem.current) { position = at }); return false; }
        // One accepted tap (its touch sound), then its pick: taps within 0.3 s of the last one are swallowed.
        (int, bool) Tap(Vector2 at)
        {
            int heard = AudioSource.Played.Count, n = picks.Count;
            // The first Until re-clicks until a new sound is recorded, getting past the 0.3 s
            // swallow window; the second waits for the pick that tap produced.
            Assert.True(Until(() => AudioSource.Played.Count > heard || Click(at), 5) && Until(() => picks.Count > n, 5));
            return picks[n];
        }
        // This first click is not checked, so the next Tap has to get past the swallow window.
        Click(At(.3f, .05f));
        Assert.Equal((0, true), Tap(At(.379f, .713f)));
        Assert.Equal((1, false), Tap(At(.393f, .51f)));
        Assert.Equal((31, true), Tap(At(.512f, .102f)));
        // A point shifted by (42, −18) pixels from the map point still resolves to 32.
        Assert.Equal((32, false), Tap(At(.597f, .109f) + new Vector2(42, -18)));
        Assert.Equal((14, false), Tap(At(.631f, .152f)));
    }

    [Fact]
    public void WalletNamesEveryReasonInPersianPagesNonZeroRowsAndShowsUndatedOnes()
    {
        using var player = new Player();
        player.Launch();
        Assert.True(Sees("ورود با این دستگاه"), Device.Dump());
        var reasons = new[] { ("entry:r1", "ورودی بازی"), ("prize:r2", "جایزه بازی"), ("refund:r3", "بازپرداخت"), ("daily", "هدیه روزانه"), ("welcome", "هدیه ورود"), ("rename", "تغییر نام"),
            ("avatar-row:3", "خرید چهره\u200Cها"), ("province-reward:5", "پاداش منطقه جدید"), ("private-create:r4", "ساخت اتاق"), ("province:20", "باز کردن منطقه"), ("bonus", "تغییر موجودی") };
        // There are 11 reasons, and 5 extra entry rows make 16 visible rows, enough for two pages
        // of 8.
        var rows = reasons.Concat(Enumerable.Repeat(reasons[0], 5)).ToList();
        // No row carries an "at" time, so every row is undated.
        var ledger = new JArray(rows.Select(r => new JObject { ["amount"] = -5, ["reason"] = r.Item1 }));
        // Zero-amount daily rows go in at index 3 and then at 17. After the first insert the list
        // has 17 items, so the second lands at the end. Both rows are skipped in the view, so the
        // 16 visible rows split 8 and 8.
        foreach (int at in new[] { 3, 17 }) ledger.Insert(at, new JObject { ["amount"] = 0, ["reason"] = "daily" });
        var wallet = new JObject { ["profile"] = new JObject { ["gold"] = 5 }, ["ledger"] = ledger };
        // WalletPage is private, so it is called by reflection with a hand-built wallet and a page
        // index, without any server ledger.
        var page = typeof(App).GetMethod("WalletPage", BindingFlags.NonPublic | BindingFlags.Instance);
        // Keeps only the dump lines that exactly match a reason label, in the order they are
        // drawn.
        string[] Shown(int index) { page.Invoke(player.App, new object[] { wallet, index }); return Lines.Where(l => reasons.Any(r => r.Item2 == l)).ToArray(); }
        Assert.Equal(rows.Take(8).Select(r => r.Item2), Shown(0));
        // Page 0 offers no previous-page tap.
        Assert.False(Device.TapText("قبلی"));
        Assert.Equal(rows.Skip(8).Select(r => r.Item2), Shown(1));
        // Page 1 is the last page, so there is no next-page tap.
        Assert.False(Device.TapText("بعدی"));
    }

    [Fact]
    public void SettingsBeforeSignInOpenTheNamesAndALockedAvatarRow()
    {
        using var player = new Player();
        player.Launch();
        Press("Settings gear");
        Press("تغییر نام • ۱۰ سکه");
        // Before sign-in the name list still opens and shows the 10-coin price.
        Assert.True(Sees("نام‌های شاهنامه • ۱۰ سکه"), Device.Dump());
        Press("بازگشت");
        Press("Settings gear");
        Press("انتخاب چهره");
        Press("Avatar 18");
        Assert.True(Sees("با پرداخت ۸۰۰ سکه"), Device.Dump());
        Assert.False(Device.TapText("پرداخت و انتخاب چهره"));
        // Neither screen may raise an engine exception while no profile is loaded.
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void AvatarRowPriceInThePickerIsWhatTheUnlockAsks()
    {
        using var player = new Player();
        AtHome(player);
        Press("Settings gear");
        Press("انتخاب چهره");
        // Picks out the price labels in picker order: "unlocked" or a coin amount in Persian
        // digits.
        var labels = Lines.Where(l => l == "باز شده" || Regex.IsMatch(l, "^[۰-۹]+ سکه$")).ToArray();
        // Rows 0 and 1 are unlocked, and row r costs 200 << (r − 1). Row 2 costs 400, row 3 costs
        // 800 (which matches avatar 18), and row 7 costs 12800.
        Assert.Equal(new[] { "باز شده", "باز شده" }.Concat(Enumerable.Range(2, 6).Select(row => Persian.Digits(200 << (row - 1)) + " سکه")), labels);
        for (int row = 2; row < 8; row++)
        {
            // Avatar row × 6 is tapped as a member of that row, and its unlock prompt must ask the
            // same price the picker labels.
            Press("Avatar " + row * 6);
            Assert.True(Sees("با پرداخت " + labels[row] + " باز"), Device.Dump());
            Press("بازگشت");
            // The back button returns home, so settings and the picker are reopened for the next
            // row.
            Press("Settings gear");
            Press("انتخاب چهره");
        }
    }
}
