/*
 * Handles the transient in-game UI of a board-game client: the paged event log, a player card
 * falling off when a player leaves, falling chat bubbles, a queued notice banner, the help slides,
 * the stack of jail-free keys and property media thumbnails. Room snapshots come in through
 * ObserveEvents and ObserveImportant, which compare sequence numbers with stored baselines. New
 * lines are pushed into the shared eventNotices queue, which one ImportantNotices coroutine drains
 * at a time, with noticeRunning as its guard. UpdateLiveModal and UpdateEnhancements run on
 * refresh, keeping the open modal and its countdowns in step with the room and checking the daily
 * claim.
 */
namespace Jaltador;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public sealed partial class App : MonoBehaviour
{
    /// <summary>
    /// Page 0 shows the newest eight log entries, newest first, and each higher page goes eight
    /// entries further back. With 20 entries, page 0 reads sources 19 down to 12, and page 2 stops
    /// after sources 3 to 0 because source goes below zero.
    /// </summary>
    void EventPage(int index)
    {
        Modal("رویدادهای بازی", true);
        var events = (JArray)room["log"];
        int first = Math.Max(0, events.Count - index * 8 - 8);
        for (int i = 0; i < 8 && first + i < events.Count; i++)
        {
            int source = events.Count - 1 - index * 8 - i;
            if (source < 0) break;
            var box = Panel(overlay, 55, 220 + i * 118, 890, 105, i % 2 == 0 ? panel : Hex("#204B55"));
            // Turns the array position into the global event number: with eventSequence 50 and 20
            // entries held, source 19 is shown as 50 and source 0 as 31.
            Label(box, Persian.Digits(I(room, "eventSequence") - events.Count + source + 1), 10, 10, 90, 85, 30, gold, TextAnchor.MiddleCenter);
            Label(box, events[source].ToString(), 115, 8, 750, 89, 27, ink);
        }
        // Newer is enabled only off the first page; Older is enabled while (index + 1) * 8 is
        // below the log count.
        Button(overlay, "جدیدتر", 60, 1200, 410, 75, () => EventPage(index - 1), false, index > 0);
        Button(overlay, "قدیمی\u200Cتر", 500, 1200, 440, 75, () => EventPage(index + 1), false, (index + 1) * 8 < events.Count);
    }

    /// <summary>
    /// Drops a clone of a player card off the bottom of the stage so the real card can be removed
    /// right away while the copy plays out.
    /// </summary>
    IEnumerator DropPlayerCard(RectTransform source)
    {
        var box = Instantiate(source, stage, false);
        var spin = box.GetComponent<UiTurnMotion>();
        if (spin) spin.enabled = false;
        box.name = "Departing player card";
        box.gameObject.SetActive(true);
        box.position = source.position;
        // Dividing by the stage's scale keeps the clone the same size on screen as the card it
        // copies.
        box.localScale = source.lossyScale / stage.lossyScale.x;
        var canvas = box.gameObject.AddComponent<Canvas>();
        // Its own sorting canvas draws the clone above the board, and the CanvasGroup stops it
        // from catching taps.
        canvas.overrideSorting = true;
        canvas.sortingOrder = 22;
        var group = box.gameObject.AddComponent<CanvasGroup>();
        group.blocksRaycasts = false;
        group.interactable = false;
        group.alpha = 0;
        var start = box.anchoredPosition;
        // Waits one frame, then waits until the board animation is done before the fall starts.
        yield return null;
        while (boardView && boardView.IsAnimating) yield return null;
        for (float t = 0; t < 2.2f;)
        {
            // While notifications are paused, t does not advance, so the motion resumes where it
            // stopped.
            if (notificationsPaused) { yield return null; continue; }
            // The card stays still for 0.35 s, then falls with ease-in (p squared) over 1.85 s by
            // the layout height plus its own height, tilting up to 12 degrees.
            float p = Mathf.Clamp01((t - .35f) / 1.85f);
            box.anchoredPosition = new(start.x, start.y - (layoutHeight + box.rect.height) * p * p);
            box.localRotation = Quaternion.Euler(0, 0, p * 12);
            // Fades out over the last half second, from t = 1.7 to 2.2.
            group.alpha = 1 - Mathf.Clamp01((t - 1.7f) / .5f);
            // Capping each step at 0.05 s means a frame hitch slows the motion down instead of
            // skipping through it.
            t += Mathf.Min(Time.unscaledDeltaTime, .05f); yield return null;
        }
        if (box) Destroy(box.gameObject);
    }

    /// <summary>
    /// Turns new bids and chats in a snapshot into notices by comparing bidSequence and chat
    /// sequence numbers with the last ones seen.
    /// </summary>
    void ObserveEvents(JObject snapshot)
    {
        if (snapshot["room"] is not JObject next) return;
        // When the room changes, only the baselines are reset, so the bids and chats already in
        // the room are not replayed as notices.
        if (noticeRoom != S(next, "id"))
        {
            noticeRoom = S(next, "id"); lastBid = I(next, "bidSequence");
            lastChat = (next["chats"] as JArray)?.Last?.Value<int>("sequence") ?? 0;
        }
        else
        {
            if (I(next, "bidSequence") > lastBid)
            {
                lastBid = I(next, "bidSequence");
                // Looks up the bidder's display name by matching lastBidder against the player
                // ids.
                var actor = S(((JArray)next["players"]).FirstOrDefault(p => S(p, "id") == S(next, "lastBidder")), "name");
                QueueLatestBid("پیشنهاد مزایده: " + actor + " • " + Persian.Digits(I(next, "lastBid")));
            }
            if (next["chats"] is JArray chats)
                foreach (var chat in chats.Where(c => I(c, "sequence") > lastChat))
            {
                // Moves the baseline forward with each chat, so a chat is shown once even though
                // later snapshots still hold it.
                lastChat = I(chat, "sequence");
                var name = S(((JArray)next["players"]).FirstOrDefault(p => S(p, "id") == S(chat, "playerId")), "name");
                StartCoroutine(ChatNotice(S(chat, "playerId"), name, I(chat, "message")));
            }
        }
    }

    /// <summary>
    /// Shows a chat sticker in a bubble under the sender's player card, then lets it fall to the
    /// bottom of the stage.
    /// </summary>
    IEnumerator ChatNotice(string playerId, string name, int message)
    {
        // Stops at once for a message index outside chatText.
        if (message < 0 || message >= chatText.Length) yield break;
        // Waits one frame before it looks up the player card and captures roomId.
        yield return null;
        string sourceRoom = roomId;
        if (room?["players"] is not JArray players) yield break;
        var sorted = players.ToList();
        // The player's position in the room's players array selects the card named "Player card N"
        // and the color stripe.
        int index = sorted.FindIndex(p => S(p, "id") == playerId);
        if (index < 0) yield break;
        var card = page.Find("Player card " + index) as RectTransform;
        if (!card) yield break;
        var corners = new Vector3[4]; card.GetWorldCorners(corners);
        // GetWorldCorners gives bottom-left at 0 and bottom-right at 3, so their midpoint is the
        // centre of the card's bottom edge, in stage space.
        var target = stage.InverseTransformPoint((corners[0] + corners[3]) * .5f);
        float w = Mathf.Min(440, stage.sizeDelta.x - 40), h = 170;
        // Centres the bubble under the card but keeps a 20-unit margin: with a stage 1000 wide, w
        // = 440 and the card 100 from the left edge, 100 - 220 = -120 is clamped to 20.
        float sx = Mathf.Clamp(target.x - stage.rect.xMin - w / 2, 20, stage.sizeDelta.x - w - 20);
        float y = stage.rect.yMax - target.y;
        var box = Panel(stage, sx, y, w, h, Hex("#F4E5BA"));
        box.name = "Falling chat bubble";
        var canvas = box.gameObject.AddComponent<Canvas>();
        canvas.overrideSorting = true; canvas.sortingOrder = 23;
        var group = box.gameObject.AddComponent<CanvasGroup>(); group.blocksRaycasts = false;
        Panel(box, 12, 12, 5, h - 24, Hex(colors[index % 4]));
        ReadableChat(box, name, 25, 12, w - 40, 42, 25, Hex("#33555B"));
        var stickers = new[] { "معامله کنیم؟", "قبوله!", "نه، مرسی", "سریع‌تر!", "تازه‌کاری؟", "حیف شد…", "عصبانی‌ام!" };
        ChatSticker(box, message, 24, 61, 90);
        ReadableChat(box, stickers[message], 124, 61, w - 142, 92, 34, bg);
        for (float t = 0; t < 5;)
        {
            // Stops early if the bubble is gone, the room changed, an update is blocking or the
            // play screen has been left.
            if (!box || roomId != sourceRoom || updateBlocking || screen != "playing") break;
            // Stays hidden under a modal overlay or while notifications are paused, and its timer
            // does not run.
            if (notificationsPaused || overlay) { group.alpha = 0; yield return null; continue; }
            // Holds for 1.5 s, then eases down over 3.5 s to 12 units above the layout bottom.
            float p = Mathf.Clamp01((t - 1.5f) / 3.5f);
            box.anchoredPosition = new(sx, -Mathf.Lerp(y, layoutHeight - h - 12, p * p));
            // Fades in over the first 0.18 s and out over the last second (t from 4 to 5).
            group.alpha = Mathf.Clamp01(t / .18f) * (1 - Mathf.Clamp01((t - 4) / 1));
            t += Mathf.Min(Time.unscaledDeltaTime, .05f); yield return null;
        }
        if (box) Destroy(box.gameObject);
    }

    /// <summary>
    /// Sends the text on as a banner notice with the credit word added; seconds does not change the
    /// result.
    /// </summary>
    IEnumerator FloatingNotice(string text, float seconds)
    {
        QueueNotice(text + " اعتبار");
        yield break;
    }

    /// <summary>
    /// Keeps the open modal in line with the latest room, closing it and re-rendering when what it
    /// shows no longer applies.
    /// </summary>
    void UpdateLiveModal()
    {
        // Help and connection modals do not depend on room state, so they are left as they are.
        if (liveModal == "help") return;
        if (liveModal == "connection") return;
        if (liveModal == "endTurn" && !CanFinishTurn()) { CloseModal(); Render(); return; }
        if (room is null || (S(room, "status") != "playing" && S(room, "status") != "lobby")) { CloseModal(); Render(); return; }
        // A purchase modal closes once the offered tile is no longer an integer or is not the
        // selected tile.
        if (liveModal == "purchase" && (room["offered"]?.Type != JTokenType.Integer || I(room, "offered") != selected)) { CloseModal(); Render(); return; }
        // The property modal is redrawn for each room update so it shows current values.
        if (liveModal == "property") Property(selected);
        if (liveModal == "auction" && room?["auction"] is not JObject) { CloseModal(); Render(); return; }
        if (liveModal == "trade" && room?["trade"] is not JObject) { CloseModal(); Render(); return; }
        // An incoming trade aimed at this user opens the response view unless a trade modal is
        // already open.
        if (room?["trade"] is JObject trade && S(trade, "to") == UserId() && liveModal != "trade") TradeResponse(trade);
    }

    /// <summary>
    /// Runs each refresh: the auto turn finish, the auction and trade countdown labels, and at most
    /// one daily-claim check per minute.
    /// </summary>
    void UpdateEnhancements()
    {
        MaybeFinishTurn();
        if (liveModal == "auction" && modalTimer && room is not null && DateTimeOffset.TryParse(S(room, "deadline"), out var end))
            SetText(modalTimer, "فرصت پیشنهاد: " + Persian.Digits(Mathf.Max(0, (int)(end - DateTimeOffset.UtcNow - serverOffset).TotalSeconds)) + " ثانیه");
        // The daily check runs only when logged in, idle and not polling, and dailyCheck pushes
        // the next check 60 s ahead.
        if (!updateBlocking && state != null && token != "" && !busy && !polling && Time.unscaledTime > dailyCheck)
        {
            dailyCheck = Time.unscaledTime + 60;
            // If lastDaily is missing or does not parse, last stays at the default minimum date,
            // so its date is before today and the claim is sent.
            DateTimeOffset.TryParse(S(state["profile"], "lastDaily"), out var last);
            // Both instants are moved to UTC+3:30 before comparing calendar dates, so the day
            // changes at local midnight there and not in UTC.
            var lastIran = last.ToOffset(TimeSpan.FromHours(3.5));
            var todayIran = (DateTimeOffset.UtcNow + serverOffset).ToOffset(TimeSpan.FromHours(3.5));
            if (lastIran.Date < todayIran.Date) Send("/api/daily", new JObject(), Apply);
        }
        if (liveModal == "trade" && modalTimer && room?["trade"] is JObject active && DateTimeOffset.TryParse(S(active, "expiresAt"), out var tradeEnd))
            SetText(modalTimer, "مهلت پاسخ: " + Persian.Digits(Mathf.Max(0, (int)(tradeEnd - DateTimeOffset.UtcNow - serverOffset).TotalSeconds)) + " ثانیه • زمان نوبت متوقف است");
    }

    /// <summary>
    /// Strips the word اعتبار together with a space before or after it, so "۵۰ اعتبار" becomes
    /// "۵۰".
    /// </summary>
    static string PopupText(string text) => text.Replace(" اعتبار", "").Replace("اعتبار ", "").Replace("اعتبار", "").Trim();

    /// <summary>
    /// Filters out log lines that match these phrases, so dice rolls, new-card lines and similar
    /// routine entries never become banners.
    /// </summary>
    static bool VisibleEvent(string line) => !line.Contains("تاس آورد") && !line.StartsWith("کارت جدید:") &&
        !line.Contains("زمان نوبت تمام") && !line.Contains("ملک خودش") && !line.Contains("در رهن");

    /// <summary>
    /// Queues banner lines for log entries added since the last eventSequence seen in this room.
    /// </summary>
    void ObserveImportant(JObject snapshot)
    {
        // With no room, the state is cleared so the next room starts with a new baseline.
        if (snapshot["room"] is not JObject next) { eventRoom = ""; eventNotices.Clear(); return; }
        string id = S(next, "id"); int sequence = I(next, "eventSequence");
        if (eventRoom != id)
        {
            // The first snapshot of a room only sets the baseline; its earlier log is not
            // announced.
            eventRoom = id; seenEvent = sequence; eventNotices.Clear(); return;
        }
        if (sequence <= seenEvent) return;
        var log = next["log"] as JArray;
        // The new entries are taken from the log tail, limited to what the log holds: seen 40,
        // sequence 43 and 20 entries gives the last 3; a jump of 30 gives all 20.
        int added = Mathf.Min(sequence - seenEvent, log?.Count ?? 0);
        seenEvent = sequence;
        if (log != null)
            foreach (var item in log.Skip(log.Count - added).Select(t => t.ToString()))
                if (VisibleEvent(item)) eventNotices.Enqueue(PopupText(item));
        if (!noticeRunning && eventNotices.Count > 0) StartCoroutine(ImportantNotices());
    }

    static bool IsBidNotice(string line) => line.StartsWith("پیشنهاد مزایده:");

    /// <summary>
    /// Removes any bid notices still waiting before it queues this one, so only the newest bid is
    /// shown.
    /// </summary>
    void QueueLatestBid(string line)
    {
        var pending = eventNotices.Where(x => !IsBidNotice(x)).ToArray();
        eventNotices.Clear();
        foreach (var item in pending) eventNotices.Enqueue(item);
        QueueNotice(line);
    }

    /// <summary>
    /// Applies the same filter and word stripping as log lines, then starts the banner coroutine if
    /// it is not running.
    /// </summary>
    void QueueNotice(string line)
    {
        if (VisibleEvent(line)) eventNotices.Enqueue(PopupText(line));
        if (!noticeRunning) StartCoroutine(ImportantNotices());
    }

    /// <summary>
    /// The single consumer of eventNotices: it gathers queued lines into one banner with a lane per
    /// line, holds it, fades it, and repeats until nothing is left.
    /// </summary>
    IEnumerator ImportantNotices()
    {
        noticeRunning = true;
        yield return null;
        var active = new List<string>();
        RectTransform box = null;
        string id = eventRoom;
        float elapsed = 0, hold = 2;
        try
        {
            // Ends when nothing is queued or shown, an update is blocking, or the room has changed
            // since it started.
            while ((eventNotices.Count > 0 || active.Count > 0) && !updateBlocking && id == eventRoom)
            {
                // While a presentation or board animation runs, the banner is hidden and its timer
                // does not run.
                if (presenting || (boardView && boardView.IsAnimating))
                {
                    if (box) box.GetComponent<CanvasGroup>().alpha = 0;
                    yield return null;
                    continue;
                }

                bool grew = false;
                while (eventNotices.Count > 0)
                {
                    string line = eventNotices.Dequeue();
                    // A new bid replaces any bid line already in the banner instead of adding
                    // another lane.
                    if (IsBidNotice(line)) active.RemoveAll(IsBidNotice);
                    active.Add(line);
                    GameAudio.Event(line);
                    grew = true;
                }
                if (grew)
                {
                    if (box) Destroy(box.gameObject);
                    elapsed = 0;
                    // Always hold a normal notification for the readable minimum;
                    // only long messages get extra time.
                    hold = Mathf.Clamp((active.Max(s => s.Length)) * .0225f, 2, 3.5f);
                    // Extra height is 60 per line minus 100, between 0 and 300: one line adds 0,
                    // two add 20, three add 80, and seven or more add 300.
                    noticeExtra = Mathf.Min(300, Mathf.Max(0, active.Count * 60 - 100));
                    // Re-renders first so the play layout makes room for the taller banner before
                    // it is built.
                    if (screen == "playing" && !overlay) Render();
                    float h = noticeHeight + noticeExtra;
                    box = Panel(stage, noticeX, noticeY, noticeWidth, h, Hex("#143F4B"));
                    box.name = "Board event notice";
                    var canvas = box.gameObject.AddComponent<Canvas>();
                    canvas.overrideSorting = true; canvas.sortingOrder = 24;
                    box.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
                    // Height is shared evenly among lines, and each line gets a gold stripe and a
                    // centred label, in that order.
                    float lane = h / active.Count;
                    for (int i = 0; i < active.Count; i++)
                    {
                        Panel(box, 7, i * lane + 2, 4, lane - 4, gold);
                        Label(box, active[i], 20, i * lane, noticeWidth - 35, lane, 28, ink, TextAnchor.MiddleCenter);
                    }
                }
                if (box)
                {
                    // Repositions every frame from noticeX, noticeY and the current height, so the
                    // banner follows layout changes between renders.
                    box.anchoredPosition = new(noticeX, -noticeY);
                    box.sizeDelta = new(noticeWidth, noticeHeight + noticeExtra);
                    float lane = box.sizeDelta.y / Mathf.Max(1, active.Count);
                    int n = 0;
                    foreach (RectTransform child in box)
                    {
                        // Children were added as stripe-then-label pairs, so child n belongs to
                        // lane n / 2.
                        int i = n / 2;
                        if (child.GetComponent<Text>()) Place(child, 20, i * lane, noticeWidth - 35, lane);
                        else Place(child, 7, i * lane + 2, 4, lane - 4);
                        n++;
                    }
                }
                var group = box ? box.GetComponent<CanvasGroup>() : null;
                if (notificationsPaused || overlay) { if (group) group.alpha = 0; yield return null; continue; }
                // Fully visible until hold has passed, then fades out over half a second.
                if (group) group.alpha = 1 - Mathf.Clamp01((elapsed - hold) / .5f);
                elapsed += Mathf.Min(Time.unscaledDeltaTime, .05f);
                if (elapsed >= hold + .5f)
                {
                    // After hold + 0.5 s, the banner and its lines are cleared; lines queued later
                    // start a new banner.
                    active.Clear(); if (box) Destroy(box.gameObject); box = null;
                    noticeExtra = 0;
                    if (screen == "playing" && !overlay) Render(); // shrink back when empty
                }
                yield return null;
            }
        }
        finally
        {
            // Runs on every exit, including a stopped coroutine, so no banner or extra height is
            // left behind and the next notice can start a new runner.
            if (box) Destroy(box.gameObject);
            noticeExtra = 0;
            noticeRunning = false;
        }
    }

    /// <summary>
    /// A label that PersianParagraph fits to its box, shrinking from size to no lower than 26, or
    /// to size itself when that is smaller.
    /// </summary>
    Text Paragraph(Transform parent, string text, float x, float y, float width, float height, int size, Color color)
    {
        var t = Label(parent, text, x, y, width, height, size, color);
        var fit = t.gameObject.AddComponent<PersianParagraph>();
        fit.Source = text; fit.MaxSize = size; fit.MinSize = Mathf.Min(26, size); fit.Refresh();
        return t;
    }

    /// <summary>
    /// Shows the bundled help slides (loaded once and cached), then asks the server for newer ones.
    /// </summary>
    void Help()
    {
        helpIndex = 0;
        helpSlides ??= JArray.Parse(Resources.Load<TextAsset>("help-fa").text);
        // The incremented helpRequest marks this fetch as the latest one, so replies from earlier
        // fetches are dropped.
        HelpPage(); StartCoroutine(FetchHelp(++helpRequest));
    }

    IEnumerator FetchHelp(int request)
    {
        using var call = UnityWebRequest.Get(endpoint + "/api/help");
        call.timeout = 8; call.SetRequestHeader("Cache-Control", "no-cache");
        call.SetRequestHeader("X-App-Version", ClientVersionCode.ToString());
        if (token != "") call.SetRequestHeader("Authorization", "Bearer " + token);
        yield return call.SendWebRequest();
        // The reply is used only when it belongs to the latest request and the help modal is still
        // open.
        if (request != helpRequest || liveModal != "help") yield break;
        if (call.result == UnityWebRequest.Result.Success)
        {
            JArray fetched = null;
            // A body that fails to parse leaves fetched null, and the slides already shown stay in
            // place.
            try { fetched = JObject.Parse(call.downloadHandler.text)["slides"] as JArray; } catch { }
            if (fetched is not null && fetched.Count > 0)
            {
                helpSlides = fetched;
                // Keeps the reader's page, clamped to the fetched slide count.
                helpIndex = Mathf.Clamp(helpIndex, 0, fetched.Count - 1); HelpPage();
            }
        }
    }

    void HelpPage()
    {
        if (helpSlides is null || helpSlides.Count == 0) return;
        // Clamping also makes the previous and next buttons safe at either end.
        helpIndex = Mathf.Clamp(helpIndex, 0, helpSlides.Count - 1);
        var slide = helpSlides[helpIndex];
        Modal("راهنما • صفحهٔ " + Persian.Digits(helpIndex + 1) + " از " + Persian.Digits(helpSlides.Count), true);
        // Set after Modal so UpdateLiveModal leaves this modal alone.
        liveModal = "help";
        Paragraph(overlay, S(slide, "title"), 70, 160, 860, 100, 43, gold);
        int art = I(slide, "art");
        // Art 12 to 14 select an icon, a clock glyph or a map; any other value is clamped into
        // tile art 0 to 11, so negatives show tile 0.
        if (art == 12) SmallIcon(overlay, 15, 360, 300, 280, 280);
        else if (art == 13)
        {
            var clock = Rect("Help timer", overlay, 350, 295, 300, 300).gameObject.AddComponent<GameGlyph>();
            clock.Kind = GlyphKind.Clock; clock.color = gold; clock.raycastTarget = false;
        }
        else if (art == 14)
        {
            var map = Rect("Help Iran map", overlay, 265, 285, 470, 330).gameObject.AddComponent<IranMap>();
            // The map is built with fixed arguments and a callback that does nothing, and raycasts
            // are off, so it only illustrates.
            map.Initialize(font, new JArray(0, 21, 20), new JArray(0), (_, _) => { });
            map.raycastTarget = false;
        }
        else TileArt(overlay, Mathf.Clamp(art, 0, 11), 300, 280, 400, 345);
        Paragraph(overlay, S(slide, "text"), 75, 670, 850, 425, 38, ink);
        Button(overlay, "قبلی", 70, 1160, 390, 95, () => { helpIndex--; HelpPage(); }, false, helpIndex > 0);
        Button(overlay, "بعدی", 500, 1160, 390, 95, () => { helpIndex++; HelpPage(); }, true, helpIndex < helpSlides.Count - 1);
    }

    /// <summary>
    /// Draws the held jail-free cards as a column of key glyphs in a small vertical scroll area on
    /// a player card.
    /// </summary>
    void JailCardStack(RectTransform card, int count, bool landscape)
    {
        if (count <= 0) return;
        // Above three cards the area is 20 units shorter and a count label goes below it: five
        // cards in landscape give h = 63.
        float h = (landscape ? 83 : 68) - (count > 3 ? 20 : 0);
        if (count > 3)
        {
            var amount = Label(card, Persian.Digits(count), 8, 48 + h, 36, 20, 18, gold, TextAnchor.MiddleCenter);
            amount.resizeTextForBestFit = false; amount.fontSize = 16;
        }
        var viewport = Rect("Jail free cards", card, 8, 48, 36, h);
        viewport.gameObject.AddComponent<Image>().color = new(0, 0, 0, .12f);
        viewport.gameObject.AddComponent<RectMask2D>();
        var scroll = viewport.gameObject.AddComponent<ScrollRect>();
        scroll.horizontal = false; scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 34;
        scroll.viewport = viewport;
        // Content height is the count times the step, at least the viewport: five cards at 22 each
        // give 110, which scrolls inside the 63-high view.
        var stackRect = Rect("Jail free card stack", viewport, 0, 0, 36, Mathf.Max(h, count * (count >= 3 ? 22f : 34f)));
        scroll.content = stackRect;
        float step = count >= 3 ? 22f : 34f, size = step - 2;
        for (int copy = 0; copy < count; copy++)
        {
            var g = Rect("Jail free icon " + copy, stackRect, (36 - size) / 2, copy * step, size, size).gameObject.AddComponent<GameGlyph>();
            g.Kind = GlyphKind.Key; g.color = ink; g.raycastTarget = false;
        }
        // Normalized position 1 starts the scroll at the top of the stack.
        scroll.verticalNormalizedPosition = 1;
    }

    /// <summary>
    /// Shows the first media item for a tile as a tappable thumbnail, or the tile's art when it has
    /// none.
    /// </summary>
    void PropertyMedia(int tile, JToken info)
    {
        var items = state?["media"]?[tile.ToString()] as JArray;
        var item = items?.First as JObject;
        if (item is null) { TileArt(overlay, ArtIndex(info), 630, 205, 300, 300); return; }
        var frame = Panel(overlay, 630, 205, 300, 300, bg);
        frame.name = "Place media thumbnail";
        frame.gameObject.AddComponent<Button>().onClick.AddListener(() =>
        {
            // Tapping copies the tile's whole media list into the gallery and opens it at the
            // first item.
            mediaGallery = (JArray)items.DeepClone(); mediaIndex = 0;
            OpenPlaceMedia(tile, item);
        });
        // Image thumbnails load in a coroutine; any other kind gets a play glyph and a video
        // label.
        if (S(item, "kind") == "image") StartCoroutine(MediaThumbnail(frame, S(item, "url")));
        else { Label(frame, "▶", 20, 50, 260, 140, 78, gold, TextAnchor.MiddleCenter); Label(frame, "ویدیو", 20, 220, 260, 55, 30, ink, TextAnchor.MiddleCenter); }
        // The caption text depends on whether the room is solo.
        Paragraph(overlay, B(room, "solo") ? "تماشای تمام\u200Cصفحه در تک\u200Cنفره، بدون مصرف زمان." : "برای نمایش تمام\u200Cصفحه، تصویر را لمس کن.", 70, 515, 860, 45, 24, muted);
    }
}
