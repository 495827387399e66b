/*
 * Keeps a settings profile in step with whichever local player is signed in. Tick is called from
 * outside. It first writes the active profile if MarkDirty was called since the last Tick. It then
 * compares the player's id with ActiveId and, only when the id changes, loads or seeds the new
 * profile and notifies ConfigUi and CooldownOverlay. A missing or unreadable file is rebuilt from
 * the plugin's Legacy config entries, then clamped and written at once. CharacterProfile carries
 * the values, and Clamp keeps its sizes, opacity and gaps in range after every load or seed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BepInEx;
using UnityEngine;

namespace SpiritValeCooldownManager
{
    /// <summary>
    /// Follows the signed-in character and keeps its profile: one JSON file per character id in
    /// ProfilesDirectory, created from the "9.LegacyDefaults" seeds the first time.
    /// </summary>
    internal static class CharacterSession
    {
        /// <summary>
        /// Set by MarkDirty and cleared only by Tick, so a change reaches disk at the next Tick.
        /// The write comes before the id comparison, so on a switch the outgoing character's
        /// pending changes are saved under the outgoing id.
        /// </summary>
        private static bool _dirty;

        public static string ProfilesDirectory => Path.Combine(Paths.ConfigPath, Plugin.GUID + ".profiles");

        public static CharacterProfile Active { get; private set; }

        public static bool IsReady => Active != null;

        public static string ActiveId { get; private set; }

        public static string ActiveName { get; private set; }

        public static void MarkDirty()
        {
            _dirty = true;
        }

        /// <summary>
        /// Writes a dirty profile, and when the signed-in character changes, swaps the profile and
        /// tells the panel and the overlay.
        /// </summary>
        public static void Tick()
        {
            var player = SkillSource.GetLocalPlayer();
            // A null or empty id counts as no player, so Active and ActiveName become null, and a
            // later sign-in with a real id counts as a change.
            string id = player != null && !string.IsNullOrEmpty(player.Id) ? player.Id : null;
            if (_dirty)
            {
                _dirty = false;
                if (Active != null)
                {
                    Write(ActiveId, Active);
                }
            }
            // Returning here on equal ids (including both null) means listeners hear only real
            // switches. A sign-out from "42" still runs the lines below with id null, so both
            // listeners are told that Active is now null.
            if (id == ActiveId)
            {
                return;
            }

            ActiveId = id;
            ActiveName = id != null ? player.Name : null;
            Active = id != null ? LoadOrCreate(id) : null;
            ConfigUi.OnCharacterProfileChanged();
            CooldownOverlay.OnCharacterProfileChanged();
        }

        private static string ProfilePath(string id)
        {
            return Path.Combine(ProfilesDirectory, id + ".json");
        }

        private static CharacterProfile LoadOrCreate(string id)
        {
            var path = ProfilePath(id);
            if (File.Exists(path))
            {
                try
                {
                    // A file holding the JSON literal null deserializes to null, and Clamp then
                    // throws. Like a parse error, that falls through to seeding, and Write
                    // replaces the bad file.
                    var loaded = JsonSerializer.Deserialize<CharacterProfile>(File.ReadAllText(path));
                    loaded.Clamp();
                    return loaded;
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogWarning("Profile " + path + " unreadable, seeded anew: " + e.Message);
                }
            }

            // Seeds come from the Legacy config entries as they currently stand, so two characters
            // seen for the first time at different moments may start from different values.
            var profile = new CharacterProfile
            {
                ShowOverlay = Plugin.LegacyShowOverlay.Value,
                IconSize = Plugin.LegacyIconSize.Value,
                OverlayOpacity = Plugin.LegacyOverlayOpacity.Value,
                VerticalLayout = Plugin.LegacyVerticalLayout.Value,
                SkillsPerLine = Plugin.LegacySkillsPerLine.Value,
                GapX = Plugin.LegacyGapX.Value,
                GapY = Plugin.LegacyGapY.Value,
                SelectedSkills = Plugin.LegacySelectedSkills.Value,
                OverlayPosX = Plugin.LegacyOverlayPosX.Value,
                OverlayPosY = Plugin.LegacyOverlayPosY.Value,
                WindowPosX = Plugin.LegacyWindowPosX.Value,
                WindowPosY = Plugin.LegacyWindowPosY.Value
            };
            profile.Clamp();
            Write(id, profile);
            return profile;
        }

        private static void Write(string id, CharacterProfile profile)
        {
            Directory.CreateDirectory(ProfilesDirectory);
            // The character id is used as the file name as it stands, so id "42" is stored as
            // "42.json".
            File.WriteAllText(ProfilePath(id),
                JsonSerializer.Serialize(profile, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>One character's settings, as its profile file holds them.</summary>
    internal sealed class CharacterProfile
    {
        public bool ShowOverlay { get; set; }
        public float IconSize { get; set; }
        public float OverlayOpacity { get; set; }
        public bool VerticalLayout { get; set; }
        public int SkillsPerLine { get; set; }
        public float GapX { get; set; }
        public float GapY { get; set; }
        public float OverlayPosX { get; set; }
        public float OverlayPosY { get; set; }
        public float WindowPosX { get; set; }
        public float WindowPosY { get; set; }

        /// <summary>Tracked skill ids in display order, comma-separated like the seed.</summary>
        public string SelectedSkills { get; set; } = "";

        /// <summary>Holds the values to the panel's slider ranges.</summary>
        public void Clamp()
        {
            // Positions and SelectedSkills are left as they are; only these five are bounded. For
            // example, an IconSize of 10 read from a file becomes 24, and SkillsPerLine 0 becomes
            // 1.
            IconSize = Mathf.Clamp(IconSize, 24f, 96f);
            OverlayOpacity = Mathf.Clamp(OverlayOpacity, 10f, 100f);
            SkillsPerLine = Mathf.Clamp(SkillsPerLine, 1, 16);
            GapX = Mathf.Clamp(GapX, 0f, 48f);
            GapY = Mathf.Clamp(GapY, 0f, 48f);
        }

        public List<string> GetSelectedSkillIds()
        {
            var ids = new List<string>();
            // Blank and whitespace-only parts are dropped, so "a, ,b" gives [a, b], and a null or
            // empty string gives an empty list.
            foreach (var part in (SelectedSkills ?? "").Split(','))
            {
                var id = part.Trim();
                if (id.Length > 0)
                {
                    ids.Add(id);
                }
            }
            return ids;
        }

        public void SetSelectedSkillIds(List<string> ids)
        {
            // Joined without spaces, so SetSelectedSkillIds followed by GetSelectedSkillIds
            // returns the same ids in the same order.
            SelectedSkills = string.Join(",", ids);
        }
    }
}
