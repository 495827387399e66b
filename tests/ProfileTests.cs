/*
 * Checks per-character JSON profiles in CharacterSession.ProfilesDirectory. A profile is created
 * on sign-in and written after a panel change. It is reloaded separately for each character,
 * seeded from migrated old keys, clamped to slider ranges, and rebuilt when its file can't be
 * parsed.
 */
using System.IO;
using SpiritValeCooldownManager;
using Xunit;

public class ProfileTests
{
    [Fact]
    public void Profile_KeepsEachCharactersSettings_AcrossSignOutAndIn()
    {
        Game.SignIn("prof-a");
        Assert.True(File.Exists(Path.Combine(CharacterSession.ProfilesDirectory, "prof-a.json")));
        Game.Run("key F3", "slide SizeSlider/Track 72", "wait 0.05");
        Assert.Contains("\"IconSize\": 72", Game.ProfileText("prof-a"));

        // Signing out hides the config panel and removes the bar.
        Game.Run("signout");
        Assert.False(ConfigUi.Visible);
        Assert.DoesNotContain("SVCM_CooldownOverlay/Bar", Game.Show());

        // A new character starts at the default 64, while prof-a gets its saved 72 back.
        Game.SignIn("prof-b");
        Assert.Equal(64f, CharacterSession.Active.IconSize);
        Game.SignIn("prof-a");
        Assert.Equal(72f, CharacterSession.Active.IconSize);
    }

    [Fact]
    public void NewProfile_TakesTheSeedsMigratedFromOldKeys()
    {
        Game.SignIn("prof-seed");
        var text = Game.ProfileText("prof-seed");
        Assert.Contains("\"IconSize\": 64", text);
        Assert.Contains("\"WindowPosX\": -300", text);
        Assert.Contains("\"OverlayOpacity\": 70", text);
    }

    [Fact]
    public void Clamp_HoldsValuesToTheSliderRanges()
    {
        // Clamp ranges are IconSize 24–96, OverlayOpacity 10–100, SkillsPerLine 1–16 and gaps
        // 0–48; for example 10 rises to 24 and 200 falls to 96.
        var low = new CharacterProfile { IconSize = 10, OverlayOpacity = 1, SkillsPerLine = 0, GapX = -5, GapY = -1 };
        low.Clamp();
        Assert.Equal((24f, 10f, 1, 0f, 0f), (low.IconSize, low.OverlayOpacity, low.SkillsPerLine, low.GapX, low.GapY));
        var high = new CharacterProfile { IconSize = 200, OverlayOpacity = 500, SkillsPerLine = 40, GapX = 49, GapY = 99 };
        high.Clamp();
        Assert.Equal((96f, 100f, 16, 48f, 48f), (high.IconSize, high.OverlayOpacity, high.SkillsPerLine, high.GapX, high.GapY));
    }

    [Fact]
    public void UnreadableProfile_IsSeededAnewWithAWarning()
    {
        // A profile file holding broken JSON logs "unreadable" and is replaced by a seeded profile
        // with IconSize 64.
        Directory.CreateDirectory(CharacterSession.ProfilesDirectory);
        File.WriteAllText(Path.Combine(CharacterSession.ProfilesDirectory, "prof-bad.json"), "{not json");
        var log = Game.Log(() => Game.SignIn("prof-bad"));
        Assert.Contains("unreadable", log);
        Assert.Equal(64f, CharacterSession.Active.IconSize);
        Assert.Contains("\"IconSize\": 64", Game.ProfileText("prof-bad"));
    }
}
