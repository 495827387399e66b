using System.IO;
using SpiritValeCooldownManager;
using UnityEngine;
using Xunit;

public class LoadTests
{
    [Fact]
    public void Load_BindsConfig_MigratesOldKeys_PatchesTheFrameTick()
    {
        Game.Run("signout");
        var cfg = File.ReadAllText(Game.CfgPath);
        Assert.True(cfg.IndexOf("[1.Hotkeys]") < cfg.IndexOf("ToggleUi = F3"));
        // A user-set old key reaches its seed; an absent one binds to the seed and changes nothing.
        Assert.Equal(64f, Plugin.LegacyIconSize.Value);
        Assert.Equal(-300f, Plugin.LegacyWindowPosX.Value);
        Assert.Equal(70f, Plugin.LegacyOverlayOpacity.Value);
        Assert.Contains("[2.Overlay]", cfg);

        App.Player = new PlayerController { Id = "load-1" };
        new GameObject("TestCamera").AddComponent<CameraController>().Update();
        Assert.Equal("load-1", CharacterSession.ActiveId);
        Game.Run("signout");
    }
}
