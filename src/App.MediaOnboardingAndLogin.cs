/*
 * Shows a place's picture or video full screen, runs the first-run onboarding pages, and queues
 * room snapshots for presentation during play, along with loss and asset-transfer animations and
 * small helpers for device login, dates, icons and avatars. In a solo room, opening media first
 * posts mediaOpen and waits for a mediaPause object in the reply before building the viewer; a
 * heartbeat repeats that post and closing posts mediaClose. The counter mediaGeneration is bumped
 * for each new or cleared viewer, so image, video and heartbeat callbacks from an older viewer see
 * a mismatch and do nothing. Downloaded pictures share a three-entry texture cache that spares the
 * picture on screen and the current thumbnail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net.WebSockets;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Video;
using Newtonsoft.Json;
using UnityEngine.Networking;
using Newtonsoft.Json.Linq;

namespace Jaltador
{
    public sealed partial class App : MonoBehaviour
    {
        /// <summary>
        /// Calls done right away with a cached texture; otherwise downloads it from endpoint plus
        /// path, caches it, and calls done with it, or with null when the request fails.
        /// </summary>
        IEnumerator LoadMediaImage(string path, Action<Texture2D> done)
        {
            if (mediaImages.TryGetValue(path, out var cached)) done(cached);
            else using (var request = UnityWebRequestTexture.GetTexture(endpoint + path, true))
            {
                request.timeout = 30;
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success) { done(null); yield break; }
                var texture = DownloadHandlerTexture.GetContent(request);
                // Another load of the same path may have finished while this one waited, so the
                // copy already in the cache is kept and the new duplicate texture is destroyed.
                if (mediaImages.TryGetValue(path, out cached)) { Destroy(texture); done(cached); yield break; }
                // The cache holds at most three textures. The first key that is neither the picture
                // on screen nor the property thumbnail is evicted, so neither loses its texture; if
                // every key matched, nothing would be removed.
                if (mediaImages.Count >= 3)
                {
                    string old = null;
                    foreach (var key in mediaImages.Keys) if (key != mediaPath && key != mediaThumbnailPath) { old = key; break; }
                    if (old != null) { Destroy(mediaImages[old]); mediaImages.Remove(old); }
                }
                mediaImages[path] = texture;
                done(texture);
            }
        }

        /// <summary>
        /// Returns a normalized UV rect for the centered square of a width by height image. For 400
        /// by 200, side is 200, giving x 0.25, y 0, width 0.5 and height 1, which trims a quarter
        /// off each side.
        /// </summary>
        public static Rect SquareCrop(float width, float height)
        {
            float side = Mathf.Min(width, height);
            return new Rect((1 - side / width) / 2f, (1 - side / height) / 2f, side / width, side / height);
        }

        IEnumerator MediaThumbnail(RectTransform frame, string path)
        {
            // Set before loading starts, so cache eviction during the download already spares this
            // path.
            mediaThumbnailPath = path;
            yield return LoadMediaImage(path, image =>
            {
                // The frame may have been destroyed during the download, and image is null when
                // loading failed.
                if (!frame || !image) return;
                var raw = Rect("Place image", frame, 0, 0, 300, 300).gameObject.AddComponent<RawImage>();
                raw.texture = image; raw.raycastTarget = false;
                raw.uvRect = SquareCrop(image.width, image.height);
            });
        }

        void OpenPlaceMedia(int tile, JObject item)
        {
            // Ignores the tap while a previous open is waiting for the server, a viewer is already
            // up, snapshots are being presented, or the app is busy.
            if (openingMedia || mediaRoot || presenting || busy) return;
            openingMedia = true;
            var source = roomId;
            // Solo rooms ask the server to pause game time first, and openingMedia stays set until
            // that request finishes; other rooms show the viewer at once.
            if (B(room, "solo")) StartCoroutine(OpenPausedMedia(source, tile, item));
            else { ShowPlaceMedia(source, tile, item); openingMedia = false; }
        }

        IEnumerator OpenPausedMedia(string source, int tile, JObject item)
        {
            yield return Request("POST", "/api/rooms/" + source + "/action", new JObject { ["action"] = "mediaOpen", ["tile"] = tile }, snapshot =>
            {
                Apply(snapshot);
                // The viewer opens only if the server's reply contains a mediaPause object;
                // otherwise the snapshot is applied and nothing is shown.
                if (snapshot["room"]?["mediaPause"] is JObject) ShowPlaceMedia(source, tile, item);
            }, false);
            openingMedia = false;
        }

        void ShowPlaceMedia(string source, int tile, JObject item)
        {
            // Taking a new generation makes callbacks still pending from an earlier viewer fail
            // their generation check.
            mediaRoom = source; mediaTile = tile; mediaPath = S(item, "url"); int generation = ++mediaGeneration;
            mediaRoot = Panel(stage, 0, 0, stage.sizeDelta.x, layoutHeight, Hex("#06191F")); mediaRoot.name = "Full screen place media";
            mediaRoot.anchorMin = Vector2.zero; mediaRoot.anchorMax = Vector2.one; mediaRoot.offsetMin = mediaRoot.offsetMax = Vector2.zero;
            // The nested canvas overrides sorting to draw at order 60, and needs its own
            // GraphicRaycaster for its buttons to receive clicks.
            var overlay = mediaRoot.gameObject.AddComponent<Canvas>(); overlay.overrideSorting = true; overlay.sortingOrder = 60;
            mediaRoot.gameObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();
            Button(mediaRoot, "بستن", 25, 20, 185, 75, ClosePlaceMedia, false);
            var title = Label(mediaRoot, S(board[tile], "name"), 230, 20, stage.sizeDelta.x - 260, 75, 34, gold, TextAnchor.MiddleCenter);
            title.rectTransform.anchorMax = new Vector2(1,1); title.rectTransform.offsetMin = new Vector2(230,-95); title.rectTransform.offsetMax = new Vector2(-30,-20);
            var area = Panel(mediaRoot, 20, 115, stage.sizeDelta.x - 40, layoutHeight - 225, Color.black);
            // The area stretches with the root, inset 110 at the bottom and 115 at the top, and
            // RectMask2D clips the picture when it is zoomed or panned past the edges.
            area.anchorMin = Vector2.zero; area.anchorMax = Vector2.one; area.offsetMin = new Vector2(20,110); area.offsetMax = new Vector2(-20,-115); area.gameObject.AddComponent<RectMask2D>();
            var picture = Rect("Full screen picture", area, 0, 0, 100, 100); picture.anchorMin = picture.anchorMax = new Vector2(.5f,.5f); picture.pivot = new Vector2(.5f,.5f); picture.anchoredPosition = Vector2.zero;
            var image = picture.gameObject.AddComponent<RawImage>(); image.raycastTarget = false;
            // Pinch zoom is enabled only for images; videos can be fitted but not zoomed.
            var gesture = area.gameObject.AddComponent<MediaImageGesture>(); gesture.Picture = picture; gesture.ZoomEnabled = S(item,"kind") == "image";
            var status = Label(mediaRoot, "در حال دریافت رسانه…", 230, layoutHeight - 95, stage.sizeDelta.x - 260, 70, 26, ink, TextAnchor.MiddleCenter);
            status.rectTransform.anchorMin = new Vector2(0,0); status.rectTransform.anchorMax = new Vector2(1,0); status.rectTransform.pivot = new Vector2(0,0); status.rectTransform.offsetMin = new Vector2(230,20); status.rectTransform.offsetMax = new Vector2(-20,90);
            string pauseNote = B(room,"solo") ? "زمان بازی متوقف است؛ تماشا زمان کم نمی\u200Cکند." : "زمان بازی چندنفره ادامه دارد.";
            if (S(item,"kind") == "image") StartCoroutine(LoadMediaImage(S(item,"url"), texture =>
            {
                // Skipped when the viewer was closed or replaced before the download finished.
                if (generation != mediaGeneration || !mediaRoot) return;
                if (!texture) { SetText(status,"دریافت تصویر ناموفق بود؛ ببند و دوباره امتحان کن."); return; }
                image.texture = texture; gesture.Fit(texture); SetText(status,pauseNote+"\nدو انگشت: بزرگ\u200Cنمایی");
            }));
            else
            {
                // The video plays through a URL relative to endpoint and starts only after Prepare
                // completes, because its size is needed to size the render texture.
                mediaVideo = mediaRoot.gameObject.AddComponent<VideoPlayer>(); mediaVideo.playOnAwake = false; mediaVideo.source = VideoSource.Url; mediaVideo.url = endpoint + S(item,"url");
                mediaVideo.audioOutputMode = VideoAudioOutputMode.Direct;
                mediaVideo.errorReceived += (player,error) => { if(status) SetText(status,"پخش ویدیو ممکن نشد؛ ببند و دوباره امتحان کن."); };
                // The render texture is scaled so its longer side is at most 1920, and each side
                // is at least 16. A 3840 by 2160 video gives a scale of 0.5 and a 1920 by 1080
                // target; 1280 by 720 keeps a scale of 1. Audio volume comes from the saved
                // soundVolume, defaulting to 1.
                mediaVideo.prepareCompleted += player => { if(generation != mediaGeneration || !mediaRoot) return; float vs=Mathf.Min(1,1920f/Mathf.Max(player.width,player.height)); mediaVideoTarget=new RenderTexture(Mathf.Max(16,(int)(player.width*vs)),Mathf.Max(16,(int)(player.height*vs)),0); mediaVideoTarget.Create(); player.renderMode=VideoRenderMode.RenderTexture; player.targetTexture=mediaVideoTarget; image.texture=mediaVideoTarget; gesture.Fit(mediaVideoTarget); if(player.audioTrackCount>0) player.SetDirectAudioVolume(0, PlayerPrefs.GetFloat("soundVolume", 1)); player.Play(); SetText(status,pauseNote); };
                Button(mediaRoot,"پخش / توقف",25,layoutHeight-95,190,70,() => { if(mediaVideo) { if(mediaVideo.isPlaying) mediaVideo.Pause(); else mediaVideo.Play(); } },false);
                // Takes the last child of mediaRoot as the button that was just created and pins
                // it to the bottom-left corner.
                var pause=mediaRoot.GetChild(mediaRoot.childCount-1) as RectTransform; pause.anchorMax=pause.anchorMin=Vector2.zero; pause.anchoredPosition=new Vector2(25,95);
                mediaVideo.Prepare();
            }
            // Gallery arrows appear only when there is more than one item; the previous button's
            // last argument is false on the first item and the next button's is false on the last.
            if (mediaGallery != null && mediaGallery.Count > 1)
            {
                var nav=Rect("Gallery navigation",mediaRoot,0,0,340,65); nav.anchorMin=nav.anchorMax=new Vector2(.5f,1); nav.pivot=new Vector2(.5f,1); nav.anchoredPosition=new Vector2(0,-110);
                Button(nav,"قبلی",0,0,145,65,() => SwitchMedia(-1),false,mediaIndex > 0);
                Button(nav,"بعدی",195,0,145,65,() => SwitchMedia(1),false,mediaIndex < mediaGallery.Count - 1);
            }
            // Only solo rooms keep the pause alive; in multiplayer, game time keeps running.
            if (B(room,"solo")) StartCoroutine(MediaHeartbeat(generation));
        }
        IEnumerator MediaHeartbeat(int generation)
        {
            // Re-sends mediaOpen every 10 real seconds, unaffected by time scale, for as long as
            // this viewer is open; a cycle is skipped while notifications are paused or the app is
            // busy.
            while (mediaRoot && generation == mediaGeneration)
            {
                yield return new WaitForSecondsRealtime(10);
                if (!mediaRoot || generation != mediaGeneration) yield break;
                if (!notificationsPaused && !busy) yield return Request("POST", "/api/rooms/" + mediaRoom + "/action", new JObject { ["action"] = "mediaOpen", ["tile"] = mediaTile }, Apply, false);
            }
        }
        void SwitchMedia(int direction)
        {
            int next = mediaIndex + direction;
            // Out-of-range steps do nothing. mediaGallery survives ClearMediaViewer, so the
            // rebuilt viewer still shows the arrows.
            if (mediaGallery == null || next < 0 || next >= mediaGallery.Count) return;
            ClearMediaViewer(); mediaIndex = next; ShowPlaceMedia(mediaRoom, mediaTile, (JObject)mediaGallery[next]);
        }
        void ClearMediaViewer()
        {
            // Bumping the generation stops the heartbeat and any pending load callbacks of the
            // viewer being removed.
            mediaGeneration++;
            // Clearing mediaPath lets the cache evict the picture that was just on screen.
            mediaPath = "";
            if (mediaVideo) { mediaVideo.Stop(); mediaVideo=null; }
            // Destroy takes effect at the end of the frame, so the root is deactivated first to
            // hide it immediately.
            if (mediaRoot) { mediaRoot.gameObject.SetActive(false); Destroy(mediaRoot.gameObject); mediaRoot=null; }
            // The render texture is released and destroyed here because it was created in code and
            // is not owned by the viewer object.
            if (mediaVideoTarget) { mediaVideoTarget.Release(); Destroy(mediaVideoTarget); mediaVideoTarget=null; }
        }
        void ClosePlaceMedia()
        {
            // The room and its solo flag are read before clearing, since ClearMediaViewer resets
            // the media state.
            string paused = mediaRoom; bool resume = B(room, "solo");
            ClearMediaViewer(); mediaGallery = null;
            if (resume) StartCoroutine(ResumeAfterMedia(paused));
        }
        /// <summary>
        /// Waits until the app is not busy, then sends mediaClose only if the player is still in
        /// the room whose game time was paused.
        /// </summary>
        IEnumerator ResumeAfterMedia(string source)
        {
            while (busy) yield return null;
            if (roomId != source) yield break;
            yield return Request("POST", "/api/rooms/" + source + "/action", new JObject { ["action"] = "mediaClose" }, Apply, false);
        }

        void MaybeOnboarding()
        {
            // Onboarding starts only once state has loaded, outside any room, when the saved
            // onboarding-v1 flag is still 0 and onboarding is not already running.
            if (state == null || room != null || PlayerPrefs.GetInt("onboarding-v1", 0) != 0 || onboardingActive) return;
            StartOnboarding();
        }

        void StartOnboarding()
        {
            onboardingActive = true;
            onboardingIndex = 0;
            OnboardingPage();
        }

        void FinishOnboarding()
        {
            // Both finishing and skipping set the flag, so the pages are not shown again on this
            // device.
            PlayerPrefs.SetInt("onboarding-v1", 1);
            PlayerPrefs.Save();
            onboardingActive = false;
            Render();
        }

        /// <summary>
        /// Redraws the whole page for onboardingIndex. Pages 0 and 1 use the general art, and pages
        /// 2, 3 and 4 show tile art 9, 11 and 10. One dot is drawn per title, and index 4 turns the
        /// next button into the finish button.
        /// </summary>
        void OnboardingPage()
        {
            Clear(); screen = "onboarding";
            Label(page, "کاروان", 70, 70, 940, 120, 82, gold);
            Label(page, onboardingTitles[onboardingIndex], 70, 235, 940, 150, 46, ink);
            if (onboardingIndex == 0 || onboardingIndex == 1) Art(page, 90, 425, 900, 580);
            else TileArt(page, onboardingIndex == 2 ? 9 : onboardingIndex == 3 ? 11 : 10, 260, 450, 560, 480);
            Label(page, onboardingCopy[onboardingIndex], 90, 1050, 900, 330, 38, ink);
            for (int i = 0; i < onboardingTitles.Length; i++) Dot(page, 425 + i * 50, 1455, 24, i == onboardingIndex ? gold : muted);
            Button(page, onboardingIndex == 4 ? "آغاز سفر" : "بعدی", 560, 1540, 430, 110, () =>
            {
                if (onboardingIndex == 4) { FinishOnboarding(); return; }
                onboardingIndex++; OnboardingPage();
            });
            // The previous button's last argument is false on the first page.
            Button(page, "قبلی", 90, 1540, 430, 110, () => { onboardingIndex--; OnboardingPage(); }, false, onboardingIndex > 0);
            Button(page, "رد کردن آموزش", 280, 1730, 520, 80, FinishOnboarding, false);
        }

        /// <summary>
        /// Applies a snapshot directly unless a presentation is running, or the app is already
        /// playing in the room the snapshot belongs to; those snapshots are queued for
        /// PresentSnapshots instead.
        /// </summary>
        void Apply(JObject snapshot)
        {
            if (!presenting && (room == null || S(room, "status") != "playing" || S(room, "id") != S(snapshot["room"] as JObject, "id")))
            {
                ApplyCore(snapshot);
                return;
            }
            var roomSnapshot = snapshot["room"] as JObject;
            // A snapshot with the same room id and rollSequence as the last queued one replaces it
            // rather than being added. If the last queued snapshot has rollSequence 7, a new 7
            // overwrites it and an 8 is appended.
            if (snapshots.Count > 0 && S(snapshots.Last()["room"] as JObject, "id") == S(roomSnapshot, "id") &&
                I(snapshots.Last()["room"] as JObject, "rollSequence") == I(roomSnapshot, "rollSequence"))
                snapshots[snapshots.Count - 1] = snapshot;
            else snapshots.Add(snapshot);
            // The presenter is started only when no presentation is already running.
            if (!presenting) StartCoroutine(PresentSnapshots());
        }

        IEnumerator LossAnimation(RectTransform source, int repeat)
        {
            // Clones the player card onto the stage at the same world position, hidden, as a
            // template for each dropped card.
            var template = Instantiate(source, stage, false);
            template.position = source.position;
            // Dividing the card's world scale by the stage's x scale converts it to a local scale
            // under the stage, assuming the stage is scaled uniformly.
            template.localScale = source.lossyScale / stage.lossyScale.x;
            template.gameObject.SetActive(false);
            try
            {
                for (int i = 0; i < repeat; i++) yield return DropPlayerCard(template);
            }
            finally { if (template) Destroy(template.gameObject); }
        }

        /// <summary>
        /// Animates the loser's transferred tiles as gold deed boxes moving from the loser's player
        /// card to the creditor's card, with a notice banner, over three seconds. It returns early
        /// if there are no tiles or either card cannot be found.
        /// </summary>
        IEnumerator TransferAssets(JToken loser, JArray players)
        {
            var moved = loser["transferredTiles"] as JArray;
            if (moved == null || moved.Count == 0) yield break;
            var fromIndex = players.ToList().FindIndex(p => S(p, "id") == S(loser, "id"));
            var toIndex = players.ToList().FindIndex(p => S(p, "id") == S(loser, "creditorId"));
            if (fromIndex < 0 || toIndex < 0) yield break;
            var target = page.Find("Player card " + toIndex) as RectTransform;
            var source = page.Find("Player card " + fromIndex) as RectTransform;
            if (!target || !source) yield break;
            var boxes = new List<RectTransform>();
            Vector2 start = source.anchoredPosition, end = target.anchoredPosition;
            var banner = Panel(stage, noticeX, noticeY, noticeWidth, noticeHeight, panel); banner.name = "Asset transfer notice";
            var bannerCanvas = banner.gameObject.AddComponent<Canvas>(); bannerCanvas.overrideSorting = true; bannerCanvas.sortingOrder = 26;
            banner.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
            Label(banner, "دارایی\u200Cهای " + S(loser, "name") + " به " + S(players[toIndex], "name") + " منتقل شد: " + Persian.Digits(moved.Count) + " ملک", 15, 5, noticeWidth - 30, noticeHeight - 10, 30, gold);
            for (int i = 0; i < moved.Count; i++)
            {
                var box = Panel(stage, start.x, -start.y, 180, 72, gold);
                box.name = "Transferred deed"; var boxCanvas = box.gameObject.AddComponent<Canvas>(); boxCanvas.overrideSorting = true; boxCanvas.sortingOrder = 27;
                box.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
                Label(box, S(board[(int)moved[i]], "name"), 5, 3, 170, 66, 23, bg);
                boxes.Add(box);
            }
            float time = 0;
            while (time < 3)
            {
                // While notifications are paused, time does not advance, so the animation freezes
                // in place.
                if (notificationsPaused) { yield return null; continue; }
                for (int i = 0; i < boxes.Count; i++)
                {
                    // Each box starts 0.025 seconds after the previous one, travels for 1.5
                    // seconds with smoothstep easing, and rises in an arc up to 40 units high. Box
                    // 2 at time 0.8 has t = (0.8 - 0.05) / 1.5 = 0.5, so it is halfway along at
                    // the top of its arc.
                    float t = Mathf.Clamp01((time - i * 0.025f) / 1.5f); float s = t * t * (3 - 2 * t);
                    boxes[i].anchoredPosition = Vector2.Lerp(start, end, s) + new Vector2(0, Mathf.Sin(t * Mathf.PI) * 40);
                    boxes[i].localScale = Vector3.one * Mathf.Lerp(1, .5f, s);
                    // The alpha fades in over the first 0.2 seconds and fades out between 2 and
                    // 2.7 seconds.
                    boxes[i].GetComponent<CanvasGroup>().alpha = Mathf.Clamp01(time * 5) * (1 - Mathf.Clamp01((time - 2) / .7f));
                }
                // The time step is capped at 0.05 seconds, so a long frame cannot skip most of the
                // animation.
                time += Mathf.Min(Time.unscaledDeltaTime, .05f);
                yield return null;
            }
            foreach (var box in boxes) if (box) Destroy(box.gameObject);
            if (banner) Destroy(banner.gameObject);
        }

        /// <summary>
        /// Returns the SHA-256 of a fixed prefix plus the device identifier as 64 lowercase hex
        /// characters. It throws when the platform gives no usable identifier.
        /// </summary>
        string DeviceKey()
        {
            string id = SystemInfo.deviceUniqueIdentifier;
            if (string.IsNullOrWhiteSpace(id) || id == SystemInfo.unsupportedIdentifier)
                throw new InvalidOperationException("شناسه دستگاه در دسترس نیست.");
            using var sha = System.Security.Cryptography.SHA256.Create();
            var material = "com.jaltador.citygame/device/v1/" + id;
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(material))).Replace("-", "").ToLowerInvariant();
        }

        void RememberLogin(JObject s)
        {
            // The session token is saved under the session key, so it can be read back on a later
            // start.
            token = S(s, "token");
            PlayerPrefs.SetString("session", token);
            PlayerPrefs.Save();
        }

        void DeviceLogin() => StartCoroutine(Boot(true, false));

        /// <summary>
        /// Converts the instant to a fixed +3:30 offset and formats it in the Persian calendar as
        /// year/month/day, two spaces, then hour:minute, with Persian digits.
        /// </summary>
        public static string Jalali(DateTimeOffset instant)
        {
            var local = instant.ToOffset(TimeSpan.FromHours(3.5)).DateTime;
            var calendar = new System.Globalization.PersianCalendar();
            return Persian.Digits(string.Format("{0:0000}/{1:00}/{2:00}  {3:00}:{4:00}", calendar.GetYear(local), calendar.GetMonth(local), calendar.GetDayOfMonth(local), local.Hour, local.Minute));
        }

        void SmallIcon(Transform parent, int id, float x, float y, float w, float h, Color? tint = null)
        {
            var icon = Rect("Icon " + id, parent, x, y, w, h).gameObject.AddComponent<RawImage>();
            icon.texture = RuntimeArt.Icon(id); icon.color = tint ?? Color.white; icon.raycastTarget = false;
        }

        /// <summary>
        /// Crops the avatar from a 6-column by 8-row sheet inside a rounded mask, and falls back to
        /// ProfileArt when the sheet is missing. The avatar receives clicks only when click is
        /// given.
        /// </summary>
        void AvatarView(Transform parent, int avatar, float x, float y, float size, Action click = null)
        {
            var holder = Rect("Avatar " + avatar, parent, x, y, size, size);
            var sheet = Resources.Load<Texture2D>("Art/Avatars48");
            Graphic visual;
            if (sheet)
            {
                var mask = holder.gameObject.AddComponent<Image>();
                mask.sprite = rounded; mask.type = Image.Type.Sliced;
                holder.gameObject.AddComponent<Mask>().showMaskGraphic = false;
                var raw = Rect("Portrait", holder, 0, 0, size, size).gameObject.AddComponent<RawImage>();
                raw.texture = sheet;
                avatar = Mathf.Clamp(avatar, 0, 47);
                // Columns count from the left and rows from the top. Avatar 13 is column 1 and row
                // 2, giving x = 1/6 and y = 1 - 3/8 = 0.625.
                raw.uvRect = new Rect(avatar % 6 / 6f, 1 - (avatar / 6 + 1) / 8f, 1f / 6, 1f / 8);
                raw.raycastTarget = false; visual = mask;
            }
            else { var art = holder.gameObject.AddComponent<ProfileArt>(); art.Avatar = avatar; visual = art; }
            visual.raycastTarget = click != null;
            if (click != null)
            {
                var button = holder.gameObject.AddComponent<Button>();
                button.targetGraphic = visual; button.onClick.AddListener(() => click());
            }
        }
    }
}
