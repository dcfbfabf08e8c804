/*
 * Checks the panel's tabs against one fixed panel.json. Open writes that file into a fresh Host,
 * opens the panel with F7 and runs 70 frames before the caller's commands. Each test then reads
 * the printed tree, the log, or the files the panel writes back: window_edit.json for window-plan
 * edits and question.txt for questions. Every test makes and disposes its own Host, so no folder
 * is shared between tests.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace FMDofProbe.Tests;

public class PanelTests
{
    // What the core's pipeline would write: one section a renderer, a window plan and the DoF.
    const string Panel = """
        {"title": "Leeds United", "dof": {"name": "Ana María Ruiz"},
         "window": {"id": "w1", "name": "January", "items": [{"kind": "priority", "pos": "CB", "name": "John Smith", "status": "todo", "options": 3}]},
         "sections": [
          {"title": "Recruitment team", "entries": [{"title": "Bob Scout", "row": {"uid": "5", "reports": 12, "ratings": ["Excellent", "Good", "Competent"]}}]},
          {"title": "Transfers", "entries": [{"id": "transfer_budget", "title": "Transfer budget", "big": "£22.0M", "label": "transfer budget remaining"}]},
          {"title": "Recommendations", "entries": [{"badge": "BID", "title": "Bid for John Smith", "ask": "Should we bid for John Smith?"}]},
          {"title": "Squad", "entries": [{"title": "Sam Keeper", "row": {"uid": "7", "age": 27, "last5": [90, 0, 45, 90, 90]}}]},
          {"title": "Shortlist — Ball-playing CB", "entries": [
            {"badge": "SIGN", "title": "John Smith", "row": {"kind": "target", "score": 61, "fee": "£5.0M"}},
            {"badge": "REJECT", "title": "Pete Slow", "row": {"kind": "target", "score": 40, "fee": "£40M"}}]}]}
        """;

    /// <summary>
    /// panel.json is written before the run starts, so it is already present when F7 opens the
    /// panel.
    /// </summary>
    static string Open(Host host, string then)
    {
        host.Write("panel.json", Panel);
        return host.Run("key f7\nframes 70\n" + then);
    }

    [Fact]
    public void OverviewShowsTheRecruitmentStaffAndTheBudgetTile()
    {
        using var host = new Host();
        var shown = Open(host, "show\n");
        // "Potential" does not appear in panel.json, so it must come from the recruitment-staff
        // renderer. The budget tile shows its big value and its label as separate labels.
        foreach (var text in new[] { "Recruitment team", "Bob Scout", "12", "Excellent", "Potential", "Transfer budget", "£22.0M", "transfer budget remaining" })
            Assert.Contains($"\"{text}\"", shown);
        // Sam Keeper is only in the Squad section, so the Overview tab must not draw him.
        Assert.DoesNotContain("Sam Keeper", shown);
    }

    [Fact]
    public void SquadShowsTheSquadTableWithTheLastFiveBars()
    {
        using var host = new Host();
        var lines = Open(host, "click Squad\nshow\n").Split('\n');
        Assert.Contains(lines, l => l.Trim() == "Label \"Sam Keeper\"");
        var bars = Array.FindIndex(lines, l => l.Trim() == "fmdof-last5");
        // last5 holds five values, including a 0, so exactly five VisualElement lines must follow
        // the fmdof-last5 line before anything else appears.
        Assert.Equal(5, lines.Skip(bars + 1).TakeWhile(l => l.Trim() == "VisualElement").Count());
    }

    [Fact]
    public void TargetsShowsTheConclusionAndTheWindowPlanWhoseLinksEditIt()
    {
        using var host = new Host();
        // The two shortlist entries, one SIGN and one REJECT, produce the "Vetted 2: 1 to sign and
        // 1 rejected." summary, and the window item's pos CB gives "SIGN: CB". "Other target" is
        // clicked twice, with 70 frames between the clicks.
        var shown = Open(host, "click Targets\nshow\nclick Other target\nframes 70\nclick Other target\n");
        foreach (var text in new[] { "John Smith is the one to sign.", "Vetted 2: 1 to sign and 1 rejected.", "January window plan", "SIGN: CB" })
            Assert.Contains($"\"{text}\"", shown);
        // The file is reparsed on every call, so each assertion sees it as it is at that moment.
        JsonNode Edit() => JsonNode.Parse(File.ReadAllText(Path.Combine(host.ModDir, "window_edit.json")))!;
        // The second click starts from the first, which panel.json's window.edits carried back.
        Assert.Equal(("w1", 2), ((string)Edit()["id"]!, (int)Edit()["target_skip"]!["CB"]!));
        // This is a separate run: clicking Remove lists CB under removed and clears its
        // target_skip entry.
        host.Run("key f7\nframes 70\nclick Targets\nclick Remove\n");
        Assert.Equal("CB", (string)Edit()["removed"]![0]!);
        Assert.Null(Edit()["target_skip"]!["CB"]);
    }

    [Fact]
    public void InTheGamesGermanAShortlistShowsFmsGermanWordForItsRole()
    {
        using var host = new Host();
        host.Write("panel.json", """{"sections": [{"title": "Shortlist — Poacher", "entries": [{"title": "John Smith", "row": {"kind": "target"}}]}]}""");
        // With the game set to German, only the role part of the shortlist title is replaced; the
        // "Shortlist —" prefix stays as it is.
        Assert.Contains("\"Shortlist — Knipser\"", host.Run("language German\nkey f7\nframes 70\nclick Targets\nshow\n"));
    }

    [Fact]
    public void ARowsAskSendsItsQuestionFromTheChat()
    {
        using var host = new Host();
        // Clicking a recommendation row by its title sends that row's ask text rather than its
        // title, and opens the chat dock.
        var shown = Open(host, "click Bid for John Smith\nshow\n");
        Assert.Equal("Should we bid for John Smith?", File.ReadAllText(Path.Combine(host.ModDir, "question.txt")));
        Assert.Contains("fmdof-chat-dock", shown);
    }

    [Fact]
    public void ABrokenPanelJsonKeepsTheLastPanel()
    {
        using var host = new Host();
        // The "write" command replaces panel.json mid-run with truncated JSON; 60 frames then give
        // the panel time to try reading it again.
        var output = Open(host, "write panel.json {\"sections\": [\nframes 60\nshow\n");
        Assert.Contains("panel.json not read, the last panel stays", output);
        // shows[1] still carries a name from the first, valid read.
        Assert.Contains("\"Bob Scout\"", output.Split("rootVisualContainer")[1]);
    }

    [Fact]
    public void AProfilePageShowsTheVerdictChipOrSaysHeIsNotOnTheLists()
    {
        using var host = new Host();
        host.Write("verdicts.json", """
            {"players": {"123": {"name": "John Smith", "label": "SIGN", "profile": "Ball-playing CB", "score": 61, "rank": 2},
                         "9": {"name": "Al Unranked", "label": "WATCH", "score": null, "rank": null}}}
            """);
        // verdicts.json is keyed by uid. 123 has a rank and a profile, so it gets the "#2 for"
        // chip; 555 is absent, so it gets the "not on our shortlists" text; and closing the
        // profile removes the chip entirely.
        var shows = host.Run("frames 60\nprofile 123 John Smith\nframes 60\nshow\nprofile 555 Nobody Known\nframes 60\nshow\nprofile close\nframes 60\nshow\n")
            .Split("rootVisualContainer");
        Assert.Contains("\"#2 for Ball-playing CB\"", shows[1]);
        Assert.Contains("\"SIGN\"", shows[1]);
        Assert.Contains("\"Not on our shortlists.\"", shows[2]);
        Assert.DoesNotContain("fmdof-profile-chip", shows[3]);
    }
}
