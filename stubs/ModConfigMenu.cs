// Stand-in for the optional mod-config menu plugin: its API (pages with headers and bound hotkeys,
// kept by id) and a plugin under the menu's GUID that the host can load before this one.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Configuration;

namespace SpiritVale.ModConfig
{
    [BepInPlugin("selrelia.spiritvale.modconfigmenu", "Mod Config Menu", "2.0.0")]
    public class ModConfigMenuPlugin : BasePlugin
    {
        public override void Load()
        {
        }
    }

    public static class ModConfigMenu
    {
        public static int Version => 2;

        /// <summary>Registered pages by id.</summary>
        public static Dictionary<string, ModConfigPage> Pages { get; } = new Dictionary<string, ModConfigPage>();

        public static ModConfigPage Register(string id, string name, string description, string version)
        {
            var page = new ModConfigPage { Id = id, Name = name };
            Pages[id] = page;
            return page;
        }

        public static void Unregister(string id) => Pages.Remove(id);
    }

    public class ModConfigPage
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<string> Headers { get; } = new List<string>();
        public List<(string Label, ConfigEntry<KeyboardShortcut> Entry)> Hotkeys { get; } =
            new List<(string, ConfigEntry<KeyboardShortcut>)>();

        public void AddHeader(string title, string text) => Headers.Add(title);

        public void BindHotkey(ConfigEntry<KeyboardShortcut> entry, string label, string description) =>
            Hotkeys.Add((label, entry));
    }
}
