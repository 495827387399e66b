/*
 * Drives the cooldown bar through the host's text commands and checks slot layout, the countdown
 * fill and seconds, the fill's fallback total, and hiding behind game menus. Each test signs in a
 * character of its own.
 */
using Xunit;

public class BarTests
{
    [Fact]
    public void Bar_LaysOutSlotsInGridOrder_ForBothLayouts()
    {
        Game.SignIn("bar-1");
        Game.Run("learn 930 5 A", "learn 931 5 B", "learn 932 5 C", "learn 933 5 D", "learn 934 5 E", "key F3",
            "click Row_930/Toggle", "click Row_931/Toggle", "click Row_932/Toggle", "click Row_933/Toggle",
            "click Row_934/Toggle", "slide PerLineSlider/Track 2");
        // At two per line the five slots form columns at x = -35 and 35 and rows at y = 70, 0 and
        // -70, so the fifth slot starts the third row at (-35, -70).
        var show = Game.Show();
        Assert.Contains("Bar/Slot_930 pos=(-35, 70)", show);
        Assert.Contains("Bar/Slot_931 pos=(35, 70)", show);
        Assert.Contains("Bar/Slot_932 pos=(-35, 0)", show);
        Assert.Contains("Bar/Slot_934 pos=(-35, -70)", show);

        // Vertical swaps the axes: two slots per column at y = 35 and -35, with columns stepping
        // right from x = -70.
        show = Game.Run("click OrientV", "show");
        Assert.Contains("Bar/Slot_930 pos=(-70, 35)", show);
        Assert.Contains("Bar/Slot_931 pos=(-70, -35)", show);
        Assert.Contains("Bar/Slot_932 pos=(0, 35)", show);
        Assert.Contains("Bar/Slot_934 pos=(70, 35)", show);
    }

    [Fact]
    public void Bar_CountsACooldownDown_InFillAndSeconds()
    {
        Game.SignIn("bar-2");
        Game.Run("learn 940 16 A", "key F3", "click Row_940/Toggle", "click Close", "cast 940", "wait 2.5");
        // With 16 as the total, 2.5 s in leaves 13.5 s, which gives a fill of 13.5/16 ≈ 0.84 and
        // shows 14 when rounded up.
        Assert.Contains("Slot_940/Fill fill=0.84", Game.Show());
        Assert.Contains("Slot_940/Sec \"14\"", Game.Show());

        // Whole seconds rounded up from 10 s on; one decimal under it; blank under 0.05 s.
        var state = App.Player.Skills.Skills["940"];
        state.CurrentCooldown = 10.1f;
        // 10.1 less the 0.02 s wait is 10.08, which rounds up to 11; below, 9.25 becomes 9.23 and
        // shows 9.2.
        Assert.Contains("Slot_940/Sec \"11\"", Game.Run("wait 0.02", "show"));
        state.CurrentCooldown = 9.25f;
        Assert.Contains("Slot_940/Sec \"9.2\"", Game.Run("wait 0.02", "show"));
        state.CurrentCooldown = 0.06f;
        // 0.06 less 0.02 leaves 0.04, under 0.05, so the seconds vanish while the cooldown still
        // runs.
        var show = Game.Run("wait 0.02", "show");
        Assert.DoesNotContain("Slot_940/Sec", show);
        Assert.Contains("Slot_940/Fill fill=0.00", show);

        Game.Run("wait 0.1");
        Assert.False(state.IsOnCooldown);
        Assert.DoesNotContain("Slot_940/Sec", Game.Show());
    }

    [Fact]
    public void Fill_FallsBackToCooldownValue_AndIsFullWithNoKnownTotal()
    {
        Game.SignIn("bar-3");
        Game.Run("learn 950 0 A", "key F3", "click Row_950/Toggle", "click Close");
        var state = App.Player.Skills.Skills["950"];
        state.IsOnCooldown = true;
        state.CurrentCooldown = 5f;
        state.CooldownValue = 10f;
        // About 5 of 10 gives 0.50; with CooldownValue also 0 there is no total, and the fill
        // stays full.
        Assert.Contains("Slot_950/Fill fill=0.50", Game.Run("wait 0.02", "show"));
        state.CooldownValue = 0f;
        Assert.Contains("Slot_950/Fill fill=1.00", Game.Run("wait 0.02", "show"));
    }

    [Theory]
    [InlineData("Settings")]
    [InlineData("Map")]
    [InlineData("Friends")]
    [InlineData("Death")]
    [InlineData("IsLoading")]
    public void Bar_HidesWhileAGameMenuIsOpen_UnlessThePanelIs(string menu)
    {
        Game.SignIn("bar-4");
        try
        {
            Game.Run($"ui {menu} on", "wait 0.1");
            Assert.DoesNotContain("SVCM_CooldownOverlay/Bar", Game.Show());
            Game.Run("key F3");
            Assert.Contains("SVCM_CooldownOverlay/Bar", Game.Show());
        }
        finally
        {
            // Runs even if the test fails, because every test shares one host and would inherit
            // the open menu and panel.
            Game.Run($"ui {menu} off", "click Close", "wait 0.1");
        }
        Assert.Contains("SVCM_CooldownOverlay/Bar", Game.Show());
    }
}
