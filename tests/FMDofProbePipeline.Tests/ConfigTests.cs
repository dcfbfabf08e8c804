/*
 * Tests that config loaders read YAML files written into a per-test temp folder, keep defaults for
 * blank, mistyped or unparsable values, and drop entries they cannot use. The hosted writers
 * rewrite chat.yml while keeping unrelated keys. Graphics paths and template listings are also
 * resolved from these files.
 */
using FMDofProbe.Pipeline;
using Xunit;

// Tr, Values and Graphics keep their state in statics: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FMDofProbe.Pipeline.Tests;

public class ConfigTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own folder, and Dispose
    /// removes it with everything under it.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("fmdof-").FullName;
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Creates any parent folders first, so nested names such as "packs/faces/face_7.png" work;
    /// returns the full path for the loaders.
    /// </summary>
    string Yml(string name, string text)
    {
        var p = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(p));
        File.WriteAllText(p, text);
        return p;
    }

    [Fact]
    public void ChatKeepsDefaultsForBlankOrMissingKeys()
    {
        // A whitespace-only api_key reads as null, 1024.9 is cut to 1024, and "Yes" reads as true.
        var st = Config.LoadChat(Yml("chat.yml", "chat:\n  provider: api\n  api_key: '  '\n  max_tokens: 1024.9\n  usage_log: Yes\n"));
        Assert.Equal(("api", null, 1024, true), (st.Provider, st.ApiKey, st.MaxTokens, st.UsageLog));
        Assert.Equal(new ChatSettings().BaseUrl, st.BaseUrl);
        // Unparsable YAML gives default settings instead of an exception, so the provider is
        // "cli".
        Assert.Equal("cli", Config.LoadChat(Yml("bad.yml", "chat: [unclosed\n")).Provider);
    }

    [Fact]
    public void HostedWritersKeepOtherKeysAndReadBack()
    {
        var yml = Yml("chat.yml", "other: 1\nchat:\n  model: m1\n  claude_path: C:\\claude.exe\n");
        // Link sets the provider, token and base URL but leaves model and claude_path as they
        // were.
        Hosted.Link(yml, "http://127.0.0.1:9", "CODE");
        var st = Config.LoadChat(yml);
        Assert.Equal(("hosted", "CODE", "http://127.0.0.1:9", "m1", "C:\\claude.exe"), (st.Provider, st.Token, st.BaseUrl, st.Model, st.ClaudePath));
        // An empty key is stored as no key (null), and the token written by Link survives the
        // switch.
        Hosted.UseOpenAi(yml, "http://127.0.0.1:9/v1", "llama", "");
        st = Config.LoadChat(yml);
        Assert.Equal(("openai", "llama", null, "CODE"), (st.Provider, st.OpenAiModel, st.OpenAiKey, st.Token));
        Hosted.UseApiKey(yml, "sk-1");
        Assert.Equal(("api", "sk-1"), (Config.LoadChat(yml).Provider, Config.LoadChat(yml).ApiKey));
        Hosted.UseCli(Yml("new/chat.yml", ""));
        Assert.Equal("cli", Config.LoadChat(Path.Combine(dir, "new/chat.yml")).Provider);
        // "other: 1" outlives all four rewrites and reads back as a double.
        Assert.Equal(1.0, Config.LoadTree(yml)["other"]);
    }

    [Fact]
    public void Profiles()
    {
        var ps = Config.LoadProfiles(Yml("profiles.yml", """
            profiles:
              winger: {label: Winger, position: "AM[RL]", min_minutes: 1_500, metrics: {attr_pace: 2, dribbles: x}, lower_is_better: [fouls]}
              old: {active: no}
              broken: 3
            """));
        // "broken: 3" is not a mapping, so it is dropped and only two profiles remain.
        Assert.Equal(new[] { "old", "winger" }, ps.Keys.Order());
        var w = ps["winger"];
        // 1_500 reads as 1500, the non-numeric "dribbles: x" is dropped leaving one metric, and
        // Active defaults to true.
        Assert.Equal((1500.0, 1, "fouls", true), (w.MinMinutes, w.Metrics.Count, w.LowerIsBetter.Single(), w.Active));
        Assert.False(ps["old"].Active);
    }

    [Fact]
    public void WindowsFallBackToTheDefaultNation()
    {
        var path = Yml("transfer_windows.yml", """
            default: eng
            windows:
              ESP: [{name: summer, opens: 7-1, closes: 9-2}, {name: bad, opens: 06/16, closes: 9-1}]
              GER: [{name: bad, opens: x, closes: y}]
            """);
        // The nation match ignores case, and the "06/16" entry is dropped because only month-day
        // dates like 7-1 are read.
        var esp = Config.WindowsFor(path, "esp").Single();
        Assert.Equal(("summer", 7, 1, 9, 2), (esp.Name, esp.OpenM, esp.OpenD, esp.CloseM, esp.CloseD));
        // GER's only window is invalid, so the default nation's list is used: winter, then summer.
        Assert.Equal(new[] { "winter", "summer" }, Config.WindowsFor(path, "GER").Select(w => w.Name));
        Assert.Equal(2, Config.WindowsFor(Path.Combine(dir, "none.yml"), null).Count);
    }

    [Fact]
    public void DevelopmentWindowByPosition()
    {
        var dev = Config.LoadDevelopment(Yml("development.yml", "peak_age: {GK: 31, DC: 28, ST: 26}\ndecline_grace: 2\n"));
        // "D (RC)" takes the DC peak of 28; DM has no entry. 3.0 is 28 − 25, and 25 is below the
        // peak, so "developing".
        Assert.Equal((28.0, 3.0, "developing"), dev.Window(25, "D (RC), DM").Value);
        // ST 29 is past 26 + 2 grace, so "declining"; GK 32 lies within 31 to 33, so "peak";
        // listing both D and GK gives GK's 31.
        Assert.Equal(("declining", "peak", 31.0), (dev.Window(29, "ST (C)")!.Value.Phase, dev.Window(32, "GK")!.Value.Phase, dev.Window(20, "D (C), GK")!.Value.Peak));
        Assert.Equal(26.0, dev.Window(20, null)!.Value.Peak);
        // Without an age there is no window, and a missing file gives none at any age.
        Assert.Null(dev.Window(null, "GK"));
        Assert.Null(Config.LoadDevelopment(Path.Combine(dir, "none.yml")).Window(25, "GK"));
    }

    [Fact]
    public void PhilosophyAndPolicy()
    {
        var ph = Config.LoadPhilosophy(Yml("philosophy.yml", "philosophy:\n  identity: Press high\n  formations: [4-3-3, '']\n  blank: ''\n"));
        // Blank strings are dropped, both as values and inside lists.
        Assert.Equal(("Press high", "4-3-3", false), (ph["identity"], ((List<string>)ph["formations"]).Single(), ph.ContainsKey("blank")));
        var pol = Config.LoadPolicy(Yml("policy.yml", "policy:\n  max_age: 29\n  style: direct\n  leagues: [ENG, ESP]\n  nested: {a: 1}\n"));
        // Numbers come back as doubles, and nested maps are left out.
        Assert.Equal((29.0, "direct", false), (pol["max_age"], pol["style"], pol.ContainsKey("nested")));
    }

    [Fact]
    public void GraphicsFindsFacesAndTheClubLogo()
    {
        Yml("packs/faces/face_7.png", "");
        Yml("packs/logos/clubs/normal/123.png", "");
        Graphics.Configure(Config.LoadGraphics(Yml("graphics.yml", $"graphics:\n  root: '{dir}/packs'\n  club_uid: 123\n")), null);
        Assert.Equal(Path.Combine(dir, "packs/faces/face_7.png"), Graphics.FacePath("7"));
        // The club logo comes from the configured club_uid 123, whatever club id is passed.
        Assert.Equal(Path.Combine(dir, "packs/logos/clubs/normal/123.png"), Graphics.ClubLogoPath("999"));
        // A face id that steps out of the folder resolves to null.
        Assert.Null(Graphics.FacePath("../7"));
        Graphics.Configure(Config.LoadGraphics(Yml("off.yml", "enabled: off\n")), null);
        Assert.Null(Graphics.FacePath("7"));
    }

    [Fact]
    public void TemplatesAreListedByFile()
    {
        Yml("templates/moneyball.yml", "name: Moneyball\nblurb: Buy low, sell high\npolicy: {max_age: 24}\n");
        Yml("templates/plain.yml", "philosophy: {identity: x}\n");
        Yml("templates/notes.txt", "name: no");
        var ts = Templates.List(dir);
        // Only .yml files are listed; the slug is the file name, Name falls back to it, and Blurb
        // is null when absent.
        Assert.Equal(new[] { ("moneyball", "Moneyball", "Buy low, sell high"), ("plain", "plain", null) }, ts.Select(t => (t.Slug, t.Name, t.Blurb)));
        Assert.Equal(24.0, Config.LoadPolicy(Path.Combine(dir, "templates/moneyball.yml"))["max_age"]);
        Assert.Empty(Templates.List(Path.Combine(dir, "none")));
    }
}
