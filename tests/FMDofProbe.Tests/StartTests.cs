using Xunit;

namespace FMDofProbe.Tests;

public class StartTests
{
    [Fact]
    public void F7OpensThePanelWithItsFiveTabsAndClosesIt()
    {
        using var host = new Host();
        var output = host.Run("key f7\nshow\nframes 40\nkey f7\nshow\n");
        var shows = output.Split("rootVisualContainer");
        Assert.Contains("fmdof-panel", shows[1]);
        foreach (var tab in new[] { "Overview", "Squad", "Targets", "Setup", "Ask the DoF" })
            Assert.Contains($"\"{tab}\"", shows[1]);
        Assert.DoesNotContain("fmdof-panel", shows[2]);
    }
}
