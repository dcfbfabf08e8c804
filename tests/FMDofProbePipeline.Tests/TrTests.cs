/*
 * Checks translation through Tr: key lookup with English fallback, slot filling, table parsing,
 * the language taken from Responder.FmLanguage, position words, plural forms, and how Display
 * rewrites planner sentences and dates.
 */
using System.Globalization;
using FMDofProbe.Pipeline;
using Xunit;

namespace FMDofProbe.Pipeline.Tests;

public class TrTests : IDisposable
{
    /// <summary>
    /// FmLanguage is static, so each test resets it and the next one starts in English.
    /// </summary>
    public void Dispose() => Responder.FmLanguage = null;

    // The English text of a key (the key itself while no table is embedded), filled as Tr fills it.
    static string En(string key, params (string, object)[] slots) =>
        Tr.Fill(Tr.Load("en").GetValueOrDefault(key, key), slots);

    [Fact]
    public void KeyAndSlotsThroughTheEnglishTable()
    {
        Assert.Equal("The chat failed: boom", Display.ChatError("boom"));
        Assert.Equal("no such key", Tr.T("no such key"));
        // An unknown key comes back as itself, and Has reports it missing.
        Assert.False(Tr.Has("no such key"));
    }

    [Fact]
    public void FillAndParse()
    {
        // Slots with no value stay as written, and a number is filled as 2.5.
        Assert.Equal("Sam for 2.5 {x}", Tr.Fill("{name} for {fee} {x}", new (string, object)[] { ("name", "Sam"), ("fee", 2.5) }));
        Assert.Equal("{name}", Tr.Fill("{name}", null));
        // Keys starting with "_" are skipped, comments and trailing commas are allowed, and a
        // repeated key keeps its last value.
        var t = Tr.Parse("{ \"_note\": \"x\", \"a\": \"1\", // comment\n \"a\": \"2\", }");
        Assert.Equal(new Dictionary<string, string> { ["a"] = "2" }, t);
    }

    [Fact]
    public void LanguageComesFromFmLanguageAndFallsBackToEnglish()
    {
        Assert.Equal(("en", CultureInfo.InvariantCulture), (Tr.Lang, Tr.Culture));
        Responder.FmLanguage = "Spanish (Latin America)";
        // The FM language name maps to the code "es" and to its own native name.
        Assert.Equal(("es", "Español latinoamericano"), (Tr.Lang, Tr.FmLanguage));
        Assert.Equal(En("list.sep"), Tr.T("list.sep"));   // no Spanish table: English
        Responder.FmLanguage = "Danish";
        // Danish has no table of its own, so Lang stays "en", but Fm still gives the game's Danish
        // word.
        Assert.Equal(("en", "Forsvarere"), (Tr.Lang, Tr.Fm("Defenders")));
        Responder.FmLanguage = "English (UK)";
        Assert.Equal(("en", "Defenders"), (Tr.Lang, Tr.Fm("Defenders")));
    }

    [Fact]
    public void EachPositionTakesAWordOfItsOwn()
    {
        Responder.FmLanguage = "Turkish";
        // In Turkish the CB bucket's word is "DM", while the DM bucket gets a different word, so
        // the two never collide.
        Assert.Equal(("DM", "DOS"), (Tr.Bucket("CB"), Tr.Bucket("DM")));
        Responder.FmLanguage = "Greek";
        // Each part of a slash-joined position list is translated on its own.
        Assert.Equal("ΔΜΕ/ΕΜΔ", Tr.Positions("MR/AMR"));
        Responder.FmLanguage = "Chinese";
        // The zero-width space splits the two words where a line may break.
        Assert.Equal(("左\u200B边锋", "右\u200B边锋"), (Tr.Bucket("LW"), Tr.Bucket("RW")));
    }

    [Fact]
    public void PluralFormFollowsTheLanguage()
    {
        Assert.Equal(En("squad.reds.other", ("n", 0L)), Tr.N("squad.reds", 0));
        Assert.Equal(En("squad.reds.one", ("n", 1L)), Tr.N("squad.reds", 1));
        Responder.FmLanguage = "French";
        // French uses the singular form for 0, with the English text since no French table exists.
        Assert.Equal(En("squad.reds.one", ("n", 0L)), Tr.N("squad.reds", 0));
    }

    [Fact]
    public void DisplayMapsAPlannerSentence()
    {
        const string en = "£20M to spend, plus what Smith raises. Fee ceiling £8M.";
        Assert.Equal(en, Display.PlanBudget(en));   // English stays as written
        Responder.FmLanguage = "German";
        // In German the sentence is rebuilt from three keys, keeping the money, seller name and
        // fee taken from the English text.
        Assert.Equal(En("plan.budget.money", ("money", "£20M")) + En("plan.budget.sale", ("name", "Smith")) + En("plan.budget.fee", ("fee", "£8M")),
            Display.PlanBudget(en));
        Assert.Equal(En("plan.budget.none") + ".", Display.PlanBudget("The budget isn't read yet."));
        // Text that matches no known planner sentence passes through unchanged.
        Assert.Equal("nothing like it", Display.PlanBudget("nothing like it"));
    }

    [Fact]
    public void DatesFollowTheLanguage()
    {
        Assert.Equal("28 Jun 2027", Display.Date("28 Jun 2027"));
        Responder.FmLanguage = "German";
        Assert.Equal(new DateTime(2026, 12, 6).ToString("d MMM yyyy", CultureInfo.GetCultureInfo("de")), Display.Date("6 Dec 2026"));
        // Only day-month-year text is reformatted; a month-first date is left as written.
        Assert.Equal("Dec 6 2026", Display.Date("Dec 6 2026"));
    }
}
