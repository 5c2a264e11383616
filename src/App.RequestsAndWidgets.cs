using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Jaltador
{
    public sealed partial class App : MonoBehaviour
    {
        IEnumerator Request(string method, string path, JObject payload, Action<JObject> done, bool announce = true)
        {
            if (updateBlocking)
            {
                // Once the operator requires an APK update, no old gameplay request should drain another
                // coin, move a duplicate avatar, or write state. Only the explicit version check remains.
                yield break;
            }
            var write = method != "GET";
            // Only one write may be in flight at a time. A second write started meanwhile is
            // silently skipped rather than queued.
            if (write && busy) yield break;
            if (write) { busy = true; mutationEpoch++; }
            else { polling = true; readSequence++; }
            var epoch = mutationEpoch;
            var readId = readSequence;
            // Gameplay actions under "/action" never raise the loading screen, even when announce
            // is true.
            var loading = announce && !path.EndsWith("/action");
            if (loading) ShowLoading();
            try
            {
                using var req = new UnityWebRequest(endpoint + path, method);
                req.downloadHandler = new DownloadHandlerBuffer();
                req.timeout = write ? 15 : 8;
                req.SetRequestHeader("Cache-Control", "no-cache");
                if (payload != null) req.uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(payload.ToString()));
                req.SetRequestHeader("X-App-Version", ClientVersionCode.ToString()); req.SetRequestHeader("Content-Type", "application/json");
                if (token != "") req.SetRequestHeader("Authorization", "Bearer " + token);
                // Writes wait at most 16 seconds and reads at most 9, and req.timeout is set as
                // well; whichever limit is hit first ends the request.
                yield return BoundedRequest(req, write ? 16 : 9);
                // The flags are cleared here as well as in finally so that the coroutines started
                // below, such as DiagnoseConnection or CheckVersion, see the request as finished.
                // Clearing them twice has no effect.
                if (write) busy = false; else polling = false;
                if (loading) HideLoading();
                // The update wall may have gone up while this request was in flight; its response
                // is then ignored entirely.
                if (updateBlocking) yield break;
                // A read that finishes after a newer write or a newer read has started is stale.
                // It is dropped so it cannot overwrite fresher state, which is why the epoch and
                // sequence were captured before the yield.
                if (!write && (epoch != mutationEpoch || readId != readSequence)) yield break;
                if (req.result != UnityWebRequest.Result.Success)
                {
                    if (boardView) boardView.CancelRollPreview();
                    var msg = "ارتباط با سرور برقرار نشد. اتصال و آدرس سرور را بررسی کنید.";
                    // A JSON "error" field from the server replaces the generic message. A body
                    // that is not JSON keeps the default.
                    try { msg = JObject.Parse(req.downloadHandler.text).Value<string>("error") ?? msg; } catch { }
                    if (req.responseCode == 426)
                    {
                        // An outdated APK must not enter a game or keep the login screen working
                        // behind the update wall.
                        StartCoroutine(CheckVersion(() => StartCoroutine(Boot(false, true))));
                        yield break;
                    }
                    if (req.responseCode == 401)
                    {
                        // A 401 drops the whole session, including the stored "session" key, and
                        // returns to the welcome screen.
                        token = ""; state = null; room = null; fingerprint = ""; PlayerPrefs.DeleteKey("session"); roomId = "";
                        Welcome();
                    }
                    else if (req.responseCode == 0 || req.responseCode >= 500)
                    {
                        yield return DiagnoseConnection();
                        yield break;
                    }
                    else if (state == null && token != "") ConnectionPage();
                    // A silent request in the lobby with an active session and no room reports
                    // nothing; every other failure shows its message.
                    if (announce || roomId != "" || state == null) Toast(msg);
                    yield break;
                }
                JObject data = null;
                try { data = JObject.Parse(req.downloadHandler.text); }
                catch { Toast("پاسخ سرور قابل خواندن نیست."); }
                var responseAccepted = false;
                if (data != null)
                {
                    // responseAccepted stays false if done throws, so a handler failure on a
                    // well-formed reply also triggers the connection probe.
                    try { done(data); responseAccepted = true; }
                    catch (Exception interfaceError) { Debug.LogException(interfaceError); }
                }
                // A malformed or unexpected response must not masquerade as a
                // user-offline state. Probe the independent service first so a broken
                // local client can be distinguished from a genuine outage/maintenance.
                if (!responseAccepted) yield return DiagnoseConnection();
            }
            finally
            {
                if (write) busy = false; else polling = false;
                if (loading) HideLoading();
            }
        }

        void Modal(string title, bool back = true)
        {
            // Only one modal exists at a time; opening a new one destroys the previous one.
            CloseModal();

            // An overlay must be a genuinely modal surface: its opaque backdrop blocks every control
            // behind it, including shops, settings, or contextual entry prompts. Scale the fixed design
            // down on very short windows so tablet-sized canvases remain contained without clipping.
            modalRoot = Panel(stage, 0, 0, stage.sizeDelta.x, layoutHeight, new Color(.02f, .08f, .10f, .90f));
            // The override-sorting canvas with its own raycaster puts the modal above page
            // content, and its backdrop catches every click meant for controls behind it.
            var rootCanvas = modalRoot.gameObject.AddComponent<Canvas>(); rootCanvas.overrideSorting = true; rootCanvas.sortingOrder = 10;
            modalRoot.gameObject.AddComponent<GraphicRaycaster>();
            // The 1000×1430 design shrinks only, never grows. For example, a layoutHeight of 1000
            // gives (1000-50)/1430 ≈ 0.664.
            var scale = Mathf.Min(1, (layoutHeight - 50) / 1430f);
            // The position uses the scaled size so the scaled panel is centered, while sizeDelta
            // stays at the design size because localScale shrinks it.
            overlay = Panel(modalRoot, (stage.sizeDelta.x - 1000 * scale) / 2, (layoutHeight - 1430 * scale) / 2, 1000, 1430, Hex("#1B414A"));
            overlay.localScale = Vector3.one * scale;
            Label(overlay, title, 70, 55, 800, 95, 43, gold);
            if (back) Button(overlay, "بازگشت", 70, 1300, 800, 80, () => { CloseModal(); if (state != null) Render(); else Welcome(); }, false);
        }
        void CloseModal()
        {
            liveModal = "";
            if (modalRoot)
            {
                // The object is deactivated first because Destroy only takes effect at the end of
                // the frame. Without this, the old modal would still draw and block input for that
                // frame.
                modalRoot.gameObject.SetActive(false);
                Destroy(modalRoot.gameObject);
                modalRoot = null;
            }
            overlay = null;
        }
        void Toast(string message)
        {
            message = PopupText(message);
            // A message already waiting in the queue is not added twice. The one currently on
            // screen has already been dequeued, so it can still be queued again.
            if (!toastMessages.Contains(message)) toastMessages.Enqueue(message);
            if (!toastRunning) StartCoroutine(ShowToasts());
        }

        string WrapNotice(string message, float width, int size)
        {
            // Measure with the same font and Persian shaping the banner will use, so a long
            // message wraps by its real width rather than by a character count.
            var generator = new TextGenerator();
            var settings = new TextGenerationSettings
            {
                font = font, fontSize = size, fontStyle = FontStyle.Bold, scaleFactor = 1,
                lineSpacing = 1, richText = false, horizontalOverflow = HorizontalWrapMode.Overflow,
                verticalOverflow = VerticalWrapMode.Overflow
            };
            var lines = new List<string>();
            foreach (var source in message.Split('\n'))
            {
                var line = "";
                foreach (var word in source.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var trial = line == "" ? word : line + " " + word;
                    // The first word of a line is always accepted, even when it is wider than the
                    // limit, so the loop never produces an empty line.
                    if (line != "" && generator.GetPreferredWidth(Persian.Shape(trial), settings) > width)
                    {
                        lines.Add(line); line = word;
                    }
                    else line = trial;
                }
                // Each source line is kept even when it is empty, which preserves blank lines
                // written as "\n\n".
                lines.Add(line);
            }
            return string.Join("\n", lines);
        }
        IEnumerator ShowToasts()
        {
            toastRunning = true;
            try
            {
                while (toastMessages.Count > 0)
                {
                    var message = toastMessages.Dequeue();
                    var width = Mathf.Min(1000f, stage.sizeDelta.x - 80f);
                    var readable = WrapNotice(message, width - 64f, 42);
                    // The estimate assumes 66 px per line plus padding, with a minimum height of
                    // 150. For example, 3 lines give 246.
                    float height = Mathf.Max(150, readable.Split('\n').Length * 66 + 48);
                    var notice = Panel(stage, (stage.sizeDelta.x - width) / 2, 170, width, height, Hex("#09242F"));
                    notice.name = "Readable notification";
                    Panel(notice, 0, 0, width, 5, gold);
                    var noticeCanvas = notice.gameObject.AddComponent<Canvas>();
                    noticeCanvas.overrideSorting = true; noticeCanvas.sortingOrder = 60;
                    var fade = notice.gameObject.AddComponent<CanvasGroup>();
                    fade.blocksRaycasts = false;
                    toast = Label(notice, readable, 32, 24, width - 64, height - 48, 40, Color.white);
                    // The banner keeps the plain Persian shaper with a larger face instead of the
                    // Nastaliq overlay.
                    NastaliqOverlay.Remove(toast);
                    toast.resizeTextForBestFit = false;
                    toast.fontSize = 42; toast.lineSpacing = 1.35f;
                    // The banner grows to the label's real preferred height when the per-line
                    // estimate is too small.
                    height = Mathf.Max(height, toast.preferredHeight + 48);
                    notice.sizeDelta = new Vector2(width, height);
                    toast.rectTransform.sizeDelta = new Vector2(width - 64, height - 48);
                    // The banner stays up 0.07 s per character, clamped to between 5 and 10 s. For
                    // example, a 100-character message stays 7 s, then fades out over 1 s.
                    var hold = Mathf.Clamp(message.Length * .07f, 5f, 10f);
                    var elapsed = 0f;
                    while (elapsed < hold + 1f)
                    {
                        // The loop also ends early if the banner is destroyed elsewhere, for
                        // example by a scene rebuild.
                        if (!notice) break;
                        if (!notificationsPaused)
                        {
                            fade.alpha = 1 - Mathf.Clamp01(elapsed - hold);
                            // The step is capped at 0.05 s so a long frame hitch cannot skip the
                            // notice. While notifications are paused the clock stops and the
                            // banner stays fully visible.
                            elapsed += Mathf.Min(Time.unscaledDeltaTime, .05f);
                        }
                        yield return null;
                    }
                    if (notice) Destroy(notice.gameObject);
                }
            }
            finally { toastRunning = false; }
        }
        string UserId() => S(state?["profile"], "id");
        static string S(JToken t, string key) => t?[key]?.ToString() ?? "";
        /// <summary>
        /// A key that is missing or not an integer reads as 0, including numbers sent as strings or
        /// floats.
        /// </summary>
        static int I(JToken t, string key) => t?[key]?.Type == JTokenType.Integer ? (int)t[key] : 0;
        /// <summary>
        /// This is true only for an actual JSON boolean true; the string "true" reads as false.
        /// </summary>
        static bool B(JToken t, string key) => t?[key]?.Type == JTokenType.Boolean && (bool)t[key];

        RectTransform Rect(string name, Transform parent, float x, float y, float w, float h)
        {
            var r = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            r.SetParent(parent, false);
            // Local UI code addresses the top-left corner. Unity's centered layout has the
            // opposite y convention, so anchor every custom rectangle here.
            r.anchorMin = r.anchorMax = new Vector2(0, 1);
            r.pivot = new Vector2(0, 1);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
            return r;
        }
        RectTransform Panel(Transform parent, float x, float y, float w, float h, Color color)
        {
            var r = Rect("Panel", parent, x, y, w, h);
            var image = r.gameObject.AddComponent<Image>();
            image.sprite = rounded;
            image.type = Image.Type.Sliced;
            image.color = color;
            return r;
        }

        void Dot(Transform p, float x, float y, float size, Color color) => Panel(p, x, y, size, size, color);

        // Plain Text always gets the shaped string; an attached Nastaliq overlay is updated too.
        static void SetText(Text target, string value)
        {
            target.text = Persian.Shape(value);
            if (target.GetComponent<NastaliqOverlay>()) NastaliqOverlay.Set(target, value);
        }
        Text Label(Transform p, string value, float x, float y, float w, float h, int size, Color color, TextAnchor align = TextAnchor.MiddleCenter)
        {
            var text = Rect(value, p, x, y, w, h).gameObject.AddComponent<Text>();
            // The font is drawn 2 points larger than requested, and best-fit may shrink it down to
            // 18.
            text.font = font; SetText(text, value); text.fontSize = size + 2;
            text.fontStyle = FontStyle.Bold; text.color = color; text.alignment = align; text.supportRichText = false;
            text.raycastTarget = false; text.horizontalOverflow = HorizontalWrapMode.Wrap; text.verticalOverflow = VerticalWrapMode.Truncate;
            text.resizeTextForBestFit = true; text.resizeTextMinSize = 18; text.resizeTextMaxSize = size + 2;
            // Board event notices keep the plain Persian shaper without a Nastaliq overlay.
            if (p.name != "Board event notice") NastaliqOverlay.Set(text, value);
            return text;
        }
        void Button(Transform p, string title, float x, float y, float w, float h, Action click, bool primary = false, bool interactable = true)
        {
            var r = Panel(p, x, y, w, h, primary ? gold : Hex("#214952"));
            var b = r.gameObject.AddComponent<Button>();
            b.interactable = interactable;
            var colors = b.colors;
            colors.highlightedColor = Hex("#F7E5B2");
            colors.pressedColor = Hex("#B4CBBE");
            colors.disabledColor = new Color(.55f, .55f, .55f, .6f);
            b.colors = colors;
            b.onClick.AddListener(() => click());
            r.gameObject.AddComponent<InteractionFeedback>();
            r.gameObject.AddComponent<ButtonSound>();
            // The "⚙" title is drawn as a glyph instead of as text.
            if (title == "⚙")
            {
                // A vector gear is cleaner at every UI scale than a font wheel glyph.
                var gear = Rect("Settings gear", r, 20, 15, w - 40, h - 30).gameObject.AddComponent<GameGlyph>();
                gear.Kind = 7; gear.color = ink; gear.raycastTarget = false;
            }
            else
            {
                // Stretch anchors with 20/5 insets keep the caption filling the button if it is
                // later resized.
                var caption = Label(r, title, 20, 5, w - 40, h - 10, 31, primary ? bg : ink); caption.rectTransform.anchorMin = Vector2.zero; caption.rectTransform.anchorMax = Vector2.one; caption.rectTransform.offsetMin = new Vector2(20, 5); caption.rectTransform.offsetMax = new Vector2(-20, -5);
            }
        }
        InputField Input(Transform p, float x, float y, float w, float h, string placeholder, bool ltr)
        {
            var r = Panel(p, x, y, w, h, Hex("#0A2B34"));
            var input = r.gameObject.AddComponent<InputField>();
            var text = Label(r, "", 22, 8, w - 44, h - 16, 35, ink, ltr ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight);
            text.supportRichText = false;
            // Shaped strings in the edited text would move glyphs away from the caret. Keep
            // native editing, then show the shaped form of the value in a separate preview label.
            NastaliqOverlay.Remove(text);
            input.textComponent = text;
            input.placeholder = Label(r, placeholder, 22, 8, w - 44, h - 16, 28, muted);
            input.characterLimit = 150; input.lineType = InputField.LineType.SingleLine;
            if (!ltr)
            {
                // The real edited text is made fully transparent but stays there for caret
                // placement; the shaped preview is drawn over it.
                text.color = new Color(0, 0, 0, 0);
                input.customCaretColor = true;
                input.caretColor = ink;
                var preview = Label(r, "", 22, 8, w - 44, h - 16, 35, ink, TextAnchor.MiddleRight);
                input.onValueChanged.AddListener(v => SetText(preview, v));
            }
            return input;
        }
        void Art(Transform p, float x, float y, float w, float h)
        {
            if (hero && p == page)
            {
                // The hero image is scaled to fit inside the box without cropping and centered on
                // the axis that has room left.
                var fit = Mathf.Min(w / hero.width, h / hero.height);
                var artWidth = hero.width * fit;
                var artHeight = hero.height * fit;
                var artwork = Rect("City artwork", p, x + (w - artWidth) / 2, y + (h - artHeight) / 2, artWidth, artHeight).gameObject.AddComponent<RawImage>();
                artwork.texture = hero;
                artwork.raycastTarget = false;
                return;
            }
            var cityArt = Rect("City illustration", p, x, y, w, h).gameObject.AddComponent<CityArt>();
            cityArt.raycastTarget = false;
        }

        Sprite Rounded()
        {
            // Author a full-resolution corner mask with a solid center here so every Image has
            // rounded corners independent of asynchronous asset state.
            const int size = 64;
            var mask = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                // dx and dy measure how far a pixel lies beyond the 18 px inner corner square.
                // Alpha falls from 1 to 0 over the one pixel at radius 17–18, which gives
                // antialiased corners.
                var dx = Mathf.Max(18 - x, x - (size - 19), 0);
                var dy = Mathf.Max(18 - y, y - (size - 19), 0);
                mask.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(18f - Mathf.Sqrt(dx * dx + dy * dy))));
            }
            mask.Apply();
            // The 20 px slice borders are larger than the 18 px radius, so sliced stretching never
            // distorts the corners.
            return Sprite.Create(mask, new Rect(0, 0, size, size), new Vector2(.5f,.5f), 100, 0, SpriteMeshType.FullRect, new Vector4(20, 20, 20, 20));
        }

        void ChatSticker(Transform parent, int kind, float x, float y, float size)
        {
            var sticker = Rect("Chat sticker " + kind, parent, x, y, size, size).gameObject.AddComponent<GameGlyph>();
            sticker.Kind = kind;
            sticker.raycastTarget = false;
        }

        Text ReadableChat(Transform parent, string text, float x, float y, float w, float h, int size, Color color)
        {
            // Chat artwork intentionally uses the same plain Persian shaper as the Assets
            // and Events notices; chat replies are short and must remain fully visible.
            var label = Label(parent, text, x, y, w, h, size, color);
            NastaliqOverlay.Remove(label);
            label.fontStyle = FontStyle.Bold;
            return label;
        }

        void ChatMenu()
        {
            Modal("حرفت رو با یک شکلک بگو!");
            liveModal = "chat";
            // When chatRemaining is absent, three messages are assumed. A present value is clamped
            // to 0–3.
            var remaining = state?["chatRemaining"] == null ? 3 : Mathf.Clamp(I(state, "chatRemaining"), 0, 3);
            ReadableChat(overlay, "یک پیام برای همهٔ بازیکن\u200Cها", 70, 160, 860, 70, 32, ink);
            ReadableChat(overlay, remaining > 0 ? Persian.Digits(remaining) + " پیام باقی مونده • هر ۵ دقیقه، ۳ پیام" : "پیام\u200Cهات تموم شد؛ کمی بعد دوباره امتحان کن",
                70, 225, 860, 50, 25, remaining > 0 ? gold : muted);

            var phrases = new[] { "معامله کنیم؟", "قبوله!", "نه، مرسی", "سریع\u200Cتر!", "تازه\u200Cکاری؟", "حیف شد…", "عصبانی\u200Cام!" };
            var phraseColors = new[] { "#285767", "#245A50", "#62485E", "#605134", "#3E4C72", "#294F6A", "#663F43" };
            for (var i = 0; i < 7; i++)
            {
                // The index is copied per iteration so each click handler sends its own phrase
                // number.
                var index = i;
                var wide = i == 6; // Add one full-width option without crowding the original prompts.
                var x = wide ? 70f : 70f + (i % 2) * 440;
                // The six two-column tiles fill three rows at y = 300, 570 and 840, and the wide
                // seventh tile sits at 1120.
                var y = wide ? 1120f : 300f + (i / 2) * 270;
                var w = wide ? 860f : 420f;
                var h = wide ? 140f : 245f;
                var tile = Panel(overlay, x, y, w, h, Hex(phraseColors[i]));
                tile.name = "Chat option " + i;
                // A readable shadow keeps every option legible over bright city artwork.
                var shadow = tile.gameObject.AddComponent<Shadow>();
                shadow.effectColor = new Color(0, 0, 0, .25f);
                shadow.effectDistance = new Vector2(0, -5);
                Panel(tile, 18, 12, w - 36, 3, gold);
                var button = tile.gameObject.AddComponent<Button>();
                button.interactable = remaining > 0;
                // The phrase index is sent as "amount". The modal is closed before the action is
                // sent.
                button.onClick.AddListener(() => { CloseModal(); Act("chat", new JObject { ["amount"] = index }); });
                tile.gameObject.AddComponent<InteractionFeedback>();
                tile.gameObject.AddComponent<CanvasGroup>().alpha = remaining > 0 ? 1 : .45f;
                // Draw the phrase's sticker beside its Persian text.
                ChatSticker(tile, i, wide ? 28 : 140, wide ? 12 : 20, wide ? 112 : 140);
                ReadableChat(tile, phrases[i], wide ? 180 : 18, wide ? 25 : 164, wide ? 650 : 384, wide ? 90 : 70, 35, ink);
            }
        }
        IEnumerator BoundedRequest(UnityWebRequest request, float seconds)
        {
            // No request may wait past its own time limit; an unfinished one is aborted.
            var operation = request.SendWebRequest();
            // Real time is used so the time limit still applies when timeScale is 0.
            var until = Time.realtimeSinceStartup + seconds;
            while (!operation.isDone && Time.realtimeSinceStartup < until) yield return null;
            if (!operation.isDone) request.Abort();
        }

        IEnumerator DiagnoseConnection()
        {
            // Only one probe or connection dialog runs at a time, and the 30 s cool-down set by
            // the OK button suppresses repeats; a boot without a state still gets its page back.
            if (connectionDiagnosing || networkDialog) yield break;
            if (Time.unscaledTime < nextConnectionNotice) { if (state == null && !updateBlocking) ConnectionPage(); yield break; }
            connectionDiagnosing = true;
            // The probe hides the loading screen itself because the calling request's finally has
            // not run yet.
            HideLoading();
            var serviceReachable = false;
            try
            {
                // A completed TCP connection to the service proves the network path is up, so the
                // failure is shown as maintenance rather than as a missing internet connection.
                using var client = new System.Net.Sockets.TcpClient();
                System.Threading.Tasks.Task probe = null;
                try { probe = client.ConnectAsync(probeHost, probePort); } catch { }
                var until = Time.realtimeSinceStartup + 5f;
                while (probe != null && !probe.IsCompleted && Time.realtimeSinceStartup < until) yield return null;
                // The service counts as reachable only on a finished connect. A timeout, exception
                // or fault all count as offline.
                serviceReachable = probe != null && probe.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && client.Connected;
            }
            finally { connectionDiagnosing = false; }
            if (state == null && !updateBlocking) ConnectionPage();
            networkDialog = true;
            Modal("وضعیت اتصال", false); liveModal = "connection";
            Label(overlay, serviceReachable ? "در حال نگهداری و به\u200Cروزرسانی هستیم؛ به\u200Cزودی برمی\u200Cگردیم." : "اتصال اینترنت برقرار نیست. VPN را خاموش کن یا اتصال اینترنتت را بررسی کن.", 70, 380, 860, 350, 42, ink);
            Button(overlay, "باشه", 70, 950, 860, 110, () => {
                networkDialog = false; nextConnectionNotice = Time.unscaledTime + 30f;
                CloseModal();
                if (updateBlocking) UpdatePage(); else if (state == null) ConnectionPage(); else Render();
            }, true);
        }

        void DockButton(Transform parent, float x, float width, int icon, string name, Action action)
        {
            var tab = Panel(parent, x, 8, width, 129, new Color(0,0,0,0));
            tab.name = name;
            var button = tab.gameObject.AddComponent<Button>();
            button.onClick.AddListener(() => action());
            tab.gameObject.AddComponent<ButtonSound>();
            var glyph = Rect(name, tab, width / 2 - 34, 30, 68, 68).gameObject.AddComponent<GameGlyph>();
            glyph.Kind = icon; glyph.color = gold; glyph.raycastTarget = false;
        }

        void DrawActionDock(float x, float y, float width, bool canAct)
        {
            var dock = Panel(page, x, y, width, 145, Hex("#164D59"));
            Panel(dock, 18, 2, width - 36, 3, gold);
            var tabWidth = width / 5;
            // Four tabs share the dock; the middle slot is left for the dice.
            DockButton(dock, 0, tabWidth, 9, "Assets", Assets);
            DockButton(dock, tabWidth, tabWidth, 10, "Events", Events);
            DockButton(dock, tabWidth * 3, tabWidth, 11, "Chat", ChatMenu);
            DockButton(dock, tabWidth * 4, tabWidth, 12, "Menu", GameMenu);

            // A large, raised enamel die is the clear "my turn" action. It stays readable and
            // inactive when another player (or an automatic event) owns the current phase.
            var diameter = Mathf.Min(tabWidth - 8, 196);
            var centerX = (width - diameter) / 2;
            var button = Panel(dock, centerX, (145 - diameter) / 2, diameter, diameter, Hex("#0B3541"));
            button.name = "Dice action";
            var dockButton = button.gameObject.AddComponent<Button>();
            // Outside your own turn, the die is still enabled during an auction, but only for a
            // player who has not passed and is not out.
            dockButton.interactable = canAct || (room["auction"] is JObject a && !((JArray)a["passed"]).Any(p => p.ToString() == UserId()) && ((JArray)room["players"]).Any(p => S(p, "id") == UserId() && !B(p, "out")));
            dockButton.onClick.AddListener(() =>
            {
                // The bottom roll action must open an explicit auction response rather than
                // silently pass an auction. Use the current phase to decide what this device may do.
                if (room["auction"] is JObject) { AuctionDialog(); return; }
                if (room["mediaPause"] is JObject) { StartCoroutine(ResumeAfterMedia(roomId)); return; }
                // While a card is pending, the die does nothing.
                if (room["pendingCard"] is JObject) return;
                if (S(room, "phase") == "roll") Act("roll"); else FinishTurnDialog();
            });
            button.gameObject.AddComponent<ButtonSound>();
            var dice = Rect("Persian enamel dice", button, diameter / 2, diameter / 2, (diameter - 12) / 2, (diameter - 12) / 2);
            dice.pivot = Vector2.one * .5f;
            var glyph = dice.gameObject.AddComponent<DockDice>(); glyph.raycastTarget = false;
            if (canAct) dice.gameObject.AddComponent<UiTurnMotion>().Pulse(focusStarted);
            else dice.localScale = Vector3.one * 1.45f;
        }

        void ResizeModal()
        {
            if (!modalRoot || !overlay) return;
            modalRoot.sizeDelta = stage.sizeDelta;
            // This must use the same scale and centering as Modal so a resized window matches a
            // freshly opened modal.
            var scale = Mathf.Min(1, (layoutHeight - 50) / 1430f);
            overlay.localScale = Vector3.one * scale;
            overlay.anchoredPosition = new Vector2((stage.sizeDelta.x - 1000 * scale) / 2, -(layoutHeight - 1430 * scale) / 2);
        }

        // One coordinate system for screens and overlays: a user's top-left is (0,0). Unity's
        // otherwise isolated anchor would place the same panel from the bottom instead.
        void Place(RectTransform r, float x, float y, float w, float h)
        {
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
        }
    }
}
