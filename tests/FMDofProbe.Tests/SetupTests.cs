/*
 * Exercises the Setup tab's cards against setup.json. WithSetup writes a file into a fresh Host,
 * the script focuses fields by label or clicks through cards (often twice, where a confirmation is
 * needed), and Saved rereads setup.json from the mod folder to check what was stored. Refused
 * edits must leave the file's earlier values in place, and successful ones are also announced in
 * the printed output. Templates are written under the config folder, while interview_done.txt
 * records the save that finished the interview.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace FMDofProbe.Tests;

public class SetupTests
{
    // A save's own policy, two of three profiles on (the cap), a philosophy of its own.
    const string Setup = """
        { "max_active_profiles": 2, "source": { "policy": "save", "profiles": "save", "philosophy": "save" },
          "policy": { "max_age": 29, "max_fee": 25000000 },
          "profiles": { "dm": { "label": "Ball winner", "position": "DM", "active": true, "metrics": { "attr_tackling": 2 } },
                        "st": { "label": "Poacher", "position": "ST", "active": true },
                        "amc": { "label": "Creator", "position": "AMC", "active": false } },
          "philosophy": { "identity": "Local club" } }
        """;

    /// <summary>
    /// The caller owns the returned Host and disposes it with using.
    /// </summary>
    static Host WithSetup(string setup = Setup)
    {
        var host = new Host();
        host.Write("setup.json", setup);
        return host;
    }

    // Backspace n times, each press let go for a frame.
    static string Erase(int n) => string.Concat(Enumerable.Repeat("key backspace\nframes 1\n", n));

    /// <summary>
    /// setup.json is reread on every call; numbers are read back as double because that is how they
    /// are fetched from the parsed JSON.
    /// </summary>
    static JsonNode Saved(Host host) => JsonNode.Parse(File.ReadAllText(Path.Combine(host.ModDir, "setup.json")));

    [Fact]
    public void MaxFeeEditReachesSetupJsonAndAnAgeOutOfRangeIsRefused()
    {
        using var host = WithSetup();
        // "field" focuses the input whose label matches. Four backspaces clear the fee before
        // "30M" is typed, which must be stored as 30000000. Two backspaces clear the age before 50
        // is typed, and 50 falls outside 15–45.
        var output = host.Run("key f7\nclick Setup\nclick Recruitment rules\nfield Max fee (hard)\n" + Erase(4) + "type 30M\nkey enter\nshow\n"
            + "field Max signing age (hard)\n" + Erase(2) + "type 50\nkey enter\nshow\n");
        Assert.Contains("Saved: max_fee", output);
        Assert.Contains("Max signing age (hard): 50 needs an age, 15–45", output);
        var setup = Saved(host);
        Assert.Equal(30000000, setup["policy"]["max_fee"].GetValue<double>());
        // The refused age leaves the file's 29 untouched.
        Assert.Equal(29, setup["policy"]["max_age"].GetValue<double>());
    }

    [Fact]
    public void AProfileSwitchedOnPastTheCapIsRefused()
    {
        using var host = WithSetup();
        // dm and st are active and the cap is 2, so ticking the hidden amc box (shown once "show
        // all 3 profiles" is clicked) must be refused.
        var output = host.Run("key f7\nclick Setup\nclick Role profiles\nclick    show all 3 profiles, by position\nclick [  ]\nshow\n");
        Assert.Contains("2 of 2 profiles already active — switch one off first.", output);
        // The refusal is not only shown on screen: amc is still false in the file.
        Assert.False(Saved(host)["profiles"]["amc"]["active"].GetValue<bool>());
    }

    [Fact]
    public void ResetToDefaultsNeedsItsSecondClick()
    {
        using var host = WithSetup();
        // The first click only asks for confirmation; the philosophy in the file must survive it.
        var output = host.Run("key f7\nclick Setup\nclick Club philosophy\nclick    reset to defaults\nshow\n");
        Assert.Contains("Click again to reset", output);
        Assert.NotNull(Saved(host)["philosophy"]);
        // This is a fresh run, so the confirming click follows a new first click, not the one from
        // the earlier run.
        output = host.Run("key f7\nclick Setup\nclick Club philosophy\nclick    reset to defaults\nclick    Click again to reset this save to the defaults\nshow\n");
        Assert.Contains("Club philosophy: back to the defaults", output);
        Assert.Null(Saved(host)["philosophy"]);
        // A reset removes the save's own philosophy and records defaults as its source.
        Assert.Equal("defaults", Saved(host)["source"]["philosophy"].ToString());
    }

    [Fact]
    public void ATemplateAppliedByTwoClicksChangesSetupAndTheApproachCard()
    {
        using var host = WithSetup();
        // Moneyball's fee cap of 8000000 replaces the save's 25000000. The 60 frames let the
        // approach card redraw before "show".
        var output = host.Run("key f7\nclick Setup\nclick Templates\nclick Moneyball\nclick Click again to apply Moneyball\nframes 60\nshow\n");
        var setup = Saved(host);
        Assert.Equal("Moneyball", setup["template"]["name"].ToString());
        Assert.Equal(8000000, setup["policy"]["max_fee"].GetValue<double>());
        // The exact indentation ties the template's name to the label directly under it on the
        // approach card.
        Assert.Contains("\"Moneyball\"\n                Label \"the template this setup started from\"", output);
    }

    [Fact]
    public void SaveAsAddsTheTemplateToTheList()
    {
        using var host = WithSetup();
        // "My plan" becomes the file name my-plan.yml, and the template keeps the current
        // philosophy, as the identity check on the last line shows.
        var output = host.Run("key f7\nclick Setup\nclick Templates\nfield + save this setup as\ntype My plan\nkey enter\nshow\n");
        Assert.Contains("My plan: written to config/templates", output);
        Assert.Contains("Label \"My plan\"", output);
        Assert.Contains("identity: Local club", File.ReadAllText(Path.Combine(host.ConfigDir, "templates", "my-plan.yml")));
    }

    [Fact]
    public void TheInterviewAppliesItsTemplateAndPhilosophyAndMarksTheSaveDone()
    {
        // A setup with no template and an empty philosophy; panel.json's save id "s1" is what
        // interview_done.txt must record.
        using var host = WithSetup("""{ "policy": { "max_age": 29 }, "philosophy": {} }""");
        host.Write("panel.json", """{ "save": "s1" }""");
        // Three answers and then "Set it up"; the template name and the philosophy texts asserted
        // below follow from these choices.
        host.Run("key f7\nframes 60\nclick Push for the top places\nclick Our own academy\nclick Keep the ball\nclick Set it up\nframes 60\n");
        var setup = Saved(host);
        Assert.Equal("Possession and academy", setup["template"]["name"].ToString());
        Assert.StartsWith("Possession:", setup["philosophy"]["playing_style"].ToString());
        Assert.StartsWith("Finish in the top places", setup["philosophy"]["ambitions"].ToString());
        Assert.Equal("A club that plays the ball and trusts its own academy.", setup["philosophy"]["identity"].ToString());
        Assert.Equal("s1", File.ReadAllText(Path.Combine(host.ModDir, "interview_done.txt")).Trim());
        // With the save marked done, reopening the panel skips the interview.
        Assert.DoesNotContain("Before we start", host.Run("key f7\nframes 60\nshow\n"));
    }

    [Fact]
    public void WithThePipelineOffATemplateIsNotApplied()
    {
        using var host = WithSetup();
        // The pipeline is switched off between the first click and the confirming one; the apply
        // is refused and setup.json gains no template.
        var output = host.Run("key f7\nclick Setup\nclick Templates\nclick Survival\npipeline off\nclick Click again to apply Survival\nshow\n");
        Assert.Contains("Survival: not applied (pipeline off)", output);
        Assert.Null(Saved(host)["template"]);
    }

    [Fact]
    public void TheTabSaysWhenThereIsNoSetupJsonAndShowsTheProbeCardWithUiprobeTxt()
    {
        using var host = new Host();
        // This Host never has setup.json written into it, so the tab must say so.
        Assert.Contains("No setup.json in the plugin folder yet.", host.Run("key f7\nclick Setup\nshow\n"));
        host.Write("setup.json", Setup);
        // An empty uiprobe.txt is enough: only the file's presence switches the probe card on.
        host.Write("uiprobe.txt", "");
        Assert.Contains("UI probe (uiprobe.txt present)", host.Run("key f7\nclick Setup\nshow\n"));
    }
}
