/*
 * Builds the in-game screens: the main table, property and auction dialogs, and the connection,
 * loading and matchmaking pages. Game redraws the whole page from the room JSON on every render.
 * Player cards, the 3D board, the status panel and the action dock are laid out for either a wide
 * or a narrow screen. Each pop-up is a modal on the shared overlay. Player choices go through Act
 * and Send as POSTs to the room endpoints, and the reply is handed to Apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;

namespace Jaltador
{
public sealed partial class App : MonoBehaviour
{
    void Game()
    {
        // The page is cleared and rebuilt on every call, so any view that must survive a redraw is
        // kept in a field (see boardView in DrawBoard).
        Clear();
        page.localScale = Vector3.one; page.anchoredPosition = Vector2.zero; page.sizeDelta = stage.sizeDelta;
        // The turn index picks the acting player. First throws if the current user is not in the
        // players list, so the room must include them.
        var players = (JArray)room["players"]; var me = players.First(p => S(p, "id") == UserId()); var actor = players[I(room, "turn")];
        // mine needs the user to be the actor and not out. tradeMode is true whenever a trade
        // object is pending.
        bool mine = S(actor, "id") == UserId() && !B(me, "out"), tradeMode = room["trade"] is JObject;
        // In the wide layout the board sits on the left and cards and controls sit to the right.
        // In the narrow layout they stack vertically. Example: with w=1080 and a narrow layout,
        // rightX is 30 and rightW is 1020.
        float w = stage.sizeDelta.x, boardSize = wide ? Mathf.Min(layoutHeight - 190f - noticeExtra, w * 0.59f) : Mathf.Min(w - 60f, layoutHeight - 1060f - noticeExtra), boardX = wide ? 30f : (w - boardSize) / 2f, boardY = wide ? 165f + noticeExtra : 680f + noticeExtra, rightX = wide ? boardSize + 65f : 30f, rightW = wide ? w - rightX - 30f : w - 60f;
        // Only 80% of the pot is shown as the prize, using integer division. A pot of 1000 shows
        // 800, and a pot of 99 shows 79.
        Label(page, "جایزه: " + Persian.Digits(I(room, "pot") * 80 / 100) + " سکه", 130, 15, w - 165f, 55, 27, gold, TextAnchor.MiddleRight);
        TrackFocusedPlayer(S(actor, "id"));
        for (int i = 0; i < players.Count; i++)
        {
            // In the wide layout, cards form a two-column grid. In the narrow layout, one row
            // shares the width. Example: four players at w=1080 gives (1080−60−36)/4 = 246 per
            // card.
            float cw = wide ? (rightW - 12f) / 2f : (w - 60f - 12f * (players.Count - 1)) / players.Count, ch = wide ? 280f : 480f;
            // In the wide layout, i%2 picks the column and i/2 the row, with rows 292 apart.
            // Player 3 therefore lands in column 1, row 1.
            float cx = wide ? rightX + (i % 2) * (cw + 12f) : 30f + i * (cw + 12f), cy = wide ? 85f + (i / 2) * 292f : 85f;
            bool active = S(players[i], "id") == S(actor, "id"); var pc = Hex(colors[i % 4]);
            var card = Panel(page, cx, cy, cw, ch, Color.Lerp(bg, pc, active ? 0.48f : 0.27f)); card.gameObject.name = "Player card " + i; AnimatePlayerCard(card, S(players[i], "id"), cx, cy, cw, ch); card.gameObject.AddComponent<Button>().onClick.AddListener(ChatMenu); Panel(card, 0, 0, cw, active ? 7f : 3f, pc);
            float av = Mathf.Min(cw - 16f, wide ? 110f : 294f) * 0.875f, ax = (cw - av) / 2f, ay = 12f;
            AvatarView(card, I(players[i], "avatar"), ax, ay, av, ChatMenu);
            JailCardStack(card, I(players[i], "jailCards"), wide);
            float tx = cw * 0.15f, tw = cw * .7f, ty = av + 20;
            Label(card, S(players[i], "name") + (B(players[i], "out") ? " • خارج" : ""), tx, ty, tw, wide ? 40 : 60, wide ? 29 : 40, B(players[i], "out") ? muted : ink);
            Label(card, "پول: " + Persian.Digits(I(players[i], "cash")), tx, ty + (wide ? 42 : 62), tw, wide ? 32 : 50, wide ? 24 : 36, ink);
            Label(card, "دارایی: " + Persian.Digits(PlayerWorth(players[i])), tx, ty + (wide ? 77 : 116), tw, wide ? 32 : 50, wide ? 24 : 34, gold);
            // Only the active card gets the timer label, which is stored in playerTurnTimer. It is
            // removed from NastaliqOverlay, presumably because it changes often.
            if (active) { playerTurnTimer = Label(card, "", tx, ty + (wide ? 111 : 169), tw, wide ? 48 : 60, wide ? 40 : 50, gold); NastaliqOverlay.Remove(playerTurnTimer); }
            // Without a presence list, bots count as online and humans as offline. With the list,
            // a player is online only if a matching id is flagged online.
            var dots = state["presence"] as JArray; bool on = dots == null ? B(players[i], "isBot") : dots.Any(p => S(p, "id") == S(players[i], "id") && B(p, "online"));
            for (int dot = 0; dot < 3; dot++) Panel(card, 10 + dot * 10, 29 - dot * 6, 6, 8 + dot * 6, on ? Hex("#43E2A0") : muted);
        }
        noticeX = boardX; noticeY = wide ? 80f : 570f; noticeWidth = boardSize; noticeHeight = wide ? 78f : 100f;
        DrawBoard(boardX, boardY, boardSize);
        // In the wide layout, status goes below ceil(count/2) rows of cards. Three players gives
        // 85 + 2·292 = 669. The dock stays at least 165 below status, or 165 above the bottom,
        // whichever is lower.
        float statusY = wide ? 85f + Mathf.Ceil(players.Count / 2f) * 292f : boardY + boardSize + 12f, actionY = Mathf.Max(statusY + 165f, layoutHeight - 165f);
        var status = Panel(page, rightX, statusY, rightW, 155f, panel); status.gameObject.name = "Turn status";
        Label(status, mine ? "نوبت شماست" : "نوبت " + S(actor, "name"), 15f, 8f, rightW - 30f, 44f, 34, gold);
        // Quick mode counts this player's turns against 15. The default counts room turns against
        // 200. Both remainders are clamped at zero.
        string mx = tradeMode ? "در انتظار پاسخ معامله" : S(room, "mode") == "survival" ? "آخرین بازمانده" : S(room, "mode") == "quick" ? "نوبت\u200Cهای شما: " + Persian.Digits(I(me, "turnsPlayed")) + " از ۱۵ • باقی\u200Cمانده: " + Persian.Digits(Mathf.Max(0, 15 - I(me, "turnsPlayed"))) : "نوبت\u200Cهای گذشته: " + Persian.Digits(I(room, "turnCount")) + " • باقی\u200Cمانده: " + Persian.Digits(Mathf.Max(0, 200 - I(room, "turnCount")));
        Label(status, mx, 15f, 103f, rightW - 30f, 40f, 24, gold);
        // The dock is interactive only on the user's own turn with no pending trade.
        DrawActionDock(rightX, actionY, rightW, mine && !tradeMode && !B(me, "out"));
        // The purchase offer opens only when offered is an integer tile index and no other modal
        // is up. This keeps it from covering a dialog the user already opened.
        if (mine && ((room["offered"] != null && room["offered"].Type == JTokenType.Integer) && !overlay))
        {
            int offered = I(room, "offered");
            Modal("خرید ملک", true); liveModal = "purchase"; selected = offered;
            TileArt(overlay, ArtIndex(board[offered]), 300f, 220f, 400f, 400f);
            Label(overlay, S(board[offered], "name"), 70, 650, 800, 100, 42, gold);
            Button(overlay, "خرید • " + Persian.Digits(I(board[offered], "price")), 70, 880, 800, 100, () => { CloseModal(); Act("buy"); }, true);
            Button(overlay, "مزایده", 70, 1010, 800, 100, () => { CloseModal(); Act("auction"); });
        }
        // The incoming trade prompt is shown only to the player the trade is addressed to.
        if (room["trade"] is JObject trade && S(trade, "to") == UserId()) TradeResponse(trade);
        // The key changes with each turn and each roll. Declining the bail prompt and re-rendering
        // therefore does not bring it back until the next roll phase.
        string jailKey = roomId + ":" + I(room, "turnCount") + ":" + I(room, "rollSequence");
        if (mine && I(me, "jail") > 0 && S(room, "phase") == "roll" && jailPrompt != jailKey)
        {
            jailPrompt = jailKey; Modal("آزادی از زندان", true); TileArt(overlay, 6, 300f, 200f, 400f, 360f);
            // The wording depends on whether the player holds a release card. Either way,
            // accepting sends the same bail action.
            Label(overlay, I(me, "jailCards") > 0 ? "استفاده از کارت آزادی؟" : "پرداخت وثیقه ۵۰ اعتبار و آزادی؟", 70, 600, 800, 160, 36, ink);
            Button(overlay, "قبول و آزادی", 70, 850, 800, 100, () => { CloseModal(); Act("bail"); }, true);
            Button(overlay, "رد • تلاش با تاس", 70, 1000, 800, 100, () => { CloseModal(); Render(); });
        }
    }
    void DrawBoard(float x, float y, float size)
    {
        // The 3D board is created once and kept across Clear calls. Each render only re-attaches
        // it to a new viewport with the latest room data.
        if (!boardView) boardView = new GameObject("Persistent 3D board").AddComponent<Board3D>();
        var viewport = Rect("3D board viewport", page, x, y, size, size); boardView.Attach(viewport, font, room, board, Property);
        var soundButton = Panel(page, 30, 8, 65, 65, ink);
		var sound = soundButton.gameObject.AddComponent<Button>(); SmallIcon(soundButton, boardView.Muted ? 14 : 13, 8, 8, 49, 49);
        // Toggling mute swaps the icon between 13 and 14 to match the new state.
        sound.onClick.AddListener(() => { boardView.Muted = !boardView.Muted; soundButton.GetComponentInChildren<RawImage>().texture = RuntimeArt.Icon(boardView.Muted ? 14 : 13); });
    }
    void Dice(Transform parent, float x, float y, int value)
    {
        var die = Panel(parent, x, y, 105, 105, ink);
        // A non-positive value draws a question mark instead of pips.
        if (value <= 0) { Label(die, "؟", 0, 0, 105, 105, 55, Hex("#19454A"), TextAnchor.MiddleCenter); return; }
        // Pip positions in 105-pixel die space. Index 6 is the centre, 0–3 are the corners and 4–5
        // are the middle of the sides.
        int[,] p = { {22,22}, {70,70}, {22,70}, {70,22}, {22,46}, {70,46}, {46,46} };
        // Any value above 5 falls through to the six-pip layout.
        int[] show = value == 1 ? new[] { 6 } : value == 2 ? new[] { 0, 1 } : value == 3 ? new[] { 0, 1, 6 } : value == 4 ? new[] { 0, 1, 2, 3 } : value == 5 ? new[] { 0, 1, 2, 3, 6 } : new[] { 0, 1, 2, 3, 4, 5 };
        foreach (int i in show) Dot(die, p[i, 0], p[i, 1], 14, Hex("#19454A"));
    }
    void Property(int index)
    {
        selected = index; var tile = board[index]; Modal(S(tile, "name"), true); liveModal = "property"; Panel(overlay, 70, 180f, 860f, 12f, Hex(S(tile, "color")));
        PropertyMedia(index, tile);
        // Deeds are keyed by the tile index as a string, and a tile with no deed is shown as owned
        // by the bank.
        var deed = room["deeds"] == null ? null : room["deeds"][index.ToString()]; string owner = deed == null ? "بانک" : S(((JArray)room["players"]).First(p => S(p, "id") == S(deed, "owner")), "name");
        var rent = (state["rents"] as JArray)?.FirstOrDefault(q => I(q, "tile") == index);
        string kind = S(tile, "kind"); bool prop = kind == "property", own = deed != null && S(deed, "owner") == UserId();
        if (I(tile, "price") > 0)
        {
            Label(overlay, "مالک: " + owner + "\nارزش خرید: " + Persian.Digits(I(tile, "price")) + " اعتبار", 70, 205, 530, 125, 29, ink);
            // Utilities show a dice multiplier. Other tiles prefer the server's baseRent and fall
            // back to the tile's own rent.
            string textRent = kind == "utility" ? "۴ برابر مجموع تاس" : Persian.Digits(rent == null ? I(tile, "rent") : I(rent, "baseRent")) + " اعتبار";
            Label(overlay, "اجاره پایه: " + textRent, 70, 350, 530, 65, 31, ink);
            // Current rent is checked in this order: unowned, mortgaged (zero), rent data not yet
            // received, utility multiplier, then plain amount.
            string current = deed == null ? "هنوز مالک ندارد" : (B(deed, "mortgaged") ? "۰ اعتبار — در رهن بانک" : (rent == null ? "در حال دریافت اطلاعات اجاره" : (kind == "utility" ? Persian.Digits(I(rent, "multiplier")) + " × مجموع تاس (آخرین تاس: " + Persian.Digits(I(rent, "currentRent")) + ")" : Persian.Digits(I(rent, "currentRent")) + " اعتبار")));
            Label(overlay, "اجاره فعلی: " + current, 70, 425, 530, 80, 31, gold);
            if (prop)
            {
                // The building cost rises every two colour groups. Group 0 or 1 costs 50, group 3
                // costs 100, and group 7 costs 200.
                Label(overlay, "ساخت هر خانه / هتل: " + Persian.Digits(50 * (I(tile, "group") / 2 + 1)) + " اعتبار", 70, 565, 860, 45, 27, muted);
                Label(overlay, "ساختمان", 80, 615, 350, 45, 26, gold); Label(overlay, "اجاره پس از ساخت", 470, 615, 440, 45, 26, gold);
                var lookup = rent == null ? null : rent["buildingRents"] as JArray;
                for (int n = 1; n <= 5; n++)
                {
                    // The row matching the deed's current building level is highlighted. Row 5
                    // stands for the hotel.
                    var row = Panel(overlay, 70, 665 + (n - 1) * 56, 860, 50, n == I(deed, "level") ? Hex("#37666E") : panel);
                    Label(row, n == 5 ? "هتل" : Persian.Digits(n) + " خانه", 10, 0, 350, 50, 28, ink);
                    // buildingRents is read by position, index n−1, for the five levels.
                    Label(row, lookup == null ? "—" : Persian.Digits((int)lookup[n - 1]) + " اعتبار", 380, 0, 460, 50, 28, ink);
                }
                // If nextRent is not an integer, the property is treated as fully built. The
                // increase is shown only for an owned, unmortgaged deed.
                string next = rent?["nextRent"]?.Type == JTokenType.Integer ? "ساختمان بعدی: " + Persian.Digits(I(rent, "nextRent")) + " اعتبار اجاره" + (deed != null && !B(deed, "mortgaged") ? " (افزایش " + Persian.Digits(I(rent, "nextIncrease")) + ")" : "") : "هتل: آخرین سطح ساخت";
                Label(overlay, next, 70, 955, 860, 62, 28, gold);
                Label(overlay, "ساخت به گروه کامل و بدون رهن، اعتبار کافی و ساخت یکنواخت نیاز دارد.", 70, 1020, 860, 70, 24, muted);
            }
            else Label(overlay, kind == "station" ? "با ۱، ۲، ۳ یا ۴ ایستگاه فعال: ۲۵، ۵۰، ۱۰۰ یا ۲۰۰ اعتبار." : "با یک تأسیسات فعال: ۴ برابر تاس؛ با دو تأسیسات: ۱۰ برابر تاس. اجاره با تاس همان ورود محاسبه می\u200Cشود.", 70, 570, 860, 200, 31, ink);
            if (own)
            {
                // Build, sell and mortgage are enabled only on the user's turn. Offering a trade
                // is always enabled.
                if (prop) { Button(overlay, "ساخت خانه / هتل", 70, 1110, 410, 70, () => PropertyAct("build"), true, IsMyTurn()); Button(overlay, "فروش ساختمان", 500, 1110, 430, 70, () => PropertyAct("sell"), false, IsMyTurn()); }
                // Redemption costs 55% of the price, rounded up with decimal maths. A price of 140
                // costs 77.
                Button(overlay, B(deed, "mortgaged") ? "آزادسازی • " + Persian.Digits((int)Math.Ceiling(I(tile, "price") * 0.55m)) : "رهن به بانک", 70, 1200, 410, 70, () => ConfirmMortgage(index), false, IsMyTurn());
                Button(overlay, "پیشنهاد معامله", 500, 1200, 430, 70, TradeDialog, false, true);
            }
        }
        else Label(overlay, kind == "start" ? "با عبور از آغاز، ۲۰۰ اعتبار دریافت می\u200Cکنید." : kind == "tax" ? "مالیات این خانه: " + Persian.Digits(index == 4 ? 200 : 100) + " اعتبار" : kind == "card" ? "یک رویداد تصادفی، داستان شهر را تغییر می\u200Cدهد." : kind == "gojail" ? "مستقیم به زندان می\u200Cروید.\nعبور از آغاز جایزه ندارد." : kind == "jail" ? "ملاقات آزاد است.\nبرای خروج از زندان: جفت، کارت یا ۵۰ اعتبار." : "استراحت در پارک؛ بدون هزینه.", 70, 585, 860, 350, 35, ink);
    }
    void ConfirmMortgage(int index)
    {
        // A mortgage is applied straight away. Redeeming costs money, so it goes through a
        // confirmation dialog first.
        bool mortgaged = B(room["deeds"] == null ? null : room["deeds"][index.ToString()], "mortgaged");
        if (!mortgaged) { PropertyAct("mortgage"); return; }
        Modal("آزادسازی رهن", true); int cost = (int)Math.Ceiling(I(board[index], "price") * .55m);
        Label(overlay, "برای آزادسازی «" + S(board[index], "name") + "»، " + Persian.Digits(cost) + " از پول بازی شما کم می\u200Cشود.", 70, 300, 860, 240, 35, ink);
        // selected is set again before the call because PropertyAct sends whatever tile is stored
        // in selected.
        Button(overlay, "تأیید و پرداخت", 70, 850, 860, 100, () => { selected = index; PropertyAct("mortgage"); }, true, IsMyTurn());
    }
    void PropertyAct(string action)
    {
        CloseModal();
        // The tile comes from selected, so callers must set it before calling, as Property and
        // ConfirmMortgage do.
        Act(action, new JObject { ["tile"] = selected });
    }
    void AuctionDialog()
    {
        // modalTimer is a blank label that other code fills with the auction countdown.
        Modal("مزایده ملک", true); liveModal = "auction"; modalTimer = Label(overlay, "", 70, 1000, 800, 70, 30, gold, TextAnchor.MiddleCenter);
        Label(overlay, S(board[I(room["auction"], "tile")], "name"), 70, 230, 800, 100, 45, gold);
        Label(overlay, "بالاترین پیشنهاد: " + Persian.Digits(I(room["auction"], "bid")), 70, 370, 800, 75, 29, ink);
        // The bid box is prefilled with the current highest bid plus 10.
        var box = Input(overlay, 70, 500, 800, 105, "مبلغ پیشنهاد", true); box.keyboardType = TouchScreenKeyboardType.NumberPad; box.text = (I(room["auction"], "bid") + 10).ToString();
        // Persian digits are converted to Latin before parsing. Unparseable input leaves the
        // dialog open and sends nothing.
        Button(overlay, "ثبت پیشنهاد", 70, 730, 800, 110, () => { if (!int.TryParse(Persian.LatinDigits(box.text), out int amount)) return; CloseModal(); Render(); Act("bid", new JObject { ["amount"] = amount }); }, true);
    }
    void GameMenu()
    {
        Modal("منوی بازی", true);
        Button(overlay, "تنظیمات", 70, 260, 800, 100, Settings); Button(overlay, "راهنما", 70, 430, 800, 100, Help);
        // Surrender opens a second confirmation modal that replaces the menu, and only its button
        // calls Leave.
        Button(overlay, "تسلیم و خروج", 70, 630, 800, 100, () => { Modal("از بازی خارج می\u200Cشوید؟", true); Label(overlay, "ورودی بازی بازگردانده نمی\u200Cشود.\nبازیکن شما ورشکسته خواهد شد.", 70, 280, 800, 200, 32, ink); Button(overlay, "بله، تسلیم می\u200Cشوم", 70, 650, 800, 100, Leave); });
    }
    void Leave()
    {
        // roomId is cleared before Apply runs, so the state applied after leaving is not tied to
        // the old room.
        CloseModal(); Send($"/api/rooms/{roomId}/leave", new JObject(), s => { roomId = ""; Apply(s); });
    }
    void Act(string action, JObject extra = null)
    {
        // Actions are dropped while a request is in flight, during a presentation, or while the
        // board animates. Chat is the only action allowed during animation.
        if (busy || presenting || action != "chat" && boardView && boardView.IsAnimating) return;
        // The roll animation starts before the request is sent. The action name is added to the
        // payload, which becomes an empty object when none is given.
        if (action == "roll" && boardView) boardView.BeginRoll(); extra = extra ?? new JObject(); extra["action"] = action; Send($"/api/rooms/{roomId}/action", extra, Apply);
    }
    void Send(string path, JObject payload, Action<JObject> done)
    { if (!busy) StartCoroutine(Request("POST", path, payload, done)); }

    void ConnectionPage()
    {
        Clear(); Header("اتصال برقرار نشد", "حساب و بازی شما حفظ شده است");
        Label(page, "ارتباط با سرور طول کشید.\nبرای ادامه بازی دوباره تلاش کنید.", 70, 680, 940, 190, 37, ink);
        // Retrying reruns the Boot coroutine with false.
        Button(page, "تلاش دوباره و ادامه بازی", 70, 1040, 940, 115, () => StartCoroutine(Boot(false)), true);
    }
    void Spinner(Transform parent, float x, float y, float size)
    {
        // The pivot is moved to the centre and the position shifted by half the size, so the spin
        // turns around the middle of the board.
        var board = Rect("Rotating board", parent, x, y, size, size); board.pivot = new Vector2(.5f, .5f); board.anchoredPosition = new Vector2(x + size / 2f, -y - size / 2f);
        Panel(board, 0, 0, size, size, Hex("#BC914F")); Panel(board, size * .14f, size * .14f, size * .72f, size * .72f, Hex("#123B48"));
        // Each edge is split into five cells. Top and bottom cover all five, while the sides use
        // only cells 1–3 so they do not overlap the corners.
        for(int i=0;i<5;i++){float c=size/5f;Panel(board,i*c+2,2,c-4,c*.6f,ink);Panel(board,i*c+2,size-c*.6f-2,c-4,c*.6f,ink);if(i>0&&i<4){Panel(board,2,i*c,c*.6f,c-4,gold);Panel(board,size-c*.6f-2,i*c,c*.6f,c-4,gold);}}
        board.gameObject.AddComponent<LoadingBoardSpin>();
    }
    void ShowLoading()
    {
        // Any existing loading screen is removed first, so repeated calls never stack overlays.
        HideLoading(); loadRoot = Panel(stage, 0, 0, stage.sizeDelta.x, layoutHeight, Hex("#0A2633"));
        // The nested canvas with sorting order 30 draws above the page. The raycaster lets the
        // overlay catch input meant for controls underneath.
        var c = loadRoot.gameObject.AddComponent<Canvas>(); c.overrideSorting = true; c.sortingOrder = 30; loadRoot.gameObject.AddComponent<GraphicRaycaster>();
        Spinner(loadRoot, stage.sizeDelta.x / 2 - 160, layoutHeight / 2 - 250, 320);
        Label(loadRoot, "در حال آماده\u200Cسازی بازی", stage.sizeDelta.x / 2 - 460, layoutHeight / 2 + 140, 920, 100, 40, ink);
        Label(loadRoot, "در حال دریافت آخرین وضعیت از سرور", stage.sizeDelta.x / 2 - 460, layoutHeight / 2 + 260, 920, 80, 28, muted);
    }
    /// <summary>
    /// The root is deactivated first because Destroy takes effect only at the end of the frame. The
    /// field is nulled so later checks see no overlay.
    /// </summary>
    void HideLoading() { if (loadRoot) { loadRoot.gameObject.SetActive(false); UnityEngine.Object.Destroy(loadRoot.gameObject); loadRoot = null; } }

    void SearchPage()
    {
        Clear(); Header("پیدا کردن هم\u200Cبازی", "یک میز تازه، یک رقابت تازه"); Spinner(page, 330, 530, 420);
        Label(page, "در جست\u200Cوجوی بازیکن…", 70, 1110, 940, 110, 48, gold);
        Label(page, "در حال پیدا کردن یک میز چهار نفره هستیم.\nتا شروع بازی سکه\u200Cای کسر نمی\u200Cشود.", 70, 1280, 940, 170, 31, ink);
        // Cancelling the search uses the same leave request as quitting a game.
        Button(page, "لغو جست\u200Cوجو", 70, 1570, 940, 110, Leave);
    }
}
}
