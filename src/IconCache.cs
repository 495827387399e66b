/*
 * Resolves and caches sprites for skill icons. A skill's own in-game sprite is used first; if it
 * has none, a folder of PNG files is scanned into a token-to-file index and the matching file is
 * loaded as a new sprite. The index is built lazily on the first lookup that needs it. It is
 * rebuilt when the configured folder changes or after InvalidateDumpIndex. Resolved sprites are
 * kept per skill Id for the life of the process. A separate lazily created white sprite serves as
 * a backdrop tile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SpiritValeCooldownManager
{
    internal static class IconCache
    {
        /// <summary>
        /// Holds resolved sprites keyed by skill Id, ignoring case. Only non-null results are
        /// stored, so a skill that resolves to nothing is looked up again on every call.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Cache =
            new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps lookup tokens (numeric id, name, whole file stem and their compacted forms) to PNG
        /// paths. Because keys ignore case, "ArmorRelief" and "armorrelief" count as the same key.
        /// </summary>
        private static readonly Dictionary<string, string> DumpByToken =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Together with _indexedPath, this lets EnsureDumpIndex skip rescanning while the
        /// configured folder stays the same.
        /// </summary>
        private static bool _dumpIndexed;
        private static string _indexedPath;

        /// <summary>
        /// Only drops the token index. Sprites already in Cache are kept, so only skills not yet
        /// cached are affected by the next scan.
        /// </summary>
        public static void InvalidateDumpIndex()
        {
            _dumpIndexed = false;
            DumpByToken.Clear();
        }

        /// <summary>
        /// A small opaque sprite used as a backdrop tile so a skill icon with
        /// transparent pixels doesn't read as just a free-floating glyph.
        /// </summary>
        public static Sprite GetWhiteSprite()
        {
            if (_whiteSprite != null)
            {
                return _whiteSprite;
            }

            // A 4x4 texture filled with white. Apply with makeNoLongerReadable frees the CPU-side
            // pixel copy once it is uploaded.
            var tex = new Texture2D(4, 4, TextureFormat.RGBA32, mipChain: false);
            var pixels = new Color[16];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = Color.white;
            }
            tex.SetPixels(pixels);
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            // HideAndDontSave keeps the texture out of the hierarchy and stops
            // Resources.UnloadUnusedAssets from unloading it, so the cached sprite stays valid
            // across scenes.
            tex.hideFlags = HideFlags.HideAndDontSave;

            _whiteSprite = Sprite.Create(
                tex,
                new Rect(0f, 0f, 4f, 4f),
                new Vector2(0.5f, 0.5f),
                pixelsPerUnit: 100f);
            _whiteSprite.hideFlags = HideFlags.HideAndDontSave;
            return _whiteSprite;
        }

        private static Sprite _whiteSprite;

        /// <summary>
        /// Resolve an icon for a trained skill. Order:
        ///   1) In-game <see cref="BaseConfig.Sprite"/> (live, transparent).
        ///   2) Sprite dump lookup by skill Id or DisplayName,
        ///      as written and in compacted form.
        /// </summary>
        public static Sprite GetIcon(string skillId, SkillState state)
        {
            if (string.IsNullOrEmpty(skillId))
            {
                return null;
            }

            // The "cached != null" test also uses Unity's overloaded equality, so a sprite whose
            // native object was destroyed counts as missing and is resolved again.
            if (Cache.TryGetValue(skillId, out var cached) && cached != null)
            {
                return cached;
            }

            Sprite resolved = null;
            // Any exception while reading the config or its sprite is swallowed, and resolution
            // falls through to the dump folder.
            try
            {
                if (state != null)
                {
                    var cfg = state.Config;
                    if (cfg != null && cfg.Sprite != null)
                    {
                        resolved = cfg.Sprite;
                    }
                }
            }
            catch
            {
            }

            if (resolved == null)
            {
                resolved = TryLoadFromDump(skillId, state);
            }

            if (resolved != null)
            {
                // Either source's result is cached under the exact skillId, which means the dump
                // is read at most once per skill that resolves successfully.
                Cache[skillId] = resolved;
            }

            return resolved;
        }

        private static Sprite TryLoadFromDump(string skillId, SkillState state)
        {
            // When the folder is missing or holds no PNGs, the index is empty and every dump
            // lookup returns null right away without touching the disk.
            EnsureDumpIndex();
            if (DumpByToken.Count == 0)
            {
                return null;
            }

            string displayName = null;
            try
            {
                if (state?.Config != null)
                {
                    displayName = state.Config.DisplayName;
                }
            }
            catch
            {
            }

            // Lookups are tried in order: the Id as written, then compacted; then the display name
            // as written, then compacted. The first hit is loaded.
            if (TryResolvePath(skillId, out var path))
            {
                return LoadPng(path);
            }

            if (!string.IsNullOrEmpty(displayName) && TryResolvePath(displayName, out path))
            {
                return LoadPng(path);
            }

            var compactId = Compact(skillId);
            if (!string.IsNullOrEmpty(compactId) && DumpByToken.TryGetValue(compactId, out path))
            {
                return LoadPng(path);
            }

            var compactName = Compact(displayName);
            if (!string.IsNullOrEmpty(compactName) && DumpByToken.TryGetValue(compactName, out path))
            {
                return LoadPng(path);
            }

            return null;
        }

        private static bool TryResolvePath(string token, out string path)
        {
            path = null;
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }

            if (DumpByToken.TryGetValue(token, out path))
            {
                return true;
            }

            var compact = Compact(token);
            return !string.IsNullOrEmpty(compact) && DumpByToken.TryGetValue(compact, out path);
        }

        private static void EnsureDumpIndex()
        {
            // A missing config entry is treated as an empty path. That fails the Directory.Exists
            // check, so a warning is logged once and the index stays empty.
            var dumpPath = Plugin.CfgSpriteDumpPath?.Value ?? "";
            if (_dumpIndexed &&
                string.Equals(_indexedPath, dumpPath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            DumpByToken.Clear();
            _indexedPath = dumpPath;
            // The index is marked as built before scanning. A missing folder or a failed scan is
            // therefore not retried on each lookup, only after the path changes or
            // InvalidateDumpIndex runs.
            _dumpIndexed = true;

            try
            {
                if (string.IsNullOrWhiteSpace(dumpPath) || !Directory.Exists(dumpPath))
                {
                    Plugin.Logger.LogWarning("Sprite dump path missing: " + dumpPath);
                    return;
                }

                // Only PNGs directly in the folder are indexed; subfolders are ignored.
                foreach (var file in Directory.EnumerateFiles(dumpPath, "*.png", SearchOption.TopDirectoryOnly))
                {
                    IndexFile(file);
                }

                Plugin.Logger.LogInfo(
                    "Sprite dump indexed: " + DumpByToken.Count + " tokens from " + dumpPath);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Sprite dump index failed: " + e.Message);
            }
        }

        /// <summary>
        /// Ripper files: <c>200-ArmorRelief.png</c> → id 200, ingame name ArmorRelief.
        /// </summary>
        private static void IndexFile(string file)
        {
            var stem = Path.GetFileNameWithoutExtension(file);
            if (string.IsNullOrEmpty(stem))
            {
                return;
            }

            // Only the first two dash-separated parts are used. For example, "200-Armor-Relief"
            // gives id "200" and name "Armor", while the full stem is still indexed further down.
            var dash = stem.Split('-');
            if (dash.Length >= 2)
            {
                var idPart = dash[0].Trim();
                var namePart = dash[1].Trim();
                // The id part is indexed only when it starts with a digit. The name part is
                // skipped when it starts with "sharedassets".
                if (idPart.Length > 0 && char.IsDigit(idPart[0]))
                {
                    Remember(idPart, file);
                }

                if (!string.IsNullOrEmpty(namePart) &&
                    !namePart.StartsWith("sharedassets", StringComparison.OrdinalIgnoreCase))
                {
                    Remember(namePart, file);
                    Remember(Compact(namePart), file);
                }
            }

            // For "200-ArmorRelief" the keys added are "200", "ArmorRelief" (its compacted form
            // "armorrelief" is the same key under the case-insensitive comparer),
            // "200-ArmorRelief" and "200armorrelief".
            Remember(stem, file);
            Remember(Compact(stem), file);
        }

        private static void Remember(string key, string path)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            // The first file to claim a key keeps it. Duplicates are decided by the order in which
            // Directory.EnumerateFiles returns the files.
            if (!DumpByToken.ContainsKey(key))
            {
                DumpByToken[key] = path;
            }
        }

        /// <summary>
        /// Keeps only letters and digits, lower-cased invariantly. For example, "Armor Relief!"
        /// becomes "armorrelief". Returns null for null, empty or all-symbol input, so callers can
        /// test with IsNullOrEmpty.
        /// </summary>
        private static string Compact(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return null;
            }

            var chars = new char[s.Length];
            var n = 0;
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (char.IsLetterOrDigit(c))
                {
                    chars[n++] = char.ToLowerInvariant(c);
                }
            }

            return n == 0 ? null : new string(chars, 0, n);
        }

        private static Sprite LoadPng(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    return null;
                }

                var data = File.ReadAllBytes(path);
                if (data == null || data.Length == 0)
                {
                    return null;
                }

                // The 2x2 size is only a placeholder. LoadImage resizes the texture to the PNG's
                // dimensions, and markNonReadable drops the CPU copy after upload.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false);
                if (!ImageConversion.LoadImage(tex, data, markNonReadable: true))
                {
                    // A texture that failed to decode is destroyed right away, so it does not
                    // linger as an unowned native object.
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }

                tex.filterMode = FilterMode.Bilinear;
                tex.hideFlags = HideFlags.HideAndDontSave;

                // The sprite covers the whole image, with a centred pivot and 100 pixels per unit,
                // matching GetWhiteSprite.
                var sprite = Sprite.Create(
                    tex,
                    new Rect(0f, 0f, tex.width, tex.height),
                    new Vector2(0.5f, 0.5f),
                    100f);
                sprite.hideFlags = HideFlags.HideAndDontSave;
                return sprite;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("LoadPng failed (" + path + "): " + e.Message);
                return null;
            }
        }
    }
}
