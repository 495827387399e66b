/*
 * Sets up the plugin: it binds config entries, copies values from older config keys, hooks the
 * menu integration and patches CameraController.Update. That postfix runs the per-frame tick,
 * which loads the character session, checks the hotkey and updates the config panel and overlay in
 * that order. Static accessors route the selected-skill list to the active character profile.
 * Other classes read settings through the static config fields, so those fields are only set once
 * Load has run.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SpiritValeCooldownManager
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(McmIntegration.McmGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BasePlugin
    {
        public const string GUID = "local.spiritvale.cooldownmanager";
        public const string NAME = "SpiritVale Cooldown Manager";
        public const string VERSION = "1.1.3";

        /// <summary>
        /// Assigned first in Load, so later code in Load and all static helpers can log through it.
        /// </summary>
        internal static ManualLogSource Logger;

        /// <summary>
        /// The toggle hotkey is read every frame by Patches.TickHotkey. The dump path is read by
        /// IconCache.EnsureDumpIndex.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> CfgToggleUiHotkey;
        internal static ConfigEntry<string> CfgSpriteDumpPath;

        // ── "9.LegacyDefaults" — seed values for new character profiles only.
        internal static ConfigEntry<bool>  LegacyShowOverlay;
        internal static ConfigEntry<float> LegacyIconSize;
        internal static ConfigEntry<float> LegacyOverlayOpacity;
        internal static ConfigEntry<bool>  LegacyVerticalLayout;
        internal static ConfigEntry<int>   LegacySkillsPerLine;
        internal static ConfigEntry<float> LegacyGapX;
        internal static ConfigEntry<float> LegacyGapY;
        internal static ConfigEntry<string> LegacySelectedSkills;
        internal static ConfigEntry<float> LegacyOverlayPosX;
        internal static ConfigEntry<float> LegacyOverlayPosY;
        internal static ConfigEntry<float> LegacyWindowPosX;
        internal static ConfigEntry<float> LegacyWindowPosY;

        public override void Load()
        {
            Logger = Log;

            const string defaultDumpPath =
                @"X:\SteamLibrary\steamapps\common\SpiritVale\development\sprite dump";

            // 1.Hotkeys — App-wide defaults (not per-character).
            CfgToggleUiHotkey = Config.Bind(
                "1.Hotkeys",
                "ToggleUi",
                new KeyboardShortcut(KeyCode.F3),
                "Show/hide the cooldown manager config panel (only while signed into a " +
                "character). Supports combos (e.g. LeftControl + F3).");

            // A change to this value raises SettingChanged, which is hooked below to clear the
            // icon index.
            CfgSpriteDumpPath = Config.Bind(
                "2.Global",
                "SpriteDumpPath",
                defaultDumpPath,
                "Folder of dumped skill icon PNGs used when in-game sprites are missing.");

            // Per-character seeds (copied into a profile the first time you use it).
            LegacyShowOverlay = Config.Bind("9.LegacyDefaults", "ShowOverlay", true,
                "Seed value for new character profiles only.");
            LegacyIconSize = Config.Bind("9.LegacyDefaults", "IconSize", 48f,
                "Seed value for new character profiles only.");
            LegacyOverlayOpacity = Config.Bind("9.LegacyDefaults", "OverlayOpacity", 100f,
                "Seed value for new character profiles only.");
            LegacyVerticalLayout = Config.Bind("9.LegacyDefaults", "VerticalLayout", false,
                "Seed value for new character profiles only.");
            LegacySkillsPerLine = Config.Bind("9.LegacyDefaults", "SkillsPerLine", 8,
                "Seed value for new character profiles only.");
            LegacyGapX = Config.Bind("9.LegacyDefaults", "GapHorizontal", 6f,
                "Seed value for new character profiles only.");
            LegacyGapY = Config.Bind("9.LegacyDefaults", "GapVertical", 6f,
                "Seed value for new character profiles only.");
            LegacySelectedSkills = Config.Bind("9.LegacyDefaults", "SelectedSkills", "",
                "Seed value for new character profiles only.");
            LegacyOverlayPosX = Config.Bind("9.LegacyDefaults", "OverlayPosX", 0f,
                "Seed value for new character profiles only.");
            LegacyOverlayPosY = Config.Bind("9.LegacyDefaults", "OverlayPosY", -420f,
                "Seed value for new character profiles only.");
            LegacyWindowPosX = Config.Bind("9.LegacyDefaults", "WindowPosX", -520f,
                "Seed value for new character profiles only.");
            LegacyWindowPosY = Config.Bind("9.LegacyDefaults", "WindowPosY", 40f,
                "Seed value for new character profiles only.");

            // Preserve values from the older flat layout (Overlay / UI sections).
            TryMigrateOldKey("2.Overlay", "ShowOverlay", LegacyShowOverlay);
            // Each call runs after its seed entry is bound, so the seed's current value serves as
            // the default for the old key.
            TryMigrateOldKey("2.Overlay", "IconSize", LegacyIconSize);
            TryMigrateOldKey("2.Overlay", "OverlayOpacity", LegacyOverlayOpacity);
            TryMigrateOldKey("2.Overlay", "VerticalLayout", LegacyVerticalLayout);
            TryMigrateOldKey("2.Overlay", "SkillsPerLine", LegacySkillsPerLine);
            TryMigrateOldKey("2.Overlay", "GapHorizontal", LegacyGapX);
            TryMigrateOldKey("2.Overlay", "GapVertical", LegacyGapY);
            TryMigrateOldKey("2.Overlay", "SelectedSkills", LegacySelectedSkills);
            TryMigrateOldKey("2.Overlay", "OverlayPosX", LegacyOverlayPosX);
            TryMigrateOldKey("2.Overlay", "OverlayPosY", LegacyOverlayPosY);
            TryMigrateOldKey("3.UI", "WindowPosX", LegacyWindowPosX);
            TryMigrateOldKey("3.UI", "WindowPosY", LegacyWindowPosY);

            // Subscribed after all binds and migrations, so the migration's own saves don't raise
            // this handler.
            CfgSpriteDumpPath.SettingChanged += OnSpriteDumpPathChanged;
            McmIntegration.TryRegister(CfgToggleUiHotkey);

            // Harmony uses the plugin GUID as its id. Only one target is patched, and its postfix
            // drives all per-frame work.
            var harmony = new Harmony(GUID);
            TryPatch(harmony, "CameraController.Update",
                () => AccessTools.Method(typeof(CameraController), "Update"),
                postfix: nameof(Patches.Update_Postfix));

            Logger.LogInfo(
                $"{NAME} v{VERSION} loaded. Sign into a character, " +
                $"then press {CfgToggleUiHotkey.Value}.");
            Logger.LogInfo("Per-character profiles: " + CharacterSession.ProfilesDirectory);
        }

        public override bool Unload()
        {
            // The menu page is removed before the base unload runs.
            McmIntegration.TryUnregister();
            return base.Unload();
        }

        /// <summary>
        /// Copy a value from the older bare key layout into the new
        /// "9.LegacyDefaults" seed slot. A key that does not exist in the
        /// config file binds to the supplied default (= current seed value),
        /// which makes this a no-op.
        /// </summary>
        private void TryMigrateOldKey<T>(string section, string key, ConfigEntry<T> dest)
        {
            try
            {
                // Binding the old key also registers it in the config; it is removed again below.
                var old = Config.Bind(section, key, dest.Value);
                // The old key binds with the seed's value as its default. A difference therefore
                // means the file held an explicit old value, and that value wins.
                if (!EqualityComparer<T>.Default.Equals(old.Value, dest.Value))
                {
                    dest.Value = old.Value;
                }
                // Once read, the old key leaves the file, so it can't undo a later edit of the seed.
                Config.Remove(old.Definition);
                Config.Save();
            }
            catch
            {
            }
        }

        private static void OnSpriteDumpPathChanged(object sender, EventArgs args)
        {
            // Clears the token index so that the next icon lookup rescans the new folder.
            IconCache.InvalidateDumpIndex();
        }

        // Profile persistence --------------------------------------------------
        // These route to the active character's CharacterProfile.

        /// <summary>Skill Ids displayed in the overlay (order = display order).</summary>
        internal static List<string> GetSelectedSkillIds()
        {
            var p = CharacterSession.Active;
            // Without an active profile, callers get a fresh empty list rather than null.
            return p != null ? p.GetSelectedSkillIds() : new List<string>();
        }

        internal static void SetSelectedSkillIds(List<string> ids)
        {
            var p = CharacterSession.Active;
            // With no active profile the selection is dropped silently.
            if (p == null) return;
            p.SetSelectedSkillIds(ids);
            CharacterSession.MarkDirty();
        }

        internal static void PersistProfile()
        {
            // Writes nothing itself. It only flags the session through CharacterSession.MarkDirty.
            CharacterSession.MarkDirty();
        }

        // Patching -------------------------------------------------------------

        private static void TryPatch(
            Harmony harmony,
            string label,
            Func<System.Reflection.MethodBase> resolver,
            string postfix = null)
        {
            System.Reflection.MethodBase target;
            try
            {
                // The resolver is called inside the try, so a reflection failure is logged under
                // the label instead of stopping Load.
                target = resolver();
                if (target == null)
                {
                    Logger.LogWarning($"[{label}] target method not found — skipped.");
                    return;
                }

                // A null postfix name patches with no postfix at all.
                harmony.Patch(
                    target,
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(Patches), postfix));

                Logger.LogInfo($"[{label}] patched.");
            }
            catch (Exception e)
            {
                Logger.LogWarning($"[{label}] patch failed: {e.Message}");
            }
        }
    }

    internal static class Patches
    {
        public static void Update_Postfix()
        {
            // All four steps share one try block. An exception in an earlier step skips the later
            // ones for that frame only, and the next frame runs again.
            try
            {
                CharacterSession.Tick();   // character join/leave -> load/unload profile
                TickHotkey();              // while signed in (no UI gate)
                ConfigUi.Tick();
                CooldownOverlay.Tick();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("CooldownManager tick: " + e.Message);
            }
        }

        private static void TickHotkey()
        {
            // Falls back to F3 when the config entry is missing. A shortcut whose main key is None
            // turns the hotkey off.
            var hotkey = Plugin.CfgToggleUiHotkey?.Value
                         ?? new KeyboardShortcut(KeyCode.F3);
            if (hotkey.MainKey == KeyCode.None)
            {
                return;
            }

            // IsDown is true only on the frame the shortcut is pressed, so one press toggles the
            // panel once.
            if (!hotkey.IsDown())
            {
                return;
            }

            // A press made before a character session is ready is ignored rather than queued.
            if (!CharacterSession.IsReady)
            {
                return;
            }

            ConfigUi.Toggle();
        }
    }
}
