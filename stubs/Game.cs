// Stand-in for the game's own types that the plugin reads: the signed-in player and its skills, the
// UI manager's flags, popups and panels, and the camera whose Update the plugin patches. The host
// fills them in; nothing here plays the game.
using System.Runtime.CompilerServices;
using UnityEngine;

public static class App
{
    public static PlayerController Player { get; set; }
    public static UIManager UI { get; set; }
}

public class PlayerController
{
    public string Id { get; set; }
    public string Name { get; set; }
    public SkillsComponent Skills { get; set; } = new SkillsComponent();
}

public class SkillsComponent
{
    /// <summary>Learned skills by id.</summary>
    public Il2CppSystem.Collections.Generic.Dictionary<string, SkillState> Skills { get; set; } =
        new Il2CppSystem.Collections.Generic.Dictionary<string, SkillState>();
}

public class SkillState
{
    public BaseConfig Config { get; set; }
    public bool IsOnCooldown { get; set; }
    /// <summary>Seconds left.</summary>
    public float CurrentCooldown { get; set; }
    /// <summary>The full cooldown in seconds.</summary>
    public float Cooldown { get; set; }
    public float CooldownValue { get; set; }
}

public class BaseConfig
{
    public string DisplayName { get; set; }
    public Sprite Sprite { get; set; }
}

/// <summary>Made with every popup closed and no panel focused.</summary>
public class UIManager
{
    public bool IsInGame { get; set; }
    public bool IsShowingGameScreen { get; set; }
    public bool IsLoading { get; set; }
    public UIPopup Settings { get; } = new UIPopup();
    public UIPopup SessionReady { get; } = new UIPopup();
    public UIPopup BuyPremium { get; } = new UIPopup();
    public UIPopup Popup { get; } = new UIPopup();
    public UIPopup Item { get; } = new UIPopup();
    public UIPopup Monster { get; } = new UIPopup();
    public UIPopup Player { get; } = new UIPopup();
    public UIDeath Death { get; } = NewDeathScreen();
    public UIWorldMap Map { get; } = new UIWorldMap();
    public UIVendingSearch VendingSearch { get; } = new UIVendingSearch();
    public UIPartySearch PartySearch { get; } = new UIPartySearch();
    public UIGame Game { get; } = new UIGame();

    private static UIDeath NewDeathScreen()
    {
        var go = new GameObject("Death");
        go.SetActive(false);
        return go.AddComponent<UIDeath>();
    }
}

public class UIPopup
{
    public bool IsOpen { get; set; }
}

public class UIDeath : MonoBehaviour
{
}

public class UIWorldMap
{
    public bool IsFocused { get; set; }
}

public class UIVendingSearch
{
    public bool IsFocused { get; set; }
}

public class UIPartySearch
{
    public bool IsFocused { get; set; }
}

public class UIGame
{
    public UIPopup Friends { get; } = new UIPopup();
    public UIPopup Guild { get; } = new UIPopup();
}

public class CameraController : MonoBehaviour
{
    /// <summary>The game's per-frame camera update; the plugin's frame tick runs after it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }
}
