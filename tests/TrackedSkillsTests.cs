/*
 * Checks the tracked-skills list in the config panel: toggling adds or removes bar slots, Up and
 * Down reorder them, and Refresh adds newly learned skills. Rows stay for tracked ids no longer
 * learned. The status line falls back to the id when the name is empty.
 */
using System;
using Xunit;

public class TrackedSkillsTests
{
    /// <summary>
    /// The trailing space stops Slot_92 from matching Slot_920; -1 means the skill has no slot on
    /// the bar.
    /// </summary>
    private static int SlotIndex(string show, string id) => show.IndexOf("Bar/Slot_" + id + " ", StringComparison.Ordinal);

    [Fact]
    public void TrackedSkills_ToggleReorderAndRefresh()
    {
        Game.SignIn("track-1");
        Game.Run("learn 920 5 A", "learn 921 5 B", "key F3", "click Row_920/Toggle", "click Row_921/Toggle");
        var show = Game.Show();
        // Slots appear in the order the skills were toggled on.
        Assert.True(SlotIndex(show, "920") >= 0 && SlotIndex(show, "920") < SlotIndex(show, "921"));

        Game.Run("click Row_921/Up");
        show = Game.Show();
        Assert.True(SlotIndex(show, "921") < SlotIndex(show, "920"));
        // Past either end nothing moves.
        Game.Run("click Row_921/Up", "click Row_920/Down", "wait 0.05");
        // The saved order is the tracked ids joined by commas, first slot first.
        Assert.Contains("\"SelectedSkills\": \"921,920\"", Game.ProfileText("track-1"));

        // A skill learned after the panel opened gets a row only after Refresh, and it starts
        // untracked.
        Game.Run("learn 922 5 C", "click Refresh");
        Assert.Contains("Row_922/Toggle/L \"OFF\"", Game.Show());
        Game.Run("click Row_920/Toggle");
        // Untoggling 920 removes its slot and lowers the status count to 1.
        Assert.Equal(-1, SlotIndex(Game.Show(), "920"));
        Assert.Contains("Tester · tracked 1 skill(s)", Game.Show());
    }

    [Fact]
    public void TrackedIdNoLongerLearned_StillHasARow()
    {
        Game.SignIn("track-2");
        Game.Run("learn 925 5 Gone", "key F3", "click Row_925/Toggle");
        // With the skill gone from the player, its tracked row still shows, using the id as its
        // name and staying ON.
        App.Player.Skills.Skills.Remove("925");
        Game.Run("click Refresh");
        Assert.Contains("Row_925/Name \"925\"", Game.Show());
        Assert.Contains("Row_925/Toggle/L \"ON\"", Game.Show());
    }

    [Fact]
    public void StatusLine_ShowsTheIdWhenTheNameIsEmpty()
    {
        Game.Run("signout", "signin track-3", "key F3");
        Assert.Contains("Status \"track-3 · tracked 0 skill(s)\"", Game.Show());
    }

    [Fact]
    public void UntrackedRows_CannotBeReordered()
    {
        Game.SignIn("track-4");
        Game.Run("learn 927 5 A", "key F3");
        // Up on an untracked row is rejected as not interactable.
        Assert.Contains("not interactable", Game.Run("click Row_927/Up"));
    }
}
