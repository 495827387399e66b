/*
 * Reads the local player's skills from the game. The chain runs App.Player, then its Skills
 * component, then that component's Skills dictionary. Each step returns null or false when
 * something is missing or throws. Results are wrapped in SkillInfo snapshots with a display name.
 * Cooldown values are read with defaults of zero.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SpiritValeCooldownManager
{
    /// <summary>
    /// An immutable snapshot pairing a skill Id with its resolved display name and live state.
    /// </summary>
    internal readonly struct SkillInfo
    {
        public readonly string Id;
        public readonly string DisplayName;
        public readonly SkillState State;

        public SkillInfo(string id, string displayName, SkillState state)
        {
            Id = id;
            DisplayName = displayName;
            State = state;
        }
    }

    internal static class SkillSource
    {
        /// <summary>
        /// Every accessor catches exceptions, so callers only need to check for null.
        /// </summary>
        public static PlayerController GetLocalPlayer()
        {
            try { return App.Player; }
            catch { return null; }
        }

        public static SkillsComponent GetSkillsComponent()
        {
            try
            {
                var player = GetLocalPlayer();
                if (player == null) return null;
                return player.Skills;
            }
            catch
            {
                return null;
            }
        }

        public static Il2CppSystem.Collections.Generic.Dictionary<string, SkillState> GetSkillsDict()
        {
            try
            {
                var sc = GetSkillsComponent();
                if (sc == null) return null;
                return sc.Skills;
            }
            catch
            {
                return null;
            }
        }

        public static bool TryGetState(string skillId, out SkillState state)
        {
            state = null;
            if (string.IsNullOrEmpty(skillId)) return false;
            try
            {
                var dict = GetSkillsDict();
                if (dict == null) return false;
                // False for an empty Id, a missing dictionary, an absent key, a null state, or any
                // exception, with state reset to null.
                return dict.TryGetValue(skillId, out state) && state != null;
            }
            catch
            {
                state = null;
                return false;
            }
        }

        public static List<SkillInfo> GetLearnedSkills()
        {
            var result = new List<SkillInfo>();
            try
            {
                var dict = GetSkillsDict();
                if (dict == null || dict.Count == 0) return result;

                var keys = dict.Keys;
                if (keys != null)
                {
                    // The keys are walked with the Il2Cpp collection's own enumerator, and each
                    // value is fetched again by Id. Empty Ids and null states are skipped.
                    var e = keys.GetEnumerator();
                    while (e.MoveNext())
                    {
                        var id = e.Current;
                        if (string.IsNullOrEmpty(id)) continue;
                        SkillState state = null;
                        if (dict.TryGetValue(id, out state) && state != null)
                        {
                            result.Add(new SkillInfo(id, ResolveDisplayName(id, state), state));
                        }
                    }
                }

                // Sorted by display name, case-insensitively and ordinally. If an exception occurs
                // before this point, the skills gathered so far are returned unsorted.
                result.Sort((a, b) =>
                    string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("GetLearnedSkills: " + e.Message);
            }
            return result;
        }

        public static string ResolveDisplayName(string id, SkillState state)
        {
            try
            {
                if (state != null)
                {
                    var cfg = state.Config;
                    if (cfg != null && !string.IsNullOrEmpty(cfg.DisplayName))
                    {
                        return cfg.DisplayName;
                    }
                }
            }
            catch
            {
            }
            // Uses the config's display name when it is non-empty. Otherwise it falls back to the
            // Id, or "?" when the Id is null.
            return id ?? "?";
        }

        public static void GetCooldown(SkillState state, out float remaining, out float max, out bool onCd)
        {
            remaining = 0f;
            max = 0f;
            onCd = false;
            if (state == null) return;
            try
            {
                onCd = state.IsOnCooldown;
                remaining = state.CurrentCooldown;
                max = state.Cooldown;
                // A Cooldown at or below 0.001 counts as unset. For example, Cooldown 0 with
                // CooldownValue 12 gives max 12.
                if (max <= 0.001f)
                {
                    var cv = state.CooldownValue;
                    if (cv > 0.001f) max = cv;
                }
                // Negative values are clamped to zero, so remaining -0.2 becomes 0. If reading
                // fails partway, fields already read keep their values.
                if (remaining < 0f) remaining = 0f;
                if (max < 0f) max = 0f;
            }
            catch
            {
            }
        }
    }
}
