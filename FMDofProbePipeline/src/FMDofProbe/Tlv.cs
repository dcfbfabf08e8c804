/*
 * Converts a binary call payload into a compact JSON array, one element per record. DecodeCall
 * reads the uint32 prefix and then hands each record's type byte to Parser.Value, which writes
 * JSON straight into a shared StringBuilder and recurses for struct and list types. Every read
 * goes through Parser.Check, so short input raises TlvException instead of an index error. FmDate,
 * Num and JsonEscape format individual values.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace FMDofProbe;

/// <summary>
/// TLV decoder for a bridge call payload.
///
/// Wire layout (all integers little-endian):
///   [uint32 count][{ 0x01 marker, typeByte, value }...]
///
/// Records are read while the 0x01 marker is present; an unknown type is a
/// hard decode error.
/// </summary>
public static class Tlv
{
    public sealed class TlvException : Exception
    {
        public TlvException(string msg) : base(msg) { }
    }

    /// <param name="count">Bare uint32 prefix of the call.</param>
    /// <param name="trailing">Bytes after the last record.</param>
    /// <returns>Compact JSON array of typed records.</returns>
    public static string DecodeCall(byte[] data, out uint count, out int trailing)
    {
        var p = new Parser(data);
        // The prefix is passed back to the caller but does not bound the loop. Records end at the
        // first byte that is not 0x01, or at the end of the data.
        count = p.U32();

        var sb = new StringBuilder(data.Length * 2);
        sb.Append('[');
        bool first = true;
        while (p.Pos < data.Length && data[p.Pos] == 0x01)
        {
            p.Pos++; // the per-record 0x01
            if (!first) sb.Append(',');
            first = false;
            byte typ = p.U8();
            p.Value(typ, sb);
        }
        // A payload with no records is rejected. The message reports the byte found where a marker
        // was expected, or 0 when the data ended first.
        if (first)
            throw new TlvException($"record marker 0x{(p.Pos < data.Length ? data[p.Pos] : 0):x} at {p.Pos}");
        sb.Append(']');

        // Any bytes left after the last record are reported to the caller, not treated as an
        // error.
        trailing = data.Length - p.Pos;
        return sb.ToString();
    }

    /// <summary>
    /// Date int -> yyyy-MM-dd.
    ///   low byte dropped, then year = value / 512 and a 1-based day of year = value % 512.
    /// </summary>
    public static string FmDate(uint v)
    {
        // Example: for 2024-02-01, t = 2024*512 + 32 = 1036320, so v = 265297920. Day 32 is
        // January 1 plus 31 days.
        long t = v / 256;        // low byte dropped
        long year = t / 512;
        long rest = t % 512;     // 1-based day of year
        try
        {
            var d = new DateTime((int)year, 1, 1).AddDays(rest - 1);
            return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        catch { return $"date?0x{v:x}"; }
    }

    // ------------------------------------------------------------------
    // parser
    // ------------------------------------------------------------------

    private sealed class Parser
    {
        private readonly byte[] d;
        /// <summary>
        /// The position is public because DecodeCall also steps it past each record marker.
        /// </summary>
        public int Pos;
        public Parser(byte[] data) { d = data; }

        public byte U8()  { Check(1); return d[Pos++]; }
        public ushort U16() { Check(2); ushort v = BitConverter.ToUInt16(d, Pos); Pos += 2; return v; }
        public uint U32() { Check(4); uint v = BitConverter.ToUInt32(d, Pos); Pos += 4; return v; }

        private void Check(int n)
        {
            // The n < 0 test catches lengths cast from uint32 values of 2^31 or more. Comparing
            // against d.Length - Pos avoids overflow in Pos + n.
            if (n < 0 || n > d.Length - Pos)
                throw new TlvException($"truncated: need {n} bytes at {Pos} of {d.Length}");
        }

        /// <summary>FourCC tag bytes are stored reversed (byte 3 first).</summary>
        private string FourCC()
        {
            Check(4);
            var c = new char[4];
            // Example: the bytes 'd','c','b','a' produce "abcd".
            for (int i = 0; i < 4; i++) c[i] = (char)d[Pos + 3 - i];
            Pos += 4;
            return new string(c);
        }

        public void Value(byte typ, StringBuilder sb)
        {
            // Struct and list values recurse with no depth limit of their own. This check turns a
            // stack that is too deep into a decode error.
            if (!RuntimeHelpers.TryEnsureSufficientExecutionStack())
                throw new TlvException($"nesting too deep at {Pos - 1}");
            switch (typ)
            {
                case 0x00: sb.Append("null"); break;
                case 0x01: Tagged(sb, "u32a", U32().ToString(CultureInfo.InvariantCulture)); break;
                case 0x02: Tagged(sb, "u32b", U32().ToString(CultureInfo.InvariantCulture)); break;
                case 0x03: sb.Append(U8() != 0 ? "true" : "false"); break;
                case 0x05:
                {
                    Check(8);
                    double v = BitConverter.ToDouble(d, Pos); Pos += 8;
                    // Doubles are rounded to 6 decimal places and floats (0x19) to 4 before
                    // formatting. For example, 2f becomes "2.0".
                    Tagged(sb, "f64", Num(Math.Round(v, 6)));
                    break;
                }
                case 0x18:
                {
                    Check(8);
                    long v = BitConverter.ToInt64(d, Pos); Pos += 8;
                    Tagged(sb, "i64b", v.ToString(CultureInfo.InvariantCulture));
                    break;
                }
                case 0x0f: Tagged(sb, "h64a", Quote(Hex(8))); break;
                case 0x1b: Tagged(sb, "h64b", Quote(Hex(8))); break;
                case 0x0d: Tagged(sb, "rgba", Quote(Hex(4))); break;
                case 0x0e:
                {
                    int n = (int)U32();
                    Check(n);
                    // Invalid UTF-8 sequences are replaced, not rejected. Type 0x0e wraps the
                    // result as "bytes", while 0x1a below emits a plain JSON string.
                    string s = Encoding.UTF8.GetString(d, Pos, n);
                    Pos += n;
                    Tagged(sb, "bytes", Quote(JsonEscape(s)));
                    break;
                }
                // The unsigned types 0x11 to 0x13 are written as bare JSON numbers with no type
                // tag.
                case 0x11: sb.Append(U8()); break;
                case 0x12: sb.Append(U16()); break;
                case 0x13: sb.Append(U32()); break;
                case 0x19:
                {
                    Check(4);
                    float v = BitConverter.ToSingle(d, Pos); Pos += 4;
                    sb.Append(Num(Math.Round(v, 4)));
                    break;
                }
                case 0x20:
                {
                    uint v = U32();
                    Tagged(sb, "date", Quote(JsonEscape(FmDate(v))));
                    break;
                }
                case 0x22:
                {
                    // A single count byte limits a ref to 255 entries. Each entry is a FourCC key
                    // mapped to a uint32, and duplicate keys are written unchanged.
                    int count = U8();
                    sb.Append("{\"__t\":\"ref\",\"v\":{");
                    for (int i = 0; i < count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        sb.Append(Quote(JsonEscape(FourCC()))).Append(':').Append(U32());
                    }
                    sb.Append("}}");
                    break;
                }
                case 0x1a:
                {
                    int n = (int)U32();
                    Check(n);
                    string s = Encoding.UTF8.GetString(d, Pos, n);
                    Pos += n;
                    sb.Append(Quote(JsonEscape(s)));
                    break;
                }
                case 0x0a: // struct of tagged values
                {
                    uint count = U32();
                    sb.Append('{');
                    for (uint i = 0; i < count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        string tag = FourCC();
                        // Both the marker and the inner type are read before the marker is
                        // checked. That is why the error position is Pos - 2, which points at the
                        // marker byte.
                        byte m = U8();
                        byte inner = U8();
                        if (m != 0x01) throw new TlvException($"marker 0x{m:x} at {Pos - 2}");
                        sb.Append(Quote(JsonEscape(tag))).Append(':');
                        // Recursion shares the same builder and position, so a nested value is
                        // consumed completely before the next tag is read.
                        Value(inner, sb);
                    }
                    sb.Append('}');
                    break;
                }
                case 0x0b: // list of values
                {
                    uint count = U32();
                    sb.Append('[');
                    for (uint i = 0; i < count; i++)
                    {
                        if (i > 0) sb.Append(',');
                        byte m = U8();
                        byte inner = U8();
                        if (m != 0x01) throw new TlvException($"list elem marker 0x{m:x} at {Pos - 2}");
                        // List elements carry no tag, only the marker and type byte, and may
                        // themselves be structs or lists.
                        Value(inner, sb);
                    }
                    sb.Append(']');
                    break;
                }
                default:
                    throw new TlvException($"unknown type 0x{typ:x} at {Pos - 1}");
            }
        }

        private string Hex(int n)
        {
            Check(n);
            var sb = new StringBuilder(n * 2);
            // Bytes are written in wire order as lowercase pairs, so 8 bytes give 16 hex
            // characters.
            for (int i = 0; i < n; i++) sb.Append(d[Pos + i].ToString("x2"));
            Pos += n;
            return sb.ToString();
        }

        private static void Tagged(StringBuilder sb, string tag, string jsonValue)
        {
            // The tag is inserted without escaping. That is only correct because every caller
            // passes a fixed literal tag.
            sb.Append("{\"__t\":\"").Append(tag).Append("\",\"v\":").Append(jsonValue).Append('}');
        }
    }

    /// <summary>
    /// The argument must already be escaped. Quote only adds the surrounding quotes.
    /// </summary>
    private static string Quote(string escaped) => "\"" + escaped + "\"";

    /// <summary>
    /// Shortest round-trip number formatting, with a forced ".0" on integral values.
    /// </summary>
    private static string Num(double v)
    {
        // JSON has no NaN or infinity, so these become null.
        if (double.IsNaN(v) || double.IsInfinity(v)) return "null";
        if (v == Math.Floor(v) && Math.Abs(v) < 1e15)
            return ((long)v).ToString(CultureInfo.InvariantCulture) + ".0";
        return v.ToString("R", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// JSON string escape: quotes, backslashes and control characters.
    /// </summary>
    public static string JsonEscape(string s)
    {
        var sb = new StringBuilder(s.Length + 8);
        foreach (char c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }
}
