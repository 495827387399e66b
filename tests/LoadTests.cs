/*
 * Checks plugin startup: the order of the written config file, the migration of user-set old keys
 * into seed values that are then dropped from the file, and the hook that lets a camera update
 * start the current player's session.
 */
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
        // A user-set old key reaches its seed and leaves the file; an absent one changes nothing.
        Assert.Equal(64f, Plugin.LegacyIconSize.Value);
        Assert.Equal(-300f, Plugin.LegacyWindowPosX.Value);
        Assert.Equal(70f, Plugin.LegacyOverlayOpacity.Value);
        Assert.DoesNotContain("[2.Overlay]", cfg);

        App.Player = new PlayerController { Id = "load-1" };
        // Calling Update on a bare CameraController is enough to make App.Player's id the active
        // session.
        new GameObject("TestCamera").AddComponent<CameraController>().Update();
        Assert.Equal("load-1", CharacterSession.ActiveId);
        Game.Run("signout");
    }
}
