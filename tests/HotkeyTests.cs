/*
 * Checks the panel's hotkey: it does nothing while signed out, toggles on each press, is closed by
 * Close, and follows the 1.Hotkeys ToggleUi setting.
 */
using SpiritValeCooldownManager;
using Xunit;

public class HotkeyTests
{
    [Fact]
    public void Hotkey_TogglesThePanelOnlyWhileSignedIn()
    {
        Game.Run("signout", "key F3");
        Assert.False(ConfigUi.Visible);
        Game.Run("signin hot-1 Tester", "key F3");
        Assert.True(ConfigUi.Visible);
        Game.Run("key F3");
        Assert.False(ConfigUi.Visible);
        Game.Run("key F3", "click Close");
        Assert.False(ConfigUi.Visible);
    }

    [Fact]
    public void Shortcut_WithNoMainKeyDoesNothing_AndACombosNeedsItsModifier()
    {
        Game.SignIn("hot-2");
        try
        {
            Game.Run("set 1.Hotkeys ToggleUi None", "key F3");
            Assert.False(ConfigUi.Visible);
            Game.Run("set 1.Hotkeys ToggleUi LeftControl + F3", "key F3");
            // F3 alone no longer opens the panel; LeftControl must be held with it.
            Assert.False(ConfigUi.Visible);
            Game.Run("key LeftControl+F3");
            Assert.True(ConfigUi.Visible);
        }
        finally
        {
            // Puts F3 back so the other tests, which share the host, can still open the panel with
            // it.
            Game.Run("set 1.Hotkeys ToggleUi F3");
        }
    }
}
