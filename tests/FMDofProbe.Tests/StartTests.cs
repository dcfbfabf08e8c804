/*
 * Checks how the panel opens, closes and comes back: the toggle key and its rebinding, the guard
 * against a quick second press, minimising to the pill, reattachment after navigation, and the
 * warnings for a missing save or an extra loader folder. Each test uses a fresh Host, and its
 * output is cut at each "show".
 */
using Xunit;

namespace FMDofProbe.Tests;

public class StartTests
{
    // What the example printed, cut at each `show`: [0] before the first, [1] the first tree, …
    static string[] Shows(string output) => output.Split("rootVisualContainer");

    [Fact]
    public void F7OpensThePanelWithItsFiveTabsAndClosesIt()
    {
        using var host = new Host();
        // 40 frames separate the presses, more than the 30-tick guard, so the second press closes
        // the panel.
        var output = host.Run("key f7\nshow\nframes 40\nkey f7\nshow\n");
        var shows = output.Split("rootVisualContainer");
        Assert.Contains("fmdof-panel", shows[1]);
        foreach (var tab in new[] { "Overview", "Squad", "Targets", "Setup", "Ask the DoF" })
            Assert.Contains($"\"{tab}\"", shows[1]);
        Assert.DoesNotContain("fmdof-panel", shows[2]);
    }

    [Fact]
    public void PanelKeyTxtRebindsTheToggle()
    {
        using var host = new Host();
        // "F6\n" works despite its case and trailing newline; after rebinding, F7 opens nothing
        // and F6 opens the panel.
        host.Write("panel_key.txt", "F6\n");
        var shows = Shows(host.Run("key f7\nshow\nframes 40\nkey f6\nshow\n"));
        Assert.DoesNotContain("fmdof-panel", shows[1]);
        Assert.Contains("fmdof-panel", shows[2]);
    }

    [Fact]
    public void AnUnknownKeyNameFallsBackToF7()
    {
        using var host = new Host();
        // An unrecognised key name leaves F7 as the toggle.
        host.Write("panel_key.txt", "f10");
        Assert.Contains("fmdof-panel", Shows(host.Run("key f7\nshow\n"))[1]);
    }

    [Fact]
    public void ASecondPressWithin30TicksIsDropped()
    {
        using var host = new Host();
        // The second press comes 5 frames later, inside the guard, so the panel stays open.
        Assert.Contains("fmdof-panel", Shows(host.Run("key f7\nframes 5\nkey f7\nshow\n"))[1]);
    }

    [Fact]
    public void MinimiseShowsThePillAndAClickOnItRestoresThePanel()
    {
        using var host = new Host();
        // A click on a control holds off row clicks for 250 ms of real time.
        var shows = Shows(host.Run("key f7\nframes 40\nclick fmdof-minimise\nshow\nwait 300\nclick Director of Football\nshow\n"));
        Assert.DoesNotContain("fmdof-panel", shows[1]);
        // The indentation puts the director's pill directly under the pill tray.
        Assert.Contains("torverex-pill-tray\n      torverex-pill-director", shows[1]);
        Assert.Contains("fmdof-panel", shows[2]);
        Assert.DoesNotContain("torverex-pill-director", shows[2]);
    }

    [Fact]
    public void F7WhileMinimisedDismissesThePill()
    {
        using var host = new Host();
        // F7 while minimised removes both the pill and the panel, as the log line confirms.
        var output = host.Run("key f7\nframes 40\nclick fmdof-minimise\nframes 40\nkey f7\nshow\n");
        Assert.Contains("PANEL: hidden from the pill (F7)", output);
        Assert.DoesNotContain("fmdof-panel", Shows(output)[1]);
        Assert.DoesNotContain("torverex-pill-director", Shows(output)[1]);
    }

    [Fact]
    public void TheHeartbeatReattachesThePanelAfterNavigation()
    {
        using var host = new Host();
        // Navigating drops the panel; after 60 frames the heartbeat has put the backdrop and panel
        // back under the new page.
        var shows = Shows(host.Run("key f7\nnavigate Squad page\nshow\nframes 60\nshow\n"));
        Assert.DoesNotContain("fmdof-panel", shows[1]);
        Assert.Contains("Squad page\n    fmdof-backdrop\n    fmdof-panel", shows[2]);
    }

    [Fact]
    public void LoaderHealthWarnsOfMelonLoader()
    {
        using var host = new Host();
        // The folder alone triggers the warning; an empty script still runs startup.
        Directory.CreateDirectory(Path.Combine(host.Game, "MelonLoader"));
        Assert.Contains("[Warning:The Director] LOADER: MelonLoader is installed beside BepInEx", host.Run(""));
    }

    [Fact]
    public void WithNoSaveLoadedF7WarnsAndShowsNothing()
    {
        using var host = new Host();
        // "save off" removes the container root, so F7 only warns. After 40 frames and "save on",
        // F7 opens the panel.
        var output = host.Run("save off\nkey f7\nshow\nframes 40\nsave on\nkey f7\nshow\n");
        Assert.Contains("[Warning:The Director] PANEL: no PanelManager-container root found — is a save loaded?", output);
        Assert.DoesNotContain("fmdof-panel", Shows(output)[1]);
        Assert.Contains("fmdof-panel", Shows(output)[2]);
    }
}
