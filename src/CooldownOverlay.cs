/*
 * Draws a screen-space bar of skill icons, each with a dark radial sweep and a seconds label for
 * its remaining cooldown, and lets the player drag the bar while the config UI is open. Tick is
 * the per-frame entry point. It hides the root when there is no ready session, the overlay is
 * switched off, a game menu is open or there is no local player; otherwise it builds the canvas
 * lazily, syncs interaction mode, polls dragging and refreshes slots. Slots are rebuilt whenever a
 * layout key, made from clamped profile values and the selected skill ids, changes. Two drag paths
 * share _dragging and _dragLastScreen: EventTrigger callbacks and mouse polling. Ending a drag
 * writes the position back to the active profile.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using TMPro;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SpiritValeCooldownManager
{
    /// <summary>HUD overlay: icons with radial cooldown sweeps.</summary>
    internal static class CooldownOverlay
    {
        /// <summary>
        /// Sorting order of the overlay canvas, so it draws above canvases that have a lower order.
        /// </summary>
        private const int SortOrder = 4800;

        private static GameObject _root;
        private static Canvas _canvas;
        private static GraphicRaycaster _raycaster;
        private static RectTransform _barRt;
        private static Image _barImg;
        private static CanvasGroup _barGroup;
        /// <summary>
        /// True only after a Build that left _root non-null; while it is false, EnsureBuilt tries
        /// Build again on each call.
        /// </summary>
        private static bool _built;
        /// <summary>
        /// Set by pointer-down, begin-drag, drag and the polling path. Cleared, with a position
        /// save, on pointer-up, end-drag, mouse release or leaving config mode.
        /// </summary>
        private static bool _dragging;
        /// <summary>
        /// Screen point of the last applied drag step; both drag paths move the bar by the distance
        /// from here and then update it.
        /// </summary>
        private static Vector3 _dragLastScreen;
        /// <summary>
        /// Copy of ConfigUi.Visible taken at the last SyncInteractMode; TickDrag does nothing while
        /// it is false.
        /// </summary>
        private static bool _dragEnabled;

        /// <summary>
        /// One icon cell per selected skill, holding the references that UpdateSlots changes each
        /// frame.
        /// </summary>
        private struct Slot
        {
            public string SkillId;
            public GameObject Root;
            public RectTransform Rt;
            public Image Icon;
            public Image Fill;
            public TextMeshProUGUI Seconds;
        }

        private static readonly List<Slot> Slots = new List<Slot>();
        /// <summary>
        /// Layout key of the current slots. It is reset to empty so the next BuildSlots rebuilds,
        /// because a built key always contains separators and so never equals it.
        /// </summary>
        private static string _builtKey = "";

        public static void Tick()
        {
            // Each hide branch calls SetActive only when the root is active, which avoids repeated
            // activation changes every frame.
            if (!CharacterSession.IsReady || CharacterSession.Active == null || !CharacterSession.Active.ShowOverlay)
            {
                if (_root != null && _root.activeSelf)
                {
                    _root.SetActive(false);
                }
                return;
            }

            // Game menus hide the overlay unless the config UI is open, so the bar stays visible
            // while it is being positioned.
            if (!ConfigUi.Visible && GameUiGate.ShouldHideOverlays())
            {
                if (_root != null && _root.activeSelf)
                {
                    _root.SetActive(false);
                }
                return;
            }

            if (SkillSource.GetLocalPlayer() == null)
            {
                if (_root != null && _root.activeSelf)
                {
                    _root.SetActive(false);
                }
                return;
            }

            // Building can fail and log; in that case nothing is shown this frame and the build is
            // tried again next Tick.
            EnsureBuilt();
            if (!_built || _root == null)
            {
                return;
            }

            if (!_root.activeSelf)
            {
                _root.SetActive(true);
            }

            // Runs every frame, so raycasting and drag state follow ConfigUi.Visible even if no
            // visibility callback arrives.
            SyncInteractMode();
            TickDrag();
            UpdateSlots();
        }

        /// <summary>
        /// Re-applies everything for a newly chosen profile. RebuildSlots runs before
        /// LoadBarPosition, so the clamp uses the bar size of the new layout.
        /// </summary>
        public static void OnCharacterProfileChanged()
        {
            if (!CharacterSession.IsReady)
            {
                if (_root != null && _root.activeSelf)
                {
                    _root.SetActive(false);
                }
                return;
            }

            EnsureBuilt();
            ApplyOpacity();
            RebuildSlots();
            LoadBarPosition();
            OnVisibilityConfigChanged();
        }

        /// <summary>
        /// Leaving config mode in the middle of a drag ends the drag and saves where the bar was
        /// left.
        /// </summary>
        public static void OnConfigUiVisibilityChanged()
        {
            SyncInteractMode();
            if (!ConfigUi.Visible)
            {
                if (_dragging)
                {
                    _dragging = false;
                    SaveBarPosition();
                }
            }
        }

        public static void OnOpacityChanged()
        {
            ApplyOpacity();
        }

        /// <summary>
        /// Only hides the root. Showing it again is left to the next Tick, which also checks menus
        /// and the local player.
        /// </summary>
        public static void OnVisibilityConfigChanged()
        {
            if (_root == null)
            {
                return;
            }

            if (!CharacterSession.IsReady || CharacterSession.Active == null || !CharacterSession.Active.ShowOverlay)
            {
                _root.SetActive(false);
            }
        }

        public static void OnIconSizeChanged()
        {
            RebuildSlots();
        }

        /// <summary>
        /// ClearSlots empties _builtKey, so the BuildSlots call that follows cannot return early
        /// and always creates fresh slots.
        /// </summary>
        public static void RebuildSlots()
        {
            if (!_built || _barRt == null)
            {
                return;
            }
            ClearSlots();
            BuildSlots();
        }

        /// <summary>
        /// Exceptions from Build are logged and leave _built false, so Tick keeps retrying instead
        /// of throwing every frame.
        /// </summary>
        private static void EnsureBuilt()
        {
            if (_built && _root != null)
            {
                return;
            }

            try
            {
                Build();
                _built = _root != null;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Cooldown overlay build failed: " + ex.Message);
                _built = false;
            }
        }

        /// <summary>
        /// Any previous root is destroyed first, so repeated builds don't stack overlay canvases.
        /// </summary>
        private static void Build()
        {
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root);
                _root = null;
            }
            Slots.Clear();
            _builtKey = "";

            _root = new GameObject("SVCM_CooldownOverlay");
            // DontDestroyOnLoad keeps the overlay across scene loads, and HideAndDontSave keeps it
            // out of the hierarchy and out of saved scenes.
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _root.hideFlags = HideFlags.HideAndDontSave;

            _canvas = _root.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = SortOrder;

            var scaler = _root.AddComponent<CanvasScaler>();
            // Layout works in 1920x1080 reference units, scaled from the real screen with width
            // and height weighted equally; ClampBarPos and ApplyBarDelta rely on these units.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            _raycaster = _root.AddComponent<GraphicRaycaster>();

            var barGo = new GameObject("Bar");
            barGo.transform.SetParent(_root.transform, false);
            _barRt = barGo.AddComponent<RectTransform>();
            // The bar is anchored and pivoted at the centre, so its anchoredPosition is an offset
            // from the screen centre.
            _barRt.anchorMin = new Vector2(0.5f, 0.5f);
            _barRt.anchorMax = new Vector2(0.5f, 0.5f);
            _barRt.pivot = new Vector2(0.5f, 0.5f);

            _barImg = barGo.AddComponent<Image>();
            _barImg.color = new Color(0.12f, 0.14f, 0.18f, 0.35f);
            // The bar starts with raycasts off; SyncInteractMode at the end of Build sets the real
            // interaction state.
            _barImg.raycastTarget = false;

            _barGroup = barGo.AddComponent<CanvasGroup>();
            _barGroup.blocksRaycasts = false;
            _barGroup.interactable = false;

            WireBarDrag(barGo);

            ApplyOpacity();
            LoadBarPosition();
            BuildSlots();
            SyncInteractMode();
        }

        /// <summary>
        /// In config mode the raycaster, bar image and canvas group accept pointer input and the
        /// bar shows a translucent backdrop. Otherwise the backdrop is fully transparent and clicks
        /// pass through to the game.
        /// </summary>
        private static void SyncInteractMode()
        {
            bool interactive = ConfigUi.Visible;
            _dragEnabled = interactive;

            if (_raycaster != null)
            {
                _raycaster.enabled = interactive;
            }

            if (_barImg != null)
            {
                _barImg.raycastTarget = interactive;
                _barImg.color = interactive
                    ? new Color(0.12f, 0.14f, 0.18f, 0.45f)
                    : new Color(0f, 0f, 0f, 0f);
            }

            if (_barGroup != null)
            {
                _barGroup.blocksRaycasts = interactive;
                _barGroup.interactable = interactive;
            }

            if (!interactive && _dragging)
            {
                _dragging = false;
                SaveBarPosition();
            }
        }

        /// <summary>
        /// The profile opacity is a percentage clamped to 10–100 and set as the canvas group alpha,
        /// which also fades every slot. For example, 250 gives 1.0, 5 gives 0.1, and no profile
        /// gives 1.0.
        /// </summary>
        private static void ApplyOpacity()
        {
            if (_barGroup == null)
            {
                return;
            }
            float opacity = CharacterSession.Active != null ? CharacterSession.Active.OverlayOpacity : 100f;
            opacity = Mathf.Clamp(opacity, 10f, 100f);
            _barGroup.alpha = opacity / 100f;
        }

        /// <summary>
        /// Destroying each slot root also removes its icon, fill and text children.
        /// </summary>
        private static void ClearSlots()
        {
            for (int i = 0; i < Slots.Count; i++)
            {
                if (Slots[i].Root != null)
                {
                    UnityEngine.Object.Destroy(Slots[i].Root);
                }
            }
            Slots.Clear();
            _builtKey = "";
        }

        /// <summary>
        /// Lays the selected skills out in a grid centred on the bar and sizes the bar to fit. It
        /// returns early when nothing in the layout key changed.
        /// </summary>
        private static void BuildSlots()
        {
            List<string> skills = Plugin.GetSelectedSkillIds();
            CharacterProfile p = CharacterSession.Active;
            float size = Mathf.Clamp(p != null ? p.IconSize : 48f, 24f, 96f);
            bool vertical = p != null && p.VerticalLayout;
            int lineSize = Mathf.Clamp(p != null ? p.SkillsPerLine : 8, 1, 16);
            float gapX = Mathf.Clamp(p != null ? p.GapX : 6f, 0f, 48f);
            float gapY = Mathf.Clamp(p != null ? p.GapY : 6f, 0f, 48f);

            // The {0:0} formats round size and gaps to whole numbers. For example, size 48,
            // horizontal, 8 per line, gaps 6 and skills a,b give "48|0|8|6|6|a,b".
            string key = string.Format(
                "{0:0}|{1}|{2}|{3:0}|{4:0}|{5}",
                size,
                vertical ? 1 : 0,
                lineSize,
                gapX,
                gapY,
                string.Join(",", skills));
            // The count check also rebuilds when the key matches but the slot list no longer has
            // one entry per skill.
            if (key == _builtKey && Slots.Count == skills.Count)
            {
                return;
            }

            ClearSlots();
            _builtKey = key;

            if (_barRt == null)
            {
                return;
            }

            int n = skills.Count;
            if (n <= 0)
            {
                // With no skills, the bar keeps a one-icon footprint, 8 units taller, so it can
                // still be seen and dragged in config mode.
                _barRt.sizeDelta = new Vector2(size, size + 8f);
                return;
            }

            int columns;
            int rows;
            // Vertical mode fills columns top to bottom with lineSize per column; horizontal mode
            // fills rows left to right. For example, n=10 and lineSize 8 in horizontal mode gives
            // 8 columns and ceil(10/8)=2 rows.
            if (vertical)
            {
                rows = Mathf.Min(lineSize, n);
                columns = Mathf.CeilToInt((float)n / lineSize);
            }
            else
            {
                columns = Mathf.Min(lineSize, n);
                rows = Mathf.CeilToInt((float)n / lineSize);
            }

            float totalW = columns * size + (columns - 1) * gapX;
            float totalH = rows * size + (rows - 1) * gapY;
            // With size 48 and gaps 6, 8 columns and 2 rows give a width of 8*48+7*6=426 and a
            // height of 2*48+6=102. The bar becomes 426x110, the extra 8 adding vertical padding.
            _barRt.sizeDelta = new Vector2(Mathf.Max(totalW, size), Mathf.Max(totalH, size) + 8f);

            // These are the centre of the top-left cell relative to the bar centre. In the
            // example, startX=-213+24=-189 and startY=51-24=27.
            float startX = -totalW * 0.5f + size * 0.5f;
            float startY = totalH * 0.5f - size * 0.5f;

            for (int i = 0; i < n; i++)
            {
                int col;
                int row;
                if (vertical)
                {
                    col = i / lineSize;
                    row = i % lineSize;
                }
                else
                {
                    row = i / lineSize;
                    col = i % lineSize;
                }
                // In the example, i=9 gives row 1, column 1, so x=-189+54=-135 and y=27-54=-27.
                float x = startX + col * (size + gapX);
                float y = startY - row * (size + gapY);
                Slots.Add(CreateSlot(skills[i], x, y, size));
            }
        }

        /// <summary>
        /// Builds one cell from children stacked in draw order: background on the root, then the
        /// icon inset by 2 units, then the radial fill, then the seconds text on top.
        /// </summary>
        private static Slot CreateSlot(string skillId, float x, float y, float size)
        {
            var root = new GameObject("Slot_" + skillId);
            root.transform.SetParent(_barRt, false);
            var rt = root.AddComponent<RectTransform>();
            rt.sizeDelta = new Vector2(size, size);
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(x, y);

            var bg = root.AddComponent<Image>();
            bg.color = new Color(0.05f, 0.05f, 0.07f, 0.55f);
            bg.raycastTarget = false;

            var iconGo = new GameObject("Icon");
            iconGo.transform.SetParent(root.transform, false);
            var iconRt = iconGo.AddComponent<RectTransform>();
            iconRt.anchorMin = Vector2.zero;
            iconRt.anchorMax = Vector2.one;
            iconRt.offsetMin = new Vector2(2f, 2f);
            iconRt.offsetMax = new Vector2(-2f, -2f);
            var icon = iconGo.AddComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;

            SkillState state;
            // The state is passed to GetIcon even when the lookup fails; a missing sprite is
            // retried in UpdateSlots.
            SkillSource.TryGetState(skillId, out state);
            Sprite spr = IconCache.GetIcon(skillId, state);
            if (spr != null)
            {
                icon.sprite = spr;
            }
            else
            {
                // The grey tint marks an icon with no sprite yet; UpdateSlots resets it to white
                // once a sprite is found.
                icon.color = new Color(0.35f, 0.38f, 0.45f, 0.9f);
            }

            var fillGo = new GameObject("Fill");
            fillGo.transform.SetParent(root.transform, false);
            var fillRt = fillGo.AddComponent<RectTransform>();
            fillRt.anchorMin = Vector2.zero;
            fillRt.anchorMax = Vector2.one;
            fillRt.offsetMin = Vector2.zero;
            fillRt.offsetMax = Vector2.zero;
            var fill = fillGo.AddComponent<Image>();
            // A radial Filled image needs a sprite to draw, so a white sprite is tinted dark. It
            // sweeps clockwise from the top and starts empty.
            fill.sprite = IconCache.GetWhiteSprite();
            fill.color = new Color(0f, 0f, 0f, 0.72f);
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Radial360;
            fill.fillOrigin = (int)Image.Origin360.Top;
            fill.fillClockwise = true;
            fill.fillAmount = 0f;
            fill.raycastTarget = false;

            var secGo = new GameObject("Sec");
            secGo.transform.SetParent(root.transform, false);
            var secRt = secGo.AddComponent<RectTransform>();
            secRt.anchorMin = Vector2.zero;
            secRt.anchorMax = Vector2.one;
            secRt.offsetMin = Vector2.zero;
            secRt.offsetMax = Vector2.zero;
            var sec = secGo.AddComponent<TextMeshProUGUI>();
            sec.text = "";
            // The font is 38% of the icon size, clamped to 11–28. Size 48 gives 18.24, and size 24
            // gives 9.12, which is raised to 11.
            sec.fontSize = Mathf.Clamp(size * 0.38f, 11f, 28f);
            sec.color = Color.white;
            sec.alignment = TextAlignmentOptions.Center;
            sec.fontStyle = FontStyles.Bold;
            sec.enableWordWrapping = false;
            sec.raycastTarget = false;
            TryFont(sec);
            ApplyNumberOutline(sec);

            return new Slot
            {
                SkillId = skillId,
                Root = root,
                Rt = rt,
                Icon = icon,
                Fill = fill,
                Seconds = sec
            };
        }

        /// <summary>
        /// Per-frame refresh: rebuilds slots if the layout changed, then sets each slot's sweep and
        /// text from its skill's current cooldown.
        /// </summary>
        private static void UpdateSlots()
        {
            List<string> skills = Plugin.GetSelectedSkillIds();
            CharacterProfile prof = CharacterSession.Active;
            float size = Mathf.Clamp(prof != null ? prof.IconSize : 48f, 24f, 96f);
            bool vertical = prof != null && prof.VerticalLayout;
            int lineSize = Mathf.Clamp(prof != null ? prof.SkillsPerLine : 8, 1, 16);
            float gapX = Mathf.Clamp(prof != null ? prof.GapX : 6f, 0f, 48f);
            float gapY = Mathf.Clamp(prof != null ? prof.GapY : 6f, 0f, 48f);
            // This key must be formatted exactly as in BuildSlots, since it is compared with the
            // key BuildSlots stored.
            string key = string.Format(
                "{0:0}|{1}|{2}|{3:0}|{4:0}|{5}",
                size,
                vertical ? 1 : 0,
                lineSize,
                gapX,
                gapY,
                string.Join(",", skills));
            if (key != _builtKey)
            {
                BuildSlots();
            }

            for (int s = 0; s < Slots.Count; s++)
            {
                Slot slot = Slots[s];
                if (slot.Fill == null)
                {
                    continue;
                }

                SkillState state;
                // A skill with no readable state shows no sweep and no text.
                if (!SkillSource.TryGetState(slot.SkillId, out state) || state == null)
                {
                    slot.Fill.fillAmount = 0f;
                    if (slot.Seconds != null)
                    {
                        slot.Seconds.text = "";
                    }
                    continue;
                }

                // Icons that had no sprite at creation are looked up again each frame until one is
                // found.
                if (slot.Icon != null && slot.Icon.sprite == null)
                {
                    Sprite spr = IconCache.GetIcon(slot.SkillId, state);
                    if (spr != null)
                    {
                        slot.Icon.sprite = spr;
                        slot.Icon.color = Color.white;
                    }
                }

                float cd;
                float total;
                bool known;
                SkillSource.GetCooldown(state, out cd, out total, out known);

                float amount = 0f;
                // The sweep is the fraction of cooldown left. For example, cd 3 of total 12
                // darkens a quarter of the circle, starting at the top.
                if (known && total > 0.001f)
                {
                    amount = Mathf.Clamp01(cd / total);
                }
                else if (known && cd > 0f)
                {
                    amount = 1f;
                }

                slot.Fill.fillAmount = amount;
                if (slot.Seconds != null)
                {
                    if (known && cd > 0.05f)
                    {
                        // At 10 seconds or more the time is rounded up to a whole number, so 12.2
                        // shows "13". Below that it has one decimal, so 3.46 shows "3.5". Values
                        // of 0.05 or less show nothing.
                        slot.Seconds.text = cd >= 10f ? Mathf.CeilToInt(cd).ToString() : cd.ToString("0.0");
                    }
                    else
                    {
                        slot.Seconds.text = "";
                    }
                }
            }
        }

        /// <summary>
        /// Polling drag path: it starts a drag on a left click inside the bar's rectangle and stops
        /// and saves on release. In between it moves the bar by the mouse movement.
        /// </summary>
        private static void TickDrag()
        {
            if (!_dragEnabled || _barRt == null || _canvas == null || !ConfigUi.Visible)
            {
                return;
            }

            Vector3 mouse = Input.mousePosition;

            if (!_dragging && Input.GetMouseButtonDown(0) && IsOverBar(mouse))
            {
                _dragging = true;
                _dragLastScreen = mouse;
            }

            if (!_dragging)
            {
                return;
            }

            if (!Input.GetMouseButton(0))
            {
                _dragging = false;
                SaveBarPosition();
                return;
            }

            Vector3 delta = mouse - _dragLastScreen;
            // Movement under 0.1 pixel is skipped without updating the last point, so slow motion
            // adds up until it passes the threshold.
            if (delta.sqrMagnitude < 0.01f)
            {
                return;
            }

            _dragLastScreen = mouse;
            ApplyBarDelta(new Vector2(delta.x, delta.y));
        }

        /// <summary>
        /// The trigger list is replaced rather than added to, so wiring the same bar again does not
        /// register duplicate handlers.
        /// </summary>
        private static void WireBarDrag(GameObject barGo)
        {
            if (barGo == null)
            {
                return;
            }

            var trigger = barGo.GetComponent<EventTrigger>();
            if (trigger == null)
            {
                trigger = barGo.AddComponent<EventTrigger>();
            }

            trigger.triggers = new Il2CppSystem.Collections.Generic.List<EventTrigger.Entry>();
            AddBarDragEntry(trigger, EventTriggerType.BeginDrag, OnBarBeginDrag);
            AddBarDragEntry(trigger, EventTriggerType.Drag, OnBarDrag);
            AddBarDragEntry(trigger, EventTriggerType.EndDrag, OnBarEndDrag);
            AddBarDragEntry(trigger, EventTriggerType.PointerDown, OnBarPointerDown);
            AddBarDragEntry(trigger, EventTriggerType.PointerUp, OnBarPointerUp);
        }

        /// <summary>
        /// The managed handler is converted through DelegateSupport into a Unity event action that
        /// the game runtime can invoke.
        /// </summary>
        private static void AddBarDragEntry(EventTrigger trigger, EventTriggerType type, Action<BaseEventData> handler)
        {
            var entry = new EventTrigger.Entry();
            entry.eventID = type;
            entry.callback.AddListener(DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<BaseEventData>>(handler));
            trigger.triggers.Add(entry);
        }

        /// <summary>
        /// Converts through TryCast and falls back to a plain cast if that throws; null data gives
        /// null.
        /// </summary>
        private static PointerEventData AsPointer(BaseEventData data)
        {
            if (data == null)
            {
                return null;
            }
            try
            {
                return data.TryCast<PointerEventData>();
            }
            catch
            {
                return data as PointerEventData;
            }
        }

        /// <summary>
        /// Ignored outside config mode, so the bar cannot be moved during play.
        /// </summary>
        private static void OnBarBeginDrag(BaseEventData data)
        {
            if (!ConfigUi.Visible)
            {
                return;
            }
            PointerEventData ped = AsPointer(data);
            // A drag that PointerDown or the polling path has started keeps its last point.
            if (ped != null && !_dragging)
            {
                _dragLastScreen = ped.position;
            }
            _dragging = true;
        }

        /// <summary>
        /// Moves by the distance from the last point that the polling path shares, so each
        /// frame's movement is applied once, by whichever path sees it first.
        /// </summary>
        private static void OnBarDrag(BaseEventData data)
        {
            if (!ConfigUi.Visible || _barRt == null)
            {
                return;
            }

            PointerEventData ped = AsPointer(data);
            if (ped == null)
            {
                return;
            }

            // Setting the flag here means a drag that arrived without pointer-down or begin-drag
            // still saves when it ends.
            _dragging = true;
            Vector3 pos = ped.position;
            Vector3 delta = pos - _dragLastScreen;
            _dragLastScreen = pos;
            ApplyBarDelta(new Vector2(delta.x, delta.y));
        }

        /// <summary>
        /// End-drag and pointer-up can both arrive for one gesture; the first saves, and the second
        /// returns because _dragging is already false.
        /// </summary>
        private static void OnBarEndDrag(BaseEventData data)
        {
            if (!_dragging)
            {
                return;
            }
            _dragging = false;
            SaveBarPosition();
        }

        /// <summary>
        /// Starting on pointer-down resets the last point to the click, so the first movement is
        /// measured from where the button went down.
        /// </summary>
        private static void OnBarPointerDown(BaseEventData data)
        {
            if (!ConfigUi.Visible)
            {
                return;
            }
            _dragging = true;
            PointerEventData ped = AsPointer(data);
            if (ped != null)
            {
                _dragLastScreen = ped.position;
            }
        }

        private static void OnBarPointerUp(BaseEventData data)
        {
            if (!_dragging)
            {
                return;
            }
            _dragging = false;
            SaveBarPosition();
        }

        /// <summary>
        /// Screen pixels are divided by the canvas scale factor to get reference units. For
        /// example, at scale 1.5 a 30-pixel move shifts the bar 20 units; the 0.01 floor prevents
        /// dividing by zero.
        /// </summary>
        private static void ApplyBarDelta(Vector2 screenDelta)
        {
            if (_barRt == null)
            {
                return;
            }

            float scale = 1f;
            try
            {
                if (_canvas != null)
                {
                    scale = Mathf.Max(0.01f, _canvas.scaleFactor);
                }
            }
            catch
            {
            }

            Vector2 pos = _barRt.anchoredPosition;
            pos.x += screenDelta.x / scale;
            pos.y += screenDelta.y / scale;
            _barRt.anchoredPosition = ClampBarPos(pos);
        }

        /// <summary>
        /// For a ScreenSpaceOverlay canvas, world corners are in screen pixels, so they compare
        /// directly with the mouse. Corner 0 is bottom-left and corner 2 is top-right.
        /// </summary>
        private static bool IsOverBar(Vector3 screen)
        {
            if (_barRt == null)
            {
                return false;
            }

            var corners = new Il2CppStructArray<Vector3>(4);
            _barRt.GetWorldCorners(corners);
            float minX = Mathf.Min(corners[0].x, corners[2].x);
            float maxX = Mathf.Max(corners[0].x, corners[2].x);
            float minY = Mathf.Min(corners[0].y, corners[2].y);
            float maxY = Mathf.Max(corners[0].y, corners[2].y);
            return screen.x >= minX && screen.x <= maxX && screen.y >= minY && screen.y <= maxY;
        }

        private static void LoadBarPosition()
        {
            if (_barRt == null)
            {
                return;
            }

            float x = 0f;
            // Without a profile, the bar defaults to centred horizontally and 420 reference units
            // below the screen centre.
            float y = -420f;
            try
            {
                CharacterProfile prof = CharacterSession.Active;
                if (prof != null)
                {
                    x = prof.OverlayPosX;
                    y = prof.OverlayPosY;
                }
            }
            catch
            {
            }

            _barRt.anchoredPosition = ClampBarPos(new Vector2(x, y));
        }

        /// <summary>
        /// Copies the bar offset into the active profile and marks the session dirty. With no
        /// profile or on an exception, nothing is written.
        /// </summary>
        private static void SaveBarPosition()
        {
            if (_barRt == null)
            {
                return;
            }

            Vector2 pos = _barRt.anchoredPosition;
            try
            {
                CharacterProfile prof = CharacterSession.Active;
                if (prof != null)
                {
                    prof.OverlayPosX = pos.x;
                    prof.OverlayPosY = pos.y;
                    CharacterSession.MarkDirty();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps the bar centre within ±960 by ±540 reference units, pulled in by 20% of half the
        /// bar size, with a floor of 40 and 20. For a 426x110 bar, x is limited to ±917.4 and y to
        /// ±529, so most of the bar may go off screen while its centre stays on.
        /// </summary>
        private static Vector2 ClampBarPos(Vector2 pos)
        {
            float margin = Mathf.Max(40f, _barRt != null ? _barRt.sizeDelta.x * 0.5f : 40f);
            float marginY = Mathf.Max(20f, _barRt != null ? _barRt.sizeDelta.y * 0.5f : 20f);
            pos.x = Mathf.Clamp(pos.x, -960f + margin * 0.2f, 960f - margin * 0.2f);
            pos.y = Mathf.Clamp(pos.y, -540f + marginY * 0.2f, 540f - marginY * 0.2f);
            return pos;
        }

        /// <summary>
        /// Uses the TextMesh Pro default font asset when one is set; otherwise, or on error, the
        /// component keeps its own font.
        /// </summary>
        private static void TryFont(TextMeshProUGUI tmp)
        {
            try
            {
                if (TMP_Settings.defaultFontAsset != null)
                {
                    tmp.font = TMP_Settings.defaultFontAsset;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gives the seconds text a dark outline and an offset shadow so it stays readable over
        /// bright icons. Each underlay value is set only if the material's shader has that
        /// property, and errors leave the text unstyled.
        /// </summary>
        private static void ApplyNumberOutline(TextMeshProUGUI tmp)
        {
            if (tmp == null)
            {
                return;
            }
            try
            {
                tmp.outlineColor = new Color32(0, 0, 0, 220);
                tmp.outlineWidth = 0.22f;
                var mat = tmp.fontMaterial;
                if (mat != null)
                {
                    mat.EnableKeyword("UNDERLAY_ON");
                    if (mat.HasProperty("_UnderlayColor"))
                    {
                        mat.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.85f));
                    }
                    if (mat.HasProperty("_UnderlayOffsetX"))
                    {
                        mat.SetFloat("_UnderlayOffsetX", 0.5f);
                    }
                    if (mat.HasProperty("_UnderlayOffsetY"))
                    {
                        mat.SetFloat("_UnderlayOffsetY", -0.5f);
                    }
                    if (mat.HasProperty("_UnderlayDilate"))
                    {
                        mat.SetFloat("_UnderlayDilate", 0.15f);
                    }
                    if (mat.HasProperty("_UnderlaySoftness"))
                    {
                        mat.SetFloat("_UnderlaySoftness", 0.2f);
                    }
                    tmp.fontMaterial = mat;
                }
            }
            catch
            {
            }
        }
    }
}
