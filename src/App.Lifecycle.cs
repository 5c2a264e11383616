using System;
using System.Collections;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Jaltador
{
    public sealed partial class App : MonoBehaviour
    {
        // Set by the scene: the game server's address, the optional hero artwork, and the
        // independent service that DiagnoseConnection probes.
        public string endpoint = "";
        public Texture2D hero;
        public string probeHost = "203.0.113.10";
        public int probePort = 443;
        const int ClientVersionCode = ReleaseInfo.Code;
        RectTransform stage, page, overlay, modalRoot, loadRoot, updateBar, mediaRoot;
        Text toast, modalTimer, playerTurnTimer, updateProgress;
        JObject state, room, pendingRelease;
        JArray board, helpSlides, mediaGallery;
        Font font;
        Sprite rounded;
        Board3D boardView;
        VideoPlayer mediaVideo;
        RenderTexture mediaVideoTarget;
        UnityWebRequest updateRequest;
        Action afterVersion;
        TimeSpan serverOffset;
        string token = "";
        bool busy, polling, presenting, updateBlocking, updateDownloading, updateMandatory, updateVerified, awaitInstallPermission, versionDeferred, networkDialog, connectionDiagnosing, toastRunning, noticeRunning, notificationsPaused, onboardingActive, openingMedia, wide;
        int mutationEpoch, readSequence, lastBid, lastChat, seenEvent, helpIndex, helpRequest, assetPage, onboardingIndex, tradeCash, mediaIndex, mediaTile, mediaGeneration;
        float nextConnectionNotice, dailyCheck, lastVersionCheck, focusStarted, noticeExtra, nextPoll;

        void Start()
        {
            // A screen-space canvas holds the stage; the stage keeps the 1080-unit design on the
            // shorter side of the screen, and the page is the stage's content.
            var canvas = new GameObject("Stage canvas", typeof(RectTransform));
            canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.AddComponent<GraphicRaycaster>();
            stage = Rect("Stage", canvas.transform, 0, 0, 1080, 1920);
            page = Rect("Page", stage, 0, 0, 1080, 1920);
            Layout();
            rounded = Rounded(); font = Resources.Load<Font>("Fonts/Vazirmatn");
            token = PlayerPrefs.GetString("session", "");
            StartCoroutine(Boot(false));
        }

        /// <summary>
        /// Sizes the stage from the screen; true when its size changed.
        /// </summary>
        bool Layout()
        {
            float scale = Mathf.Min(Screen.width, Screen.height) / 1080f;
            var size = new Vector2(Screen.width, Screen.height) / scale;
            if (stage.sizeDelta == size && Mathf.Approximately(stage.localScale.x, scale)) return false;
            stage.localScale = Vector3.one * scale; stage.sizeDelta = size; page.sizeDelta = size;
            layoutHeight = size.y; wide = Screen.width > Screen.height;
            return true;
        }

        IEnumerator Boot(bool login, bool versionChecked = false)
        {
            // The version check runs first and starts the boot again once it lets the app in.
            if (!versionChecked) { StartCoroutine(CheckVersion(() => StartCoroutine(Boot(login, true)))); yield break; }
            if (login)
            {
                string device;
                try { device = DeviceKey(); }
                catch (InvalidOperationException error) { Welcome(); Toast(error.Message); yield break; }
                yield return Request("POST", "/api/auth/device", new JObject { ["device"] = device }, s => { RememberLogin(s); Apply(s); });
            }
            else if (token != "") yield return Request("GET", "/api/state", null, Apply);
            else Welcome();
        }

        void Update()
        {
            if (!stage) return;
            if (Layout()) { ResizeModal(); Render(); }
            UpdateEnhancements();
            UpdateTurnReminders();
            NastaliqOverlay.SetModalScope(mediaRoot ? mediaRoot : modalRoot);
            // The silent poll keeps the room current; Request drops a read that a newer write or
            // read has overtaken.
            if (token != "" && state != null && !busy && !polling && !updateBlocking && Time.unscaledTime > nextPoll)
            {
                nextPoll = Time.unscaledTime + 2;
                StartCoroutine(Request("GET", "/api/state", null, Apply, false));
            }
        }

        void OnApplicationPause(bool paused) { notificationsPaused = paused; if (!paused) ResumeUpdater(); }
        void OnApplicationFocus(bool focused) { notificationsPaused = !focused; if (focused) ResumeUpdater(); }

        void ApplyCore(JObject snapshot)
        {
            bool known = state != null; int gold = I(state?["profile"], "gold");
            state = snapshot; room = snapshot["room"] as JObject; roomId = S(room, "id");
            if (snapshot["board"] is JArray tiles) board = tiles;
            if (snapshot["now"] != null) serverOffset = snapshot.Value<DateTime>("now").ToUniversalTime() - DateTime.UtcNow;
            ObserveEvents(snapshot); ObserveImportant(snapshot);
            int reward = I(snapshot["profile"], "gold") - gold;
            if (known && reward > 0) StartCoroutine(RewardAnimation(reward));
            // The server time changes on every answer, so it is left out of the fingerprint.
            var print = (JObject)snapshot.DeepClone(); print.Remove("now"); print.Remove("token");
            string next = print.ToString(Formatting.None);
            if (next == fingerprint) return;
            fingerprint = next;
            if (overlay) UpdateLiveModal(); else Render();
        }

        void Render()
        {
            if (updateBlocking) { UpdatePage(); return; }
            if (state == null) { Welcome(); return; }
            string status = S(room, "status");
            if (room == null) { if (onboardingActive) OnboardingPage(); else { Home(); MaybeOnboarding(); } }
            else if (status == "lobby") { SearchPage(); screen = "search"; }
            else if (status == "playing") { screen = "playing"; Game(); }
            else { Results(); screen = "results"; }
            if (versionDeferred && !InActiveGame()) { versionDeferred = false; StartCoroutine(CheckVersion(Render)); }
        }

        void Welcome()
        {
            Clear(); screen = "welcome";
            // Top offsets follow the 1080-wide design that ReflowHome matches in landscape.
            Label(page, "شهرزاد", 180, 45, 720, 150, 90, gold);
            Button(page, "⚙", 945, 65, 100, 95, Settings);
            Button(page, "؟", 45, 200, 120, 80, Help);
            Label(page, "سفر تجاری در شهرهای ایران", 200, 205, 835, 65, 34, ink);
            Label(page, "تاس بریزید، ملک بخرید و شهر بسازید.\nبا رایانه، دوستان یا رقیبان بازی کنید.", 70, 315, 940, 220, 36, ink);
            Art(page, 90, 550, 900, 840);
            Label(page, "نسخه " + Application.version, 70, 1410, 940, 60, 26, muted);
            Label(page, "۳۳ منطقه برای تسخیر", 70, 1490, 450, 100, 30, gold);
            Label(page, "بازی با دوستان و رایانه", 560, 1490, 450, 100, 30, gold);
            Button(page, "ورود با این دستگاه", 70, 1615, 940, 110, DeviceLogin, true);
            Label(page, "حساب شما با شناسهٔ این دستگاه ساخته می‌شود.", 70, 1760, 940, 80, 27, muted);
            if (wide) ReflowHome();
        }

        void Clear()
        {
            // The 3D board lives outside the page and stays; it is hidden until DrawBoard attaches
            // it again. Old children leave the page at once, since Destroy waits for the frame's end.
            if (boardView) boardView.Show(false);
            for (int i = page.childCount - 1; i >= 0; i--)
            {
                var child = page.GetChild(i);
                child.gameObject.SetActive(false); child.SetParent(null, false); Destroy(child.gameObject);
            }
            page.localScale = Vector3.one; page.anchoredPosition = Vector2.zero; page.sizeDelta = stage.sizeDelta;
        }

        void Header(string title, string subtitle)
        {
            Panel(page, 0, 0, stage.sizeDelta.x, 250, panel);
            Label(page, title, 70, 40, 940, 110, 58, gold);
            Label(page, subtitle, 70, 160, 940, 70, 32, muted);
        }

        public static Color Hex(string html)
        {
            ColorUtility.TryParseHtmlString(html, out var color);
            return color;
        }

        /// <summary>
        /// Cash, plus each deed at its price (half when mortgaged), plus its buildings at the build
        /// cost 50 × (group / 2 + 1) a level.
        /// </summary>
        int PlayerWorth(JToken player)
        {
            int worth = I(player, "cash");
            if (room?["deeds"] is JObject deeds)
                foreach (var deed in deeds.Properties().Where(d => S(d.Value, "owner") == S(player, "id")))
                {
                    var tile = board[int.Parse(deed.Name)];
                    worth += (B(deed.Value, "mortgaged") ? I(tile, "price") / 2 : I(tile, "price")) + I(deed.Value, "level") * 50 * (I(tile, "group") / 2 + 1);
                }
            return worth;
        }

        void RefreshHome() => Leave();

        void CreateDialog()
        {
            Modal("ساخت بازی خصوصی", true);
            Button(overlay, "نوع بازی: " + ModeName(mode), 70, 250, 860, 110, () => ModeDialog(false));
            var password = Input(overlay, 70, 420, 860, 110, "رمز اتاق", true);
            Button(overlay, "ساخت اتاق", 70, 850, 860, 110, () => Send("/api/rooms", new JObject { ["mode"] = mode, ["password"] = Persian.LatinDigits(password.text) }, s =>
            {
                CloseModal(); Apply(s);
                // The code and password are what the friends type into their join dialog.
                Modal("اتاق خصوصی ساخته شد", true);
                Label(overlay, "کد اتاق: " + Persian.Digits(S(s["room"], "code")), 70, 300, 860, 120, 48, gold);
                Label(overlay, "رمز: " + (password.text == "" ? "ندارد" : password.text), 70, 450, 860, 90, 36, ink);
                Label(overlay, "کد و رمز را به دوستانت بده تا به این بازی بپیوندند.", 70, 600, 860, 160, 32, ink);
            }), true);
        }

        void JoinDialog()
        {
            Modal("پیوستن به بازی خصوصی", true);
            var code = Input(overlay, 70, 250, 860, 110, "کد اتاق", true);
            var password = Input(overlay, 70, 420, 860, 110, "رمز اتاق", true);
            // A wrong or empty code is answered with the server's message, which Request toasts.
            Button(overlay, "پیوستن", 70, 850, 860, 110, () => Send("/api/rooms/join", new JObject { ["code"] = Persian.LatinDigits(code.text), ["password"] = Persian.LatinDigits(password.text) }, s => { CloseModal(); Apply(s); }), true);
        }

        void ModeDialog(bool publicGame)
        {
            Modal(publicGame ? "بازی عمومی ۱۰ سکه" : "نوع بازی", true);
            var modes = new[] { "quick", "classic", "survival" };
            for (int i = 0; i < modes.Length; i++)
            {
                string value = modes[i];
                Button(overlay, ModeName(value), 70, 250 + i * 170, 860, 130, () =>
                {
                    mode = value;
                    if (publicGame) Send("/api/match", new JObject { ["mode"] = mode }, s => { CloseModal(); Apply(s); });
                    else CreateDialog();
                }, value == mode);
            }
        }
    }
}
