/*
 * Builds and drives an on-screen vote card from a `VotePopupModel`. `Create` makes one persistent
 * object, and its `Awake` builds a screen-space overlay canvas once. Network callbacks (`OnState`,
 * `OnResult`, `OnClose`) feed the model. Each frame, `Update` ticks the model, fades the
 * `CanvasGroup`, redraws text only when the model's version changes, and reads keyboard and
 * gamepad input that `Cast` turns into an optimistic local vote plus a `ReviveNet` send. Holding
 * the mouse key frees the cursor and freezes look input, and `ReleaseMouse` puts the saved cursor
 * and look state back. The first exception in `Update` sets `uiFailed`, which stops every later
 * frame.
 */
using System;
using Object = UnityEngine.Object;
using GameNetcodeStuff;
using HarmonyLib;
using QuotaRevive.Logic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace QuotaRevive
{
    /// <summary>
    /// The vote popup: a small on-screen card that stays up for the whole vote. It copies the HUD
    /// chat's font, shows the cursor while the mouse key is held, and takes keyboard and gamepad votes.
    /// </summary>
    internal sealed class VotePopupUI : MonoBehaviour
    {
        /// <summary>
        /// Set in `Awake` and cleared in `OnDestroy` only if it still points at this object; the
        /// static `CapturesVoteKeys` reads the popup through it.
        /// </summary>
        internal static VotePopupUI Instance;

        private static readonly Color PanelColor = new Color(0.04f, 0.05f, 0.04f, 0.78f);
        private static readonly Color Orange = new Color(1f, 0.46f, 0.08f, 1f);
        private static readonly Color Green = new Color(0.36f, 1f, 0.44f, 1f);
        private static readonly Color TextColor = new Color(0.92f, 0.95f, 0.9f, 1f);
        /// <summary>
        /// Idle and picked button fills; `Redraw` switches to the picked colour when `model.MyVote`
        /// is 1 for yes or 2 for no.
        /// </summary>
        private static readonly Color YesIdle = new Color(0.08f, 0.30f, 0.12f, 0.92f);
        private static readonly Color YesPicked = new Color(0.16f, 0.62f, 0.26f, 1f);
        private static readonly Color NoIdle = new Color(0.34f, 0.15f, 0.04f, 0.92f);
        private static readonly Color NoPicked = new Color(0.8f, 0.36f, 0.08f, 1f);

        private readonly VotePopupModel model = new VotePopupModel();

        /// <summary>
        /// `built` keeps `Build` from running twice, `fontApplied` stops `TryApplyHudFont` retrying
        /// after either success or failure, and `uiFailed` makes `Update` return at once for the
        /// rest of this object's life.
        /// </summary>
        private bool built;
        private bool fontApplied;
        private bool uiFailed;
        /// <summary>
        /// Starts at -1, so the first visible frame redraws unless the model's version also equals
        /// -1.
        /// </summary>
        private int shownVersion = -1;

        // Built pieces.
        private Canvas canvas;
        private CanvasGroup group;
        private RectTransform panel;
        private RectTransform barFill;
        private TextMeshProUGUI header, timer, counts, yesText, noText, hint;
        private Image yesImage, noImage;
        private GameObject barRoot, countsRoot, buttonsRoot, hintRoot;
        private Button yesButton, noButton;

        // Cursor: held only while the mouse-key is held, and only while a vote is open.
        private bool holdingMouse;
        /// <summary>
        /// Cursor and look state saved when the mouse key grabs the cursor, and written back by
        /// `ReleaseMouse`.
        /// </summary>
        private bool prevVisible;
        private bool prevDisableLook;
        private CursorLockMode prevLock;

        internal static void Create()
        {
            // `HideAndDontSave` keeps the object out of the hierarchy, and `DontDestroyOnLoad`
            // keeps it alive across scene loads; adding the component runs `Awake`, which builds
            // the canvas.
            var go = new GameObject("QuotaRevive_VotePopup");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            go.AddComponent<VotePopupUI>();
        }

        private void Awake()
        {
            // `Instance` is assigned before `Build`, so it exists even when building throws;
            // `Update` then returns immediately because `uiFailed` is set.
            Instance = this;
            try
            {
                Build();
                Plugin.Log.LogInfo("Vote popup canvas created (hidden until a vote starts).");
            }
            catch (Exception ex)
            {
                uiFailed = true;
                Plugin.Log.LogError("Could not build the vote popup: " + ex);
            }
        }

        private void OnDestroy()
        {
            // Forced, so the cursor is handed back even if a menu seems to own it now.
            ReleaseMouse(force: true);
            if (Instance == this) Instance = null;
        }

        internal void OnState(PopupStateData d)
        {
            try
            {
                // With the popup setting off, states and results are dropped, but `OnClose` still
                // reaches the model.
                if (!Settings.ShowVotePopup.Value) return;
                model.ApplyState(d);
                Plugin.DebugLog($"Popup state: yes {d.Yes} no {d.No} need {d.Needed} left {d.SecondsLeft:0.0}s myVote {d.MyVote} canVote {d.CanVote}");
            }
            catch (Exception ex) { Plugin.Log.LogError("Popup OnState: " + ex); }
        }

        internal void OnResult(string text, bool passed)
        {
            try
            {
                if (!Settings.ShowVotePopup.Value) return;
                // An empty result text closes the card instead of showing a result line.
                if (string.IsNullOrEmpty(text)) { model.Close(); return; }
                model.ApplyResult(text, passed);
            }
            catch (Exception ex) { Plugin.Log.LogError("Popup OnResult: " + ex); }
        }

        internal void OnClose()
        {
            try { model.Close(); }
            catch (Exception ex) { Plugin.Log.LogError("Popup OnClose: " + ex); }
        }

        /// <summary>Whether the patched emote handlers swallow the vote keys while a popup vote is open.</summary>
        internal static bool CapturesVoteKeys
        {
            get
            {
                // False without a popup or while the model does not accept votes, and also while
                // chat, the terminal or the quick menu is open, so those keep their keys.
                var p = Instance;
                if (p == null || !p.model.CanVote) return false;
                var lp = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                return lp != null && !lp.isTypingChat && !lp.inTerminalMenu && !IsMenuOpen();
            }
        }

        /// <summary>True for the keys the open popup vote cares about.</summary>
        internal static bool IsVoteKey(InputControl control)
        {
            // Matches the same set `HandleVoteInput` reads: the configured yes and no keys plus
            // `Numpad1` and `Numpad2`. Returns false when no keyboard is present.
            var kb = Keyboard.current;
            if (kb == null || control == null) return false;
            return control == kb[Settings.VoteKeyYes.Value]
                || control == kb[Settings.VoteKeyNo.Value]
                || control == kb[Key.Numpad1] || control == kb[Key.Numpad2];
        }

        // --- per-frame --------------------------------------------------------

        private void Update()
        {
            if (uiFailed) return;
            try
            {
                var nm = Unity.Netcode.NetworkManager.Singleton;
                // Outside an active network session the card is closed and hidden, and any grabbed
                // cursor is released by force.
                if (nm == null || !nm.IsListening)
                {
                    if (model.Visible) model.Close();
                    ReleaseMouse(force: true);
                    if (group != null) group.alpha = 0f;
                    return;
                }

                if (!model.Visible)
                {
                    // Hidden-state cleanup.
                    ReleaseMouse(force: true);
                    // The alpha check skips the writes once the card is already hidden.
                    if (group != null && group.alpha != 0f) { group.alpha = 0f; group.blocksRaycasts = false; }
                    return;
                }

                // Unscaled time keeps the countdown moving whatever `Time.timeScale` is; the
                // second `Visible` check catches the model closing during this tick.
                model.Tick(Time.unscaledDeltaTime);
                // Tried on visible frames until `HUDManager` has a chat font, since
                // `TryApplyHudFont` returns without setting `fontApplied` while the HUD is
                // missing.
                if (!fontApplied) TryApplyHudFont();
                if (!model.Visible)
                {
                    ReleaseMouse(force: true);
                    group.alpha = 0f;
                    group.blocksRaycasts = false;
                    return;
                }

                var lp = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                bool menu = IsMenuOpen();
                // With the quick menu open the card turns transparent and stops blocking clicks,
                // while the model keeps ticking underneath.
                group.alpha = menu ? 0f : model.Alpha;
                group.blocksRaycasts = !menu && model.CanVote;

                // Text is rebuilt only when the model's version changes, but the bar is moved
                // every frame; setting `anchorMax.x` to `Progress` stretches the fill from the
                // left edge, so 0.5 fills half the bar.
                if (model.Version != shownVersion) { shownVersion = model.Version; Redraw(); }
                if (barFill != null) barFill.anchorMax = new Vector2(model.Progress, 1f);

                // An open menu or a missing local player releases the cursor without force, so a
                // menu keeps its own cursor, and input is skipped.
                if (menu || lp == null) { ReleaseMouse(force: false); return; }
                HandleMouseKey(lp);
                HandleVoteInput(lp);
            }
            catch (Exception ex)
            {
                if (!uiFailed)
                {
                    uiFailed = true;
                    Plugin.Log.LogError("Vote popup disabled after an error: " + ex);
                }
                try { ReleaseMouse(force: true); if (group != null) group.alpha = 0f; } catch { }
            }
        }

        private static bool IsMenuOpen()
        {
            var qm = QuickMenuManagerRef.Get();
            return qm != null && qm.isMenuOpen;
        }

        private void HandleVoteInput(PlayerControllerB lp)
        {
            // No votes while typing in chat or using the terminal.
            if (!model.CanVote || lp.isTypingChat || lp.inTerminalMenu) return;
            var kb = Keyboard.current;
            if (kb != null)
            {
                // Yes is checked first, so pressing both keys in the same frame casts only yes;
                // `Numpad1` and `Numpad2` work alongside whatever keys are configured.
                if (kb[Settings.VoteKeyYes.Value].wasPressedThisFrame || kb[Key.Numpad1].wasPressedThisFrame) Cast(true);
                else if (kb[Settings.VoteKeyNo.Value].wasPressedThisFrame || kb[Key.Numpad2].wasPressedThisFrame) Cast(false);
            }
            var pad = Gamepad.current;
            // D-pad left votes yes and right votes no, only when gamepad voting is enabled.
            if (pad != null && Settings.PopupGamepad.Value)
            {
                if (pad.dpad.left.wasPressedThisFrame) Cast(true);
                else if (pad.dpad.right.wasPressedThisFrame) Cast(false);
            }
        }

        private void Cast(bool yes)
        {
            if (!model.CanVote) return;
            // 1 means yes and 2 means no, matching the colour checks in `Redraw`; setting it
            // before sending lets the button highlight at once.
            model.SetMyVote(yes ? 1 : 2); // optimistic
            ReviveNet.SendVote(yes);
        }

        private void HandleMouseKey(PlayerControllerB lp)
        {
            var kb = Keyboard.current;
            // Grabbing needs the key held and voting open; it is blocked while the player is in
            // chat, the terminal or a special menu.
            bool want = kb != null && kb[Settings.PopupMouseKey.Value].isPressed && model.CanVote;
            bool blocked = lp.isTypingChat || lp.inTerminalMenu || lp.inSpecialMenu;
            if (want && !blocked)
            {
                // Only a locked cursor is taken over. A cursor that is already free is left alone,
                // with nothing saved and `holdingMouse` still false, so a later release does not
                // touch it.
                if (!holdingMouse && Cursor.lockState == CursorLockMode.Locked)
                {
                    prevLock = Cursor.lockState;
                    prevVisible = Cursor.visible;
                    prevDisableLook = lp.disableLookInput;
                    Cursor.lockState = CursorLockMode.None;
                    Cursor.visible = true;
                    lp.disableLookInput = true; // stop the camera following the mouse to the edge
                    holdingMouse = true;
                }
            }
            else if (holdingMouse) ReleaseMouse(force: false);
        }

        private void ReleaseMouse(bool force)
        {
            // Does nothing unless the cursor was grabbed, so the hidden-state calls on every frame
            // return here after the first.
            if (!holdingMouse) return;
            holdingMouse = false;
            var lp = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Look input is always restored, but the cursor only when forced or when no menu,
            // terminal, special menu or chat is active.
            if (lp != null) lp.disableLookInput = prevDisableLook;
            // Never hand back a cursor that a game menu owns now, unless forced.
            bool menu = !force && (IsMenuOpen() || (lp != null && (lp.inTerminalMenu || lp.inSpecialMenu || lp.isTypingChat)));
            if (!menu)
            {
                Cursor.lockState = prevLock;
                Cursor.visible = prevVisible;
            }
        }

        // --- building ---------------------------------------------------------

        private void Redraw()
        {
            // The offsets are re-read on every redraw, so changed settings move the card the next
            // time the version changes.
            panel.anchoredPosition = new Vector2(Settings.PopupOffsetX.Value, Settings.PopupOffsetY.Value);
            bool voting = model.Phase == PopupPhase.Voting;
            header.text = model.Header;
            // After voting ends only the header stays, green when the result passed and orange
            // otherwise.
            header.color = voting ? TextColor : (model.ResultPassed ? Green : Orange);
            barRoot.SetActive(voting);
            timer.gameObject.SetActive(voting);
            countsRoot.SetActive(voting);
            buttonsRoot.SetActive(voting);
            hintRoot.SetActive(voting && model.CanVote);
            if (!voting) return;
            timer.text = model.TimerText;
            counts.text = model.CountsText;
            yesText.text = model.YesButton(KeyLabel(Settings.VoteKeyYes.Value));
            noText.text = model.NoButton(KeyLabel(Settings.VoteKeyNo.Value));
            yesImage.color = model.MyVote == 1 ? YesPicked : YesIdle;
            noImage.color = model.MyVote == 2 ? NoPicked : NoIdle;
            // When the player cannot vote, both buttons are disabled and the mouse hint row is
            // hidden.
            yesButton.interactable = noButton.interactable = model.CanVote;
            // For example, a mouse key of `LeftAlt` gives "Hold L-Alt to use the mouse".
            hint.text = "Hold " + PopupFormat.ShortKeyName(Settings.PopupMouseKey.Value.ToString()) + " to use the mouse";
        }

        /// <summary>
        /// For example, `Key.Digit1` shows as "1" and `Key.Numpad3` as "Num3".
        /// </summary>
        private static string KeyLabel(Key k) => PopupFormat.ShortKeyName(k.ToString());

        /// <summary>Copy the HUD chat font so the card reads like the rest of the HUD. Cosmetic;
        /// the TMP default still shows if this never runs.</summary>
        private void TryApplyHudFont()
        {
            try
            {
                var hud = HUDManager.Instance;
                if (hud == null || hud.chatText == null || hud.chatText.font == null) return;
                var font = hud.chatText.font;
                // Passing true includes inactive children, so rows hidden during the result phase
                // get the font too.
                foreach (var t in GetComponentsInChildren<TextMeshProUGUI>(true)) t.font = font;
                fontApplied = true;
                Plugin.DebugLog("Vote popup uses the HUD font: " + font.name);
                // Sorting is set here because the HUD canvas is known to exist by this point.
                SetSorting(hud);
            }
            catch (Exception ex)
            {
                fontApplied = true; // do not retry every frame
                Plugin.Log.LogWarning("Could not copy the HUD font: " + ex.Message);
            }
        }

        private void SetSorting(HUDManager hud)
        {
            // Defaults to the value set in `Build`. For example, a HUD canvas at order 0 gives 1,
            // and an overlay menu canvas at order 1 then pulls it down to 0, keeping the card
            // under the menu.
            int order = 20;
            try
            {
                var hudCanvas = hud.HUDContainer != null ? hud.HUDContainer.GetComponentInParent<Canvas>() : null;
                var qm = QuickMenuManagerRef.Get();
                var menuCanvas = qm != null && qm.menuContainer != null ? qm.menuContainer.GetComponentInParent<Canvas>() : null;
                if (hudCanvas != null) order = hudCanvas.sortingOrder + 1;
                if (menuCanvas != null && menuCanvas.sortingOrder <= order && menuCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
                    order = Math.Min(order, menuCanvas.sortingOrder - 1);
                Plugin.DebugLog($"Popup canvas order {order} (hud {(hudCanvas ? hudCanvas.sortingOrder : -1)}, menu {(menuCanvas ? menuCanvas.sortingOrder : -1)})");
            }
            catch { }
            // Outside the try block, so whatever order was reached is applied even if a lookup
            // threw.
            canvas.sortingOrder = order;
        }

        private void Build()
        {
            if (built) return;
            built = true;

            canvas = gameObject.AddComponent<Canvas>();
            // The scaler scales from a 1920x1080 reference and weights width and height equally
            // (match 0.5).
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 20;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            gameObject.AddComponent<GraphicRaycaster>();

            panel = NewRect("Panel", transform);
            // Anchor and pivot at the bottom-left corner, so the offset settings place the card's
            // bottom-left corner that far from the screen's bottom-left; the card is 560 by 236.
            panel.anchorMin = panel.anchorMax = Vector2.zero;
            panel.pivot = Vector2.zero;
            panel.sizeDelta = new Vector2(560f, 236f);
            panel.anchoredPosition = new Vector2(Settings.PopupOffsetX.Value, Settings.PopupOffsetY.Value);
            var back = panel.gameObject.AddComponent<Image>();
            back.color = PanelColor;
            back.raycastTarget = true;
            var shadow = panel.gameObject.AddComponent<Outline>();
            shadow.effectColor = Orange;
            shadow.effectDistance = new Vector2(2f, -2f);
            // The `CanvasGroup` on the panel starts invisible and ignores clicks until `Update`
            // shows it.
            group = panel.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.blocksRaycasts = false;

            // Header line at the top, duration bar under it, then the counts, then the buttons.
            header = NewText("Header", panel, 26f, TextAlignmentOptions.TopLeft);
            // Top-anchored rows use negative y offsets measured down from the panel top; the
            // header band runs from 12 to 76 units below it.
            Anchor(header.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(16f, -76f), new Vector2(-16f, -12f));
            header.enableWordWrapping = true;
            header.overflowMode = TextOverflowModes.Ellipsis;
            barRoot = NewRect("Bar", panel).gameObject;
            // The bar stops 96 units short of the right edge, leaving room for the timer beside
            // it.
            Anchor(barRoot.transform as RectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(16f, -94f), new Vector2(-96f, -84f));
            var barBack = barRoot.AddComponent<Image>();
            barBack.color = new Color(1f, 1f, 1f, 0.12f);
            barBack.raycastTarget = false;
            // The fill starts at full width; `Update` overwrites `anchorMax.x` on every visible
            // frame.
            barFill = NewRect("Fill", barRoot.transform);
            barFill.anchorMin = Vector2.zero;
            barFill.anchorMax = Vector2.one;
            barFill.offsetMin = barFill.offsetMax = Vector2.zero;
            var fill = barFill.gameObject.AddComponent<Image>();
            fill.color = Orange;
            fill.raycastTarget = false;
            timer = NewText("Timer", panel, 26f, TextAlignmentOptions.TopRight);
            Anchor(timer.rectTransform, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-92f, -112f), new Vector2(-16f, -80f));
            timer.color = Orange;

            countsRoot = NewRect("Counts", panel).gameObject;
            Anchor(countsRoot.transform as RectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(16f, -136f), new Vector2(-16f, -104f));
            counts = NewText("CountsText", countsRoot.transform, 22f, TextAlignmentOptions.TopLeft);
            Anchor(counts.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            counts.color = Green;

            buttonsRoot = NewRect("Buttons", panel).gameObject;
            // The buttons row sits between 40 and 100 units above the panel bottom, and the hint
            // row below it between 8 and 34.
            Anchor(buttonsRoot.transform as RectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(16f, 40f), new Vector2(-16f, 100f));
            // An `xMin` of 0 gives the left half and 0.5 the right half, each inset by 6 units on
            // the side facing the other button.
            MakeButton("Yes", buttonsRoot.transform, 0f, out yesButton, out yesImage, out yesText, yes: true);
            MakeButton("No", buttonsRoot.transform, 0.5f, out noButton, out noImage, out noText, yes: false);

            hintRoot = NewRect("Hint", panel).gameObject;
            Anchor(hintRoot.transform as RectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(16f, 8f), new Vector2(-16f, 34f));
            hint = NewText("HintText", hintRoot.transform, 18f, TextAlignmentOptions.Left);
            Anchor(hint.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            hint.color = new Color(1f, 1f, 1f, 0.55f);
        }

        private void MakeButton(string name, Transform parent, float xMin, out Button button, out Image image, out TextMeshProUGUI label, bool yes)
        {
            var rect = NewRect(name, parent);
            rect.anchorMin = new Vector2(xMin, 0f);
            rect.anchorMax = new Vector2(xMin + 0.5f, 1f);
            rect.offsetMin = new Vector2(xMin == 0f ? 0f : 6f, 0f);
            rect.offsetMax = new Vector2(xMin == 0f ? -6f : 0f, 0f);
            image = rect.gameObject.AddComponent<Image>();
            image.color = yes ? YesIdle : NoIdle;
            var outline = rect.gameObject.AddComponent<Outline>();
            outline.effectColor = yes ? Green : Orange;
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            var colors = button.colors;
            // `Button` tints multiply the image colour, so components above 1 brighten the fill on
            // hover.
            colors.highlightedColor = new Color(1.15f, 1.15f, 1.15f, 1f);
            colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            colors.disabledColor = new Color(0.6f, 0.6f, 0.6f, 0.6f);
            button.colors = colors;
            // Exceptions from a click are logged here, outside `Update`'s handler; `Cast` ignores
            // clicks while voting is closed.
            button.onClick.AddListener(() => { try { Cast(yes); } catch (Exception ex) { Plugin.Log.LogError("Popup click: " + ex); } });
            label = NewText(name + "Label", rect, 24f, TextAlignmentOptions.Center);
            Anchor(label.rectTransform, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            label.color = TextColor;
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps local layout values instead of preserving world position under
            // the new parent.
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        private static TextMeshProUGUI NewText(string name, Transform parent, float size, TextAlignmentOptions align)
        {
            var rect = NewRect(name, parent);
            var t = rect.gameObject.AddComponent<TextMeshProUGUI>();
            t.fontSize = size;
            t.alignment = align;
            t.color = TextColor;
            t.raycastTarget = false;
            t.enableWordWrapping = false;
            // Rich text is off, so tag characters in the header or counts show as typed.
            t.richText = false;
            return t;
        }

        private static void Anchor(RectTransform rt, Vector2 min, Vector2 max, Vector2 offsetMin, Vector2 offsetMax)
        {
            rt.anchorMin = min;
            rt.anchorMax = max;
            rt.offsetMin = offsetMin;
            rt.offsetMax = offsetMax;
        }

        /// <summary>The in-game menu, cached.</summary>
        private static class QuickMenuManagerRef
        {
            private static QuickMenuManager cached;
            internal static QuickMenuManager Get()
            {
                // Searches the scene only while the cache is null; Unity's null check also treats
                // a destroyed manager as null, which triggers a fresh search.
                if (cached == null) cached = Object.FindObjectOfType<QuickMenuManager>();
                return cached;
            }
        }
    }
}
