/*
 * Turns on the mod's diagnostic switches through WC_* variables and checks the lines they print.
 * These are the button and sharpness dumps, the input map and the timed performance report.
 */
using Xunit;

namespace WolverineClaws.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void TheDumpsListTheSceneObjects()
    {
        // Eighteen seconds of auto test give the dumps time to run after the claws are built, as
        // the 'after claws' heading shows.
        var game = Game.AutoTest(18f, ("WC_BUTTONSCAN", "1"), ("WC_SHARPDUMP", "1"));
        Assert.Contains("WristMenuButtonEvents on 'PlayerRig/WristMenu' (active=True)", game.Log);
        Assert.Contains("onToggleMenu -> GameObject('WristMenu').SetActive", game.Log);
        Assert.Contains("SHARPDUMP Sandbox (after claws)", game.Log);
        Assert.Contains("== Sabre (SO 'Sabre' type=Blunt)", game.Log);
        Assert.Contains("SharpWeaponManager: canSlash=True canRunThrough=True slashVelocityThreshold=0", game.Log);
        Assert.Contains("== HVRStabbable 'neck' settings 'FleshStabbable'", game.Log);
    }

    [Fact]
    public void TheInputMapListsEachDeviceWithItsControls()
    {
        var game = Game.Run("", env: ("WC_INPUTMAP", "1"));
        Assert.Contains("/XRController-RightHand/secondaryButton", game.Log);
        Assert.Contains("/Keyboard/f8", game.Log);
    }

    [Theory]
    [InlineData("WC_PERF", "PERF Sandbox: 90.0 fps", "claws L=False R=True")]
    [InlineData("WC_PERFONLY", "PERFONLY Sandbox: 90.0 fps", "PERFONLY")]
    public void PerfLogsEveryFiveSecondsOfGameTime(string variable, string line, string also)
    {
        // Six seconds of game time fit one five-second report. F8 pops the right claws, so the
        // PERF line can show R=True.
        var game = Game.Run("key F8\n", 6f, env: (variable, "1"));
        Assert.Contains(line, game.Log);
        Assert.Contains(also, game.Log);
        // PERFONLY does no scene work: no claws are built
        Assert.Equal(variable == "WC_PERF", game.Log.Contains("SNIKT (R)"));
    }
}
