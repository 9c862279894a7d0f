/*
 * Runs the mod's developer test modes through Game.AutoTest, which takes a run length in seconds
 * and environment variable pairs that pick a mode. Each test then checks exact log lines, numbers
 * read just after a log prefix with game.After, counts of written files, or image sizes from
 * game.Png.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace WolverineClaws.Tests;

// Each developer test mode, run by the right hand after the autotest pop, reaches its last line with figures the
// mod measured in the scene and writes its shots.
public class TestModeTests
{
    [Fact]
    public void AutotestAloneHoldsShootsRetractsAndPopsAgain()
    {
        var game = Game.AutoTest(6f);
        Assert.Contains("AUTOTEST R: held=WolverineClaws_R dist=0.000 active=True", game.Log);
        Assert.Contains("AUTOTEST L after retract: claws=False handGrabbing=False", game.Log);
        Assert.Contains("AUTOTEST R re-pop", game.Log);
        Assert.Contains("Blood ready on 3/3 claws", game.Log);
        // Without any mode variable the autotest still writes its front shot, 1280 by 960.
        Assert.Equal((1280, 960), game.Png("R_k_front.png"));
    }

    [Fact]
    public void ThePhotoSetWritesThirteenShots()
    {
        var game = Game.AutoTest(3f, ("WC_PHOTO", "1"));
        Assert.Contains("PHOTO set done", game.Log);
        // Photo files are matched by a backslash before their name, so this check expects Windows
        // paths under UserData.
        Assert.Equal(13, Directory.GetFiles(Path.Combine(game.Folder, "UserData")).Count(f => f.Contains("\\photo_")));
    }

    [Fact]
    public void TheBloodTestPaintsTheOuterClawOnly()
    {
        var game = Game.AutoTest(4f, ("WC_BLOODTEST", "1"));
        // The outer claw is repainted with the game's paint shader, while the middle claw keeps
        // its own metal material and Lit shader.
        Assert.Contains("BLOOD after paint: 'Blade2' mats=1 [Adamantium | Shader Graphs/PaintCel2Specular]", game.Log);
        Assert.Contains("BLOOD unpainted middle claw: 'Blade1' mats=1 [AdamantiumMetal | Universal Render Pipeline/Lit]", game.Log);
        Assert.Contains("BLOOD material claw: 'AdamantiumMetal' shader 'Universal Render Pipeline/Lit' keywords [_NORMALMAP _METALLICSPECGLOSSMAP]", game.Log);
        Assert.Contains("BLOOD test done", game.Log);
        Assert.Equal((1280, 960), game.Png("blood_outer_close.png"));
    }

    [Fact]
    public void TheMeasuredThrustGoesThroughTheChest()
    {
        var game = Game.AutoTest(8f, ("WC_DRIVETEST", "2"));
        Assert.Contains("DRIVE test done", game.Log);
        // The chest is measured at 22, so a deepest tip above 22 means the claw came out the far
        // side.
        Assert.Equal(22f, game.After("(chest is "));
        Assert.True(game.After("DRIVE2 RESULT: deepest tip ") > 22f);
        Assert.Contains("WENT THROUGH", game.Log);
    }

    [Fact]
    public void TheGamesOwnSabreOpensSlashesInTheChest()
    {
        var game = Game.AutoTest(8f, ("WC_DRIVETEST", "3"));
        Assert.Contains("grabbed=True", game.Log);
        Assert.True(game.After("REF RESULT 'Sabre' at 1 m/s: deepest tip ") > 0f);
        Assert.True(game.After("slashes=") > 0);
        Assert.Contains("DRIVE test done", game.Log);
        // with no dummy to drive at, the test ends and gives the controller its tracking back
        System.Environment.SetEnvironmentVariable("WC_DRIVETEST", "3");
        try
        {
            var alone = Game.AutoTest(0.5f);
            Game.Find("HatterDummy").SetActive(false);
            alone.Then("wait 5");
            Assert.Contains("REF no dummy", alone.Log);
            Assert.True(GameStandIn.StandInGame.Tracker(false).enabled);
        }
        finally { System.Environment.SetEnvironmentVariable("WC_DRIVETEST", null); }
    }

    [Fact]
    public void TheSwipeSeversTheNeck()
    {
        var game = Game.AutoTest(8f, ("WC_DRIVETEST", "4"));
        // the claws' own cut count runs for the whole process, as in the game
        Assert.Matches("SWIPE RESULT 'neck': severed 1 \\(by the claws' own cut [0-9]+\\), joints 5 -> 3, parts 6 -> 4", game.Log);
        Assert.Contains("bloody claws 3/3", game.Log);
        Assert.Contains("DRIVE test done", game.Log);
    }

    [Fact]
    public void TheIconShotsFrameClawsAndHandCleanAndBloody()
    {
        var game = Game.AutoTest(6f, ("WC_DRIVETEST", "5"));
        Assert.Contains("ICON claws 4 renderers, hand: RightHandMesh; layers Default, Player", game.Log);
        Assert.Contains("ICON test done", game.Log);
        Assert.Equal((1024, 1024), game.Png("icon_hero_f_blood.png"));
    }

    [Fact]
    public void TheThrownClawsCutTheNeckOffInTheSlashTest()
    {
        var game = Game.AutoTest(5f, ("WC_SLASHTEST", "1"));
        // The thrown claws must give the same neck result as the swipe, with all 3 claws bloody.
        Assert.Contains("SLASH result: joints 5 -> 3 (cut 2), parts under body 6 -> 4, bloody claws 3/3 (sharp=new)", game.Log);
        Assert.Contains("SLASH test done", game.Log);
    }

    [Fact]
    public void TheThrownClawsRunThroughTheChestInTheHitTest()
    {
        var game = Game.AutoTest(5f, ("WC_HITTEST", "1"));
        // As in the drive test, a tip depth above 22 means the thrown claw passed through the
        // chest.
        Assert.True(game.After("HIT Blade1: bloody=True tip depth past the body surface=") > 22f);
        Assert.True(game.After("HIT game cut events: slashes=") > 0);
        Assert.Contains("HIT test done", game.Log);
    }

    [Fact]
    public void TheLockHoldsTheDrawnClawsThroughTheSwing()
    {
        var locked = Game.AutoTest(9f, ("WC_SWINGTEST", "1"));
        Assert.Contains("SWING test done", locked.Log);
        // The same swing runs twice, once with WC_NOLOCK set, so the gap between the two drift
        // limits shows what the lock does.
        var loose = Game.AutoTest(9f, ("WC_SWINGTEST", "1"), ("WC_NOLOCK", "1"));
        Assert.True(locked.After("SWING AS DRAWN: worst drift ") < 5f);
        // Drift under 5 with the lock and over 10 without it leaves no overlap, so a run between
        // the two limits fails one of the checks.
        Assert.True(loose.After("SWING AS DRAWN: worst drift ") > 10f);
    }
}
