/*
 * Runs a one-time check of the BepInEx mod environment at startup and reports what it finds. Start
 * reads the loader build, looks for a MelonLoader folder, reads the interop-rebuild setting
 * through reflection, and logs the plugins and install records. When rebuilds are switched off, it
 * compares interop hashes on a background task. It also hooks Unity's log to catch CRC mismatch
 * messages. Problem reports the first flag that is set, and English turns that code into a message
 * for the player.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace TorveRex.Health;

/// <summary>
/// Records the loader environment and the problems that can stop mods from working,
/// among them BepInEx's interop rebuild switched off while its stored files are a different game build.
/// </summary>
internal static class LoaderHealth
{
    /// <summary>The oldest BepInEx build tested.</summary>
    public const int MinBuild = 770;

    /// <summary>
    /// The flags are volatile because the thread-pool task and the Unity log callback set them,
    /// while Problem may be read from another thread.
    /// </summary>
    static volatile bool _melon;
    static volatile bool _old;
    static volatile bool _stale;
    static volatile bool _crc;
    static bool _started;
    static ManualLogSource _log;
    /// <summary>
    /// The converted delegate is kept in a static field so it stays referenced for as long as Unity
    /// holds the subscription.
    /// </summary>
    static Application.LogCallback _cbRef;

    public static int Build { get; private set; }

    /// <summary>"melonloader", "old_loader", "stale_interop", "modified_game_files" or null.</summary>
    public static string Problem => _melon ? "melonloader" : _old ? "old_loader" : _stale ? "stale_interop" : _crc ? "modified_game_files" : null;

    /// <summary>
    /// English returns null for a null or unknown code, so English(Problem) is null when no problem
    /// has been found.
    /// </summary>
    public static string English(string code) => code switch
    {
        "melonloader" => "MelonLoader is installed beside BepInEx. Running both can stop FM or its mods from working: remove one of them.",
        "old_loader" => $"This mod loader (BepInEx be.{Build}) is too old for TorveRex's mods. Run the Calm Dark or Director installer again to update it.",
        "stale_interop" => "Another mod switched off BepInEx's interop rebuild, and its files no longer match FM, which can break mods. Run the Calm Dark or Director installer again to repair it.",
        "modified_game_files" => "Some of FM's own files have been changed (by a skin manager?), and FM may fail to load them. In Steam: right-click FM27, Properties, Installed Files, Verify integrity of game files.",
        _ => null
    };

    public static void Start(ManualLogSource log)
    {
        // Only the first call does any work; later calls return at once, even when they pass a
        // different log.
        if (_started) return;
        _started = true;
        _log = log;

        try
        {
            Build = ReadBuild();
            // A Build of 0, meaning the version could not be parsed, never counts as old: be.700
            // is flagged, while be.770 and above are not.
            _old = Build > 0 && Build < MinBuild;
            _melon = Directory.Exists(Path.Combine(Paths.GameRootPath, "MelonLoader"));
            var mac = RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
            // On Mac the setting is left null, so the background staleness check further down
            // never starts there.
            var update = mac ? null : ReadUpdateSetting();

            var plugins = "";
            if (Directory.Exists(Paths.PluginPath))
                plugins = string.Join(", ", Directory.GetDirectories(Paths.PluginPath).Select(Path.GetFileName)
                    .Concat(Directory.GetFiles(Paths.PluginPath, "*.dll").Select(Path.GetFileName)));
            var records = "none";
            if (Directory.Exists(Paths.ConfigPath))
            {
                var installed = Directory.GetFiles(Paths.ConfigPath, "torverex-*.json").Select(Path.GetFileName).ToArray();
                if (installed.Length > 0) records = string.Join(", ", installed);
            }

            _log.LogInfo($"LOADER: BepInEx {Informational(typeof(Paths).Assembly)}, Il2CppInterop {Informational(typeof(IL2CPP).Assembly)}, "
                       + $"UpdateInteropAssemblies={(mac ? "n/a (Mac)" : (update.HasValue ? update.Value.ToString() : "unknown"))}, MelonLoader={_melon}; "
                       + $"plugins: {plugins}; install records: {records}");
            if (_melon) _log.LogWarning("LOADER: MelonLoader is installed beside BepInEx");
            if (_old) _log.LogWarning($"LOADER: BepInEx be.{Build} is older than be.{MinBuild}, the oldest tested");

            // For a bool?, update == false holds only when the setting was read and is false; an
            // unknown setting skips the check. The result reaches _stale after Start has returned,
            // so Problem can change later.
            if (update == false) Task.Run(() =>
            {
                var stale = InteropStale();
                _stale = stale == true;
                _log.LogInfo("LOADER: interop " + (stale == null ? "not checked" : stale.Value
                    ? "OUT OF DATE, and BepInEx's rebuild is switched off (UpdateInteropAssemblies = false)"
                    : "matches the game (rebuilds are off)"));
            });
        }
        catch (Exception e) { _log.LogWarning($"LOADER: health check failed: {e.Message}"); }

        // Mac returns before the Unity log hook is added, so CRC detection never runs there.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) return;
        try
        {
            // Il2CppInterop wraps the managed method as an IL2CPP delegate that Unity's native
            // event can call.
            _cbRef = DelegateSupport.ConvertDelegate<Application.LogCallback>((Action<string, string, LogType>)OnUnityLog);
            Application.logMessageReceived += _cbRef;
        }
        catch (Exception e) { _log.LogWarning($"LOADER: Unity log not watched: {e.Message}"); }
    }

    /// <summary>Notes the first Unity "CRC Mismatch" message, which FM's own changed asset files produce.</summary>
    static void OnUnityLog(string condition, string trace, LogType type)
    {
        // Only the first matching message sets the flag and logs a warning; later ones return
        // here.
        if (_crc || condition == null || !condition.StartsWith("CRC Mismatch", StringComparison.Ordinal)) return;
        _crc = true;
        _log?.LogWarning("LOADER: FM's own asset files fail Unity's CRC check (changed by a skin manager or another tool?); Steam's Verify integrity of game files restores them");
    }

    /// <summary>"2.1.2-be.770/…" to 770; 0 when BepInEx is not of that form.</summary>
    static int ReadBuild()
    {
        var v = Informational(typeof(Paths).Assembly);
        var i = v.IndexOf("-be.", StringComparison.Ordinal);
        if (i < 0) return 0;
        // For "2.1.2-be.770/…", i + 4 skips past "-be.", the leading digits are "770", and the
        // result is 770. With no digits there, the empty string fails to parse and 0 is returned.
        return int.TryParse(new string(v.Skip(i + 4).TakeWhile(char.IsDigit).ToArray()), out var b) ? b : 0;
    }

    static string Informational(Assembly a)
    {
        // Falls back to the assembly version and then to "?"; any exception also gives "?".
        try { return a.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? a.GetName().Version?.ToString() ?? "?"; }
        catch { return "?"; }
    }

    /// <summary>BepInEx's <c>Il2CppInteropManager</c>, looked up by name.</summary>
    static Type InteropManager => Type.GetType("BepInEx.Unity.IL2CPP.Il2CppInteropManager, BepInEx.Unity.IL2CPP");

    /// <summary><c>null</c> when the setting cannot be read.</summary>
    static bool? ReadUpdateSetting()
    {
        try
        {
            // The static field holds a config entry object, and its Value property is read next;
            // anything that is missing or not a bool gives null.
            var entry = InteropManager?.GetField("UpdateInteropAssemblies", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
            var value = entry?.GetType().GetProperty("Value")?.GetValue(entry);
            return value is bool b ? b : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Whether the hash BepInEx stored for its interop is missing or differs from the one it computes now.
    /// <c>null</c> when it cannot be read.
    /// </summary>
    static bool? InteropStale()
    {
        try
        {
            var manager = InteropManager;
            var path = manager?.GetProperty("HashPath", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null) as string;
            var compute = manager?.GetMethod("ComputeHash", BindingFlags.Static | BindingFlags.NonPublic);
            if (path == null || compute == null) return null;
            // A hash file that is missing counts as stale.
            if (!File.Exists(path)) return true;
            // The computed hash is compared with the trimmed file contents; if ComputeHash does
            // not return a string, the result is false rather than null.
            return compute.Invoke(null, null) as string is string now && now != File.ReadAllText(path).Trim();
        }
        catch (Exception e) { _log?.LogWarning($"LOADER: interop hash not checked: {e.Message}"); return null; }
    }
}
