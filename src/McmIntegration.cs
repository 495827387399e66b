/*
 * Adds a hotkey page to an optional mod-config-menu plugin when that plugin is loaded. TryRegister
 * checks the chainloader's plugin table for its GUID before calling into ModConfigMenu, and logs
 * rather than throws on any failure. TryUnregister removes the page only if registration
 * succeeded.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Configuration;
using SpiritVale.ModConfig;

namespace SpiritValeCooldownManager
{
    internal static class McmIntegration
    {
        internal const string McmGuid = "selrelia.spiritvale.modconfigmenu";
        private static bool _registered;

        internal static void TryRegister(ConfigEntry<KeyboardShortcut> toggleUi)
        {
            try
            {
                // When the chainloader is absent or the menu plugin isn't loaded, this returns
                // silently. Register, and with it every ModConfigMenu call, is then never reached.
                if (IL2CPPChainloader.Instance == null ||
                    !IL2CPPChainloader.Instance.Plugins.ContainsKey(McmGuid))
                {
                    return;
                }

                Register(toggleUi);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("MCM integration failed: " + e.Message);
            }
        }

        /// <summary>
        /// Keeping ModConfigMenu references in a separate method means they are only resolved once
        /// this method is first called.
        /// </summary>
        private static void Register(ConfigEntry<KeyboardShortcut> toggleUi)
        {
            if (ModConfigMenu.Version < 2)
            {
                Plugin.Logger.LogWarning("MCM API version < 2; hotkey page skipped.");
                return;
            }

            var page = ModConfigMenu.Register(
                Plugin.GUID,
                Plugin.NAME,
                "Configure Cooldown Manager hotkeys.",
                Plugin.VERSION);
            page.AddHeader("HOTKEYS",
                "Hold modifiers, press the main key last, then release. Changes save immediately.");
            page.BindHotkey(toggleUi, "Toggle config panel",
                "Show or hide the cooldown manager config panel while signed into a character.");
            // This is set only after every page call has succeeded, so a partial failure leaves
            // the page treated as not registered.
            _registered = true;
            Plugin.Logger.LogInfo("MCM hotkey page registered.");
        }

        internal static void TryUnregister()
        {
            // Skips the API call when nothing was registered. If unregistering throws, the flag
            // stays true.
            if (!_registered)
            {
                return;
            }

            try
            {
                ModConfigMenu.Unregister(Plugin.GUID);
                _registered = false;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("MCM unregister failed: " + e.Message);
            }
        }
    }
}
