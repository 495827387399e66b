/*
 * Checks how IconCache picks a skill's sprite: a sprite already on the skill's config is used
 * first, and otherwise PNG files in the folder named by the SpriteDumpPath setting are matched by
 * skill id or by display name. The tests write PNGs with Game.Png and point the setting at that
 * folder through Game.Run. They then call IconCache.GetIcon directly or read the bar's rendered
 * state from Game.Show. Each test uses its own folder under Game.Folder.
 */
using System.IO;
using System.Linq;
using SpiritValeCooldownManager;
using UnityEngine;
using Xunit;

public class IconTests
{
    private static string Dump(string name) => Path.Combine(Game.Folder, name);

    /// <summary>
    /// The config carries only a display name and no sprite, so any result must come from the dump;
    /// a null name leaves the id as the only key.
    /// </summary>
    private static Sprite Icon(string id, string displayName = null) =>
        IconCache.GetIcon(id, new SkillState { Config = new BaseConfig { DisplayName = displayName } });

    [Fact]
    public void Icons_ComeFromTheDump_ByIdAndByCompactedName()
    {
        // The file gives id 960 and the name FrostNova. Skill 960 matches by id, and skill 961,
        // "Frost Nova", can only match through its name with the space removed.
        Game.Png(Path.Combine(Dump("dump-1"), "960-FrostNova.png"), 64, 32);
        Game.SignIn("icon-1");
        Game.Run($"set 2.Global SpriteDumpPath {Dump("dump-1")}", "learn 960 5 Other", "learn 961 5 Frost Nova",
            "key F3", "click Row_960/Toggle", "click Row_961/Toggle");
        var show = Game.Show();
        Assert.Contains("Bar/Slot_960/Icon sprite=64x32", show);
        Assert.Contains("Bar/Slot_961/Icon sprite=64x32", show);
    }

    [Fact]
    public void GameSprite_ComesBeforeTheDump()
    {
        Game.Png(Path.Combine(Dump("dump-2"), "962-Spark.png"), 64, 32);
        Game.Run($"set 2.Global SpriteDumpPath {Dump("dump-2")}");
        var own = Sprite.Create(new Texture2D(8, 8, TextureFormat.RGBA32, false), new Rect(0, 0, 8, 8), Vector2.zero, 100f);
        Assert.Same(own, IconCache.GetIcon("962", new SkillState { Config = new BaseConfig { Sprite = own } }));
    }

    [Fact]
    public void Index_SkipsSharedassetsAndSubfolders_FirstFileWins_NonPngFails()
    {
        var dir = Dump("dump-3");
        Game.Png(Path.Combine(dir, "970-sharedassets0.png"), 10, 10);
        Game.Png(Path.Combine(dir, "sub", "971-Deep.png"), 10, 10);
        Game.Png(Path.Combine(dir, "Blaze.png"), 8, 8);
        Game.Png(Path.Combine(dir, "972-Blaze.png"), 16, 16);
        File.WriteAllText(Path.Combine(dir, "973-Broken.png"), "not a png");
        Game.Run($"set 2.Global SpriteDumpPath {dir}");

        // The id prefix of a sharedassets file is still indexed, but its name part is not, so the
        // x970 lookup by that name finds nothing.
        Assert.NotNull(Icon("970"));
        Assert.Null(Icon("x970", "sharedassets0"));
        // A PNG in a subfolder is not indexed by id or by name.
        Assert.Null(Icon("971"));
        Assert.Null(Icon("x971", "Deep"));
        // Both Blaze.png and 972-Blaze.png give the name Blaze, and only the first one found is
        // kept, so the expected width depends on the listing order: 16 if 972-Blaze.png comes
        // first, otherwise 8.
        var first = Directory.EnumerateFiles(dir, "*.png").First(f => f.Contains("Blaze"));
        Assert.Equal(first.EndsWith("972-Blaze.png") ? 16 : 8, Icon("x972", "Blaze").texture.width);
        // A .png file that holds no image gives null rather than an exception.
        Assert.Null(Icon("973"));
    }

    [Fact]
    public void ChangedPath_Reindexes_AndAMissingFolderLogsAWarning()
    {
        Game.Png(Path.Combine(Dump("dump-4"), "975-Frost.png"), 10, 10);
        Game.Png(Path.Combine(Dump("dump-5"), "976-Frost.png"), 20, 20);
        Game.Run($"set 2.Global SpriteDumpPath {Dump("dump-4")}");
        // While dump-4 is set, id 976 from dump-5 is unknown; setting the new path rebuilds the
        // index.
        Assert.Null(Icon("976"));
        Game.Run($"set 2.Global SpriteDumpPath {Dump("dump-5")}");
        Assert.Equal(20, Icon("976").texture.width);

        // The warning about the missing folder is caught during the next lookup.
        Game.Run($"set 2.Global SpriteDumpPath {Dump("missing")}");
        Assert.Contains("Sprite dump path missing", Game.Log(() => Icon("977")));
    }
}
