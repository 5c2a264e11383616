/*
 * Builds the home screen, the paged wallet ledger, the post-game results and the in-game asset and
 * trade dialogs of the App MonoBehaviour. Everything is drawn as RectTransforms through shared
 * helpers (Panel, Label, Button, Modal) onto page, stage or overlay. Data comes from JSON tokens
 * (state, room, board, wallet) read through I, S and B. Paging and toggling re-call the same
 * drawing method with a new index, and that method redraws through Modal or Clear. A trade runs
 * Assets → AssetsPage → TradeDialog → TradeEditor → Act("trade") and shares the give, take,
 * tradeTarget, tradeCash and assetPage fields across those steps; an incoming offer runs
 * TradeResponse → ConfirmTrade → Act.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Jaltador
{
    public sealed partial class App : MonoBehaviour
    {
        /// <summary>
        /// Repositions page children by recognizing each one from its current top offset and
        /// passing fixed geometry to Place. The match uses exact float equality, so a child whose y
        /// differs even slightly is left where it is.
        /// </summary>
        void ReflowHome()
        {
            page.localScale = Vector3.one;
            // Centres a 1920-wide layout on wider stages and pins it to 0 on narrower ones; for
            // example, a 2400-wide stage gives an offset of (2400 − 1920) / 2 = 240.
            page.anchoredPosition = new Vector2(Mathf.Max(0, (stage.sizeDelta.x - 1920f) / 2), 0);
            float width = 1240f, cx = 620f, bottomY = layoutHeight - 400f;
            foreach (RectTransform child in page)
            {
                float x = child.anchoredPosition.x;
                // anchoredPosition.y is negative going down, so it is negated to compare against
                // positive top offsets.
                float y = -child.anchoredPosition.y;
                if (y == 45) Place(child, 600, 35, 720, 150);
                else if (y == 65) Place(child, 1770, 55, 100, 95);
                else if (y == 205) Place(child, 1100, 200, 730, 65);
                else if (y == 200) Place(child, 65, 200, 350, 80);
                else if (y == 315) Place(child, width, 330, cx, 240);
                else if (y == 550) Place(child, 55, 330, 1130, bottomY);
                else if (y == 1410) Place(child, 55, layoutHeight - 65, 1130, 55);
                else if (y == 1490) Place(child, width, layoutHeight * .53f + (x > 530 ? 130 : 0), cx, 105);
                else if (y == 1615) Place(child, width, layoutHeight * .53f + 260, cx, 110);
                else if (y == 1760) Place(child, width, Mathf.Min(layoutHeight - 100, layoutHeight * .53f + 405), cx, 80);
            }
        }
        /// <summary>
        /// Any value other than "quick" or "survival", including null, falls back to the classic
        /// label.
        /// </summary>
        string ModeName(string value) => value == "quick" ? "سریع" : value == "survival" ? "آخرین بازمانده" : "کلاسیک";

        void Home()
        {
            Clear(); screen = "home";
            page.localScale = Vector3.one; page.anchoredPosition = Vector2.zero; page.sizeDelta = stage.sizeDelta;
            float width = stage.sizeDelta.x;
            var iran = Resources.Load<Texture2D>("Art/IranHeader");
            // Keeps the header texture's aspect ratio at full stage width; a 2000×1000 texture on
            // a 1080-wide stage gives 540.
            float headerHeight = width * iran.height / iran.width;
            // The panorama starts below the 148-high top bar, which is drawn over it afterwards.
            var header = Rect("Iran panorama", page, 0, 148, width, headerHeight).gameObject.AddComponent<RawImage>();
            header.texture = iran;
            header.raycastTarget = false;
            Panel(page, 0, 0, width, 148, new Color(.02f, .1f, .13f, .84f));
            Button(page, "⚙", width - 135, 25, 105, 95, Settings, false, true);
            Button(page, Persian.Digits(I(state["profile"], "score")), width - 310, 25, 155, 95, Leaderboard, false, true);
            var title = Label(page, "شهرزاد", width / 2 - 115, 12, 245, 120, 76, gold, TextAnchor.MiddleCenter);
            var titleFont = Resources.Load<Font>("Fonts/Lalezar");
            if (titleFont) title.font = titleFont;
            Button(page, "؟", 30, 25, 85, 95, Help, false, true);
            var wallet = Panel(page, 130, 25, 270, 95, gold);
            // The wallet panel becomes clickable through an added Button component that opens the
            // wallet request.
            wallet.gameObject.AddComponent<Button>().onClick.AddListener(Wallet);
            SmallIcon(wallet, 12, 15, 15, 65, 65);
            Label(wallet, Persian.Digits(I(state["profile"], "gold")), 85, 10, 180, 75, 36, bg, TextAnchor.MiddleCenter);

            float y = headerHeight + 160;
            Label(page, "درود، " + S(state["profile"], "name"), width * .53f, y, width * .47f - 45f, 75, 34, ink, TextAnchor.MiddleRight);
            // Distinct keeps repeated province entries from inflating the count; missing arrays
            // fall back to 0 won and 33 total.
            int won = (state["profile"]["wonProvinces"] as JArray)?.Distinct().Count() ?? 0, total = (state["cities"] as JArray)?.Count ?? 33;
            // The U+2066 and U+2069 isolate marks keep "won/total" in left-to-right order inside
            // the right-to-left sentence.
            Label(page, "\u2066" + Persian.Digits(won) + "/" + Persian.Digits(total) + "\u2069 ناحیه تسخیر شده", 45, y, width * .5f - 45f, 75, 31, gold, TextAnchor.MiddleLeft);
            // The wide layout puts the map at 62% width beside the buttons. The narrow layout uses
            // the full width minus margins and reserves 330 below it for buttons. The height is
            // never less than 180.
            float mapY = headerHeight + 250, mapWidth = wide ? width * .62f : width - 60, mapHeight = Mathf.Max(180, wide ? layoutHeight - mapY - 75 : layoutHeight - mapY - 330);
            var map = Panel(page, 30, mapY, mapWidth, mapHeight, Hex("#102E3B"));
            map.gameObject.AddComponent<RectMask2D>();
            // The map receives the unlocked and won province arrays and reports each selection
            // back through ProvinceSelected.
            Rect("Iran province map", map, 0, 0, mapWidth, mapHeight).gameObject.AddComponent<IranMap>().Initialize(
                font, state["profile"]["unlockedProvinces"] as JArray, state["profile"]["wonProvinces"] as JArray,
                (selectedIndex, ready) => ProvinceSelected(selectedIndex, ready));
            // In the wide layout the buttons sit right of the map starting at its top; otherwise
            // they sit 20 below the map.
            float buttonX = wide ? mapWidth + 65 : 45, buttonY = wide ? mapY : mapY + mapHeight + 20;
            float buttonWidth = wide ? width - buttonX - 35 : width - 90;
            if (wide)
            {
                // Splits the space left under buttonY into four slots capped at 90. With
                // layoutHeight 1000 and buttonY 400, (600 − 55) / 4 = 136.25 is clamped to 90.
                float h = Mathf.Min(90, ((layoutHeight - buttonY) - 55) / 4);
                Button(page, "ساخت بازی خصوصی", buttonX, buttonY, buttonWidth, h, CreateDialog, false, true);
                Button(page, "پیوستن به بازی خصوصی", buttonX, buttonY + h + 12, buttonWidth, h, JoinDialog, false, true);
                Button(page, "بازی عمومی ۱۰ سکه", buttonX, buttonY + 2 * (h + 12), buttonWidth, h, () => ModeDialog(true), true, true);
            }
            else
            {
                // In the narrow layout the two private-game buttons each take 48% of the width
                // with a 4% gap, and the public game button spans the full width 120 below.
                Button(page, "ساخت بازی خصوصی", buttonX, buttonY, buttonWidth * .48f, 95, CreateDialog, false, true);
                Button(page, "پیوستن به بازی خصوصی", buttonX + buttonWidth * .52f, buttonY, buttonWidth * .48f, 95, JoinDialog, false, true);
                Button(page, "بازی عمومی ۱۰ سکه", buttonX, buttonY + 120, buttonWidth, 100, () => ModeDialog(true), true, true);
            }
        }

        /// <summary>
        /// Shows a floating "+amount coins" chip on the stage that rises and then fades out over
        /// about 4.25 seconds. It destroys itself at the end.
        /// </summary>
        IEnumerator RewardAnimation(int amount)
        {
            // The first yield delays creating the chip until the next frame.
            yield return null;
            float x = (stage.sizeDelta.x - 540) / 2;
            var chip = Panel(stage, x, 260, 540, 150, gold);
            chip.name = "Readable reward";
            // A nested Canvas with overrideSorting and sortingOrder 50 draws the chip above stage
            // content that has a lower sorting order.
            chip.gameObject.AddComponent<Canvas>().overrideSorting = true;
            chip.GetComponent<Canvas>().sortingOrder = 50;
            NastaliqOverlay.Remove(Label(chip, "+" + Persian.Digits(amount) + " سکه", 20, 10, 500, 130, 52, bg, TextAnchor.MiddleCenter));
            // With blocksRaycasts off, taps pass through the chip while it is visible.
            var group = chip.gameObject.AddComponent<CanvasGroup>(); group.blocksRaycasts = false;
            // Unscaled delta time keeps the animation running even when Time.timeScale is 0.
            for (float elapsed = 0; elapsed < 4.25f; elapsed += Time.unscaledDeltaTime)
            {
                // A Unity object destroyed elsewhere tests false, so the coroutine stops instead
                // of touching it.
                if (!chip) yield break;
                // The chip rises 20 units per second from its starting y of −260.
                chip.anchoredPosition = new Vector2(x, -260 + elapsed * 20);
                // Alpha stays at 1 for 3.25 s and then falls quadratically; at 3.75 s it is 1 −
                // 0.5² = 0.75, and at 4.25 s it reaches 0.
                group.alpha = 1 - Mathf.Pow(Mathf.Clamp01(elapsed - 3.25f), 2);
                yield return null;
            }
            UnityEngine.Object.Destroy(chip.gameObject);
        }
        /// <summary>
        /// Fetches the wallet and opens page 0 of the ledger with the response.
        /// </summary>
        void Wallet() => StartCoroutine(Request("GET", "/api/wallet", null, wallet => WalletPage(wallet, 0), true));
        /// <summary>
        /// Draws one page of eight ledger rows. The prev/next buttons re-call it with the same
        /// wallet object, so paging makes no new request.
        /// </summary>
        void WalletPage(JObject wallet, int index)
        {
            Modal("کیف پول • " + Persian.Digits(I(wallet["profile"], "gold")) + " سکه", true);
            // Entries with amount 0 are dropped before paging, so they never take up a row.
            var ledger = ((JArray)wallet["ledger"]).Where(x => I(x, "amount") != 0).ToArray();
            Label(overlay, "تاریخ و ساعت تهران", 55, 200, 370, 70, 27, gold, TextAnchor.MiddleCenter);
            Label(overlay, "شرح", 435, 200, 340, 70, 27, gold, TextAnchor.MiddleCenter);
            Label(overlay, "سکه", 775, 200, 160, 70, 27, gold, TextAnchor.MiddleCenter);
            // Stops at eight rows or at the end of the ledger; with 19 entries, page 2 shows only
            // entries 16–18.
            for (int row = 0; row < 8 && index * 8 + row < ledger.Length; row++)
            {
                var e = ledger[index * 8 + row];
                int amount = I(e, "amount"); string reason = S(e, "reason");
                // Maps each reason code to a label by exact match or prefix. Any unrecognized code
                // gets the generic balance-change label.
                reason = reason.StartsWith("entry") ? "ورودی بازی" : reason.StartsWith("prize") ? "جایزه بازی" : reason.StartsWith("refund") ? "بازپرداخت" : reason == "daily" ? "هدیه روزانه" : reason == "welcome" ? "هدیه ورود" : reason == "rename" ? "تغییر نام" : reason.StartsWith("avatar-row:") ? "خرید چهره\u200Cها" : reason.StartsWith("province-reward:") ? "پاداش منطقه جدید" : reason.StartsWith("private-create:") ? "ساخت اتاق" : reason.StartsWith("province:") ? "باز کردن منطقه" : "تغییر موجودی";
                float y = 285 + row * 108;
                // Alternates the row colour between even and odd rows.
                var r = Panel(overlay, 45, y, 910, 96, row % 2 == 0 ? panel : Hex("#204B55"));
                // A failed parse leaves the date blank, so the row still renders.
                DateTimeOffset stamp; bool dated = DateTimeOffset.TryParse(S(e, "at"), out stamp);
                Label(r, dated ? Jalali(stamp) : "", 10, 5, 370, 85, 24, muted, TextAnchor.MiddleCenter);
                Label(r, reason, 390, 5, 340, 85, 27, ink, TextAnchor.MiddleCenter);
                // Positive amounts get an explicit "+" and green; negative amounts keep their own
                // minus sign and show red.
                Label(r, (amount > 0 ? "+" : "") + Persian.Digits(amount), 730, 5, 160, 85, 30, amount > 0 ? Hex("#43E2A0") : Hex("#FF7F8C"), TextAnchor.MiddleCenter);
            }
            Button(overlay, "قبلی", 60, 1190, 390, 80, () => WalletPage(wallet, index - 1), false, index > 0);
            // Next is enabled only when entries remain past this page; with 16 entries and index
            // 1, 2 × 8 = 16 is not below 16, so it is disabled.
            Button(overlay, "بعدی", 500, 1190, 390, 80, () => WalletPage(wallet, index + 1), false, (index + 1) * 8 < ledger.Length);
        }
        /// <summary>
        /// Shows cell index of a 4-column by 3-row atlas. If the atlas cannot be loaded, it falls
        /// back to a 100×100 die face centred in the area.
        /// </summary>
        void TileArt(Transform parent, int index, float x, float y, float w, float h)
        {
            var atlas = Resources.Load<Texture2D>("Art/TileAtlas");
            if (!atlas) { Dice(parent, x + w / 2 - 50, y + h / 2 - 50, 6); return; }
            var image = Rect("Tile illustration", parent, x, y, w, h).gameObject.AddComponent<RawImage>();
            image.texture = atlas;
            // UV space starts at the bottom, so rows are counted from the top; index 5 is column
            // 1, row 1, giving uvRect x 0.25 and y 1 − 2/3 = 1/3.
            image.uvRect = new Rect((index % 4) / 4f, 1 - (index / 4 + 1) / 3f, .25f, 1f / 3f);
            image.raycastTarget = false;
        }
        /// <summary>
        /// Board indices 2, 17 and 33 count as chance tiles; other card tiles get atlas cell 5
        /// instead of 0.
        /// </summary>
        internal static bool IsChance(int index) => index == 2 || index == 17 || index == 33;
        /// <summary>
        /// Chooses the atlas cell from the tile's kind. A utility at index 12 gets cell 3 and other
        /// utilities cell 2. Unrecognized kinds fall to cell 9.
        /// </summary>
        int ArtIndex(JToken tile)
        {
            string kind = S(tile, "kind");
            return kind == "card" ? (IsChance(I(tile, "index")) ? 0 : 5) :
                kind == "station" ? 1 :
                kind == "utility" ? (I(tile, "index") == 12 ? 3 : 2) :
                kind == "tax" ? 4 : kind == "jail" ? 6 : kind == "park" ? 7 : kind == "gojail" ? 8 : kind == "start" ? 10 : 9;
        }
        /// <summary>
        /// Assembles a Unity Slider from plain panels: a transparent 90-high root, a dark track, a
        /// gold fill and an ink handle. The track, fill and handle are inset 27 on each side.
        /// wholeNumbers snaps every value to an integer.
        /// </summary>
        Slider SliderAt(Transform parent, float x, float y, float width, float min, float max, float value, Action<float> changed)
        {
            var root = Panel(parent, x, y, width, 90, new Color(0, 0, 0, 0));
            var slider = root.gameObject.AddComponent<Slider>();
            slider.minValue = min; slider.maxValue = max; slider.wholeNumbers = true;
            Panel(root, 27, 37, width - 54, 16, Hex("#09272F"));
            var area = Rect("Slider fill area", root, 27, 37, width - 54, 16);
            // The fill's size and position are zeroed so that the Slider alone sizes it through
            // its anchors.
            var fill = Panel(area, 0, 0, width - 54, 16, gold); fill.pivot = new Vector2(.5f, .5f); fill.sizeDelta = Vector2.zero; fill.anchoredPosition = Vector2.zero;
            slider.fillRect = fill;
            var handleArea = Rect("Slider handle area", root, 27, 18, width - 54, 54);
            // The handle is anchored to vertical centre; the Slider moves its horizontal anchors
            // as the value changes.
            var handle = Panel(handleArea, 0, 0, 54, 0, ink); handle.anchorMin = handle.anchorMax = new Vector2(0, .5f); handle.pivot = new Vector2(.5f, .5f); handle.anchoredPosition = Vector2.zero;
            // The initial value is assigned before the listener is attached, so it does not fire
            // changed.
            slider.handleRect = handle; slider.targetGraphic = handle.GetComponent<Image>(); slider.direction = Slider.Direction.LeftToRight; slider.value = value;
            slider.onValueChanged.AddListener(v => changed(v));
            return slider;
        }
        void SoundSlider(Transform parent, float x, float y, float width)
        {
            // The stored volume ranges from 0 to 1 and is shown as 0–100; with nothing stored, the
            // default of 1 shows as 100.
            SliderAt(parent, x, y, width, 0, 100, PlayerPrefs.GetFloat("soundVolume", 1) * 100, v =>
            {
                PlayerPrefs.SetFloat("soundVolume", v / 100);
                // Dragging to 0 also sets the muted flag, and any positive value clears it. Save
                // runs on every change.
                PlayerPrefs.SetInt("soundMuted", v <= 0 ? 1 : 0);
                PlayerPrefs.Save();
            });
        }
        void Results()
        {
            Clear();
            // A cancelled room shows the cancellation text in place of the mode name.
            Header("نتیجه بازی", S(room, "status") == "cancelled" ? "بازی لغو شد" : ModeName(S(room, "mode")));
            var results = room["results"] as JArray;
            if (results != null)
                for (int i = 0; i < results.Count; i++)
                {
                    var r = results[i];
                    // Each result gets a 250-high card placed 280 apart from y 300; winners get a
                    // green card and gold name text.
                    var p = Panel(page, 55, 300 + i * 280, 970, 250, B(r, "winner") ? Hex("#3C604A") : panel);
                    // The avatar comes from the room player whose id matches the result id.
                    AvatarView(p, I(((JArray)room["players"]).FirstOrDefault(x => S(x, "id") == S(r, "id")), "avatar"), 820, 15, 95, null);
                    Label(p, S(r, "name") + (B(r, "winner") ? " • برنده" : ""), 20, 15, 790, 70, 40, B(r, "winner") ? gold : ink, TextAnchor.MiddleCenter);
                    Label(p, S(r, "reason"), 25, 90, 920, 80, 30, ink, TextAnchor.MiddleCenter);
                    Label(p, "دارایی: " + Persian.Digits(I(r, "worth")) + " • نوبت: " + Persian.Digits(I(r, "turns")), 25, 178, 920, 50, 25, muted, TextAnchor.MiddleCenter);
                }
            Label(page, "موجودی: " + Persian.Digits(I(state["profile"], "gold")) + " سکه", 60, 1520, 960, 100, 38, gold, TextAnchor.MiddleCenter);
            Button(page, "بازگشت به خانه", 60, 1730, 960, 110, RefreshHome, true, true);
        }

        /// <summary>
        /// Resets both trade selections and the page before the first draw. AssetsPage itself keeps
        /// them, so toggles survive redraws.
        /// </summary>
        void Assets()
        {
            give.Clear(); take.Clear();
            assetPage = 0;
            AssetsPage();
        }
        void AssetsPage()
        {
            Modal("دارایی\u200Cهای شما", true);
            // Owned tiles are those whose deed owner equals UserId; deeds are keyed by the tile
            // index as a string.
            var mine = board.Where(t => S(room["deeds"]?[I(t, "index").ToString()], "owner") == UserId()).ToArray();
            for (int row = 0; row < 10 && assetPage * 10 + row < mine.Length; row++)
            {
                var tile = mine[assetPage * 10 + row];
                int index = I(tile, "index"); float y = 210 + row * 82;
                // Add returns false when the index is already chosen, so the tap removes it
                // instead. The page is then redrawn to update the check marks.
                Button(overlay, (give.Contains(index) ? "✓ " : "") + S(tile, "name") + (B(room["deeds"]?[index.ToString()], "mortgaged") ? " • در رهن" : "") + " • " + Persian.Digits(I(tile, "price")), 60, y, 650, 70, () => { if (!give.Add(index)) give.Remove(index); AssetsPage(); }, give.Contains(index), true);
                Panel(overlay, 63, y + 10, 10, 50, Hex(S(tile, "color")));
                // Details is enabled only while at most one tile is chosen for giving.
                Button(overlay, "جزئیات", 730, y, 210, 70, () => Property(index), false, give.Count <= 1);
            }
            if (mine.Length == 0) Label(overlay, "هنوز ملکی ندارید.", 65, 450, 870, 150, 38, muted, TextAnchor.MiddleCenter);
            Button(overlay, "قبلی", 60, 1060, 400, 70, () => { assetPage--; AssetsPage(); }, false, assetPage > 0);
            Button(overlay, "بعدی", 490, 1060, 450, 70, () => { assetPage++; AssetsPage(); }, false, (assetPage + 1) * 10 < mine.Length);
            // A trade offer can be opened only during the user's own turn.
            Button(overlay, "پیشنهاد معامله", 60, 1160, 880, 95, TradeDialog, true, IsMyTurn());
        }
        bool IsMyTurn()
        {
            // True only when the room exists, its status is "playing", and the player at the
            // room's turn index has the user's id.
            return room != null && S(room, "status") == "playing" && S(room["players"]?[I(room, "turn")], "id") == UserId();
        }

        void TradeDialog()
        {
            if (!IsMyTurn()) { Toast("معامله فقط در نوبت شما ممکن است."); return; }
            // If nothing has been chosen yet, the currently selected tile is pre-added when the
            // user owns it; a selected value below 0 skips this.
            if (give.Count == 0 && selected >= 0 && S(room["deeds"]?[selected.ToString()], "owner") == UserId()) give.Add(selected);
            Modal("انتخاب طرف معامله", true);
            float y = 250;
            // Lists each other player who is not out as a possible trade partner.
            foreach (var p in ((JArray)room["players"]).Where(p => S(p, "id") != UserId() && !B(p, "out")))
            {
                // Picking a partner clears the requested tiles and the cash but keeps the tiles
                // already chosen for giving.
                string id = S(p, "id"); Button(overlay, S(p, "name"), 70, y, 800, 100, () => { tradeTarget = id; take.Clear(); tradeCash = 0; TradeEditor(0); }, false, true);
                // Takes the overlay's last child as the button just created. Its tint is a half
                // blend between bg and the colour for that player's seat, cycling through four
                // colours.
                var b = overlay.GetChild(overlay.childCount - 1).GetComponent<Image>(); int ix = ((JArray)room["players"]).ToList().FindIndex(x => S(x, "id") == id);
                if (b) b.color = Color.Lerp(bg, Hex(colors[ix % 4]), .5f);
                y += 140;
            }
        }
        void TradeEditor(int pageIndex)
        {
            Modal("معامله با " + S(((JArray)room["players"]).First(p => S(p, "id") == tradeTarget), "name"), true);
            Label(overlay, "املاک شما: " + string.Join("، ", give.Select(i => S(board[i], "name"))), 60, 190, 880, 130, 27, gold, TextAnchor.MiddleCenter);
            var other = ((JArray)room["players"]).First(p => S(p, "id") == tradeTarget);
            var targetTiles = board.Where(t => S(room["deeds"]?[I(t, "index").ToString()], "owner") == tradeTarget).ToArray();
            // Lists the partner's tiles six per page, each toggling membership in take.
            for (int row = 0; row < 6 && pageIndex * 6 + row < targetTiles.Length; row++)
            {
                var tile = targetTiles[pageIndex * 6 + row]; int index = I(tile, "index");
                Button(overlay, (take.Contains(index) ? "✓ " : "") + S(tile, "name"), 60, 340 + row * 82, 880, 70, () => { if (!take.Add(index)) take.Remove(index); TradeEditor(pageIndex); }, take.Contains(index), true);
            }
            Button(overlay, "قبلی", 60, 850, 410, 70, () => TradeEditor(pageIndex - 1), false, pageIndex > 0);
            Button(overlay, "بعدی", 500, 850, 440, 70, () => TradeEditor(pageIndex + 1), false, (pageIndex + 1) * 6 < targetTiles.Length);
            var amount = Label(overlay, "", 60, 940, 880, 70, 30, gold, TextAnchor.MiddleCenter);
            // A positive tradeCash means the user pays; a negative one means the user receives
            // that amount.
            Action<float> updateAmount = v => { tradeCash = (int)v; SetText(amount, tradeCash >= 0 ? "پرداخت شما: " + Persian.Digits(tradeCash) : "دریافت شما: " + Persian.Digits(-tradeCash)); };
            // The slider runs from minus the partner's cash up to the user's own cash; with 300
            // and 500 the range is −300 to 500.
            SliderAt(overlay, 80, 1040, 840, -I(other, "cash"), I(((JArray)room["players"]).First(p => S(p, "id") == UserId()), "cash"), tradeCash, updateAmount);
            // Called once by hand because the slider's initial value does not raise the change
            // event.
            updateAmount(tradeCash);
            // Splits the signed cash so only one side is nonzero; tradeCash −120 sends amount 0
            // and takeCash 120. The modal closes before the action is sent.
            Button(overlay, "ارسال پیشنهاد • مهلت پاسخ ۱۰ ثانیه", 60, 1150, 880, 100, () => { CloseModal(); var fields = new JObject(); fields.Add("target", tradeTarget); fields.Add("giveTiles", new JArray(give)); fields.Add("takeTiles", new JArray(take)); fields.Add("amount", Math.Max(0, tradeCash)); fields.Add("takeCash", Math.Max(0, -tradeCash)); Act("trade", fields); }, true, true);
        }
        string TradeSummary(JObject t)
        {
            // Tile names are looked up by using each tile index as a position in board.
            return "واگذاری: " + string.Join("، ", ((JArray)t["giveTiles"]).Select(x => S(board[(int)x], "name"))) + "\nدریافت: " + string.Join("، ", ((JArray)t["takeTiles"]).Select(x => S(board[(int)x], "name"))) + "\nاعتبار پرداختی پیشنهاددهنده: " + Persian.Digits(I(t, "giveCash")) + "\nاعتبار پرداختی گیرنده: " + Persian.Digits(I(t, "takeCash"));
        }
        void TradeResponse(JObject t)
        {
            Modal("پیشنهاد معامله از " + S(((JArray)room["players"]).First(p => S(p, "id") == S(t, "from")), "name"), true);
            // Marks the open modal as the trade modal and keeps an empty timer label in modalTimer
            // for other members to update.
            liveModal = "trade";
            Label(overlay, TradeSummary(t), 65, 230, 870, 590, 31, ink, TextAnchor.MiddleCenter);
            modalTimer = Label(overlay, "", 65, 830, 870, 70, 32, gold, TextAnchor.MiddleCenter);
            Button(overlay, "پذیرش", 70, 980, 390, 100, () => ConfirmTrade(true), true, true);
            Button(overlay, "رد پیشنهاد", 500, 980, 390, 100, () => ConfirmTrade(false), false, true);
        }
        /// <summary>
        /// Second confirmation step. It re-reads the current room trade, so the summary is omitted
        /// when no trade object is present.
        /// </summary>
        void ConfirmTrade(bool accept)
        {
            Modal(accept ? "معامله را تأیید می\u200Cکنید؟" : "پیشنهاد رد شود؟", true);
            liveModal = "trade";
            var t = room["trade"] as JObject;
            if (t != null) Label(overlay, TradeSummary(t), 65, 240, 870, 650, 30, ink, TextAnchor.MiddleCenter);
            modalTimer = Label(overlay, "", 65, 890, 870, 70, 30, gold, TextAnchor.MiddleCenter);
            // Sends acceptTrade or rejectTrade with no extra fields after closing the modal.
            Button(overlay, "تأیید", 70, 1050, 800, 110, () => { CloseModal(); Act(accept ? "acceptTrade" : "rejectTrade", null); }, true, true);
        }

        /// <summary>
        /// Opens the first page of the events list.
        /// </summary>
        void Events() { EventPage(0); }
    }
}
