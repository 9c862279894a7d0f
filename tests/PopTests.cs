/*
 * Checks how the claws pop and retract through Game.Run's frame loop. It covers keyboard F8,
 * controller buttons picked by controller type or by the ClawButton preference, the
 * fist-and-trigger toggle, and the rule that a hand holding something must drop it first. A last
 * test measures where blade 1 sits against the hand's bones while the hand moves, with and without
 * the lock.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace WolverineClaws.Tests;

public class PopTests
{
    [Fact]
    public void F8PopsAndRetractsTheRightClawsThroughTheFrameLoop()
    {
        // F8 pops the claws at 1 s, and the second F8 three seconds later retracts them.
        var game = Game.Run("wait 1\nkey F8\nwait 3\nkey F8\nwait 1\n");
        Assert.Contains("Scene: Sandbox", game.Log);
        Assert.Contains("SNIKT (R) grab=True", game.Log);
        Assert.Contains("R knuckles: span 8.0 cm", game.Log);
        Assert.True(game.Log.IndexOf("Claws retracted (R)") > game.Log.IndexOf("SNIKT (R)"));
        // the game resets the sharpness switches, so they are set three times, but remembered and logged once
        Assert.Single(Regex.Matches(game.Log, "Claws sharpened"));
    }

    [Fact]
    public void TheBButtonPopsAndRetractsAndXDoesNothing()
    {
        // On the right hand, B pops and a second B retracts. The left X press between them must
        // pop nothing.
        var game = Game.Run("wait 0.5\npress right secondary\nwait 1\npress left primary\nwait 0.5\npress right secondary\nwait 0.5\n");
        Assert.Contains("Right controller: Oculus -> claws on B", game.Log);
        Assert.Contains("SNIKT (R) grab=True", game.Log);
        Assert.DoesNotContain("SNIKT (L)", game.Log);
        Assert.Contains("Claws retracted (R)", game.Log);
    }

    [Theory]
    [InlineData("Vive", "menu", "claws on Menu")]
    [InlineData("WMR", "trackpad", "claws on trackpad click")]
    [InlineData("Knuckles", "secondary", "claws on B")]
    public void AutoPicksTheButtonByControllerType(string type, string button, string label)
    {
        // an unknown ClawButton name falls back to Auto
        var game = Game.Run($"controller right {type}\nwait 0.5\npress right {button}\nwait 1\n", preferences: "ClawButton = Sideways\n");
        // The log pairs each controller type with the button Auto chose, and the press on that
        // button must pop the claws.
        Assert.Contains($"Right controller: {type} -> {label}", game.Log);
        Assert.Contains("SNIKT (R) grab=True", game.Log);
    }

    [Fact]
    public void FistAndTriggerToggleOnceWhileHeld()
    {
        // Grip and trigger held together pop once, however long they are held. Letting the trigger
        // drop to 0.2 and raising it again toggles a second time, which retracts.
        var game = Game.Run("hold right grip 0.9\nhold right trigger 0.9\nwait 2\nhold right trigger 0.2\nwait 0.2\nhold right trigger 0.9\nwait 0.5\n",
            preferences: "ClawButton = FistTrigger\n");
        Assert.Single(Regex.Matches(game.Log, "SNIKT \\(R\\)"));
        Assert.Contains("Claws retracted (R)", game.Log);
    }

    [Fact]
    public void AFullHandMustDropFirstAndTheClawsLeaveWhenLetGoOrWhenAnotherThingIsGrabbed()
    {
        // Each F8 while the Sabre is held is refused. Dropping it lets the next F8 pop. The second
        // grab retracts the claws, and so does the last drop. That gives two pops and two
        // retractions.
        var game = Game.Run("grab right Sabre\nwait 0.2\nkey F8\nwait 0.2\ndrop right\nkey F8\nwait 1\ngrab right Sabre\nwait 0.2\nkey F8\nwait 0.2\n" +
                            "drop right\nkey F8\nwait 1\ndrop right\nwait 0.2\n");
        Assert.Contains("R hand is holding Sabre; drop it first", game.Log);
        Assert.Equal(2, Regex.Matches(game.Log, "SNIKT \\(R\\) grab=True").Count);
        Assert.Equal(2, Regex.Matches(game.Log, "Claws retracted \\(R\\)").Count);
    }

    // Blade 1 sits between the middle and ring knuckles; the claws trail the moving hand by a physics step, and
    // LateUpdate's lock puts the blades back unless WC_NOLOCK is set.
    [Theory]
    [InlineData(null, 0.005f, 0f)]
    [InlineData("1", 1f, 0.01f)]
    public void TheLockKeepsTheBladesBetweenTheKnucklesWhileTheHandMoves(string noLock, float most, float least)
    {
        Game.Run("key F8\nwait 1.5\nmove right 0 0.1 0.3 0.2\n", env: ("WC_NOLOCK", noLock));
        // Hand(false) is taken as the right hand, since only the right claws are popped in this
        // run.
        var hand = GameStandIn.StandInGame.Hand(false).HandAnimator.Hand;
        // The midpoint of the middle and ring fingers' bone 1 is where blade 1 should sit.
        var gap = (hand.Middle.Bones[1].Transform.position + hand.Ring.Bones[1].Transform.position) * 0.5f;
        float off = Vector3.Distance(Game.Find("WolverineClaws_R").transform.Find("Colliders/Blade1").position, gap);
        // With the lock on, the blade must stay within 5 mm. With WC_NOLOCK it must be at least 1
        // cm off, and under 1 m.
        Assert.InRange(off, least, most);
    }
}
