// A console host for the plug-in, on the stand-ins of stubs/: it does the game's and the loader's part
// and no more. Usage: Example <game folder> [<save database>]
//   BepInEx folders: <game>/BepInEx/plugins and <game>/BepInEx/config; the core's folder is
//   plugins/TorveRex.Core with the pipeline's config/ in it. Then commands on standard input:
//   frames N | key f7 (down for one frame; names as Keyboard's: enter, escape, leftArrow, home…;
//   a chord: key leftCtrl+v) | click <text> | type <text> | show
//   | navigate <page> (the game changes page: the root's children give way to that page)
//   | save on|off (a save loaded or not: FindMainRoot gives the root or null) | wait <ms> (real time passes)
//   | clipboard <text> (what a paste takes)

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
                var el = Shown(screen.visualTree).FirstOrDefault(e => e.name == arg || (e as TextElement)?.text?.Trim() == arg);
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
            case "clipboard":
                GUIUtility.systemCopyBuffer = arg;
                break;
            case "":
                break;
            default:
                Console.WriteLine("commands: frames N | key f7|leftCtrl+v | click <text> | type <text> | show | navigate <page> | save on|off | wait <ms> | clipboard <text>");
                break;
        }
    }
    catch (Exception e) { Console.WriteLine($"{parts[0]}: {e.GetType().Name}: {e.Message}"); }
}
