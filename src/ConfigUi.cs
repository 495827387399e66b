/*
 * Builds a settings window in code with Unity UI and TextMeshPro, and uses it to edit the active
 * character profile's cooldown overlay settings and its list of tracked skills. Opening the window
 * depends on CharacterSession.IsReady. SetVisible builds the object tree on first use through
 * EnsureBuilt, then RefreshAll copies profile values into the widgets without firing their change
 * callbacks. Each widget handler writes to CharacterSession.Active, clamps and marks the profile
 * dirty, and tells CooldownOverlay what changed. Tick is meant to run every frame: it hides the
 * window when the session ends, polls the mouse for dragging and refreshes the status line. Window
 * dragging has two paths, EventTrigger callbacks and mouse polling, which share _dragging and
 * _dragLastScreen; the position is clamped while moving and saved to the profile on release.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SpiritValeCooldownManager
{
    internal static class ConfigUi
    {
        /// <summary>
        /// EnsureBuilt rebuilds whenever _builtVersion differs from this value. _builtVersion
        /// starts at 0, so the first time the window is shown it is always built.
        /// </summary>
        private const int LayoutVersion = 3;
        /// <summary>
        /// Inner panel size in canvas reference units. The border box is 6 units larger in each
        /// direction, and the layout offsets in Build, the row width in RebuildSkillRows and the
        /// limits in ClampWindowPos are all derived from these two values.
        /// </summary>
        private const float WindowW = 420f;
        private const float WindowH = 720f;

        /// <summary>
        /// Set to LayoutVersion after Build returns without throwing.
        /// </summary>
        private static int _builtVersion;
        /// <summary>
        /// Root of the whole window. Build destroys and recreates it, and SetVisible shows or hides
        /// it with SetActive. It stays null until the first build.
        /// </summary>
        private static GameObject? _canvasRoot;
        private static Canvas? _canvas;
        /// <summary>
        /// RectTransform of the border box. Its anchoredPosition is the window position that is
        /// loaded, clamped and saved.
        /// </summary>
        private static RectTransform? _windowRt;
        private static RectTransform? _dragHandleRt;
        /// <summary>
        /// Content rect of the scroll list. RebuildSkillRows clears it, fills it with rows and sets
        /// its height.
        /// </summary>
        private static RectTransform? _listContent;

        /// <summary>
        /// Parts of the overlay on/off button, recoloured and relabelled by RefreshOverlayToggle.
        /// </summary>
        private static TextMeshProUGUI? _overlayToggleTxt;
        private static Image? _overlayToggleImg;

        /// <summary>
        /// Each label is paired with the slider below it. The change handlers and RefreshAll
        /// rewrite the label text.
        /// </summary>
        private static TextMeshProUGUI? _sizeLabel;
        private static Slider? _sizeSlider;
        private static TextMeshProUGUI? _opacityLabel;
        private static Slider? _opacitySlider;
        /// <summary>
        /// RefreshOrientButtons colours whichever of these two buttons matches the profile's layout
        /// with Good.
        /// </summary>
        private static Image? _orientHorizImg;
        private static Image? _orientVertImg;
        private static TextMeshProUGUI? _perLineLabel;
        private static Slider? _perLineSlider;
        private static TextMeshProUGUI? _gapXLabel;
        private static Slider? _gapXSlider;
        private static TextMeshProUGUI? _gapYLabel;
        private static Slider? _gapYSlider;
        private static TextMeshProUGUI? _statusLabel;
        /// <summary>
        /// State shared by the polling path and the EventTrigger path. _dragLastScreen holds the
        /// last screen-pixel mouse position whose movement has already been applied to the window.
        /// </summary>
        private static bool _dragging;
        private static Vector3 _dragLastScreen;

        /// <summary>
        /// _visible is the requested visibility. _built records whether the last build produced a
        /// root. _lastRefresh is the unscaled time of the last status update.
        /// </summary>
        private static bool _visible;
        private static bool _built;
        private static float _lastRefresh;

        public static bool Visible => _visible;

        /// <summary>
        /// Does nothing while no character is ready, so in that state this call neither opens nor
        /// closes the window.
        /// </summary>
        public static void Toggle()
        {
            if (!CharacterSession.IsReady)
                return;
            SetVisible(!_visible);
        }

        /// <summary>
        /// A request to open is turned into a close when no character is ready. If the build fails,
        /// the method returns before it activates the canvas or notifies the overlay.
        /// </summary>
        public static void SetVisible(bool visible)
        {
            if (visible && !CharacterSession.IsReady)
                visible = false;
            _visible = visible;
            if (visible)
            {
                EnsureBuilt();
                if (!_built)
                    return;
                RefreshAll();
            }
            if (_canvasRoot != null)
                _canvasRoot.SetActive(visible);
            // The overlay is notified on both showing and hiding.
            CooldownOverlay.OnConfigUiVisibilityChanged();
        }

        /// <summary>
        /// With no ready character the window is hidden. Otherwise it takes the new profile's
        /// position, and if it is open, its values and skill list. LoadWindowPosition does nothing
        /// before the first build, because _windowRt is still null then.
        /// </summary>
        public static void OnCharacterProfileChanged()
        {
            if (!CharacterSession.IsReady)
            {
                SetVisible(false);
                return;
            }
            // Loaded while hidden too, so the next character's panel opens at its own position.
            LoadWindowPosition();
            if (_visible)
            {
                EnsureBuilt();
                RefreshAll();
            }
        }

        /// <summary>
        /// Meant to be called every frame. Ending the session while the window is open hides it
        /// here, even if nothing else calls SetVisible.
        /// </summary>
        public static void Tick()
        {
            if (!CharacterSession.IsReady)
            {
                if (_visible)
                    SetVisible(false);
                return;
            }
            // A hidden window, or one whose build failed, has no per-frame work.
            if (!_visible || !_built)
                return;
            TickWindowDrag();
            // Unscaled time keeps the 1.5 second status refresh running while the game's time
            // scale is 0. RefreshAll resets the same timer.
            if (Time.unscaledTime - _lastRefresh > 1.5f)
            {
                _lastRefresh = Time.unscaledTime;
                UpdateStatus();
            }
        }

        /// <summary>
        /// Skips the rebuild only when the previous build succeeded, its root still exists (Unity's
        /// null check also catches destroyed objects) and the layout version matches. An exception
        /// is logged and leaves _built false, so the next show tries again.
        /// </summary>
        private static void EnsureBuilt()
        {
            if (_built && _canvasRoot != null && _builtVersion == LayoutVersion)
                return;
            try
            {
                Build();
                _built = _canvasRoot != null;
                _builtVersion = LayoutVersion;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning($"Config UI build failed: {ex.Message}");
                _built = false;
            }
        }

        /// <summary>
        /// Lays widgets out from the top of the panel downward with the cursor y, in panel-centred
        /// reference units. With the 420×720 panel, left is -192, fullW is 384 and y starts at 334.
        /// Any previous root is destroyed first, so a rebuild never leaves two windows behind.
        /// </summary>
        private static void Build()
        {
            if (_canvasRoot != null)
            {
                UnityEngine.Object.Destroy(_canvasRoot);
                _canvasRoot = null;
            }

            _canvasRoot = new GameObject("SVCM_Config");
            // Keeps the window alive across scene loads. The hide flags keep it out of the
            // hierarchy and exclude it from saving and from unused-asset unloading.
            UnityEngine.Object.DontDestroyOnLoad(_canvasRoot);
            _canvasRoot.hideFlags = HideFlags.HideAndDontSave;

            _canvas = _canvasRoot.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // An overlay canvas with a higher sorting order is drawn over overlay canvases with
            // lower values.
            _canvas.sortingOrder = 5300;

            var scaler = _canvasRoot.AddComponent<CanvasScaler>();
            // Scales against 1920×1080 and weighs width and height equally, so every size and
            // position below is in reference units rather than screen pixels.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            // Without a raycaster on the canvas, the buttons, sliders and the drag strip's
            // EventTrigger would receive no pointer events.
            _canvasRoot.AddComponent<GraphicRaycaster>();

            // The border box is 426×726, so the panel drawn on top of it leaves a 3-unit border on
            // each side. _windowRt must be set before LoadWindowPosition runs, or that call
            // returns without moving anything.
            var window = Box(_canvasRoot.transform, "Border", WindowW + 6f, WindowH + 6f, Border);
            _windowRt = window.GetComponent<RectTransform>();
            LoadWindowPosition();

            var bg = Box(window.transform, "Panel", WindowW, WindowH, PanelBg);
            float left = -(WindowW * 0.5f) + 18f;
            float fullW = WindowW - 36f;
            float y = (WindowH * 0.5f) - 26f;
            float row = 30f;

            // The 48-unit strip is centred at y − 6 = 328, so it covers 304 to 352 near the panel
            // top at 360.
            var dragStrip = Box(bg.transform, "DragHandle", fullW, 48f, new Color(0.14f, 0.17f, 0.21f, 1f));
            _dragHandleRt = dragStrip.GetComponent<RectTransform>();
            _dragHandleRt.anchoredPosition = new Vector2(0f, y - 6f);
            var stripImg = dragStrip.GetComponent<Image>();
            // The strip needs to accept raycasts for its EventTrigger to receive pointer and drag
            // events.
            if (stripImg != null)
                stripImg.raycastTarget = true;
            WireDragHandle(dragStrip);
            Label(dragStrip.transform, "Title", "Cooldown Manager", 17f, Cream, 0f, 6f, fullW, 20f, TextAlignmentOptions.Center);
            Label(dragStrip.transform, "Hint", "drag title · drag strip while open", 11f, Muted, 0f, -12f, fullW, 14f, TextAlignmentOptions.Center);
            // Moves the cursor below the strip: 334 − 58 = 276.
            y -= 58f;

            // Btn treats x as the left edge, so passing left with fullW makes the button span the
            // panel's inner width. Btn never returns null, which is why the result is dereferenced
            // directly.
            _overlayToggleImg = Btn(bg.transform, "OverlayToggle", "Overlay ON", left, y, fullW, row, () => ToggleOverlay(), Good);
            _overlayToggleTxt = _overlayToggleImg!.GetComponentInChildren<TextMeshProUGUI>();
            y -= row + 10f;

            // The label text here is only a placeholder; RefreshAll writes the real value once the
            // window opens.
            _sizeLabel = Label(bg.transform, "SizeLabel", "Icon size 48", 13f, Cream, 0f, y, fullW, 18f, TextAlignmentOptions.Center);
            y -= 20f;
            // The range is 24 to 96 in whole numbers. The starting value comes from the profile,
            // or 48 when there is no profile.
            _sizeSlider = BuildSlider(bg.transform, "SizeSlider", left, fullW, y, 24f, 96f, true,
                GetProfileFloat(p => p.IconSize, 48f), OnSizeChanged);
            y -= 30f;

            _opacityLabel = Label(bg.transform, "OpacityLabel", "Opacity 100%", 13f, Cream, 0f, y, fullW, 18f, TextAlignmentOptions.Center);
            y -= 20f;
            // Opacity runs from 10 to 100 percent in whole steps.
            _opacitySlider = BuildSlider(bg.transform, "OpacitySlider", left, fullW, y, 10f, 100f, true,
                GetProfileFloat(p => p.OverlayOpacity, 100f), OnOpacityChanged);
            y -= 28f;

            Label(bg.transform, "OrientHint", "Layout", 12f, Muted, 0f, y, fullW, 16f, TextAlignmentOptions.Center);
            y -= 22f;
            // Two buttons with an 8-unit gap share the full width: (384 − 8) / 2 = 188 each.
            float halfW = (fullW - 8f) * 0.5f;
            _orientHorizImg = Btn(bg.transform, "OrientH", "Horizontal", left, y, halfW, row, () => SetVerticalLayout(false), ButtonBg);
            _orientVertImg = Btn(bg.transform, "OrientV", "Vertical", left + halfW + 8f, y, halfW, row, () => SetVerticalLayout(true), ButtonBg);
            y -= row + 8f;

            _perLineLabel = Label(bg.transform, "PerLineLabel", "Skills per line 8", 12f, Cream, 0f, y, fullW, 16f, TextAlignmentOptions.Center);
            y -= 18f;
            // Skills per line runs from 1 to 16; both gap sliders below run from 0 to 48.
            _perLineSlider = BuildSlider(bg.transform, "PerLineSlider", left, fullW, y, 1f, 16f, true,
                GetProfileFloat(p => p.SkillsPerLine, 8f), OnPerLineChanged);
            y -= 26f;

            _gapXLabel = Label(bg.transform, "GapXLabel", "Horizontal gap 6", 12f, Cream, 0f, y, fullW, 16f, TextAlignmentOptions.Center);
            y -= 18f;
            _gapXSlider = BuildSlider(bg.transform, "GapXSlider", left, fullW, y, 0f, 48f, true,
                GetProfileFloat(p => p.GapX, 6f), OnGapXChanged);
            y -= 26f;

            _gapYLabel = Label(bg.transform, "GapYLabel", "Vertical gap 6", 12f, Cream, 0f, y, fullW, 16f, TextAlignmentOptions.Center);
            y -= 18f;
            _gapYSlider = BuildSlider(bg.transform, "GapYSlider", left, fullW, y, 0f, 48f, true,
                GetProfileFloat(p => p.GapY, 6f), OnGapYChanged);
            y -= 28f;

            Label(bg.transform, "ListHint", "Learned skills — toggle to track · ↑↓ reorder", 12f, Muted, 0f, y, fullW, 18f, TextAlignmentOptions.Center);
            y -= 24f;

            // By this point y has gone 276, 236, 216, 186, 166, 138, 116, 78, 60, 34, 16, −10,
            // −28, −56, so listTop is −80. The list then reaches down to −290, which makes it 210
            // units tall.
            float listTop = y;
            float listH = listTop - (-290f);
            BuildScrollList(bg.transform, left, fullW, listTop, listH);
            // Moves to a fixed row below the list's bottom at −290. The 30-unit buttons centred at
            // −308 span −323 to −293, and the status line sits at −334, above the panel bottom at
            // −360.
            y = -308f;

            Btn(bg.transform, "Refresh", "Refresh list", left, y, halfW, row, () => RefreshAll(), Accent);
            Btn(bg.transform, "Close", "Close", left + halfW + 8f, y, halfW, row, () => SetVisible(false));

            _statusLabel = Label(bg.transform, "Status", "", 11f, Muted, 0f, y - 26f, fullW, 16f, TextAlignmentOptions.Center);
            // Matches the new root to the requested visibility, because Build can also run from
            // OnCharacterProfileChanged.
            _canvasRoot.SetActive(_visible);
        }

        /// <summary>
        /// Assembles the object tree that Unity's Slider expects: a row, then a track carrying the
        /// Slider, then a fill area with a fill, then a slide area with a handle. Slider moves the
        /// fill's right anchor and the handle's anchors according to the value. The starting value
        /// is set without notification, so building the window never calls onChanged or marks the
        /// profile dirty.
        /// </summary>
        private static Slider BuildSlider(Transform parent, string name, float left, float fullW, float y,
            float min, float max, bool wholeNumbers, float current, Action<float> onChanged)
        {
            var row = new GameObject(name);
            row.transform.SetParent(parent, false);
            var rowRt = row.AddComponent<RectTransform>();
            rowRt.sizeDelta = new Vector2(fullW, 24f);
            rowRt.anchorMin = new Vector2(0.5f, 0.5f);
            rowRt.anchorMax = new Vector2(0.5f, 0.5f);
            rowRt.anchoredPosition = new Vector2(0f, y);

            var track = Box(row.transform, "Track", fullW, 10f, new Color(0.16f, 0.19f, 0.24f, 1f));
            var trackRt = track.GetComponent<RectTransform>();
            trackRt.anchorMin = new Vector2(0f, 0.5f);
            trackRt.anchorMax = new Vector2(1f, 0.5f);
            // Stretches the track across the full row width at a height of 10 units.
            trackRt.offsetMin = new Vector2(0f, -5f);
            trackRt.offsetMax = new Vector2(0f, 5f);
            trackRt.anchoredPosition = Vector2.zero;

            var fillArea = new GameObject("Fill Area");
            fillArea.transform.SetParent(track.transform, false);
            var fillAreaRt = fillArea.AddComponent<RectTransform>();
            fillAreaRt.anchorMin = Vector2.zero;
            fillAreaRt.anchorMax = Vector2.one;
            fillAreaRt.offsetMin = Vector2.zero;
            fillAreaRt.offsetMax = Vector2.zero;

            var fill = Box(fillArea.transform, "Fill", 10f, 10f, Accent);
            var fillRt = fill.GetComponent<RectTransform>();
            fillRt.anchorMin = new Vector2(0f, 0f);
            fillRt.anchorMax = new Vector2(0f, 1f);
            fillRt.pivot = new Vector2(0f, 0.5f);
            // A zero sizeDelta lets the anchors the Slider assigns decide the fill's extent by
            // themselves.
            fillRt.sizeDelta = new Vector2(0f, 0f);

            var slideArea = new GameObject("Handle Slide Area");
            slideArea.transform.SetParent(track.transform, false);
            var slideRt = slideArea.AddComponent<RectTransform>();
            slideRt.anchorMin = new Vector2(0f, 0f);
            slideRt.anchorMax = new Vector2(1f, 1f);
            // Insets the handle's travel by half the handle width, so the 16-unit handle stays
            // inside the track at both ends.
            slideRt.offsetMin = new Vector2(8f, 0f);
            slideRt.offsetMax = new Vector2(-8f, 0f);

            var handle = Box(slideArea.transform, "Handle", 16f, 16f, Cream);
            var handleRt = handle.GetComponent<RectTransform>();
            handleRt.sizeDelta = new Vector2(16f, 16f);

            // Putting the Slider on the track's GameObject means pointer events on the track image
            // reach the Slider too, so clicking anywhere on the track sets the value.
            var slider = track.AddComponent<Slider>();
            slider.targetGraphic = handle.GetComponent<Image>();
            slider.fillRect = fillRt;
            slider.handleRect = handleRt;
            slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = wholeNumbers;
            slider.SetValueWithoutNotify(current);
            // Under IL2CPP, AddListener needs an IL2CPP UnityAction, so the managed Action is
            // converted through DelegateSupport.
            slider.onValueChanged.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<float>>(onChanged));
            return slider;
        }

        /// <summary>
        /// The viewport's Mask clips the rows to the list area. Content is anchored to the top and
        /// stretched across the width; RebuildSkillRows sets its height. Clamped movement stops
        /// scrolling at both ends, and the sensitivity sets how far one mouse-wheel step scrolls.
        /// </summary>
        private static void BuildScrollList(Transform parent, float left, float fullW, float topY, float height)
        {
            var holder = Box(parent, "Viewport", fullW, height, new Color(0.08f, 0.09f, 0.11f, 1f));
            var viewRt = holder.GetComponent<RectTransform>();
            // A centre of topY − height/2 puts the top edge at topY. For the values above, that is
            // −80 − 105 = −185.
            viewRt.anchoredPosition = new Vector2(0f, topY - (height * 0.5f));
            holder.AddComponent<Mask>().showMaskGraphic = true;

            var content = new GameObject("Content");
            content.transform.SetParent(holder.transform, false);
            _listContent = content.AddComponent<RectTransform>();
            _listContent.anchorMin = new Vector2(0f, 1f);
            _listContent.anchorMax = new Vector2(1f, 1f);
            _listContent.pivot = new Vector2(0.5f, 1f);
            _listContent.anchoredPosition = Vector2.zero;
            _listContent.sizeDelta = Vector2.zero;

            var scroll = holder.AddComponent<ScrollRect>();
            scroll.viewport = viewRt;
            scroll.content = _listContent;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 28f;
        }

        /// <summary>
        /// Returns the fallback when there is no active profile, so the widgets can be built before
        /// a profile exists.
        /// </summary>
        private static float GetProfileFloat(Func<CharacterProfile, float> getter, float fallback)
        {
            var p = CharacterSession.Active;
            if (p == null)
                return fallback;
            return getter(p);
        }

        /// <summary>
        /// Clamp runs after the raw slider value is stored, and the overlay resizes afterwards.
        /// Without a profile, only the label changes. The label shows the rounded slider value.
        /// </summary>
        private static void OnSizeChanged(float value)
        {
            var p = CharacterSession.Active;
            if (p != null)
            {
                p.IconSize = value;
                p.Clamp();
                CharacterSession.MarkDirty();
                CooldownOverlay.OnIconSizeChanged();
            }
            if (_sizeLabel != null)
                _sizeLabel.text = $"Icon size {Mathf.RoundToInt(value)}";
        }

        private static void OnOpacityChanged(float value)
        {
            var p = CharacterSession.Active;
            if (p != null)
            {
                p.OverlayOpacity = value;
                p.Clamp();
                CharacterSession.MarkDirty();
                CooldownOverlay.OnOpacityChanged();
            }
            if (_opacityLabel != null)
                _opacityLabel.text = $"Opacity {Mathf.RoundToInt(value)}%";
        }

        /// <summary>
        /// Unlike the slider handlers, this does not call Clamp. The buttons are recoloured even
        /// without a profile, and in that case they show horizontal.
        /// </summary>
        private static void SetVerticalLayout(bool vertical)
        {
            var p = CharacterSession.Active;
            if (p != null)
            {
                p.VerticalLayout = vertical;
                CharacterSession.MarkDirty();
                CooldownOverlay.RebuildSlots();
            }
            RefreshOrientButtons();
        }

        /// <summary>
        /// Rounding turns the slider's float into the integer setting; the slider already works in
        /// whole numbers. Each change rebuilds the overlay slots.
        /// </summary>
        private static void OnPerLineChanged(float value)
        {
            var p = CharacterSession.Active;
            if (p != null)
            {
                p.SkillsPerLine = Mathf.RoundToInt(value);
                p.Clamp();
                CharacterSession.MarkDirty();
                CooldownOverlay.RebuildSlots();
            }
            if (_perLineLabel != null)
                _perLineLabel.text = $"Skills per line {Mathf.RoundToInt(value)}";
        }

        /// <summary>
        /// Each step of the gap sliders rebuilds the overlay slots so the new spacing takes effect.
        /// </summary>
        private static void OnGapXChanged(float value)
        {
            var p = CharacterSession.Active;
            if (p != null)
            {
                p.GapX = value;
                p.Clamp();
                CharacterSession.MarkDirty();
                CooldownOverlay.RebuildSlots();
            }
            if (_gapXLabel != null)
                _gapXLabel.text = $"Horizontal gap {Mathf.RoundToInt(value)}";
        }

        private static void OnGapYChanged(float value)
        {
            var p = CharacterSession.Active;
            if (p != null)
            {
                p.GapY = value;
                p.Clamp();
                CharacterSession.MarkDirty();
                CooldownOverlay.RebuildSlots();
            }
            if (_gapYLabel != null)
                _gapYLabel.text = $"Vertical gap {Mathf.RoundToInt(value)}";
        }

        /// <summary>
        /// No profile counts as horizontal, so the Horizontal button is the one highlighted.
        /// </summary>
        private static void RefreshOrientButtons()
        {
            var p = CharacterSession.Active;
            bool vert = p != null && p.VerticalLayout;
            if (_orientHorizImg != null)
                _orientHorizImg.color = vert ? ButtonBg : Good;
            if (_orientVertImg != null)
                _orientVertImg.color = vert ? Good : ButtonBg;
        }

        /// <summary>
        /// Does nothing without a profile. The button is refreshed before the overlay is told.
        /// </summary>
        private static void ToggleOverlay()
        {
            var p = CharacterSession.Active;
            if (p == null)
                return;
            p.ShowOverlay = !p.ShowOverlay;
            CharacterSession.MarkDirty();
            RefreshOverlayToggle();
            CooldownOverlay.OnVisibilityConfigChanged();
        }

        /// <summary>
        /// With no profile the button reads ON, in the Good colour.
        /// </summary>
        private static void RefreshOverlayToggle()
        {
            var p = CharacterSession.Active;
            bool on = p == null || p.ShowOverlay;
            if (_overlayToggleImg != null)
                _overlayToggleImg.color = on ? Good : Danger;
            if (_overlayToggleTxt != null)
                _overlayToggleTxt.text = on ? "Overlay ON" : "Overlay OFF";
        }

        /// <summary>
        /// Pushes every profile value into the widgets with SetValueWithoutNotify, so no handler
        /// fires and the profile is not marked dirty. The fallbacks without a profile match the
        /// ones used in Build. After that it rebuilds the skill rows, updates the status and
        /// restarts Tick's refresh timer.
        /// </summary>
        private static void RefreshAll()
        {
            RefreshOverlayToggle();
            RefreshOrientButtons();
            var p = CharacterSession.Active;
            float size = p != null ? p.IconSize : 48f;
            if (_sizeLabel != null)
                _sizeLabel.text = $"Icon size {Mathf.RoundToInt(size)}";
            if (_sizeSlider != null)
                _sizeSlider.SetValueWithoutNotify(size);

            float opacity = p != null ? p.OverlayOpacity : 100f;
            if (_opacityLabel != null)
                _opacityLabel.text = $"Opacity {Mathf.RoundToInt(opacity)}%";
            if (_opacitySlider != null)
                _opacitySlider.SetValueWithoutNotify(opacity);

            // SkillsPerLine is an integer, so its label needs no rounding.
            int perLine = p != null ? p.SkillsPerLine : 8;
            if (_perLineLabel != null)
                _perLineLabel.text = $"Skills per line {perLine}";
            if (_perLineSlider != null)
                _perLineSlider.SetValueWithoutNotify(perLine);

            float gapX = p != null ? p.GapX : 6f;
            if (_gapXLabel != null)
                _gapXLabel.text = $"Horizontal gap {Mathf.RoundToInt(gapX)}";
            if (_gapXSlider != null)
                _gapXSlider.SetValueWithoutNotify(gapX);

            float gapY = p != null ? p.GapY : 6f;
            if (_gapYLabel != null)
                _gapYLabel.text = $"Vertical gap {Mathf.RoundToInt(gapY)}";
            if (_gapYSlider != null)
                _gapYSlider.SetValueWithoutNotify(gapY);

            RebuildSkillRows();
            UpdateStatus();
            _lastRefresh = Time.unscaledTime;
        }

        /// <summary>
        /// When a name is available the status reads "name · tracked n skill(s)". An empty name is
        /// replaced by the character id.
        /// </summary>
        private static void UpdateStatus()
        {
            if (_statusLabel == null)
                return;
            int n = Plugin.GetSelectedSkillIds().Count;
            if (!CharacterSession.IsReady)
            {
                _statusLabel.text = "Sign into a character to configure";
                return;
            }
            string name = CharacterSession.ActiveName;
            if (string.IsNullOrEmpty(name))
                name = CharacterSession.ActiveId;
            _statusLabel.text = $"{name} · tracked {n} skill(s)";
        }

        /// <summary>
        /// Tracked skills come first, in their saved order, followed by learned skills that are not
        /// tracked, in SkillSource's order. Id matching ignores case throughout. Unity's Destroy
        /// takes effect at the end of the frame, so the old rows still exist during this call; that
        /// does not matter, because every new row is positioned explicitly.
        /// </summary>
        private static void RebuildSkillRows()
        {
            if (_listContent == null)
                return;
            for (int i = _listContent.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(_listContent.GetChild(i).gameObject);

            var learned = SkillSource.GetLearnedSkills();
            var tracked = Plugin.GetSelectedSkillIds();
            var trackedIds = new HashSet<string>(tracked, StringComparer.OrdinalIgnoreCase);
            var order = new List<SkillInfo>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Tracked ids are matched against the learned list with a linear search.
            foreach (var id in tracked)
            {
                SkillInfo info = default;
                bool found = false;
                for (int j = 0; j < learned.Count; j++)
                {
                    if (string.Equals(learned[j].Id, id, StringComparison.OrdinalIgnoreCase))
                    {
                        info = learned[j];
                        found = true;
                        break;
                    }
                }
                // A tracked id that is not among the learned skills still gets a row, built from
                // whatever TryGetState puts in st and a name from ResolveDisplayName.
                if (!found)
                {
                    SkillSource.TryGetState(id, out var st);
                    info = new SkillInfo(id, SkillSource.ResolveDisplayName(id, st), st);
                }
                order.Add(info);
                // Recording the id here keeps the loop below from adding the same learned skill
                // again.
                seen.Add(info.Id);
            }

            foreach (var info in learned)
            {
                if (!seen.Contains(info.Id))
                    order.Add(info);
            }

            // Rows are 376 units wide inside the 384-unit viewport and 36 tall, with 5 units
            // between them. The row at index i has its top at −6 − 41i; after three rows, y is
            // −129.
            const float rowW = WindowW - 44f;
            float rowH = 36f;
            float y = -6f;
            for (int i = 0; i < order.Count; i++)
            {
                var info = order[i];
                bool isTracked = trackedIds.Contains(info.Id);
                CreateSkillRow(info, isTracked, rowW, y, rowH);
                y -= rowH + 5f;
            }

            // An empty list shows a hint instead, and y is set so the content gets a height of 50.
            if (order.Count == 0)
            {
                Label(_listContent, "Empty", "Enter the world to load learned skills", 13f, Muted,
                    0f, -20f, rowW, 24f, TextAlignmentOptions.Center);
                y = -40f;
            }

            // The content height covers the last row, the 5-unit gap and 10 units of padding. With
            // three rows it is 129 + 10 = 139.
            _listContent.sizeDelta = new Vector2(0f, Mathf.Abs(y) + 10f);
        }

        /// <summary>
        /// Lays the row out from its top-centre: a 26-unit icon 6 units from the left, a name label
        /// stretched from 36 units on the left to 118 units from the right, and buttons placed
        /// right to left. The Toggle button covers −52 to −6 from the right edge, Down covers −82
        /// to −56 and Up covers −112 to −86, all inside the 118 units kept free. Each lambda
        /// captures its own id local.
        /// </summary>
        private static void CreateSkillRow(SkillInfo info, bool tracked, float rowW, float y, float rowH)
        {
            string id = info.Id;
            float actionsW = 118f;

            var row = new GameObject("Row_" + id);
            row.transform.SetParent(_listContent, false);
            var rt = row.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.sizeDelta = new Vector2(rowW, rowH);
            rt.anchoredPosition = new Vector2(0f, y);

            var bg = row.AddComponent<Image>();
            bg.color = new Color(0.15f, 0.17f, 0.21f, 1f);
            bg.raycastTarget = false;

            var icon = new GameObject("Icon");
            icon.transform.SetParent(row.transform, false);
            var iconRt = icon.AddComponent<RectTransform>();
            iconRt.anchorMin = new Vector2(0f, 0.5f);
            iconRt.anchorMax = new Vector2(0f, 0.5f);
            iconRt.pivot = new Vector2(0f, 0.5f);
            iconRt.sizeDelta = new Vector2(26f, 26f);
            iconRt.anchoredPosition = new Vector2(6f, 0f);
            var iconImg = icon.AddComponent<Image>();
            iconImg.preserveAspect = true;
            iconImg.raycastTarget = false;
            // With no icon sprite, the image shows as a plain grey-blue square.
            var sprite = IconCache.GetIcon(id, info.State);
            if (sprite != null)
                iconImg.sprite = sprite;
            else
                iconImg.color = new Color(0.3f, 0.33f, 0.4f, 1f);

            // Falls back to the id when the display name is empty.
            string display = string.IsNullOrEmpty(info.DisplayName) ? id : info.DisplayName;
            var nameTmp = StretchLabel(row.transform, "Name", display, 13f, Cream,
                36f, actionsW, TextAlignmentOptions.MidlineLeft);

            float x = -6f;
            RowBtn(row.transform, "Toggle", tracked ? "ON" : "OFF", x - 46f, 46f, rowH - 8f,
                () => ToggleTracked(id), tracked ? Good : Danger);
            x -= 50f;
            RowBtn(row.transform, "Down", "↓", x - 26f, 26f, rowH - 8f,
                () => MoveTracked(id, 1), tracked ? ButtonBg : new Color(0.18f, 0.2f, 0.24f, 0.55f), tracked);
            x -= 30f;
            RowBtn(row.transform, "Up", "↑", x - 26f, 26f, rowH - 8f,
                () => MoveTracked(id, -1), tracked ? ButtonBg : new Color(0.18f, 0.2f, 0.24f, 0.55f), tracked);

            // Untracked names are drawn in the muted colour.
            if (!tracked && nameTmp != null)
                nameTmp.color = Muted;
        }

        /// <summary>
        /// Fills the parent, less left and right insets and 2 units top and bottom. Text does not
        /// wrap and is cut off with an ellipsis.
        /// </summary>
        private static TextMeshProUGUI? StretchLabel(Transform parent, string name, string text, float size,
            Color color, float left, float right, TextAlignmentOptions align)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.offsetMin = new Vector2(left, 2f);
            rt.offsetMax = new Vector2(-right, -2f);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.text = text;
            tmp.fontSize = size;
            tmp.color = color;
            tmp.alignment = align;
            tmp.enableWordWrapping = false;
            tmp.overflowMode = TextOverflowModes.Ellipsis;
            tmp.raycastTarget = false;
            TryFont(tmp);
            return tmp;
        }

        /// <summary>
        /// Anchored at the parent's right-middle with a left pivot, so xFromRight is the button's
        /// left edge measured inward from the parent's right edge, and is negative. The font size
        /// is clamped to 11 to 15: for h = 28 it is 28·0.48 + 2 = 15.44, which becomes 15. A
        /// disabled button gets no listener and is drawn translucent.
        /// </summary>
        private static Image RowBtn(Transform parent, string name, string label, float xFromRight, float w, float h,
            Action onClick, Color bg, bool interactable = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(1f, 0.5f);
            rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(xFromRight, 0f);

            var img = go.AddComponent<Image>();
            img.color = bg;
            var btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            btn.interactable = interactable;
            var colors = btn.colors;
            colors.highlightedColor = ButtonHi;
            colors.pressedColor = Accent;
            colors.disabledColor = new Color(bg.r, bg.g, bg.b, 0.35f);
            btn.colors = colors;
            if (interactable)
                btn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(onClick));

            var lblGo = new GameObject("L");
            lblGo.transform.SetParent(go.transform, false);
            var lblRt = lblGo.AddComponent<RectTransform>();
            lblRt.anchorMin = Vector2.zero;
            lblRt.anchorMax = Vector2.one;
            lblRt.offsetMin = Vector2.zero;
            lblRt.offsetMax = Vector2.zero;
            var tmp = lblGo.AddComponent<TextMeshProUGUI>();
            tmp.text = label;
            tmp.fontSize = Mathf.Clamp(h * 0.48f + 2f, 11f, 15f);
            tmp.color = interactable ? Cream : new Color(Cream.r, Cream.g, Cream.b, 0.35f);
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.raycastTarget = false;
            TryFont(tmp);
            return img;
        }

        /// <summary>
        /// Edits the list it gets back from GetSelectedSkillIds and hands it to
        /// SetSelectedSkillIds: it removes the first case-insensitive match, or appends the id to
        /// the end. The overlay, the rows and the tracked count are then refreshed in turn.
        /// </summary>
        private static void ToggleTracked(string id)
        {
            var list = Plugin.GetSelectedSkillIds();
            int idx = list.FindIndex(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
                list.RemoveAt(idx);
            else
                list.Add(id);
            Plugin.SetSelectedSkillIds(list);
            CooldownOverlay.RebuildSlots();
            RebuildSkillRows();
            UpdateStatus();
        }

        /// <summary>
        /// Swaps the skill with its neighbour: −1 moves it up and +1 moves it down. At either end
        /// nothing happens. For example, [a, b, c] with c moved up (index 2, delta −1) becomes [a,
        /// c, b]. The count does not change, so the status is left alone.
        /// </summary>
        private static void MoveTracked(string id, int delta)
        {
            var list = Plugin.GetSelectedSkillIds();
            int idx = list.FindIndex(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase));
            if (idx < 0)
                return;
            int dest = idx + delta;
            if (dest < 0 || dest >= list.Count)
                return;
            string tmp = list[dest];
            list[dest] = list[idx];
            list[idx] = tmp;
            Plugin.SetSelectedSkillIds(list);
            CooldownOverlay.RebuildSlots();
            RebuildSkillRows();
        }

        /// <summary>
        /// The polling path. A left-button press over the handle region starts a drag, and release
        /// ends it and saves the position, even if no EventTrigger callback arrived.
        /// </summary>
        private static void TickWindowDrag()
        {
            if (_windowRt == null || _dragHandleRt == null)
                return;
            Vector3 mouse = Input.mousePosition;
            if (!_dragging && Input.GetMouseButtonDown(0) && IsOverDragHandle(mouse))
            {
                _dragging = true;
                _dragLastScreen = mouse;
            }
            if (!_dragging)
                return;
            if (!Input.GetMouseButton(0))
            {
                _dragging = false;
                SaveWindowPosition();
                return;
            }
            Vector3 delta = mouse - _dragLastScreen;
            // Movements under 0.1 pixel are skipped without updating the last point, so they add
            // up until they pass the threshold.
            if (delta.sqrMagnitude < 0.01f)
                return;
            _dragLastScreen = mouse;
            ApplyScreenDelta(new Vector2(delta.x, delta.y));
        }

        /// <summary>
        /// Replaces any existing trigger entries with a fresh list. That list must be an
        /// Il2CppSystem list, because the triggers field belongs to the IL2CPP object.
        /// </summary>
        private static void WireDragHandle(GameObject handleGo)
        {
            if (handleGo == null)
                return;
            var trigger = handleGo.GetComponent<EventTrigger>();
            if (trigger == null)
                trigger = handleGo.AddComponent<EventTrigger>();
            trigger.triggers = new Il2CppSystem.Collections.Generic.List<EventTrigger.Entry>();
            AddDragEntry(trigger, EventTriggerType.BeginDrag, OnWindowBeginDrag);
            AddDragEntry(trigger, EventTriggerType.Drag, OnWindowDrag);
            AddDragEntry(trigger, EventTriggerType.EndDrag, OnWindowEndDrag);
            AddDragEntry(trigger, EventTriggerType.PointerDown, OnWindowPointerDown);
            AddDragEntry(trigger, EventTriggerType.PointerUp, OnWindowPointerUp);
        }

        private static void AddDragEntry(EventTrigger trigger, EventTriggerType type, Action<BaseEventData> handler)
        {
            var entry = new EventTrigger.Entry { eventID = type };
            // The handler is converted to an IL2CPP UnityAction<BaseEventData> for the same reason
            // as the slider listeners.
            entry.callback.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<BaseEventData>>(handler));
            trigger.triggers.Add(entry);
        }

        /// <summary>
        /// TryCast is Il2CppInterop's type check for IL2CPP objects and gives null on a mismatch.
        /// The plain managed cast is used only if TryCast throws.
        /// </summary>
        private static PointerEventData? AsPointer(BaseEventData? data)
        {
            if (data == null)
                return null;
            try
            {
                return data.TryCast<PointerEventData>();
            }
            catch
            {
                return data as PointerEventData;
            }
        }

        private static void OnWindowBeginDrag(BaseEventData? data)
        {
            var p = AsPointer(data);
            // A drag that PointerDown or the polling path has started keeps its last point.
            if (p != null && !_dragging)
                _dragLastScreen = p.position;
            _dragging = true;
        }

        /// <summary>
        /// Moves by the distance from the last point that the polling path shares, so each
        /// frame's movement is applied once, by whichever path sees it first.
        /// </summary>
        private static void OnWindowDrag(BaseEventData? data)
        {
            var p = AsPointer(data);
            if (p == null || _windowRt == null)
                return;
            _dragging = true;
            // The last point is stored before the move is applied, so a polling tick in the same
            // frame sees little or no delta and skips.
            Vector3 pos = p.position;
            Vector3 delta = pos - _dragLastScreen;
            _dragLastScreen = pos;
            ApplyScreenDelta(new Vector2(delta.x, delta.y));
        }

        /// <summary>
        /// Ending a drag always saves, whichever path started it.
        /// </summary>
        private static void OnWindowEndDrag(BaseEventData? _)
        {
            _dragging = false;
            SaveWindowPosition();
        }

        /// <summary>
        /// Sets the drag flag on press, before Unity's drag threshold is passed, so movement counts
        /// from the press point.
        /// </summary>
        private static void OnWindowPointerDown(BaseEventData? data)
        {
            _dragging = true;
            var p = AsPointer(data);
            if (p != null)
                _dragLastScreen = p.position;
        }

        /// <summary>
        /// Saves only while a drag is still active. This keeps a second save from happening after
        /// EndDrag or the polling path has already ended the drag.
        /// </summary>
        private static void OnWindowPointerUp(BaseEventData? _)
        {
            if (!_dragging)
                return;
            _dragging = false;
            SaveWindowPosition();
        }

        /// <summary>
        /// Converts screen pixels into canvas units by dividing by the canvas scale factor. At a
        /// scale factor of 2, a 100-pixel move shifts the window by 50 units. The 0.01 floor keeps
        /// the division finite, and a failed read leaves the scale at 1.
        /// </summary>
        private static void ApplyScreenDelta(Vector2 screenDelta)
        {
            if (_windowRt == null)
                return;
            float scale = 1f;
            try
            {
                if (_canvas != null)
                    scale = Mathf.Max(0.01f, _canvas.scaleFactor);
            }
            catch
            {
            }

            Vector2 pos = _windowRt.anchoredPosition;
            pos.x += screenDelta.x / scale;
            pos.y += screenDelta.y / scale;
            _windowRt.anchoredPosition = ClampWindowPos(pos);
        }

        /// <summary>
        /// Accepts the strip itself, or else the top 56 units of the whole border box. For a
        /// screen-space overlay canvas, world corners are in screen pixels; corner 0 is bottom-left
        /// and corner 2 is top-right.
        /// </summary>
        private static bool IsOverDragHandle(Vector3 screen)
        {
            if (IsOver(_dragHandleRt, screen))
                return true;
            if (_windowRt == null || _canvas == null)
                return false;
            Vector3[] corners = new Vector3[4];
            _windowRt.GetWorldCorners(corners);
            float minX = Mathf.Min(corners[0].x, corners[2].x);
            float maxX = Mathf.Max(corners[0].x, corners[2].x);
            float maxY = Mathf.Max(corners[0].y, corners[2].y);
            // Converts the 56 reference units into pixels. At a scale factor of 0.5 that is 28
            // pixels.
            float stripH = 56f * Mathf.Max(0.01f, _canvas.scaleFactor);
            return screen.x >= minX && screen.x <= maxX && screen.y <= maxY && screen.y >= maxY - stripH;
        }

        /// <summary>
        /// An axis-aligned bounds test built from the opposite corners 0 and 2. Min and Max keep it
        /// correct whichever corner is larger.
        /// </summary>
        private static bool IsOver(RectTransform? rt, Vector3 screen)
        {
            if (rt == null)
                return false;
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            float minX = Mathf.Min(corners[0].x, corners[2].x);
            float maxX = Mathf.Max(corners[0].x, corners[2].x);
            float minY = Mathf.Min(corners[0].y, corners[2].y);
            float maxY = Mathf.Max(corners[0].y, corners[2].y);
            return screen.x >= minX && screen.x <= maxX && screen.y >= minY && screen.y <= maxY;
        }

        /// <summary>
        /// Uses (−520, 40) when there is no profile or reading it throws. The result is clamped in
        /// every case.
        /// </summary>
        private static void LoadWindowPosition()
        {
            if (_windowRt == null)
                return;
            float x = -520f;
            float y = 40f;
            try
            {
                var profile = CharacterSession.Active;
                if (profile != null)
                {
                    x = profile.WindowPosX;
                    y = profile.WindowPosY;
                }
            }
            catch
            {
            }
            _windowRt.anchoredPosition = ClampWindowPos(new Vector2(x, y));
        }

        /// <summary>
        /// Writes the position into the profile and marks it dirty. Any exception is swallowed, so
        /// a failed save never interrupts dragging.
        /// </summary>
        private static void SaveWindowPosition()
        {
            if (_windowRt == null)
                return;
            Vector2 pos = _windowRt.anchoredPosition;
            try
            {
                var profile = CharacterSession.Active;
                if (profile != null)
                {
                    profile.WindowPosX = pos.x;
                    profile.WindowPosY = pos.y;
                    CharacterSession.MarkDirty();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Limits the window centre against the reference half-extents of 960 by 540. Horizontally
        /// the bound is ±(960 − 0.3·213) = ±896.1, and vertically it is ±(540 − 0.3·363) = ±431.1.
        /// Because the half-width of 213 is larger than 63.9, part of the window can move past the
        /// edge: at x = 896.1 the right edge is at 1109.1.
        /// </summary>
        private static Vector2 ClampWindowPos(Vector2 pos)
        {
            float minW = (WindowW + 6f) * 0.5f;
            float minH = (WindowH + 6f) * 0.5f;
            pos.x = Mathf.Clamp(pos.x, -960f + minW * 0.3f, 960f - minW * 0.3f);
            pos.y = Mathf.Clamp(pos.y, -540f + minH * 0.3f, 540f - minH * 0.3f);
            return pos;
        }

        /// <summary>
        /// A centre-anchored, centre-pivoted coloured Image of the given size at the parent's
        /// centre. Callers move it afterwards if needed.
        /// </summary>
        private static GameObject Box(Transform parent, string name, float w, float h, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.sizeDelta = new Vector2(w, h);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            go.AddComponent<Image>().color = color;
            return go;
        }

        /// <summary>
        /// Positioned by its centre (x, y) relative to the parent's centre. Text does not wrap and
        /// is truncated with an ellipsis.
        /// </summary>
        private static TextMeshProUGUI? Label(Transform parent, string name, string text, float size, Color color,
            float x, float y, float w, float h, TextAlignmentOptions align)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.sizeDelta = new Vector2(w, h);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(x, y);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.text = text;
            tmp.fontSize = size;
            tmp.color = color;
            tmp.alignment = align;
            tmp.enableWordWrapping = false;
            tmp.overflowMode = TextOverflowModes.Ellipsis;
            tmp.raycastTarget = false;
            TryFont(tmp);
            return tmp;
        }

        /// <summary>
        /// x is the button's left edge and y its centre, so half the width is added to x. The font
        /// size is capped at 14: for h = 30 the formula gives 17.5, which becomes 14.
        /// </summary>
        private static Image Btn(Transform parent, string name, string label, float x, float y, float w, float h,
            Action onClick, Color? bg = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.sizeDelta = new Vector2(w, h);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(x + (w * 0.5f), y);

            var img = go.AddComponent<Image>();
            img.color = bg ?? ButtonBg;
            var btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            var colors = btn.colors;
            colors.highlightedColor = ButtonHi;
            colors.pressedColor = Accent;
            btn.colors = colors;
            btn.onClick.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(onClick));

            var lblGo = new GameObject("L");
            lblGo.transform.SetParent(go.transform, false);
            var lblRt = lblGo.AddComponent<RectTransform>();
            lblRt.anchorMin = Vector2.zero;
            lblRt.anchorMax = Vector2.one;
            lblRt.offsetMin = Vector2.zero;
            lblRt.offsetMax = Vector2.zero;
            var tmp = lblGo.AddComponent<TextMeshProUGUI>();
            tmp.text = label;
            tmp.fontSize = Mathf.Min(14f, h * 0.45f + 4f);
            tmp.color = Cream;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.raycastTarget = false;
            TryFont(tmp);
            return img;
        }

        /// <summary>
        /// Uses TextMeshPro's default font asset when there is one. Errors are ignored, so the
        /// label is still created with whatever font it already has.
        /// </summary>
        private static void TryFont(TextMeshProUGUI tmp)
        {
            try
            {
                if (TMP_Settings.defaultFontAsset != null)
                    tmp.font = TMP_Settings.defaultFontAsset;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Colours shared by all widgets. Good and Danger mark the on and off states, ButtonBg is
        /// the neutral button colour and ButtonHi its hover colour.
        /// </summary>
        private static readonly Color PanelBg = new Color(0.11f, 0.13f, 0.16f, 0.97f);
        private static readonly Color Border = new Color(0.32f, 0.38f, 0.46f, 1f);
        private static readonly Color Cream = new Color(0.88f, 0.91f, 0.95f, 1f);
        private static readonly Color Muted = new Color(0.55f, 0.62f, 0.7f, 1f);
        private static readonly Color Accent = new Color(0.45f, 0.65f, 0.82f, 1f);
        private static readonly Color ButtonBg = new Color(0.2f, 0.24f, 0.3f, 1f);
        private static readonly Color ButtonHi = new Color(0.28f, 0.34f, 0.42f, 1f);
        private static readonly Color Good = new Color(0.28f, 0.48f, 0.4f, 1f);
        private static readonly Color Danger = new Color(0.48f, 0.26f, 0.28f, 1f);
    }
}
