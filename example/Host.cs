// The stand-in host: it does BepInEx's part (loading the plugin through the chainloader, settings,
// unloading) and the game's (character, skills, cooldowns, menus, keys and mouse, one frame at a
// time) from text commands, and prints what is on screen. Nothing more of either is played.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using SpiritVale.ModConfig;
using SpiritValeCooldownManager;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Drives the plugin from text commands. Run strips comments and passes the text to Command.
/// Command changes the objects under App or the plugin's config and advances simulated frames
/// through Frame. learn, cast, set, unload and show run no frame of their own, so a new skill or
/// cast cooldown is first seen at the next frame another command runs.
/// </summary>
public sealed class Host
{
    /// <summary>
    /// One simulated frame is 1/60 s. wait turns seconds into frames with it, so "wait 0.5" is
    /// Math.Round(0.5 / 0.01667) = 30 frames, and Frame takes this much off every running cooldown.
    /// </summary>
    private const float FrameSeconds = 1f / 60f;
    /// <summary>
    /// Numbers in commands always parse with '.' as the decimal point, whatever the machine's
    /// culture.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    private readonly TextWriter _out;
    private readonly BasePlugin _plugin;
    /// <summary>
    /// Created once; Frame calls its Update every simulated frame.
    /// </summary>
    private readonly CameraController _camera;

    /// <summary>Loads the plugin (after the menu's stand-in with mcm) for a game in gameFolder.</summary>
    public Host(string gameFolder, bool mcm, TextWriter output)
    {
        _out = output;
        // Must be set before the chainloader runs, because BasePlugin's constructor builds its cfg
        // path from Paths.ConfigPath; CharacterSession's profile folder derives from it too.
        Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
        var chainloader = IL2CPPChainloader.Instance;
        // The chainloader constructs and loads types in array order, so with mcm the menu plugin
        // is loaded before Plugin.
        chainloader.Load(mcm ? new[] { typeof(ModConfigMenuPlugin), typeof(Plugin) } : new[] { typeof(Plugin) });
        _plugin = chainloader.Plugins[Plugin.GUID];
        _camera = new GameObject("Camera").AddComponent<CameraController>();
        // Assigned only after loading, so during the plugins' Load calls App.UI still holds its
        // earlier value, which is null on the first Host.
        App.UI = new UIManager();
    }

    /// <summary>Runs one command line; "#" starts a comment.</summary>
    public void Run(string line)
    {
        // Everything after the first '#' is dropped, so "wait 1 # pause" runs "wait 1", and blank
        // or comment-only lines print nothing at all.
        var text = line.Split('#')[0].Trim();
        if (text.Length == 0)
        {
            return;
        }
        // Echoing before running keeps each command ahead of its own output in the transcript.
        _out.WriteLine("> " + text);
        try
        {
            if (!Command(text))
            {
                _out.WriteLine("unknown command: " + text);
            }
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
        {
            _out.WriteLine("unknown command: " + text);
        }
    }

    private bool Command(string text)
    {
        // Splits on whitespace into at most count parts, so the last part keeps its inner spaces:
        // Args(3) on "signin 42 Big Bear" gives ["signin", "42", "Big Bear"].
        string[] Args(int count) => text.Split((char[])null, count, StringSplitOptions.RemoveEmptyEntries);
        var a = Args(2);
        switch (a[0])
        {
            case "signin":
                a = Args(3);
                // Each sign-in creates a fresh player with no skills; the name is optional and
                // defaults to "".
                App.Player = new PlayerController { Id = a[1], Name = a.Length > 2 ? a[2] : "" };
                SetInGame(true);
                return true;
            case "signout":
                App.Player = null;
                SetInGame(false);
                return true;
            case "learn":
                a = Args(4);
                if (App.Player == null)
                {
                    _out.WriteLine("no character signed in");
                    return true;
                }
                // Re-learning an id replaces its state, so the skill starts off cooldown; "learn
                // fb 2.5 Fire Ball" gives Cooldown 2.5 and the display name "Fire Ball".
                App.Player.Skills.Skills[a[1]] = new SkillState
                {
                    Config = new BaseConfig { DisplayName = a.Length > 3 ? a[3] : "" },
                    Cooldown = float.Parse(a[2], Invariant)
                };
                return true;
            case "cast":
                SkillState state = null;
                // With no player the null-conditional yields null, which is not true, so this
                // reports the skill as missing instead of throwing.
                if (App.Player?.Skills.Skills.TryGetValue(a[1], out state) != true)
                {
                    _out.WriteLine("no skill: " + a[1]);
                    return true;
                }
                // Casting restarts the full cooldown even if one is already running.
                state.IsOnCooldown = true;
                state.CurrentCooldown = state.Cooldown;
                return true;
            case "wait":
                // A count that rounds to zero or below runs no frame, e.g. "wait 0.005" rounds 0.3
                // to 0.
                for (int i = (int)Math.Round(float.Parse(a[1], Invariant) / FrameSeconds); i > 0; i--)
                {
                    Frame();
                }
                return true;
            case "key":
                // "key LeftControl+F3" holds every listed key for exactly one frame, then releases
                // them all; names are case-insensitive.
                var keys = a[1].Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToList();
                keys.ForEach(k => Input.SetKey(k, true));
                Frame();
                keys.ForEach(k => Input.SetKey(k, false));
                return true;
            case "click":
                var button = Find<Button>(a[1]);
                if (button == null)
                {
                    return Missing(a[1]);
                }
                // A non-interactable button is reported and its onClick is not invoked.
                if (!button.interactable)
                {
                    _out.WriteLine("not interactable: " + a[1]);
                    return true;
                }
                button.onClick.Invoke();
                Frame();
                return true;
            case "slide":
                a = Args(3);
                var slider = Find<Slider>(a[1]);
                if (slider == null)
                {
                    return Missing(a[1]);
                }
                slider.value = float.Parse(a[2], Invariant);
                Frame();
                return true;
            case "drag":
                a = Args(4);
                var target = Find<RectTransform>(a[1]);
                if (target == null)
                {
                    return Missing(a[1]);
                }
                Drag(target, new Vector3(float.Parse(a[2], Invariant), float.Parse(a[3], Invariant), 0f));
                return true;
            case "ui":
                a = Args(3);
                // Anything but exactly "on" or "off" throws, which Run reports as an unknown
                // command.
                return SetUi(a[1], a[2] == "on" ? true : a[2] == "off" ? false : throw new FormatException());
            case "set":
                a = Args(4);
                // Section and key cannot contain spaces because of the whitespace split, but the
                // value keeps them, e.g. "set Keys Toggle LeftControl + F3".
                var entry = _plugin.Config[a[1], a[2]];
                if (entry == null)
                {
                    _out.WriteLine($"no setting: [{a[1]}] {a[2]}");
                    return true;
                }
                // A missing value sets "". The entry then converts the text, so text that doesn't
                // convert keeps the old value.
                entry.SetSerializedValue(a.Length > 3 ? a[3] : "");
                return true;
            case "unload":
                _plugin.Unload();
                // The return value of Unload is ignored. The GUID is dropped from the list anyway,
                // but _plugin still refers to the instance, so set keeps reaching its Config.
                IL2CPPChainloader.Instance.Plugins.Remove(Plugin.GUID);
                return true;
            case "show":
                Show();
                return true;
        }
        return false;
    }

    /// <summary>One frame: time and cooldowns advance, the camera updates, input ends its frame.</summary>
    private void Frame()
    {
        // Time moves first and cooldowns tick before the camera's Update, so anything run from
        // that update sees this frame's values. EndFrame comes last so that keys pressed for this
        // frame are still visible during the update.
        Time.unscaledTime += FrameSeconds;
        foreach (var state in App.Player?.Skills.Skills.Values ?? Enumerable.Empty<SkillState>())
        {
            if (state.IsOnCooldown)
            {
                // Clamped at zero, and IsOnCooldown clears on the frame it reaches zero: 0.02 s
                // left becomes 0.0033 (still running), then 0.
                state.CurrentCooldown = Math.Max(0f, state.CurrentCooldown - FrameSeconds);
                state.IsOnCooldown = state.CurrentCooldown > 0f;
            }
        }
        _camera.Update();
        Input.EndFrame();
    }

    private bool Missing(string path)
    {
        _out.WriteLine("no object: " + path);
        // Returns true so that Run does not also print "unknown command".
        return true;
    }

    private void SetInGame(bool inGame)
    {
        App.UI.IsInGame = inGame;
        App.UI.IsShowingGameScreen = inGame;
        Frame();
    }

    /// <summary>A UIManager flag, or a popup, panel or screen of the UI manager or the game screen.</summary>
    private bool SetUi(string name, bool on)
    {
        // UIManager is searched before its Game screen, by exact public property name. "ui
        // Settings on" opens a popup, "ui Map on" focuses the map, "ui Death on" activates that
        // object, "ui IsLoading on" sets a flag, and "ui Friends on" is found on Game.
        foreach (var owner in new object[] { App.UI, App.UI.Game })
        {
            var member = owner.GetType().GetProperty(name);
            if (member == null)
            {
                continue;
            }
            var value = member.GetValue(owner);
            if (value is bool)
            {
                member.SetValue(owner, on);
            }
            else if (value is Component screen)
            {
                screen.gameObject.SetActive(on);
            }
            else
            {
                (value.GetType().GetProperty("IsOpen") ?? value.GetType().GetProperty("IsFocused")).SetValue(value, on);
            }
            Frame();
            return true;
        }
        // A name found on neither owner returns false, which Run reports as an unknown command.
        return false;
    }

    /// <summary>
    /// Mouse down on the object's centre, moved by delta over four frames, released. As the game's
    /// event system does, the object's EventTrigger gets the pointer events before each frame.
    /// </summary>
    private void Drag(RectTransform target, Vector3 delta)
    {
        var corners = new Vector3[4];
        target.GetWorldCorners(corners);
        // Corner 0 is bottom-left and corner 2 is top-right, so corners (100,50) and (300,150)
        // give the centre (200,100).
        var start = new Vector3((corners[0].x + corners[2].x) / 2f, (corners[0].y + corners[2].y) / 2f, 0f);
        // May be null. Send then does nothing, but the mouse still moves and all six frames still
        // run.
        var trigger = target.GetComponent<EventTrigger>();
        Input.mousePosition = start;
        Input.SetMouseButton(0, true);
        Send(trigger, EventTriggerType.PointerDown, start, start);
        Frame();
        for (int step = 1; step <= 4; step++)
        {
            var last = Input.mousePosition;
            // The delta is split into quarters: (40,0) puts the mouse at +10, +20, +30 and +40,
            // each Drag event carrying a delta of 10.
            Input.mousePosition = start + new Vector3(delta.x * step / 4f, delta.y * step / 4f, 0f);
            if (step == 1)
            {
                // BeginDrag fires only on the first step, just before the first Drag and with the
                // same delta.
                Send(trigger, EventTriggerType.BeginDrag, Input.mousePosition, last);
            }
            Send(trigger, EventTriggerType.Drag, Input.mousePosition, last);
            Frame();
        }
        Input.SetMouseButton(0, false);
        // The button is released before PointerUp and EndDrag, both of which carry zero delta.
        Send(trigger, EventTriggerType.PointerUp, Input.mousePosition, Input.mousePosition);
        Send(trigger, EventTriggerType.EndDrag, Input.mousePosition, Input.mousePosition);
        Frame();
    }

    /// <summary>Calls the trigger's entries for that event, with the pointer at position, moved from last.</summary>
    private static void Send(EventTrigger trigger, EventTriggerType type, Vector3 position, Vector3 last)
    {
        var data = new PointerEventData
        {
            position = new Vector2(position.x, position.y),
            delta = new Vector2(position.x - last.x, position.y - last.y)
        };
        // Only entries whose eventID matches are invoked, in list order; all of them share one
        // PointerEventData.
        foreach (var entry in trigger?.triggers.Where(e => e.eventID == type) ?? Enumerable.Empty<EventTrigger.Entry>())
        {
            entry.callback.Invoke(data);
        }
    }

    /// <summary>The first active object whose path is, or ends with, path and that has a T.</summary>
    private static T Find<T>(string path) where T : class
    {
        // Walks GameObject.Live in its order. A suffix only matches after a '/', so "Panel/Close"
        // matches "Root/Panel/Close" but not "Root/MyPanel/Close". A matching object without a T
        // does not end the search.
        return GameObject.Live
            .Where(g => g.activeInHierarchy && (PathOf(g) == path || PathOf(g).EndsWith("/" + path)))
            .Select(g => g.GetComponent<T>())
            .FirstOrDefault(c => c != null);
    }

    private static string PathOf(GameObject g)
    {
        var parent = g.transform.parent;
        // Recurses up to the root, giving paths such as "Canvas/Panel/Close".
        return parent == null ? g.name : PathOf(parent.gameObject) + "/" + g.name;
    }

    /// <summary>What is on screen, then the menu's registered pages.</summary>
    private void Show()
    {
        // Only roots with activeSelf are shown, and ShowObject skips inactive children, so an
        // inactive object hides its whole subtree. ToList iterates over a snapshot of the list.
        foreach (var root in GameObject.Live.Where(g => g.transform.parent == null && g.activeSelf).ToList())
        {
            ShowObject(root, 0);
        }
        foreach (var page in ModConfigMenu.Pages.Values)
        {
            _out.WriteLine($"menu page {page.Id} \"{page.Name}\" [{string.Join(", ", page.Headers)}]");
            foreach (var (label, entry) in page.Hotkeys)
            {
                _out.WriteLine($"  hotkey \"{label}\" = {entry.Value}");
            }
        }
    }

    private void ShowObject(GameObject g, int depth)
    {
        var parts = new System.Collections.Generic.List<string>();
        var tmp = g.GetComponent<TextMeshProUGUI>();
        if (!string.IsNullOrEmpty(tmp?.text))
        {
            parts.Add($"\"{tmp.text}\"");
        }
        var slider = g.GetComponent<Slider>();
        if (slider != null)
        {
            parts.Add("slider=" + slider.value.ToString(Invariant));
        }
        var image = g.GetComponent<Image>();
        // Because of the else, a filled image prints its fill to two decimals and never its sprite
        // size.
        if (image != null && image.type == Image.Type.Filled)
        {
            parts.Add("fill=" + image.fillAmount.ToString("0.00", Invariant));
        }
        else if (image?.sprite != null)
        {
            parts.Add($"sprite={image.sprite.rect.width}x{image.sprite.rect.height}");
        }
        // Position and size are printed only for the roots' children and grandchildren.
        if (depth == 1 || depth == 2)
        {
            parts.Add($"pos={g.transform.anchoredPosition} size={g.transform.sizeDelta}");
        }
        // Objects with nothing to report print no line, but their children are still visited.
        if (parts.Count > 0)
        {
            _out.WriteLine(PathOf(g) + " " + string.Join(" ", parts));
        }
        foreach (var child in Enumerable.Range(0, g.transform.childCount).Select(i => g.transform.GetChild(i).gameObject))
        {
            if (child.activeSelf)
            {
                ShowObject(child, depth + 1);
            }
        }
    }
}
