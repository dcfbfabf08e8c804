// A console host for the plug-in, on the stand-ins of stubs/: it does the game's and the loader's part
// and no more. Usage: Example <game folder> [<save database>]
//   BepInEx folders: <game>/BepInEx/plugins and <game>/BepInEx/config; the core's folder is
//   plugins/TorveRex.Core with the pipeline's config/ in it (the shipped files it lacks are copied
//   in). Then commands on standard input:
//   frames N | key f7 (down for one frame; names as Keyboard's: enter, escape, leftArrow, home…;
//   a chord: key leftCtrl+v) | click <text> | field <label> | type <text> | show | pipeline off|on
//   | navigate <page> (the game changes page: the root's children give way to that page)
//   | save on|off (a save loaded or not: FindMainRoot gives the root or null) | wait <ms> (real time passes)
//   | profile <uid> <name> | profile close | picture <key> | write <file> <text>
//   | clipboard <text> (what a paste takes) | language <FM's language setting>

using BepInEx;
using BepInEx.Unity.IL2CPP;
using SI.Core;
using SI.Input;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

var game = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
Paths.GameRootPath = game;
Paths.PluginPath = Path.Combine(game, "BepInEx", "plugins");
Paths.ConfigPath = Path.Combine(game, "BepInEx", "config");
Core.PluginDir = Path.Combine(Paths.PluginPath, "TorveRex.Core");
Core.LiveConfigDir = Path.Combine(Core.PluginDir, "config");
Core.CurrentDbPath = args.Length > 1 ? Path.GetFullPath(args[1]) : null;
// The pipeline's shipped config (templates/): what the core's config folder lacks is copied in.
var shipped = Path.Combine(AppContext.BaseDirectory, "config");
if (Directory.Exists(shipped))
    foreach (var f in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
    {
        var to = Path.Combine(Core.LiveConfigDir, Path.GetRelativePath(shipped, f));
        Directory.CreateDirectory(Path.GetDirectoryName(to));
        if (!File.Exists(to)) File.Copy(f, to);
    }

// The game's screen: a panel whose tree holds the PanelManager container the mods attach to.
var screen = new RuntimePanel();
var root = new VisualElement { name = "PanelManager-container root" };
screen.visualTree.Add(root);
Core.MainRoot = root;
var kb = Keyboard.current = new Keyboard();
var mouse = Mouse.current = new Mouse();
ManualSingleton<InputManager>.Instance = new InputManager();

new FMDofProbe.Plugin().Load();

void Frame()
{
    Time.frameCount++;
    Core._tick++;
    BasePlugin.UpdateComponents();
    Core.LiveStep();
    kb.EndFrame();
    mouse.EndFrame();
}

// Hidden by its own style (display none or visibility hidden).
static bool Hidden(VisualElement e) => e.resolvedStyle.display == DisplayStyle.None || e.resolvedStyle.visibility == Visibility.Hidden;

static IEnumerable<VisualElement> Shown(VisualElement e) =>
    Hidden(e) ? Enumerable.Empty<VisualElement>() : new[] { e }.Concat(e.Children().SelectMany(Shown));

static void Show(VisualElement e, int depth)
{
    var text = e is TextElement t && !string.IsNullOrEmpty(t.text) ? $" \"{t.text.Replace("\n", "\\n")}\"" : "";
    Console.WriteLine($"{new string(' ', depth * 2)}{(e.name is { Length: > 0 } n ? n : e.GetType().Name)}{text}{(Hidden(e) ? " (hidden)" : "")}");
    foreach (var c in e.Children()) Show(c, depth + 1);
}

// The game's player profile page while one is open: its report body and its heading.
var profilePage = new List<VisualElement>();

string line;
while ((line = Console.ReadLine()) != null)
{
    var parts = line.Trim().Split(' ', 2);
    var arg = parts.Length > 1 ? parts[1] : "";
    try
    {
        switch (parts[0])
        {
            case "frames":
                for (int i = int.Parse(arg); i > 0; i--) Frame();
                break;
            case "key":
                var keys = arg.Split('+').Select(kb.FindKey).ToList();
                if (keys.Contains(null)) { Console.WriteLine($"no key '{arg}'"); break; }
                keys.ForEach(k => k.Press());
                Frame();
                keys.ForEach(k => k.Release());
                break;
            case "click":
            case "field":
                // field <label>: a click on the value box beside the label. The plug-in sees the
                // press for a frame; the click event comes on release, on what is shown then.
                mouse.leftButton.isPressed = mouse.leftButton.wasPressedThisFrame = true;
                Frame();
                mouse.leftButton.isPressed = false;
                var el = Shown(screen.visualTree).FirstOrDefault(e => e.name == arg || (e as TextElement)?.text?.Trim() == arg.Trim());
                if (el != null && parts[0] == "field") el = el.parent.ElementAt(el.parent.IndexOf(el) + 1);
                if (el == null) { Console.WriteLine($"nothing shown is '{arg}'"); break; }
                el.Click();
                Frame();
                break;
            case "type":
                kb.SendText(arg);
                Frame();
                break;
            case "show":
                Show(screen.visualTree, 0);
                break;
            case "navigate":
                root.Clear();
                root.Add(new VisualElement { name = arg });
                Frame();
                break;
            case "save":
                Core.MainRoot = arg == "off" ? null : root;
                break;
            case "wait":
                Thread.Sleep(int.Parse(arg));
                break;
            case "profile":
                // The page as the game lays it out: the report under ReportBody, the name in the
                // MenuTitle heading; the game remembers the profile it opened last.
                foreach (var e in profilePage) e.RemoveFromHierarchy();
                profilePage.Clear();
                if (arg == "close") break;
                var who = arg.Split(' ', 2);
                Core.LastProfileDref = long.Parse(who[0]);
                var body = new VisualElement { name = "ReportBody" };
                body.Add(new VisualElement { name = "PlayerReport", layout = new Rect(0, 0, 1200, 800) });
                var heading = new VisualElement { name = "MenuTitle" };
                heading.Add(new Label { name = "PlayerName", text = who[1], layout = new Rect(0, 0, 300, 30) });
                profilePage.AddRange(new[] { body, heading });
                foreach (var e in profilePage) root.Add(e);
                Frame();
                break;
            case "picture":
                // The game has a picture under this key ("person_123", "newgen_123").
                SI.UI.Image.Pictures[arg] = new Texture2D(64, 64) { name = arg };
                break;
            case "write":
                // The core's pipeline writes a file of the mod folder (panel.json, verdicts.json, …).
                var file = arg.Split(' ', 2);
                var modDir = Path.Combine(Paths.PluginPath, "FMDofProbe");
                Directory.CreateDirectory(modDir);
                File.WriteAllText(Path.Combine(modDir, file[0]), file.Length > 1 ? file[1] : "");
                break;
            case "pipeline":
                // The in-process pipeline off (no config folder) or back on.
                Core.LiveConfigDir = arg == "off" ? null : Path.Combine(Core.PluginDir, "config");
                break;
            case "clipboard":
                GUIUtility.systemCopyBuffer = arg;
                break;
            case "language":
                // FM's UI language setting as FM spells it ("German", "Portuguese (Brazil)").
                FMDofProbe.Pipeline.Responder.FmLanguage = arg;
                break;
            case "":
                break;
            default:
                Console.WriteLine("commands: frames N | key f7|leftCtrl+v | click <text> | field <label> | type <text> | show | pipeline off|on | navigate <page> | save on|off | wait <ms> | profile <uid> <name> | profile close | picture <key> | write <file> <text> | clipboard <text> | language <FM's language setting>");
                break;
        }
    }
    catch (Exception e) { Console.WriteLine($"{parts[0]}: {e.GetType().Name}: {e.Message}"); }
}
