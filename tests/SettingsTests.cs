/*
 * Checks that values in the preferences text reach the running mod. Each test runs a short key and
 * wait script through Game.Run, then reads blade positions under the right claw object or lines of
 * the game log.
 */
using Xunit;

namespace WolverineClaws.Tests;

public class SettingsTests
{
    [Fact]
    public void ClawLengthFromThePreferencesFileSetsTheBuiltBlades()
    {
        var game = Game.Run("wait 0.2\nkey F8\nwait 1\n", preferences: "ClawLength = 0.25\n");
        var claws = Game.Find("WolverineClaws_R").transform;
        // the middle claw's stab tip sits at its full length, the outer ones at 94% of it
        Assert.Equal(0.25f, claws.Find("Colliders/Blade1/Stabber1").localPosition.y, 3);
        Assert.Equal(0.235f, claws.Find("Colliders/Blade0/Stabber0").localPosition.y, 3);
        // The file sets no button, so the log must still show the Auto value.
        Assert.Contains("ClawButton = Auto", game.Log);
    }

    [Fact]
    public void ButtonAndKeyFromTheFileReplaceTheDefaults()
    {
        var game = Game.Run("wait 0.2\npress right secondary\nkey F8\nwait 0.5\npress right primary\nwait 1\nkey F6\nwait 0.5\n",
            preferences: "ClawButton = \"AX\"\nKeyRight = F6\n");
        // The quotes around AX in the file must not reach the logged value.
        Assert.Contains("ClawButton = AX", game.Log);
        Assert.Contains("Right controller: Oculus -> claws on A", game.Log);
        // The script presses secondary, F8 and primary, yet the whole log may hold exactly one
        // SNIKT (R), and the later F6 press must retract.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(game.Log, "SNIKT \\(R\\)"));
        Assert.Contains("Claws retracted (R)", game.Log);
    }

    [Fact]
    public void WithoutTheKnuckleAnchorTheBladesKeepTheFixedPlacement()
    {
        Game.Run("key F8\nwait 1.5\n", preferences: "AnchorToKnuckles = false\nClawSpacing = 0.03\n");
        var blades = Game.Find("WolverineClaws_R").transform.Find("Colliders");
        // fixed placement: the claws ClawSpacing apart along the grip, KnuckleOffset ahead
        Assert.Equal(0.03f, UnityEngine.Vector3.Distance(blades.Find("Blade0").localPosition, blades.Find("Blade1").localPosition), 4);
        // The file sets no offset, so the 0.035 ahead comes from the unchanged KnuckleOffset.
        Assert.Equal(0.035f, blades.Find("Blade1").localPosition.z, 4);
    }
}
