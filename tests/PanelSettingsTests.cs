using SpiritValeCooldownManager;
using UnityEngine;
using Xunit;

public class PanelSettingsTests
{
    [Fact]
    public void PanelSettings_ReachTheProfileAndTheBar()
    {
        Game.SignIn("panel-1");
        Game.Run("learn 910 5 A", "learn 911 5 B", "learn 912 5 C", "key F3",
            "click Row_910/Toggle", "click Row_911/Toggle", "click Row_912/Toggle");

        // Size 40 with a 10 gap puts slot centres 50 apart across, and with a 20 gap 60 apart
        // down, giving ±25 and ±30. With 2 per line, the third slot wraps to the second row.
        Game.Run("slide SizeSlider/Track 40", "slide OpacitySlider/Track 40",
            "slide PerLineSlider/Track 2", "slide GapXSlider/Track 10", "slide GapYSlider/Track 20");
        var show = Game.Show();
        Assert.Contains("Bar/Slot_910 pos=(-25, 30) size=(40, 40)", show);
        Assert.Contains("Bar/Slot_911 pos=(25, 30) size=(40, 40)", show);
        Assert.Contains("Bar/Slot_912 pos=(-25, -30) size=(40, 40)", show);
        // An opacity slider value of 40 becomes a CanvasGroup alpha of 0.4, compared to 3
        // decimals.
        Assert.Equal(0.4f, Game.Object("Bar").GetComponent<CanvasGroup>().alpha, 3);

        // In vertical layout the lines run down, so 911 moves from the first row's right to the
        // first column's lower slot.
        Game.Run("click OrientV");
        Assert.Contains("Bar/Slot_911 pos=(-25, -30)", Game.Show());

        // Turning the overlay off removes the bar and shows an "Overlay OFF" status, and every
        // change is kept on the profile and in its JSON.
        Game.Run("click OverlayToggle");
        Assert.DoesNotContain("SVCM_CooldownOverlay/Bar", Game.Show());
        Assert.Contains("Overlay OFF", Game.Show());

        var p = CharacterSession.Active;
        Assert.Equal((false, 40f, 40f, true, 2, 10f, 20f),
            (p.ShowOverlay, p.IconSize, p.OverlayOpacity, p.VerticalLayout, p.SkillsPerLine, p.GapX, p.GapY));
        Assert.Contains("\"VerticalLayout\": true", Game.ProfileText("panel-1"));
    }
}
