/*
 * Turns probe records into per-save structured state: persons with their attributes, contract,
 * loan, injury and status data, staff departments and rosters, team names and uids, club finance
 * and board notes, and the current save identity. A caller registers each key's meaning with Bind,
 * then passes each probe line to FeedRecord, which pairs hex keys with values and routes every
 * pair through Feed. Feed picks a harvester from the binding's reference-class suffix and property
 * tag. WalkFinished closes a read window so each person's Surface can vote. A change of save
 * detected by ScanSaveName clears every harvested collection through ForgetClub.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FMDofProbe.Pipeline;

/// Turns the probe's value graph into structured records: persons, staff
/// rosters, team names, club finance and the current save identity.
public sealed class Extractor
{
    /// Read window counter; advanced once per finished walk and used to vote
    /// a person's surface.
    public int Window;
    /// Live game date from the RBk1 clock tile.
    public string? GameDate;
    /// Game date from the loaded save's options record (gsid); the fallback
    /// until the live clock tile reads.
    private string? _loadDate;
    /// Club dref of the last staff tree read.
    public long StaffClubDref;
    /// Visible save name, from the record carrying both LoadGame.lgfn and
    /// FolderInfo.fgfn (see ScanSaveName).
    public string? SaveName;
    /// Save folder from the same record.
    public string? SaveFolder;
    /// LoadGame.lgfn while FolderInfo.fgfn was empty: an unsaved new game.
    public string? UnsavedGameName;

    /// "en" once an English label was seen, "other" on evidence of another language.
    public static string? UiLanguage { get; private set; }

    /// <summary>
    /// Key to meaning map that Feed consults; a value whose key was never bound is dropped, so Bind
    /// must run before the matching FeedRecord. ForgetClub leaves it intact, so bindings outlive a
    /// save change.
    /// </summary>
    private readonly Dictionary<ulong, Binding> _live = new();
    /// <summary>
    /// Persons keyed by the dref or Pers id that Binding.Person yields; Feed creates an entry the
    /// first time a bound value names that id.
    /// </summary>
    public readonly Dictionary<long, Person> Persons = new();
    /// dref -> team display name.
    public readonly Dictionary<long, string> Teams = new();
    /// Club dref -> club uid.
    public readonly Dictionary<long, long> TeamUids = new();
    /// One harvested slot per staff record dref; the first harvest keeps its
    /// department and club.
    public readonly Dictionary<long, StaffSlot> StaffRoles = new();

    /// The club's own staff roster per department: (club dref, Stjd.desc) ->
    /// ordered record drefs.
    public readonly Dictionary<(long club, string dept), List<long>> StaffRosters = new();

    /// Stjd.id -> (staff id, Stjd.desc): the staff job title.
    public readonly Dictionary<int, (string staffId, string staffDesc)> StaffJobs = new();

    /// Staff attribute id -> attribute name.
    public static readonly Dictionary<int, string> StaffAttrNames = new()
    {
        [0] = "Goalkeeping", [1] = "Working With Youngsters", [2] = "People Management", [3] = "Attacking", [4] = "Defending", [5] = "Fitness",
        [6] = "Possession", [7] = "Technical", [8] = "Tactical", [9] = "Set Pieces", [10] = "Tactical Knowledge", [11] = "Adaptability",
        [12] = "Determination", [13] = "Judging Player Ability", [14] = "Judging Player Potential", [15] = "Authority", [16] = "Motivating", [18] = "Analysing Data",
        [19] = "Judging Staff Ability", [21] = "Negotiating",
    };

    /// Status flag labels that prove an English UI.
    private static readonly HashSet<string> KnownFlagLabels = new(StringComparer.Ordinal)
    {
        "Injured", "Int'l duty", "International duty", "Bid", "Wanted", "Transfer listed", "Loan listed",
        "Work permit", "Youth Contract", "Free", "Unhappy", "Suspended", "Banned",
    };

    /// <summary>
    /// Finance figures and board notes keyed by name: doubles for money, bools for the "_exact"
    /// markers, and a List&lt;string&gt; under "board_notes".
    /// </summary>
    public readonly Dictionary<string, object?> Club = new();
    /// Manager ids seen on references (PbPY).
    public readonly HashSet<long> Managers = new();

    /// <summary>
    /// Process-wide log sink; it discards messages unless a caller replaces it.
    /// </summary>
    public static Action<string> Log = _ => { };

    /// Column id -> attribute name, loaded from the probe's column map.
    public static Dictionary<string, string> ColMap = new();

    /// <summary>
    /// The live clock date wins; the save's own date stands in until a clock read parses.
    /// </summary>
    public string? ResolvedGameDate => GameDate ?? _loadDate;

    /// <summary>
    /// Persons voted before this call count towards the old window, and later votes count towards
    /// the next one.
    /// </summary>
    public void WalkFinished() { Window++; }

    /// Drop everything harvested for the previous save.
    private void ForgetClub()
    {
        // Only harvested data is cleared; _live bindings, the static ColMap and UiLanguage, Window
        // and the save-name fields survive, and ScanSaveName sets the save-name fields itself
        // after this call.
        Persons.Clear();
        Teams.Clear();
        TeamUids.Clear();
        StaffRoles.Clear();
        StaffRosters.Clear();
        StaffJobs.Clear();
        Managers.Clear();
        Club.Clear();
        // Clearing both dates makes ResolvedGameDate null until the new save's clock tile or gsid
        // value is read.
        StaffClubDref = 0;
        GameDate = null;
        _loadDate = null;
        Log("club identity forgotten: the next capture belongs to another save");
    }

    /// <summary>
    /// A later binding for the same key replaces the earlier one; a null binding is ignored, so the
    /// earlier mapping stays in place.
    /// </summary>
    public void Bind(ulong key, Binding b)
    {
        if (b != null) _live[key] = b;
    }

    /// <summary>
    /// Reads a flat JSON object of column id to attribute name, used by Feed's default branch to
    /// name attribute ranges.
    /// </summary>
    public static int LoadColMap(string path)
    {
        // A missing path or file returns 0 and leaves the current ColMap untouched.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return 0;
        // A property whose value is not a JSON string makes GetString throw; a JSON null stores a
        // null name.
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var map = new Dictionary<string, string>();
        foreach (var p in doc.RootElement.EnumerateObject())
            map[p.Name] = p.Value.GetString();
        // The map is replaced whole, not merged, so ids missing from the new file stop resolving.
        ColMap = map;
        return map.Count;
    }

    /// One probe line = {keys:[...],vals:[...]}, lockstep pairs in file order.
    /// Returns the number of records fed.
    public int FeedRecord(JsonElement root, string rawLine = null)
    {
        // Error lines carry no pairs and are counted as zero records.
        if (root.TryGetProperty("err", out _)) return 0;
        if (!root.TryGetProperty("keys", out var keys) || !root.TryGetProperty("vals", out var vals))
            return 0;
        if (keys.ValueKind != JsonValueKind.Array || vals.ValueKind != JsonValueKind.Array) return 0;
        // Without a raw line the save-name walk always runs; with one, a text search for the
        // quoted "lgfn" skips the recursive walk on lines that cannot hold the identity record.
        if (rawLine is null || rawLine.Contains("\"lgfn\"")) ScanSaveName(vals);

        // Both arrays are materialised so they can be indexed in lockstep.
        var kq = keys.EnumerateArray().ToList();
        var vq = vals.EnumerateArray().ToList();
        // Single-record sweeps: the payload comes back wrapped one level deeper —
        // flatten so the pairing stays lockstep.
        if (vq.Count == 1 && kq.Count > 1
            && vq[0].ValueKind == JsonValueKind.Array && vq[0].GetArrayLength() == kq.Count)
            vq = vq[0].EnumerateArray().ToList();
        int fed = 0;
        // Pairing stops at the shorter array, so extra keys or values are ignored.
        for (int i = 0; i < kq.Count && i < vq.Count; i++)
        {
            // Keys are hex strings; non-string or unparsable keys are skipped and not counted, for
            // example "1A2B" becomes key 6699.
            if (kq[i].ValueKind != JsonValueKind.String) continue;
            if (ulong.TryParse(kq[i].GetString(), NumberStyles.HexNumber,
                               CultureInfo.InvariantCulture, out var key))
            {
                // Feed still drops the value when the key has no binding, yet it counts as fed
                // here.
                Feed(key, vq[i]);
                fed++;
            }
        }
        return fed;
    }

    /// Depth-gated walk to the save-identity record: an object carrying BOTH
    /// `lgfn` (LoadGame identity) and `fgfn` (FolderInfo identity).
    private void ScanSaveName(JsonElement v, int depth = 0)
    {
        // Depth 0 is the vals array itself and depth 1 its elements; the cap bounds recursion on
        // deep values.
        if (depth > 6) return;
        switch (v.ValueKind)
        {
            case JsonValueKind.Object:
                // Only objects directly inside the keys/vals array count; deeper
                // copies are ignored.
                if (v.TryGetProperty("lgfn", out var ln) && ln.ValueKind == JsonValueKind.String
                    && v.TryGetProperty("fgfn", out var fg) && fg.ValueKind == JsonValueKind.String)
                {
                    // A matching object at any other depth ends this branch without being searched
                    // further.
                    if (depth != 1) return;
                    var loadName = ln.GetString()?.Trim();
                    var folderName = fg.GetString()?.Trim();
                    // An empty folder name marks a new career that has not been saved yet.
                    if (string.IsNullOrEmpty(folderName))
                    {
                        // A new career: no save folder exists yet.
                        if (SaveName is not null)
                            Log($"save name cleared: unsaved game '{loadName}' (was '{SaveName}')");
                        // Data is dropped when leaving a named save or when the unsaved name
                        // changes, for example unsaved "B" after save "A". A repeat of the same
                        // unsaved name keeps everything harvested so far.
                        if (SaveName is not null || UnsavedGameName != loadName)
                        {
                            ForgetClub();
                        }
                        SaveName = null;
                        SaveFolder = null;
                        UnsavedGameName = loadName;
                        return;
                    }
                    // A folder with an empty load name changes nothing.
                    if (!string.IsNullOrEmpty(loadName))
                    {
                        if (SaveName != loadName) Log($"save identified: '{loadName}' in {folderName}");
                        // Moving from an unsaved game to its first save keeps the data, because
                        // SaveName is still null then; only a switch between two different named
                        // saves forgets.
                        if (SaveName is not null && SaveName != loadName)
                        {
                            ForgetClub();
                        }
                        SaveName = loadName;
                        SaveFolder = folderName;
                        UnsavedGameName = null;
                    }
                    return;
                }
                // A matching object is never searched inside, so nested identity copies below it
                // cannot override it.
                foreach (var p in v.EnumerateObject()) ScanSaveName(p.Value, depth + 1);
                break;
            case JsonValueKind.Array:
                foreach (var e in v.EnumerateArray()) ScanSaveName(e, depth + 1);
                break;
        }
    }

    /// Language is evidence, not assumed from the current UI.
    static void NoteLanguage(bool english)
    {
        // Any non-English evidence sets "other" and wins over earlier English evidence; nothing
        // sets the value back to "en".
        if (!english)
        {
            UiLanguage = "other";
            return;
        }
        // English evidence only fills an empty value, so it cannot override "other".
        if (UiLanguage is null) UiLanguage = "en";
    }

    public void Feed(ulong key, JsonElement value)
    {
        // Values whose key has no binding are dropped here.
        if (!_live.TryGetValue(key, out var b) || b is null) return;
        // A null property becomes empty, so none of the tag tests below match it.
        var prop = b.Prop ?? "";

        // game-time tile
        if (prop == "RBk1") { var rbk1Date = FirstDate(value) ?? ParseLongDate(AsString(value)); if (rbk1Date is not null) GameDate = rbk1Date; return; }
        // A gsid value that does not parse leaves _loadDate null, so the next gsid read gets
        // another try.
        if (prop == "gsid" && _loadDate is null)
        {
            // the loaded save's own game date; keep the first
            _loadDate = ParseLongDate(AsString(value));
            return;
        }

        // Board confidence values feed only the notes list and never reach the person logic.
        if (b.IsClass("TeamConfidenceReference"))
        {
            HarvestBoardNotes(value);
            return;
        }

        // Club finance does not return: the same value still passes on to the uid, manager and
        // person steps below.
        if (b.IsClass("ClubReference")) HarvestClubFinance(prop, value);

        // Staff department trees hung off the club node.
        if (b.IsClass("TeamReference") && prop.StartsWith("Stg"))
        {
            // A binding without a dref files its staff under club 0, and StaffClubDref keeps its
            // previous value.
            var staffClub = b.Ids.TryGetValue("dref", out var sd) ? sd : 0;
            HarvestStaffDepartments(value, staffClub);
            if (staffClub != 0) StaffClubDref = staffClub;
            return;
        }

        // The uid is stored only when the value reduces to a long and the binding carries a dref,
        // for example dref 12 with unid [[987]] stores TeamUids[12] = 987.
        if ((b.IsClass("TeamReference") || b.IsClass("ClubReference"))
            && prop is "unid" && AsLong(value) is { } cu
            && b.Ids.TryGetValue("dref", out var cudref))
            TeamUids[cudref] = cu;

        // Team name cells can sit anywhere inside a game reference value, so HarvestTeamCells
        // searches the whole tree.
        if (b.IsClass("GameReference") && prop is not "RBk1")
            HarvestTeamCells(value);

        // Any binding carrying a PbPY id adds that id, whatever its class or property.
        if (b.Ids is not null && b.Ids.TryGetValue("PbPY", out var mgr)) Managers.Add(mgr);

        // A binding with neither dref nor Pers yields 0 and stops here, so it creates no person.
        var d = b.Person;
        if (d == 0) return;
        if (!Persons.TryGetValue(d, out var p)) Persons[d] = p = new Person { Dref = d };
        // Each bound value of a person adds a vote for the current window, whether or not a field
        // below is filled.
        p.SurfaceVotes.TryGetValue(Window, out var count);
        p.SurfaceVotes[Window] = count + 1;
        // The vote is already counted before this return, but no fields are taken from a type-1
        // contract row.
        if (b.IsClass("ContractReference") && b.Ids.TryGetValue("Ctyp", out var contractType) && contractType == 1) return; // youth contract overlays a senior row

        switch (prop)
        {
            // A unid becomes the person's uid only when the binding's class names a person or the
            // binding carries a Pers id.
            case "unid" when b.RefClass is not null &&
                (b.RefClass.Contains("Person") || (b.Ids?.ContainsKey("Pers") ?? false)) &&
                AsLong(value) is { } uid:
                p.Uid = uid; break;
            // The first non-empty cleaned name is kept; later names are ignored.
            case "name" when !string.IsNullOrEmpty(CleanComposite(AsString(value))) && string.IsNullOrEmpty(p.Name):
                p.Name = CleanComposite(AsString(value)); break;
            // Only an empty Personality is filled; a non-string value leaves it null, so a later
            // read can still fill it.
            case "Psnt" when p.Personality is null:
                p.Personality = CleanComposite(AsString(value)); break;
            case "ituc":
                // WalkAttrs collects name to value pairs from the whole subtree.
                var attrs = new Dictionary<string, int>(); WalkAttrs(value, attrs);
                // A fuller attribute set replaces a smaller one, so a partial read cannot shrink
                // what is stored.
                if (attrs.Count > p.Attrs.Count) p.Attrs = attrs;
                break;
            case "Pdob" when p.Dob is null:
                p.Dob = FirstDate(value);
                break;
            case "Team":
                // A value that is not a ref keeps the previous team.
                p.TeamDref = RefDref(value) ?? p.TeamDref;
                break;
            case "CCzW":
                p.ClubDref = RefDref(value) ?? p.ClubDref; break;
            case "Pcww" when value.ValueKind == JsonValueKind.Object:
            {
                // The u32 rendering first; the text rendering is the fallback.
                double? w = null;
                // Only a qvJ5 node tagged with a type starting "u32" supplies the numeric wage.
                if (value.TryGetProperty("qvJ5", out var n) && n.ValueKind == JsonValueKind.Object
                    && n.TryGetProperty("__t", out var wt) && wt.ValueKind == JsonValueKind.String
                    && wt.GetString().StartsWith("u32"))
                    w = AsDouble(n);
                // The numeric wage overwrites any earlier wage; the text fallback strips " p/w"
                // before parsing.
                if (w is not null) p.Wage = w.Value;
                else if (value.TryGetProperty("qvJ6", out var ws) && ws.ValueKind == JsonValueKind.String
                    && Values.ParseMoney(ws.GetString().Replace(" p/w", "")) is { } wp)
                    p.Wage = wp.gbp;
                break;
            }
            // The parsed range fills min and max, and Value takes the upper bound.
            case "I5iV" when value.ValueKind == JsonValueKind.Object
                && value.TryGetProperty("1HlX", out var amnt)
                && amnt.ValueKind == JsonValueKind.String
                && Values.ParseMoney(amnt.GetString()) is { } aw:
                p.ValueMin = aw.min; p.ValueMax = aw.max; p.Value = aw.max;
                break;
            case "jlq9":
                // Both jlq9 and Pced write ContractEnd, so the later read wins; an unparsable
                // value keeps the old date.
                p.ContractEnd = Values.ParseDateIso(AsString(value)) ?? p.ContractEnd;
                break;
            case "Pced":
                p.ContractEnd = FirstDate(value) ?? p.ContractEnd;
                break;
            case "PcSd":
                p.ContractStart = FirstDate(value) ?? p.ContractStart;
                break;
            case "PosI":
                p.Position = AsString(value) ?? p.Position;
                break;
            case "8yrI":
                p.AvRating = AsDouble(value) ?? p.AvRating;
                break;
            case "oeo9":
                if (value.ValueKind == JsonValueKind.Object)
                {
                    // A missing or non-numeric r5Fk keeps the previous scout rating.
                    if (value.TryGetProperty("r5Fk", out var sr)) p.ScoutRating = AsDouble(sr) ?? p.ScoutRating;
                    // a2Lc is preferred and pzbQ is used only when a2Lc is not a string; an empty
                    // result keeps the old verdict.
                    var sv = CleanComposite(value.TryGetProperty("a2Lc", out var se) && se.ValueKind == JsonValueKind.String
                                             ? se.GetString()
                                             : value.TryGetProperty("pzbQ", out var sv0) && sv0.ValueKind == JsonValueKind.String ? sv0.GetString() : null);
                    if (!string.IsNullOrEmpty(sv)) p.ScoutVerdict = sv;
                }
                break;
            case "gJPU":
                // Blank fitness text keeps the previous value.
                if (CleanComposite(AsString(value)) is { } fitness && !string.IsNullOrWhiteSpace(fitness)) p.Fitness = fitness; break;
            case "scSa":
            case "scWa":
            {
                var assessment = CleanComposite(AsString(value));
                // The literal "Unknown" is treated like no assessment, so it never replaces a real
                // one.
                if (!string.IsNullOrEmpty(assessment) && assessment != "Unknown")
                {
                    if (prop == "scSa") p.ScoutStrengths = assessment;
                    else p.ScoutWeaknesses = assessment;
                }
                break;
            }
            case "qKMm":
                if (value.ValueKind == JsonValueKind.Object)
                {
                    // Minutes and appearances are read independently; a missing field keeps the
                    // old value.
                    if (value.TryGetProperty("ptvl", out var cm) && cm.ValueKind == JsonValueKind.Number)
                        p.Minutes = cm.GetDouble();
                    if (value.TryGetProperty("cwnt", out var ca) && ca.ValueKind == JsonValueKind.Number)
                        p.Apps = ca.GetInt32();
                }
                break;
            // Used only while Apps is still null, so a qKMm read, which sets Apps directly, takes
            // precedence whichever arrives first. For example ptvl 20 and cwnt 5 give 25 apps.
            case "SOAp":
                // fallback: the split ptvl+cwnt sums to the total
                if (p.Apps is null && value.ValueKind == JsonValueKind.Object
                    && value.TryGetProperty("ptvl", out var sa) && sa.ValueKind == JsonValueKind.Number
                    && value.TryGetProperty("cwnt", out var sc) && sc.ValueKind == JsonValueKind.Number)
                    p.Apps = sa.GetInt32() + sc.GetInt32();
                break;
            case "ovGo":
                // A non-integer number makes GetInt32 throw.
                if (value.ValueKind == JsonValueKind.Number) p.Goals = value.GetInt32(); break;
            case "SOAs":
                if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty("ptvl", out var ast) && ast.ValueKind == JsonValueKind.Number)
                    p.Assists = ast.GetInt32();
                break;
            // The case label has a trailing space and matches that exact four-character property.
            case "223 ": // squad status — ContractReference only
                if (b.IsClass("ContractReference") && value.ValueKind == JsonValueKind.Object && value.TryGetProperty("qvJ6", out var squadStatus) && squadStatus.ValueKind == JsonValueKind.String)
                    p.SquadStatus = squadStatus.GetString();
                break;
            case "j4lq":
                if (value.ValueKind == JsonValueKind.Object
                    && value.TryGetProperty("inDe", out var inj) && inj.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(inj.GetString()))
                {
                    p.Injury = CleanComposite(inj.GetString());
                    if (value.TryGetProperty("inDa", out var ida)) p.InjurySince = FirstDate(ida);
                    // inIF = days out; 255 and above is a sentinel
                    if (value.TryGetProperty("inIF", out var idy) && idy.ValueKind == JsonValueKind.Number)
                    {
                        // A non-integer number makes GetInt32 throw.
                        var v = idy.GetInt32();
                        // Only 1 to 254 days are kept; 0, negatives and 255 or more leave
                        // InjuryDays untouched.
                        if (v is > 0 and < 255) p.InjuryDays = v;
                    }
                }
                break;
            case "aL55": // loan: Pced=end, PcSd=start, Pcww=wage, QJql=role, GSvD=position
                if (value.ValueKind == JsonValueKind.Object)
                {
                    // Each loan field is optional; a missing or unparsable part keeps the previous
                    // value.
                    if (value.TryGetProperty("Pced", out var le)) p.LoanEnd = FirstDate(le) ?? p.LoanEnd;
                    if (value.TryGetProperty("PcSd", out var ls)) p.LoanStart = FirstDate(ls) ?? p.LoanStart;
                    if (value.TryGetProperty("Pcww", out var lw) && lw.ValueKind == JsonValueKind.Object
                        && lw.TryGetProperty("qvJ5", out var loanWage))
                        p.LoanWage = AsDouble(loanWage) ?? p.LoanWage;
                    if (value.TryGetProperty("QJql", out var lo) && lo.ValueKind == JsonValueKind.String && lo.GetString().Length > 0)
                        p.LoanRole = lo.GetString();
                    if (value.TryGetProperty("GSvD", out var po) && po.ValueKind == JsonValueKind.Object
                        && po.TryGetProperty("Posi", out var pp) && pp.ValueKind == JsonValueKind.String)
                        p.LoanPosition = pp.GetString();
                }
                break;
            case "JJOG":
            case "qzN8":
                if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty("zvLy", out var ab)
                    && ab.ValueKind == JsonValueKind.Object && ab.TryGetProperty("text", out var at)
                    && at.ValueKind == JsonValueKind.String && at.GetString().Length > 0)
                {
                    var s = at.GetString();
                    if (prop == "JJOG")
                    {
                        // The whole status is kept; the price is a secondary parse.
                        p.AskingStatus = s;
                        // The price parse runs only when the text holds a currency symbol; the
                        // status text itself is always kept.
                        if (s.Contains(Values.Sym) || s.Contains('£'))
                            if (Values.ParseMoney(s) is { } ask) p.AskingPrice = ask.gbp;
                    }
                    else p.LoanAskingStatus = s;
                }
                break;
            case "QNVC": // on loan: the wage figure lives here
                // This wage is used only when no wage is known yet; a later Pcww read still
                // overwrites it.
                if (p.Wage is null && value.ValueKind == JsonValueKind.Object && value.TryGetProperty("qvJ6", out var wv)
                    && wv.ValueKind == JsonValueKind.String
                    && Values.ParseMoney(wv.GetString().Replace(" p/w", "")) is { } lwp)
                    p.Wage = lwp.gbp;
                break;
            case "XWMM":
            case "Pnfa": // status flag lists; O3Zm per-element status word

            {
            // Only array values hold flags; any other shape leaves StatusFlags unchanged.
            if (value.ValueKind == JsonValueKind.Array)
            {
                var fs = new List<string>();
                foreach (var fe in value.EnumerateArray())
                    if (fe.ValueKind == JsonValueKind.Object && fe.TryGetProperty("O3Zm", out var fw)
                        && fw.ValueKind == JsonValueKind.String && fw.GetString().Length > 0)
                    {
                        // A missing or non-string 68FS gives an empty action, so the flag is
                        // stored as its bare word.
                        var act = fe.TryGetProperty("68FS", out var act0) && act0.ValueKind == JsonValueKind.String ? CleanComposite(act0.GetString()) : "";
                        // Splitting on null separators splits on whitespace, so runs of spaces and
                        // newlines collapse to single spaces.
                        act = string.Join(" ", (act ?? "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
                        // The action is capped at 160 characters, for example "Injured: " followed
                        // by the first 160 characters of the text.
                        fs.Add(act.Length > 0 ? fw.GetString() + ": " + act.Substring(0, Math.Min(160, act.Length)) : fw.GetString());
                    }
                if (fs.Count > 0)
                {
                    // A known English flag label proves the UI language.
                    if (fs.Any(f => KnownFlagLabels.Contains(f.Split(':')[0].Trim())))
                        NoteLanguage(true);
                    // Flags are merged into the existing list rather than replacing it.
                    p.StatusFlags ??= new List<string>();
                    // a flag word already present is not added again
                    var have = new HashSet<string>(p.StatusFlags.Select(f => f.Split(':')[0]));
                    // Existing flags are matched by their word before the first colon, so a flag
                    // that is already present keeps its first action text.
                    foreach (var nf in fs)
                        if (!have.Contains(nf.Split(':')[0])) p.StatusFlags.Add(nf);
                }
            }
                break;
            }
            default:
                // visible attribute row: {DfzE: base, 1xM8: upper}, prop mapped through ColMap
                if (value.ValueKind == JsonValueKind.Object
                    && value.TryGetProperty("DfzE", out var attrBase) && attrBase.ValueKind == JsonValueKind.Number
                    && ColMap.TryGetValue(prop.Trim(), out var aName))
                {
                    // Rows with only a base value and no upper value are ignored.
                    if (value.TryGetProperty("1xM8", out var attrUpper) && attrUpper.ValueKind == JsonValueKind.Number)
                        p.AttrRanges[aName] = (attrBase.GetInt32(), attrUpper.GetInt32());
                }
                else
                {
                // Bare numbers under trimmed tags "15" and "18" become age and height only inside
                // sane ranges: age 13 to 60, height 100 to 230 cm.
                if (value.ValueKind == JsonValueKind.Number)
                {
                    var pn = prop.Trim();
                    if (pn == "15" && value.TryGetInt32(out var ageN) && ageN is >= 13 and <= 60)
                        p.Age = ageN;
                    else if (pn == "18" && value.TryGetInt32(out var hN) && hN is >= 100 and <= 230)
                        p.Height = hN;  // height cm
                }

                // Only arrays whose first element has both Strn and name are read as staff
                // attribute rows.
                if (value.ValueKind == JsonValueKind.Array && value.GetArrayLength() > 0
                    && value[0] is var ae && ae.ValueKind == JsonValueKind.Object && ae.TryGetProperty("Strn", out _) && ae.TryGetProperty("name", out _))
                {
                    // Staff attribute rows: {Strn: rating text, name: label, ptvl: value, Auey: id}.
                    foreach (var sv in value.EnumerateArray())
                    {
                        // Rows lacking a string name or a string rating are skipped.
                        if (sv.ValueKind != JsonValueKind.Object
                            || !sv.TryGetProperty("name", out var sn) || !sv.TryGetProperty("Strn", out var sr)) continue;
                        var rating = sr.ValueKind == JsonValueKind.String ? sr.GetString() : null;
                        if (sn.ValueKind != JsonValueKind.String || rating is null) continue;
                        int? exact = sv.TryGetProperty("ptvl", out var ev) && ev.ValueKind == JsonValueKind.Number
                            ? ev.GetInt32() : null;
                        var label = sn.GetString();
                        // A known Auey id replaces the shown label with its English name, so the
                        // keys match across UI languages.
                        if (sv.TryGetProperty("Auey", out var attrId) && attrId.ValueKind == JsonValueKind.Number && StaffAttrNames.TryGetValue(attrId.GetInt32(), out var englishName))
                        {
                            label = englishName;
                            // the shown label of id 13 against its English name tells the UI language
                            if (attrId.GetInt32() == 13) NoteLanguage(sn.GetString() == englishName);
                        }
                        // The same label read again overwrites the earlier rating and value.
                        p.StaffAttrs[label] = new StaffAttr { rating = rating, value = exact };
                    }
                }
                }
                break;
        }
    }

    /// Walk every Stjd tree hung off the club node and harvest the roster order
    /// plus the id+desc band.
    void HarvestStaffDepartments(JsonElement v, long clubDref)
    {
        // The search recurses through every object and array, so department nodes are found at any
        // depth.
        if (v.ValueKind == JsonValueKind.Object)
        {
            // A department node needs both Stjd and SgPL as arrays; desc is optional, but without
            // it no job titles or roster are stored.
            if (v.TryGetProperty("Stjd", out var stjd) && v.TryGetProperty("SgPL", out var list)
                && stjd.ValueKind == JsonValueKind.Array && list.ValueKind == JsonValueKind.Array)
            {
                var desc = v.TryGetProperty("desc", out var de) && de.ValueKind == JsonValueKind.String
                    ? de.GetString() : null;
                // Job entries need a non-empty "17 !" string and a QKws value that unwraps to an
                // int32; a later department with the same id overwrites the title.
                foreach (var js in stjd.EnumerateArray())
                    if (js.ValueKind == JsonValueKind.Object && desc is not null
                        && js.TryGetProperty("17 !", out var sid) && sid.ValueKind == JsonValueKind.String
                        && !string.IsNullOrEmpty(sid.GetString())
                        && js.TryGetProperty("QKws", out var si))
                    {
                        var sv = Unwrap(si);
                        if (sv.ValueKind == JsonValueKind.Number && sv.TryGetInt32(out var id))
                            StaffJobs[id] = (sid.GetString(), desc);
                    }
                // Only SgPL entries that are refs carrying a dref are kept, in list order.
                var order = new List<long>();
                foreach (var p in list.EnumerateArray())
                    if (RefDref(p) is { } d) order.Add(d);
                if (order.Count > 0)
                {
                    // The first sighting of a record decides its department and club.
                    foreach (var d in order)
                    {
                        // A new slot is created on first sight and the existing one is reused
                        // after that.
                        var s = StaffRoles.TryGetValue(d, out var o) ? o : StaffRoles[d] = new StaffSlot();
                        // Department and club are filled only once, so the first harvest sticks
                        // even if the record later shows up in another department or club.
                        s.Department ??= desc;
                        if (s.ClubDref == 0) s.ClubDref = clubDref;
                    }
                    // Unlike StaffRoles, the roster for a (club, department) key is replaced on
                    // every sighting, so the last order seen wins.
                    if (desc is not null)
                        StaffRosters[(clubDref, desc)] = new List<long>(order);
                }
            }
            // The search continues into the matched node's own children as well.
            foreach (var q in v.EnumerateObject()) HarvestStaffDepartments(q.Value, clubDref);
        }
        else if (v.ValueKind == JsonValueKind.Array)
            foreach (var c in v.EnumerateArray()) HarvestStaffDepartments(c, clubDref);
    }

    /// Team name cells: {ptvl: team ref, qvJ6: display name}; the first name wins.
    void HarvestTeamCells(JsonElement v)
    {
        if (v.ValueKind == JsonValueKind.Object)
        {
            // The first name seen for a team dref wins; later cells for that dref are ignored.
            if (v.TryGetProperty("ptvl", out var teamRef) && v.TryGetProperty("qvJ6", out var teamName)
                && teamName.ValueKind == JsonValueKind.String
                && RefDref(teamRef) is { } td && !Teams.ContainsKey(td))
                Teams[td] = teamName.GetString();
            foreach (var q in v.EnumerateObject()) HarvestTeamCells(q.Value);
        }
        else if (v.ValueKind == JsonValueKind.Array)
            foreach (var c in v.EnumerateArray()) HarvestTeamCells(c);
    }

    /// Club finance fields read off club references.
    void HarvestClubFinance(string prop, JsonElement v)
    {
        // Tag "91" is compared after trimming; the other tags are compared as given.
        var trimmed = prop.Trim();
        var number = AsDouble(v);
        // The chain sets at most one field per call, except 6MU6, which the block below also
        // reads.
        if (trimmed == "91" && number is not null)
            Club["transfer_budget"] = number.Value;
        else if (prop == "dRw8" && number is not null)
            Club["transfer_spent"] = number.Value;
        else if (prop == "6MU6" && v.ValueKind == JsonValueKind.Object
                 && v.TryGetProperty("OJtP", out var budgetText) && budgetText.ValueKind == JsonValueKind.String)
        {
            // The OJtP text is cut at its first '(' so only the leading part reaches ParseMoney,
            // for example "£50K p/w (£40K)" passes "£50K p/w ".
            var text = budgetText.GetString() ?? "";
            var paren = text.IndexOf('(');
            // A text with no '(' is parsed whole.
            if (Values.ParseMoney(paren >= 0 ? text.Substring(0, paren) : text) is { } budget)
                Club["wage_budget"] = budget.gbp;
        }
        else if (prop == "blfB" || prop == "vqZK")
        {
            // A text spend figure is used only until an exact one is recorded.
            if (v.ValueKind == JsonValueKind.String && !Club.ContainsKey("wage_spent_exact")
                && Values.ParseMoney(v.GetString()) is { } spent)
                Club["wage_spent"] = spent.gbp;
        }
        else if (prop == "V Ij" && number is not null && number.Value > 0)
        {
            // A positive V Ij number always wins and marks the spend exact, which blocks later
            // text-based updates.
            Club["wage_spent"] = number.Value;
            Club["wage_spent_exact"] = true;
        }
        else if (prop == "i9nk" && v.ValueKind == JsonValueKind.String && !Club.ContainsKey("wage_remaining_exact")
                 && Values.ParseMoney(v.GetString()) is { } remaining)
            Club["wage_remaining"] = remaining.gbp;

        // This block runs in addition to the OJtP branch for the same 6MU6 value.
        if (prop == "6MU6" && v.ValueKind == JsonValueKind.Object)
        {
            if (v.TryGetProperty("PwzE", out var remText) && remText.ValueKind == JsonValueKind.String
                && Values.ParseMoney(remText.GetString()) is { } rem)
            {
                Club["wage_remaining"] = rem.gbp;
                Club["wage_remaining_exact"] = true;
            }
            // D9E8 fills the spend only when it is not already exact, and then marks it exact.
            if (!Club.ContainsKey("wage_spent_exact")
                && v.TryGetProperty("D9E8", out var spentText) && spentText.ValueKind == JsonValueKind.String
                && Values.ParseMoney(spentText.GetString()) is { } sp)
            {
                Club["wage_spent"] = sp.gbp;
                Club["wage_spent_exact"] = true;
            }
        }
    }

    /// Board confidence notes: text longer than 15 characters, deduplicated.
    void HarvestBoardNotes(JsonElement v)
    {
        void One(JsonElement e)
        {
            var text = AsString(e);
            // Text of 15 characters or fewer, or a non-string value, is skipped; the length is
            // checked before cleaning.
            if (text is null || text.Length <= 15) return;
            var note = CleanComposite(text);
            // The list is created on the first note and lives in Club, so ForgetClub drops it
            // together with the finance figures.
            if (!Club.TryGetValue("board_notes", out var existing))
                Club["board_notes"] = existing = new List<string>();
            var notes = (List<string>)existing!;
            // Exact duplicates after cleaning are not added again, and order of first sight is
            // kept.
            if (!string.IsNullOrEmpty(note) && !notes.Contains(note)) notes.Add(note);
        }
        if (v.ValueKind == JsonValueKind.Array)
            foreach (var c in v.EnumerateArray()) One(c);
        else One(v);
    }

    /// Unwrap DisplayRef/default wrappers down to the first real payload node.
    public static JsonElement Unwrap(JsonElement v)
    {
        // Nested wrappers are peeled repeatedly: {__t, v: {__t, v: 5}} yields 5. An object with
        // __t but no v is returned as it stands.
        while (v.ValueKind == JsonValueKind.Object
               && v.TryGetProperty("__t", out _) && v.TryGetProperty("v", out var inner))
            v = inner;
        return v;
    }

    public static long? RefDref(JsonElement v)
    {
        // Only a wrapper tagged exactly "ref" with a numeric dref counts; the input is not
        // unwrapped first.
        if (v.ValueKind == JsonValueKind.Object
            && v.TryGetProperty("__t", out var t) && t.ValueKind == JsonValueKind.String && t.GetString() == "ref"
            && v.TryGetProperty("v", out var inner)
            && inner.ValueKind == JsonValueKind.Object
            && inner.TryGetProperty("dref", out var d) && d.ValueKind == JsonValueKind.Number)
            return d.GetInt64();
        return null;
    }

    public static string? AsString(JsonElement v)
    {
        v = Unwrap(v);
        return v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    public static long? AsLong(JsonElement v)
    {
        v = Unwrap(v);
        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n)) return n;
        // Arrays reduce to their first element, recursively: [[42]] yields 42, and an empty array
        // yields null.
        if (v.ValueKind == JsonValueKind.Array && v.GetArrayLength() > 0)
            return AsLong(v[0]);
        return null;
    }

    public static double? AsDouble(JsonElement v)
    {
        v = Unwrap(v);
        return v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) ? d : null;
    }

    public static void WalkAttrs(JsonElement v, Dictionary<string, int> outp)
    {
        switch (v.ValueKind)
        {
            case JsonValueKind.Object:
                // A node holds one attribute when its AJuK object carries a string name and its
                // BPDF object a numeric ptvl; repeats of a name overwrite.
                if (v.TryGetProperty("AJuK", out var n) && v.TryGetProperty("BPDF", out var pn)
                    && n.ValueKind == JsonValueKind.Object && pn.ValueKind == JsonValueKind.Object
                    && n.TryGetProperty("name", out var nv) && nv.ValueKind == JsonValueKind.String
                    && pn.TryGetProperty("ptvl", out var pv) && pv.ValueKind == JsonValueKind.Number)
                    outp[nv.GetString()] = pv.GetInt32();
                // The search continues inside a matched node as well.
                foreach (var p in v.EnumerateObject()) WalkAttrs(p.Value, outp);
                break;
            case JsonValueKind.Array:
                foreach (var e in v.EnumerateArray()) WalkAttrs(e, outp);
                break;
        }
    }

    public static string? FirstDate(JsonElement v)
    {
        if (v.ValueKind == JsonValueKind.Object)
        {
            // Returns the first date wrapper in depth-first property order; the string is returned
            // as stored, without reformatting.
            if (v.TryGetProperty("__t", out var t) && t.ValueKind == JsonValueKind.String &&
                t.GetString() == "date" && v.TryGetProperty("v", out var sv) && sv.ValueKind == JsonValueKind.String)
                return sv.GetString();
            foreach (var p in v.EnumerateObject())
            {
                var d = FirstDate(p.Value);
                if (d is not null) return d;
            }
        }
        else if (v.ValueKind == JsonValueKind.Array)
            foreach (var e in v.EnumerateArray())
            {
                var d = FirstDate(e);
                if (d is not null) return d;
            }
        return null;
    }

    /// <summary>
    /// Lowercase English month names; the index plus one gives the month number.
    /// </summary>
    static readonly string[] Months = { "january", "february", "march", "april", "may", "june",
                                        "july", "august", "september", "october", "november", "december" };
    /// <summary>
    /// An ordinal suffix is required, so "21 May 2026" does not match and yields null.
    /// </summary>
    static readonly Regex LongDate = new(@"(\d{1,2})(?:st|nd|rd|th)\s+([A-Za-z]+)\s+(\d{4})",
                                                RegexOptions.Compiled);

    /// "21st May 2026" -> "2026-05-21"; null when the text holds no such date.
    public static string? ParseLongDate(string? text)
    {
        if (text is null) return null;
        var m = LongDate.Match(text);
        if (!m.Success) return null;
        // An unknown month name gives index -1, so mo is 0 and the method returns null.
        int mo = Array.IndexOf(Months, m.Groups[2].Value.ToLowerInvariant()) + 1;
        // The year and day are zero-padded: "3rd March 2025" becomes "2025-03-03".
        return mo == 0 ? null : $"{int.Parse(m.Groups[3].Value):0000}-{mo:00}-{int.Parse(m.Groups[1].Value):00}";
    }

    /// <summary>
    /// Matches "/title", one digit and a brace group with no closing brace inside it.
    /// </summary>
    static readonly Regex Tooltip = new("/title(\\d)\\{[^\\}]*\\}", RegexOptions.Compiled);
    /// Strip tooltip spans and \x01 control bytes, then trim spaces and NULs.
    public static string? CleanComposite(string? text)
    {
        if (text is null) return null;
        // Only spaces and NULs are trimmed, so tabs and newlines stay. For example
        // "Good/title1{tip} player " becomes "Good player".
        return Tooltip.Replace(text, "").Replace("\x01", "").Trim(' ', '\0');
    }

    public sealed class Binding
    {
        public string RefClass;
        public Dictionary<string, long> Ids;
        public string Prop;

        /// <summary>
        /// A dref is preferred over Pers; 0 means the binding names no person.
        /// </summary>
        public long Person => Ids is not null &&
            (Ids.TryGetValue("dref", out var d) || Ids.TryGetValue("Pers", out d)) ? d : 0;

        /// <summary>
        /// Matched by suffix, so any class ending with the given name counts.
        /// </summary>
        public bool IsClass(string suffix) => RefClass is not null && RefClass.EndsWith(suffix);
    }

    public sealed class StaffSlot
    {
        public string? Role;
        public string? Department;  // Stjd.desc
        public long ClubDref;       // owning club
    }

    public sealed class Person
    {
        /// <summary>
        /// The key in Persons; it is set when the entry is created.
        /// </summary>
        public long Dref;
        /// <summary>
        /// Stays 0 until a person unid is read.
        /// </summary>
        public long Uid;
        public string Name;
        public string Personality;
        public string Dob;            // YYYY-MM-DD
        public string Position;
        public string Fitness;
        public string ContractEnd;    // YYYY-MM-DD
        public string ContractStart;
        public string SquadStatus;
        public string ScoutVerdict;
        public string ScoutStrengths, ScoutWeaknesses;
        public string LoanEnd;
        public string LoanStart;
        public string LoanRole;
        public string LoanPosition;
        public string Injury;
        public string InjurySince;
        public string AskingStatus;
        public string LoanAskingStatus;
        public double? Wage;
        /// <summary>
        /// Value equals ValueMax once a range is read.
        /// </summary>
        public double? Value; public double? ValueMin, ValueMax;
        public double? AvRating;
        public double? ScoutRating;
        public double? Minutes;
        public double? LoanWage;
        public double? AskingPrice;
        public int? Age;
        public int? Height;  // cm
        public int? Apps;
        public int? Goals;
        public int? Assists;
        public int? InjuryDays;
        public long TeamDref;
        public long ClubDref;
        public List<string> StatusFlags;
        /// The window with the most votes; null before any vote.
        public int? Surface
        {
            get
            {
                if (SurfaceVotes.Count == 0) return null;
                // Strict greater-than keeps the earlier enumerated window on a tie.
                return SurfaceVotes.Aggregate((a, b) => b.Value > a.Value ? b : a).Key;
            }
        }
        /// <summary>
        /// Votes per window, incremented in Feed for each bound value of this person.
        /// </summary>
        public Dictionary<int, int> SurfaceVotes = new(); // window -> votes
        /// <summary>
        /// Replaced as a whole by Feed only when a newer read yields more entries.
        /// </summary>
        public Dictionary<string, int> Attrs = new();
        /// <summary>
        /// Attribute name from ColMap mapped to a (base, upper) pair from DfzE and 1xM8.
        /// </summary>
        public Dictionary<string, (int min, int max)> AttrRanges = new();
        public Dictionary<string, StaffAttr> StaffAttrs = new();
    }
}
