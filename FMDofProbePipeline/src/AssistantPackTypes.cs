/*
 * Holds the helper types the assistant uses to build its reports. The replacement finder reads a
 * squad record's families and its minutes in the finder's slot key. The pack state holds the
 * config folder, the squad, the game date and the match report. The last-match scope uses that
 * state to format one player line.
 */
namespace FMDofProbe.Pipeline
{
    public static partial class Assistant
    {
        private sealed partial class ReplacementFinder
        {
            /// <summary>
            /// Returns 0.0 if "position_minutes" is missing or is not a dictionary. Otherwise it
            /// adds up the minutes of every position whose SlotKey matches the finder's key.
            /// </summary>
            internal double SumMinutes(System.Collections.Generic.Dictionary<string, object> c)
            {
                if (!c.TryGetValue("position_minutes", out var v))
                {
                    return 0.0;
                }
                if (!(v is System.Collections.Generic.Dictionary<string, object> d))
                {
                    return 0.0;
                }
                // Values are converted with the invariant culture, so "90.5" reads the same on any
                // locale.
                return d.Where(kv => Assistant.SlotKey(kv.Key) == key).Sum(kv => System.Convert.ToDouble(kv.Value, System.Globalization.CultureInfo.InvariantCulture));
            }

            /// <summary>
            /// Returns the record, whether its families include the key, and its minutes in that
            /// slot.
            /// </summary>
            internal (System.Collections.Generic.Dictionary<string, object>, bool, double) ReadSlot(System.Collections.Generic.Dictionary<string, object> c) => (c, Assistant.Families(c).Contains(key), SumMinutes(c));
        }
        private sealed class PackState
        {
            public string configDir;
            public System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, object>> squad;
            public string gameDate;
            public SaveOpposition.MatchReport Report;
            /// <summary>
            /// A null configDir means the file name is used as given.
            /// </summary>
            internal string ResolvePath(string f) => System.IO.Path.Combine(configDir ?? "", f);

            internal (string, string) BuildPickLabel(SaveOpposition.PickInfo p)
            {
                string item = p.Name;
                // Matches by exact name and takes the first if there are duplicates.
                System.Collections.Generic.Dictionary<string, object> val = squad.FirstOrDefault(r => Assistant.Str(r, "name") == p.Name);
                // The availability note is null when the pick is not in the squad.
                return (item, (val != null) ? Assistant.Unavailable(val, gameDate) : null);
            }
        }
        private sealed class LastMatchScope
        {
            public System.Collections.Generic.HashSet<string> ourNames;
            public PackState Context;
            /// <summary>
            /// Only one minute note is shown. A sub-on minute wins, then a red card, then a
            /// sub-off. With On and Red null and Off 70, the line ends in " off 70'".
            /// </summary>
            internal string Format(SaveOpposition.PlayerLine p)
                => $"{p.Name} {p.Pos}{((Context.Report.Ours.Contains(p) && !ourNames.Contains(p.Name)) ? " (no longer at the club)" : "")}{((!p.On.HasValue) ? (p.Red.HasValue ? $" sent off {p.Red}'" : ((!p.Off.HasValue) ? "" : $" off {p.Off}'")) : $" on {p.On}'")}{((!p.MatchRating.HasValue) ? "" : (" " + PyRound.F(p.MatchRating.Value, 1)))}";
        }
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct Lineups
        {
            public System.Collections.Generic.List<PanelExport.PitchPlayer> ours;
            public System.Collections.Generic.List<PanelExport.PitchPlayer> theirs;
            public System.Collections.Generic.List<(PanelExport.PitchPlayer, PanelExport.PitchPlayer, string)> outp;
        }
    }
}
