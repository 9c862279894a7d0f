using Xunit;

namespace WolverineClaws.Tests;

public class PopTests
{
    [Fact]
    public void F8PopsAndRetractsTheRightClawsThroughTheFrameLoop()
    {
        string log = Game.Run("wait 1\nkey F8\nwait 3\nkey F8\nwait 1\n");
        Assert.Contains("Scene: Sandbox", log);
        Assert.Contains("SNIKT (R) grab=True", log);
        Assert.Contains("R knuckles: span 8.0 cm", log);
        Assert.True(log.IndexOf("Claws retracted (R)") > log.IndexOf("SNIKT (R)"));
    }
}
