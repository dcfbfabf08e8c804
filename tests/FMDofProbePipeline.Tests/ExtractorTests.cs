/*
 * Builds a probe call in the TLV wire format, decodes it, and feeds it to an Extractor to check
 * that bound records fill person and save fields. Also checks how money text, with ranges, signs,
 * suffixes and a currency rate, and day- or month-first dates are parsed.
 */
using System.Text;
using System.Text.Json;
using FMDofProbe.Pipeline;
using Xunit;

namespace FMDofProbe.Pipeline.Tests;

public class ExtractorTests
{
    // TLV writers: a record is 0x01, its type byte, its value; struct tags are stored reversed.
    static byte[] U32(uint v) => BitConverter.GetBytes(v);
    /// <summary>
    /// String record: type 0x1a, a four-byte length in UTF-8 bytes, then the bytes.
    /// </summary>
    static byte[] Str(string s) => [0x1a, .. U32((uint)Encoding.UTF8.GetByteCount(s)), .. Encoding.UTF8.GetBytes(s)];
    /// <summary>
    /// Struct record: type 0x0a and a field count; each field is its reversed tag, a 0x01 marker
    /// and the value.
    /// </summary>
    static byte[] Struct(params (string Tag, byte[] Value)[] fields) =>
        [0x0a, .. U32((uint)fields.Length), .. fields.SelectMany(f => f.Tag.Reverse().Select(c => (byte)c).Append((byte)0x01).Concat(f.Value))];

    [Fact]
    public void ProbeCallFedToTheExtractor()
    {
        byte[] call = [.. U32(4),
            0x01, .. Str("John Smith"),
            0x01, 0x20, .. U32((2026u * 512 + 32) * 256),   // 1 Feb 2026
            0x01, .. Struct(("lgfn", Str("My Career")), ("fgfn", Str("saves"))),
            0x01, .. Struct(("1HlX", Str("£1M - £2.5M"))),
            0xff];
        var vals = Tlv.DecodeCall(call, out var count, out var trailing);
        // Four records are declared; the 0xff after them is the single trailing byte.
        Assert.Equal((4u, 1), (count, trailing));

        var x = new Extractor();
        var person = new Dictionary<string, long> { ["dref"] = 7 };
        x.Bind(0x10, new Extractor.Binding { RefClass = "PersonReference", Ids = person, Prop = "name" });
        x.Bind(0x11, new Extractor.Binding { RefClass = "GameReference", Ids = new(), Prop = "RBk1" });
        x.Bind(0x13, new Extractor.Binding { RefClass = "PersonReference", Ids = person, Prop = "I5iV" });
        using var doc = JsonDocument.Parse($"{{\"keys\":[\"10\",\"11\",\"12\",\"13\"],\"vals\":{vals}}}");
        // Hex keys "10" to "13" match the bound ids 0x10 to 0x13; key "12" has no binding, yet its
        // struct supplies the save name and folder checked below.
        Assert.Equal(4, x.FeedRecord(doc.RootElement));

        var p = x.Persons[7];
        // The range sets min and max, and Value takes the upper end, 2.5e6, not the midpoint
        // ParseMoney gives.
        Assert.Equal(("John Smith", 1e6, 2.5e6, 2.5e6), (p.Name, p.ValueMin, p.ValueMax, p.Value));
        Assert.Equal(("2026-02-01", "My Career", "saves"), (x.ResolvedGameDate, x.SaveName, x.SaveFolder));
        // A string declaring 9 bytes with none left after the length must throw.
        Assert.Throws<Tlv.TlvException>(() => Tlv.DecodeCall([.. U32(1), 0x01, 0x1a, 9, 0, 0, 0], out _, out _));
    }

    [Fact]
    public void MoneyText()
    {
        Assert.Equal((1.5e6, 1.5e6, 1.5e6), Values.ParseMoney("£1.5M"));
        Assert.Equal((25000.0, 25000.0, 25000.0), Values.ParseMoney("£25K p/w"));
        Assert.Equal((1.5e6, 1e6, 2e6), Values.ParseMoney("£1M-£2M"));
        // Thousands separators are read, and a leading minus makes the amount negative.
        Assert.Equal(-1250000.0, Values.ParseMoney("-£1,250,000")!.Value.gbp);
        Assert.Equal(2e6, Values.ParseMoney("£2M, plus 25% of the next sale")!.Value.max);
        Assert.Null(Values.ParseMoney("Unknown"));
        // Values.Rate is static, so it is put back in finally; €900K at rate 2 gives 450000 GBP.
        Values.Rate = 2;
        try { Assert.Equal(450000.0, Values.ParseMoney("€900K")!.Value.gbp); }
        finally { Values.Rate = 1; }
        // "30/6" can only be day-first and "6/30" only month-first; 31 February is rejected as
        // null.
        Assert.Equal(("2027-06-30", "2027-06-30", null), (Values.ParseDateIso("30/6/2027"), Values.ParseDateIso("6/30/2027"), Values.ParseDateIso("31/2/2027")));
    }
}
