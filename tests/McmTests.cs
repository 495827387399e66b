/*
 * Checks the hotkey page added to the ModConfig menu. The page is present after load with the F3
 * toggle and is cleared on unload. When the menu plugin is absent from the chainloader's table,
 * TryRegister adds nothing and logs nothing about it.
 */
using BepInEx.Unity.IL2CPP;
using SpiritVale.ModConfig;
using SpiritValeCooldownManager;
using Xunit;

public class McmTests
{
    [Fact]
    public void HotkeyPage_RegisteredWithTheMenu_RemovedOnUnload_AbsentWithoutTheMenu()
    {
        Game.Run("signout");
        Assert.Contains("menu page " + Plugin.GUID, Game.Show());
        Assert.Contains("hotkey \"Toggle config panel\" = F3", Game.Show());

        // The shared plugin table is edited in place, so both entries are saved here and put back
        // at the end.
        var plugins = IL2CPPChainloader.Instance.Plugins;
        var plugin = plugins[Plugin.GUID];
        Game.Run("unload");
        Assert.Empty(ModConfigMenu.Pages);

        var menu = plugins[McmIntegration.McmGuid];
        plugins.Remove(McmIntegration.McmGuid);
        var log = Game.Log(() => McmIntegration.TryRegister(Plugin.CfgToggleUiHotkey));
        Assert.Empty(ModConfigMenu.Pages);
        Assert.DoesNotContain("MCM", log);

        // Back as loaded, for the other tests.
        plugins[McmIntegration.McmGuid] = menu;
        plugins[Plugin.GUID] = plugin;
        McmIntegration.TryRegister(Plugin.CfgToggleUiHotkey);
        Assert.NotEmpty(ModConfigMenu.Pages);
    }
}
