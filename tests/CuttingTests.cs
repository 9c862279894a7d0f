/*
 * Drives claw cutting end to end through Game.Run, which plays scripted commands. A right-hand
 * sweep across the dummy's neck must cut the neck off only when it is fast and no switch turns
 * cutting off. The cut leaves the blades bloody until a clean command puts the claw material back.
 * The drive test must report its counts in the log. Each test reads the printed log and the scene
 * left behind through Game.Find, and Then continues the same run.
 */
using System.Text.RegularExpressions;
using Il2Cpp;
using UnityEngine;
using Xunit;

namespace WolverineClaws.Tests;

public class CuttingTests
{
    // The right claws, out, are raised to the neck's height off to the dummy's side, then swept across the neck.
    private static Game SweepThroughTheNeck(float seconds, params (string, string)[] env) =>
        Game.Run($"wait 0.3\nkey F8\nwait 1.5\nmove right 0.3 0.3 0.35 1\nwait 0.5\nmove right -0.6 0 0 {seconds}\nwait 1\n", env: env);

    /// <summary>
    /// Finds blade i's renderer under the claw object of the given side, 'R' or 'L'. The bloodiness
    /// and material checks below read this renderer.
    /// </summary>
    private static Renderer Blade(int i, char side = 'R') => Game.Find("WolverineClaws_" + side).transform.Find($"Colliders/Blade{i}").GetComponent<Renderer>();

    [Fact]
    public void AFastSweepCutsTheNeckOffAndTheBladesComeOutBloodyUntilThePaintIsWiped()
    {
        // The seconds value is the length of the last move, so 0.1 crosses the neck about twenty
        // times faster than the 2 used in the slow case.
        var game = SweepThroughTheNeck(0.1f);
        Assert.Matches("CLAW cut off 'HatterDummy/neck' at [0-9.]+ m/s", game.Log);
        // Exactly one cut is logged, so the neck is taken off once even though several blades pass
        // through it.
        Assert.Single(Regex.Matches(game.Log, "CLAW cut off"));
        var neck = Game.Find("neck");
        // A null parent means the neck is now a root object, cut off the dummy.
        Assert.Null(neck.transform.parent);
        Assert.True(neck.GetComponent<SliceableBodyPart>().setSliced);
        Assert.True(ClawBlood.IsBloody(Blade(1)));
        Assert.StartsWith("Shader Graphs/PaintCel", Blade(1).sharedMaterial.shader.name);

        // Then keeps the same scene and log, so the clean command acts on the blades bloodied
        // above.
        game.Then("clean\n");
        Assert.False(ClawBlood.IsBloody(Blade(1)));
        Assert.Equal("AdamantiumMetal", Blade(1).sharedMaterial.name);

        // With both out, retracting the right claws leaves the left ones a live blood material; the second pop reuses the claw material.
        game.Then("key F7\nwait 1.5\nkey F8\nmove left 0 0 0.3 1\nwait 0.5\nmove left 0.5 0 0 0.1\nwait 1\nkey F8\nwait 0.5\n");
        // Retracting the right claws must not take the left blades' material away.
        Assert.True(ClawBlood.IsBloody(Blade(1, 'L')) && Blade(1, 'L').sharedMaterial != null);
        // The message counts across the whole log, so the material made at the first pop serves
        // the second pop.
        Assert.Single(Regex.Matches(game.Log, "Claw material based on"));
        game.Then("clean\n");
        Assert.Equal("AdamantiumMetal", Blade(1, 'L').sharedMaterial.name);
    }

    [Theory]
    [InlineData(2f, null)]
    [InlineData(0.1f, "WC_NOSEVER")]
    [InlineData(0.1f, "WC_OLDSHARP")]
    public void ASlowSweepOrASwitchedOffCutLeavesTheNeckOn(float seconds, string off)
    {
        // When no switch is given, WC_NONE is set so Run still gets one pair. Run clears it when
        // the run ends.
        var game = SweepThroughTheNeck(seconds, (off ?? "WC_NONE", "1"));
        Assert.DoesNotContain("CLAW cut off", game.Log);
        Assert.Equal("neck", Game.Find("head").transform.parent.name);
        Assert.NotNull(Game.Find("neck").transform.parent);
    }

    [Fact]
    public void TheDriveTestCountsTheGameCutsAndSoftensTheStickyJoints()
    {
        // After fails the test when its text is missing, so each number read here also proves the
        // line was printed.
        var game = Game.AutoTest(6f, ("WC_DRIVETEST", "1"));
        Assert.Contains("DRIVE test done", game.Log);
        Assert.Contains("sharp=new", game.Log);
        Assert.True(game.After("DRIVE SLASH: game cut events slashes=") > 0);
        Assert.True(game.After("parts softened ") > 0);
        Assert.True(game.After("DRIVE STAB: deepest tip ") > 22f);
    }

    [Fact]
    public void WithTheOldSharpnessTheClawsAreLeftAsTheGameMadeThem()
    {
        var game = Game.AutoTest(6f, ("WC_DRIVETEST", "1"), ("WC_OLDSHARP", "1"));
        Assert.DoesNotContain("Claws sharpened", game.Log);
        // With the old sharpness, no cut events happen and the body keeps all 5 joints.
        Assert.Contains("DRIVE SLASH: game cut events slashes=0 slices=0, body joints 5 -> 5, parts softened 0; stabfix=True sharp=old", game.Log);
    }
}
