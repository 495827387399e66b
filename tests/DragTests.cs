/*
 * Drags the panel's handle and the bar, then checks that each character keeps its own positions,
 * that drags stay on screen, and that the bar moves only while the panel is open.
 */
using Xunit;

public class DragTests
{
    [Fact]
    public void Dragging_MovesWindowAndBar_KeptPerCharacter()
    {
        Game.SignIn("drag-1");
        Game.Run("key F3", "drag DragHandle 100 -50", "drag Bar 60 0");
        var show = Game.Show();
        // Starting from (-300, 40) and (0, -420), the drags add (100, -50) and (60, 0).
        Assert.Contains("SVCM_Config/Border pos=(-200, -10)", show);
        Assert.Contains("SVCM_CooldownOverlay/Bar pos=(60, -420)", show);

        Game.SignIn("drag-2");
        show = Game.Run("key F3", "show");
        // A new character gets the starting positions, not those of drag-1.
        Assert.Contains("SVCM_Config/Border pos=(-300, 40)", show);
        Assert.Contains("SVCM_CooldownOverlay/Bar pos=(0, -420)", show);

        Game.SignIn("drag-1");
        show = Game.Run("key F3", "show");
        Assert.Contains("SVCM_Config/Border pos=(-200, -10)", show);
        Assert.Contains("SVCM_CooldownOverlay/Bar pos=(60, -420)", show);
    }

    [Fact]
    public void Dragging_IsHeldInsideTheScreen_AndTheBarOnlyMovesWhileThePanelIsOpen()
    {
        Game.SignIn("drag-3");
        Game.Run("key F3", "drag DragHandle 3000 3000", "drag Bar -3000 0");
        var show = Game.Show();
        Assert.Contains("SVCM_Config/Border pos=(896.1, 431.1)", show);
        Assert.Contains("SVCM_CooldownOverlay/Bar pos=(-952, -420)", show);

        Game.Run("click Close", "drag Bar 100 0");
        Assert.Contains("SVCM_CooldownOverlay/Bar pos=(-952, -420)", Game.Show());
    }
}
