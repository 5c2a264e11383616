/*
 * Builds the settings, avatar, name, leaderboard and region-unlock modals on the shared overlay,
 * and runs the in-game turn helpers: card focus animation, turn-timer reminders and a self-closing
 * end-turn dialog. Modals read the cached state JSON and post changes through Send, whose callback
 * applies the returned state and reopens a screen. Turn helpers read the room object and store a
 * key built from room id, turn count and roll sequence so each prompt appears only once. A version
 * check stores its continuation in afterVersion and blocks on an update page until the user
 * continues, quits or checks again; it is skipped while a game is in progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Video;

namespace Jaltador {
public sealed partial class App : MonoBehaviour {
        /// <summary>
        /// fingerprint and roomId are wiped together with the session when the server reports a new
        /// membership epoch in CheckVersion.
        /// </summary>
        private string mode = "quick", screen = "home", fingerprint = "", roomId = "";
        private int selected = -1;
        private Color bg = Hex("#09272F"), panel = Hex("#123A43"), gold = Hex("#EACB83"), ink = Hex("#F4EEDC"), muted = Hex("#92B7B8");
        private string[] colors = {"#FFB800", "#00D8FF", "#A65CFF", "#FF4560"};
        private float noticeX = 30f, noticeY = 330f, noticeWidth = 1020f, noticeHeight = 110f;
        private readonly Queue<string> toastMessages = new Queue<string>();
/// <summary>
/// Used to centre the turn notice vertically: with 1920 the notice panel starts at 1920/2 - 90 =
/// 870.
/// </summary>
private float layoutHeight = 1920f;
     /// <summary>
     /// liveModal is set to "endTurn" while the finish-turn dialog is open.
     /// </summary>
     string liveModal = "", tradeTarget = "", noticeRoom = "", jailPrompt = "";
      HashSet<int> give = new HashSet<int>(), take = new HashSet<int>();
         readonly string[] chatText = {"معامله؟","✓","✕","سریع‌تر!","تازه‌کار!","☹","😠"};
   readonly Queue<string> eventNotices = new Queue<string>();
string eventRoom = "";
readonly Dictionary<string, Texture2D> mediaImages = new Dictionary<string, Texture2D>();
 string mediaRoom = "", mediaPath = "", mediaThumbnailPath = "";
/// <summary>
/// Settings reads profile data through the null-conditional state, so it can be opened before any
/// state has loaded; confirming saves PlayerPrefs and returns to Render when state exists,
/// otherwise to Welcome.
/// </summary>
void Settings() {
    Modal("تنظیمات", true);
    Label(overlay, $"نسخه برنامه: {Application.version}", 70, 620, 860, 65, 30, muted);
    var p = state?["profile"]; AvatarView(overlay, I(p, "avatar"), 390, 180, 200);
    Label(overlay, S(p, "name"), 70, 395, 860, 80, 42, ink);
    Button(overlay, "انتخاب چهره", 70, 500, 400, 90, AvatarPicker); Button(overlay, "تغییر نام • ۱۰ سکه", 500, 500, 430, 90, () => NamePicker(0));
    // The slider works in 0–100 but the stored soundVolume is 0–1, so 35 stores 0.35; a value of 0
    // also sets soundMuted to 1, and any higher value clears it.
    Label(overlay, "بلندی صدای بازی", 70, 720, 860, 70, 35, ink); var volume = Label(overlay, $"{Persian.Digits(Mathf.RoundToInt(PlayerPrefs.GetFloat("soundVolume", 1f) * 100f))}٪", 70, 810, 860, 65, 30, gold); SliderAt(overlay, 100, 915, 800, 0, 100, PlayerPrefs.GetFloat("soundVolume", 1f) * 100f, v => { PlayerPrefs.SetFloat("soundVolume", v / 100f); PlayerPrefs.SetInt("soundMuted", v <= 0 ? 1 : 0); SetText(volume, $"{Persian.Digits((int)v)}٪"); });
// The onboarding button is enabled only while no room is loaded.
Button(overlay, "آموزش آغاز بازی", 70, 1020, 860, 80, () => { CloseModal(); StartOnboarding(); }, interactable: room == null);
    Button(overlay, "تأیید تنظیمات", 70, 1120, 860, 100, () => { PlayerPrefs.Save(); CloseModal(); if (state != null)Render(); else Welcome(); }, true);
}
/// <summary>
/// Lays out 8 rows of 6 avatars, so an avatar id is row * 6 + column (0–47); a row counts as open
/// when its index appears in the profile's avatarRows array.
/// </summary>
void AvatarPicker() {
    Modal("چهره‌های ایرانی", true);
    var rows = (state?["profile"]?["avatarRows"] as JArray) ?? new JArray(); int current = I(state?["profile"], "avatar");
    for (int row = 0; row < 8; row++) {
        bool open = rows.Any(x => (int)x == row);
        float y = 200 + row * 127;
        for (int index = 0; index < 6; index++) {
            int id = row * 6 + index; float x = 45 + index * 128;
            if (id == current) Panel(overlay, x - 3, y - 3, 116, 116, gold);
            AvatarView(overlay, id, x, y, 110, () => ChooseAvatar(id, open));
            // Locked avatars get a dark strip but stay tappable, so ChooseAvatar can offer the row
            // purchase.
            if (!open) Panel(overlay, x, y + 87, 110, 23, new Color(.02f, .08f, .1f, .6f));
        }
        // Row price is 200 * 2^max(0, row - 1): rows 0 and 1 cost 200, row 2 costs 400, row 3
        // costs 800, and row 7 costs 12800.
        Label(overlay, open ? "باز شده" : $"{Persian.Digits(200 * (1 << Mathf.Max(0, row - 1)))} سکه", 815, y + 15, 160, 80, 24, open ? muted : gold);
    }
}
/// <summary>
/// An open avatar is selected directly and Settings reopens; otherwise the row price is recomputed
/// from id / 6 with the picker's formula, e.g. id 20 is row 3 and costs 800, and the pay button is
/// enabled only when profile gold covers it.
/// </summary>
void ChooseAvatar(int id, bool open) {
    if (open) { Send("/api/profile/avatar", new JObject { ["avatar"] = id }, s => { Apply(s); Settings(); }); return; }
    int price = 200 * (1 << Mathf.Max(0, id / 6 - 1)); Modal("باز کردن ردیف چهره‌ها", true);
    AvatarView(overlay, id, 350, 260, 300); Label(overlay, $"هر شش چهره این ردیف با پرداخت {Persian.Digits(price)} سکه باز می‌شوند.", 70, 650, 860, 190, 36, ink);
    Button(overlay, "پرداخت و انتخاب چهره", 70, 980, 860, 100, () => Send("/api/profile/avatar", new JObject { ["avatar"] = id, ["unlock"] = true }, s => { Apply(s); AvatarPicker(); }), true, I(state?["profile"], "gold") >= price);
}
/// <summary>
/// Shows names in pages of 12 across two columns (slot % 2 picks the column, slot / 2 the row), so
/// page 1 shows names 12–23; a six-name fallback list is used when state has no names array.
/// </summary>
void NamePicker(int index) {
    Modal("نام‌های شاهنامه • ۱۰ سکه", true);
    var names = (state?["names"] as JArray) ?? new JArray("رستم", "سهراب", "رودابه", "تهمینه", "گردآفرید", "سیاوش");
    // Each button hands confirmation to a NameChoice, whose request applies the new state and
    // reopens Settings; the button for the profile's current name gets true as Button's final
    // argument.
    for (int slot = 0; slot < 12 && index * 12 + slot < names.Count; slot++) { string name = names[index * 12 + slot].ToString(); Button(overlay, name, 60 + slot % 2 * 455, 210 + slot / 2 * 145, 425, 110, new NameChoice { request = new NameRequest { app = this, done = s => { Apply(s); Settings(); } }, name = name }.Confirm, name == S(state?["profile"], "name")); }
    Button(overlay, "قبلی", 60, 1120, 425, 90, () => NamePicker(index - 1), interactable: index > 0);
    // Next stays enabled only while another full or partial page remains, i.e. (index + 1) * 12 <
    // names.Count.
    Button(overlay, "بعدی", 515, 1120, 425, 90, () => NamePicker(index + 1), interactable: (index + 1) * 12 < names.Count);
}
 /// <summary>
 /// Fetches the leaderboard and draws one 84-unit-tall row per entry starting at y 180,
 /// highlighting the row whose id matches UserId().
 /// </summary>
 void Leaderboard() { StartCoroutine(Request("GET", "/api/leaderboard", null, s => {
     Modal("جدول برترین بازیکنان", true);
     var top = s["top"] as JArray;
     if (top != null)
           for (int index = 0; index < top.Count; index++) { var item = top[index]; var row = Panel(overlay, 55, 180 + index * 84, 890, 76, S(item, "id") == UserId() ? Hex("#38626B") : panel); AvatarView(row, I(item, "avatar"), 800, 7, 62); Label(row, Persian.Digits(I(item, "rank")), 10, 5, 80, 66, 27, gold); Label(row, S(item, "name"), 105, 5, 485, 66, 29, ink); Label(row, Persian.Digits(I(item, "score")), 595, 5, 180, 66, 30, gold); }
         var self = s["self"];
         Label(overlay, $"رتبه شما: {Persian.Digits(I(self, "rank"))} از {Persian.Digits(I(s, "total"))}", 60, 1050, 880, 70, 32, gold);
         // The server's percentile is a double rounded to the nearest whole number before it is
         // shown as a percentage.
         Label(overlay, $"امتیاز شما از {Persian.Digits((int)Math.Round(s.Value<double>("percentile")))}٪ بازیکنان بیشتر است.", 60, 1140, 880, 90, 28, ink);
     }, true)); }
  /// <summary>
  /// For an open region this immediately starts a survival solo game at that city level; a locked
  /// region shows an unlock offer whose button is enabled only when profile gold is at least 1000.
  /// </summary>
  void ProvinceSelected(int level, bool open) {
    if (open) { Send("/api/solo", new JObject { ["cityLevel"] = level, ["mode"] = "survival" }, Apply); return; }
    Modal(S(state["cities"]?[level], "name"), true);
    Label(overlay, "با پیروزی در یکی از همسایه‌ها، این منطقه باز می‌شود. همچنین می‌توانید آن را با ۱۰۰۰ سکه باز کنید.", 70, 300, 860, 300, 36, ink);
    Button(overlay, "باز کردن منطقه • ۱۰۰۰ سکه", 70, 850, 860, 110, () => Send("/api/province/unlock", new JObject { ["province"] = level }, s => { CloseModal(); Apply(s); Toast("منطقه باز شد؛ برای شروع روی نقشه انتخابش کنید."); }), true, I(state["profile"], "gold") >= 1000);
}
/// <summary>
/// The key combines room, turn count and player id, so repeated calls for the same player in the
/// same turn return early and keep the original focusStarted time for the card animation.
/// </summary>
void TrackFocusedPlayer(string id) {
string turn = roomId + ":" + I(room, "turnCount") + ":" + id;if (turn == focusedTurn) return;
 previousFocusedPlayer = focusedPlayer;focusedPlayer = id;
 focusedTurn = turn;focusStarted = Time.unscaledTime;}
/// <summary>
/// Layout coordinates are top-left with y growing downward, so the card is re-pivoted to its centre
/// and placed at the negated centre y.
/// </summary>
void AnimatePlayerCard(RectTransform card, string id, float x, float y, float width, float height) {
card.pivot = Vector2.one * .5f;
 card.anchoredPosition = new Vector2(x + width / 2, -y - height / 2);
var motion = card.gameObject.AddComponent<UiTurnMotion>(); motion.Initialize(id == previousFocusedPlayer ? 1f : .8f, id == focusedPlayer ? 1f : .8f, focusStarted);}
/// <summary>
/// True only while the room is playing, the turn index is within the players array, that player's
/// id is the current user, and the player is not marked out.
/// </summary>
bool MyTurn() { if (room != null && S(room, "status") == "playing") { var p = room["players"] as JArray; if (p != null && I(room, "turn") < p.Count && S(p[I(room, "turn")], "id") == UserId()) return !B(p[I(room, "turn")], "out"); } return false; }
    string pairNotice = "";
/// <summary>
/// Remaining time comes from turnDeadline, falling back to deadline, minus the current UTC time and
/// serverOffset; an active mediaPause or trade replaces it with the server's own
/// remainingTurnSeconds.
/// </summary>
void UpdateTurnReminders() {
    if (room == null) return;string deadline = S(room, "turnDeadline"); if (deadline == "") deadline = S(room, "deadline");
    if (!DateTimeOffset.TryParse(deadline, out var end)) return;double remaining = (end - DateTimeOffset.UtcNow - serverOffset).TotalSeconds;
    var mediaPause = room["mediaPause"] as JObject; if (mediaPause != null) remaining = mediaPause.Value<double>("remainingTurnSeconds");
    else if (room["trade"] is JObject trade) remaining = trade.Value<double>("remainingTurnSeconds");
 // The timer shows whole seconds rounded up and clamped at zero, so 12.3 seconds left displays 13.
 if (playerTurnTimer) SetText(playerTurnTimer, Persian.Digits(Mathf.Max(0, Mathf.CeilToInt((float)remaining))));
    // Reminders are suppressed unless it is the user's turn and no request, presentation, loading,
    // media, board animation, pause or trade is in progress.
    if (!MyTurn() || busy || presenting || loadRoot || mediaRoot || boardView && boardView.IsAnimating || room["mediaPause"] is JObject || room["trade"] is JObject) return;
    string eventKey = roomId + ":" + I(room, "turnCount");
    // The doubles notice is keyed on rollSequence as well as the turn, so it shows once after each
    // extra roll.
    if (S(room, "phase") == "roll" && I(room, "doubles") > 0) { string notice = eventKey + ":" + I(room, "rollSequence"); if (pairNotice != notice) { pairNotice = notice; StartCoroutine(CenterTurnNotice("جفت آوردی! دوباره تاس بریز.", 1f)); } }
      // The idle reminder fires at most once per turn, only in the roll phase, before any action,
      // with 45 seconds or less remaining.
      if (S(room, "phase") == "roll" && !B(room, "turnActionTaken") && remaining <= 45 && remaining > 0 && idleNotice != eventKey) { idleNotice = eventKey; GameAudio.Play("event"); VibrateReminder(); StartCoroutine(CenterTurnNotice("برای تاس ریختن، دکمه وسط پایین صفحه رو بزن.", 2f)); }
 }
void VibrateReminder() {
}
 string idleNotice = "";
 /// <summary>
 /// The notice gets its own Canvas with sorting order 40 to draw above the board, while its
 /// CanvasGroup stops it blocking taps underneath.
 /// </summary>
 IEnumerator CenterTurnNotice(string message, float seconds) {
     var root = Panel(stage, 40, layoutHeight / 2 - 90, stage.sizeDelta.x - 80, 180, panel);
     var canvas = root.gameObject.AddComponent<Canvas>(); canvas.overrideSorting = true; canvas.sortingOrder = 40; root.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
     NastaliqOverlay.Remove(Label(root, message, 25, 20, root.rect.width - 50, 140, 40, gold, TextAnchor.MiddleCenter));
     yield return new WaitForSecondsRealtime(seconds);
     // The panel can already be gone if the stage was cleared during the wait, hence the existence
     // check.
     if (root) Destroy(root.gameObject);
 }
 /// <summary>
 /// Ending a turn is allowed only in the end phase with no doubles pending, on the user's own
 /// active turn, with no integer offer, auction, pending card, trade or media pause open.
 /// </summary>
 bool CanFinishTurn() { if (room == null || S(room, "status") != "playing" || S(room, "phase") != "end" || I(room, "doubles") > 0) return false; var p = room["players"] as JArray; if (p == null || I(room, "turn") >= p.Count) return false; var current = p[I(room, "turn")]; return S(current, "id") == UserId() && !B(current, "out") && (room["offered"] == null || room["offered"].Type != JTokenType.Integer) && !(room["auction"] is JObject) && !(room["pendingCard"] is JObject) && !(room["trade"] is JObject) && !(room["mediaPause"] is JObject); }
    string finishPrompt = "";
    void MaybeFinishTurn()
    { if (updateBlocking || busy || presenting || overlay || loadRoot || mediaRoot || boardView && boardView.IsAnimating || !CanFinishTurn()) return; string key = roomId + ":" + I(room, "turnCount") + ":" + I(room, "rollSequence"); if (finishPrompt == key) return; finishPrompt = key; FinishTurnDialog(); }
    void FinishTurnDialog() {
        if (!CanFinishTurn()) return; Modal("نوبتت رو تموم می‌کنی؟", false); liveModal = "endTurn"; Label(overlay, "برای ساخت‌وساز یا معامله، «هنوز کار دارم» رو بزن. در غیر این صورت نوبتت تمام می‌شه.", 80, 330, 840, 240, 40, ink);
        var count = Label(overlay, "۵", 80, 600, 840, 100, 65, gold);
        Button(overlay, "کارم تمام شد.", 80, 760, 840, 115, () => { CloseModal(); Act("end"); }, true);
        Button(overlay, "هنوز کار دارم.", 80, 915, 840, 115, () => { CloseModal(); Render(); });
        StartCoroutine(FinishCountdown(overlay, count));
    }
    /// <summary>
    /// Counts down 5 real-time seconds; the loop stops once the overlay is replaced or the turn can
    /// no longer be finished, and at zero it waits out any busy or presenting state before ending
    /// the turn.
    /// </summary>
    IEnumerator FinishCountdown(RectTransform owner, Text label) { float end = Time.unscaledTime + 5; while (owner && overlay == owner && CanFinishTurn()) { float left = end - Time.unscaledTime; SetText(label, Persian.Digits(Mathf.Max(0, Mathf.CeilToInt(left)))); if (left <= 0 && !busy && !presenting) { CloseModal(); Act("end"); yield break; } yield return null; } }
    bool InActiveGame() { return room != null && S(room, "status") == "playing"; }
    /// <summary>
    /// During a live game the check is deferred and ready runs at once; while a download is running
    /// it exits without calling ready, otherwise it blocks the app on the update page and keeps
    /// ready in afterVersion for that page's buttons.
    /// </summary>
    IEnumerator CheckVersion(Action ready) {
        if (InActiveGame()) { versionDeferred = true; ready(); yield break; }
        if (updateDownloading) yield break; updateBlocking = true; pendingRelease = null; updateVerified = false; afterVersion = ready;
        updateMessage = "در حال بررسی نسخه برنامه…"; UpdatePage();
        // The coroutine bound of 13 seconds sits just above the request's own 12-second timeout;
        // on failure ready is not called, leaving the retry button on the update page.
        using (var req = UnityWebRequest.Get(endpoint + "/api/app/version?installed=" + ClientVersionCode + "&channel=legacy")) { req.timeout = 12; if (!string.IsNullOrEmpty(token)) req.SetRequestHeader("Authorization", "Bearer " + token); req.SetRequestHeader("Cache-Control", "no-cache"); yield return BoundedRequest(req, 13f); if (req.result != UnityWebRequest.Result.Success) { updateMessage = "بررسی نسخه ممکن نشد. اتصال اینترنت را بررسی کنید."; UpdatePage(); yield return DiagnoseConnection(); yield break; }
            JObject response = null; try { response = JObject.Parse(req.downloadHandler.text); } catch {}
            if (response == null || string.IsNullOrEmpty(S(response, "membershipEpoch"))) { updateMessage = "پاسخ بررسی نسخه معتبر نیست."; UpdatePage(); yield return DiagnoseConnection(); yield break; }
            lastVersionCheck = Time.realtimeSinceStartup;
            // A changed membership epoch clears the saved session, token, room and cached state,
            // forcing a fresh sign-in.
            string epoch = S(response, "membershipEpoch"); if (PlayerPrefs.GetString("membershipEpoch", "") != epoch) { PlayerPrefs.SetString("membershipEpoch", epoch); PlayerPrefs.DeleteKey("session"); PlayerPrefs.Save(); token = ""; roomId = ""; state = null; room = null; fingerprint = ""; }
            versionDeferred = B(response, "deferred"); updateDownloadPath = S(response, "downloadPath");
            // Any download path other than the two listed ones falls back to the default path.
            if (updateDownloadPath != "/downloads/Jaltador.apk" && updateDownloadPath != "/downloads/Jaltador-release.apk") updateDownloadPath = "/downloads/Jaltador.apk"; pendingRelease = response["latest"] as JObject; updateMandatory = B(response, "mandatory");
            // Play continues only when there is no newer release, i.e. the latest code is not
            // above ClientVersionCode; otherwise the update page stays up.
            if (pendingRelease == null || I(pendingRelease, "code") <= ClientVersionCode) { updateBlocking = false; ready(); yield break; }
            updateMessage = "نسخه " + S(pendingRelease, "name") + " آماده دریافت است."; UpdatePage();}}
    /// <summary>
    /// Clears pending board event notices first so they cannot draw over the page, then chooses one
    /// of three layouts: no release (retry or quit), downloading (progress bar and stop), or
    /// release available (install, store, and continue or quit depending on updateMandatory).
    /// </summary>
    void UpdatePage() {
        eventRoom = ""; eventNotices.Clear();
        var notice = GameObject.Find("Board event notice"); if (notice) Destroy(notice);
        Clear(); screen = "update";
        Label(page, "شهرزاد", 70, 150, 940, 110, 75, gold);
        var icon = Resources.Load<Texture2D>("Art/AppIcon"); if (icon) { var image = Rect("Travel app icon", page, 320, 330, 440, 440).gameObject.AddComponent<RawImage>(); image.texture = icon; image.raycastTarget = false; }
        Label(page, updateMessage, 70, 830, 940, 160, 38, ink);
        Label(page, "نسخه نصب‌شده: " + Application.version, 70, 1000, 940, 65, 27, muted);
        if (pendingRelease == null) { Button(page, "بررسی دوباره", 90, 1210, 900, 100, () => StartCoroutine(CheckVersion(afterVersion)), true); Button(page, "خروج", 90, 1340, 900, 90, Application.Quit); return; }
        Label(page, updateMandatory ? "برای ادامه بازی، نصب این نسخه الزامی است." : "می‌توانید اکنون به‌روز کنید یا بعداً ادامه دهید.", 70, 1090, 940, 100, 30, gold);
        if (updateDownloading) {
            Panel(page, 90, 1250, 900, 16, panel); updateBar = Panel(page, 90, 1250, 0, 16, gold); updateProgress = Label(page, "", 90, 1290, 900, 65, 30, ink);
            Button(page, "توقف دانلود", 90, 1410, 900, 90, () => updateRequest?.Abort());
            return;
        }
        Button(page, updateVerified ? "نصب نسخه جدید" : "دریافت و نصب به‌روزرسانی", 90, 1250, 900, 105, () => { if (updateVerified) InstallUpdate(); else StartCoroutine(DownloadUpdate()); }, true);
        Button(page, "به‌روزرسانی از فروشگاه", 90, 1780, 900, 85, () => Application.OpenURL("market://details?id=" + Application.identifier));
        if (!updateMandatory) { Button(page, "فعلاً ادامه می‌دهم", 90, 1390, 900, 95, () => { updateBlocking = false; pendingRelease = null; afterVersion(); }); }
        else Button(page, "خروج", 90, 1390, 900, 95, Application.Quit);
        Button(page, "بررسی نسخه دوباره", 90, 1510, 900, 70, () => StartCoroutine(CheckVersion(afterVersion)));
        Label(page, "دریافت فایل داخل شهرزاد انجام می‌شود.\nاندروید برای نصب از شما تأیید می‌گیرد.", 70, 1630, 940, 130, 28, muted);
    }
    /// <summary>
    /// Opens the server's desktop section in the browser and updates the page message instead of
    /// fetching a file inside the app.
    /// </summary>
    IEnumerator DownloadUpdate() {
        Application.OpenURL(endpoint + "/#desktop");
        updateMessage = "نسخه مخصوص رایانه را از بخش دانلود دریافت و جایگزین کنید.";
        UpdatePage();
        yield break;
    }
    void InstallUpdate() { }
    /// <summary>
    /// On resume the check is deferred during a game; returning from the install-permission prompt
    /// just clears that flag; otherwise a new check runs only when none is blocking and the last
    /// successful one was over 30 seconds ago.
    /// </summary>
    void ResumeUpdater() {
        if (InActiveGame()) { versionDeferred = true; return; }
        if (awaitInstallPermission && updateVerified) { awaitInstallPermission = false; return; }
        if (!updateBlocking && lastVersionCheck > 0 && Time.realtimeSinceStartup - lastVersionCheck > 30) StartCoroutine(CheckVersion(() => { if (state == null) Welcome(); else Render(); }));}
    /// <summary>
    /// Titles and body texts are parallel arrays of five pages each, matched by index.
    /// </summary>
    readonly string[] onboardingTitles = {"درود؛ به شهرزاد خوش آمدید", "سفر را از تهران آغاز کنید", "ملک بخرید و شهر بسازید", "با دوستان و رقیبان بازی کنید", "آمادهٔ آغاز سفر هستید"};
    readonly string[] onboardingCopy = {"در شهرهای ایران سفر کنید.\nملک بخرید و با تصمیم‌های خود برنده شوید.", "تهران روی نقشه باز است.\nبا لمس آن، بازی با رایانه آغاز می‌شود.\nبا پیروزی، مناطق همسایه را باز کنید.", "تاس بریزید و پس از حرکت مهره،\nملک بخرید یا اجاره بدهید.\nهمهٔ املاک یک رنگ را بخرید تا بتوانید\nدر نوبت خود خانه و هتل بسازید.", "کد و رمز اتاق خصوصی را به دوستان بدهید،\nیا وارد بازی عمومی شوید.\nدر بازی عمومی، اگر به‌موقع تاس نریزید،\nاز بازی حذف می‌شوید.", "سکه‌ها برای ورود به بازی و خریدهای حساب‌اند.\nپول داخل هر بازی جداست.\nراهنما همیشه از منوی اصلی در دسترس است."};
    List<JObject> snapshots = new List<JObject>();
    /// <summary>
    /// focusedPlayer, previousFocusedPlayer and focusedTurn are written only by TrackFocusedPlayer
    /// and read by AnimatePlayerCard.
    /// </summary>
    string focusedPlayer = "", previousFocusedPlayer = "", focusedTurn = "";
    string updateDownloadPath = "/downloads/Jaltador.apk", updateMessage = "", updateFile = "";
}
}
