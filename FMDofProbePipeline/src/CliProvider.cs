using System.Diagnostics;

namespace FMDofProbe.Pipeline;

/// <summary>
/// Finds the Claude Code command line: claude_path when set, else the PATH and the folders its
/// installers use, else (on Windows) inside WSL. The WSL probe starts a process, so it runs once
/// in the background while <see cref="Pending"/> is true.
/// </summary>
public static class CliProvider
{
    private static readonly string[] Exes = OperatingSystem.IsWindows() ? new[] { "claude.exe", "claude.cmd" } : new[] { "claude" };
    private static readonly object Gate = new();
    private static Thread? _wslProbe;
    private static volatile bool _pending, _inWsl;

    /// <summary>True while the background search (WSL) has not finished.</summary>
    public static bool Pending => _pending;

    /// <summary>
    /// The path of claude, "WSL" when it is only inside WSL, or null when it is not found (yet,
    /// while <see cref="Pending"/>). A set claude_path is taken alone: there or null.
    /// </summary>
    public static string? Locate(string? claudePath)
    {
        if (!string.IsNullOrEmpty(claudePath)) return File.Exists(claudePath) ? claudePath : null;
        // Only file checks here, so the panel can ask every few seconds and see a fresh install.
        var found = SearchDirs().SelectMany(d => Exes.Select(e => Path.Combine(d, e))).FirstOrDefault(File.Exists);
        if (found != null || !OperatingSystem.IsWindows()) return found;
        lock (Gate)
            if (_wslProbe == null)
            {
                _pending = true;
                (_wslProbe = new Thread(ProbeWsl) { IsBackground = true, Name = "fmdof-claude-wsl" }).Start();
            }
        return _inWsl ? "WSL" : null;
    }

    private static void ProbeWsl()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("wsl.exe", "-e sh -lc \"command -v claude\"")
                { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true });
            var output = p!.StandardOutput.ReadToEndAsync();
            _inWsl = p.WaitForExit(15000) && p.ExitCode == 0 && output.Result.Trim().Length > 0;
        }
        catch (Exception) { _inWsl = false; }   // no WSL on this machine
        finally { _pending = false; }
    }

    /// <summary>The folders looked in: the PATH, then where Claude Code's installers put it.</summary>
    public static IEnumerable<string> SearchDirs()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var path = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
        return path.Concat(new[]
            {
                Path.Combine(home, ".local", "bin"), Path.Combine(home, ".claude", "local"),
                Path.Combine(home, ".npm-global", "bin"), Path.Combine(appData, "npm"),
                "/usr/local/bin", "/opt/homebrew/bin",
            })
            .Where(d => d.Trim().Length > 0).Distinct();
    }

    /// <summary>What the player does to install or log in, for the panel's and the errors' {steps}.</summary>
    public static string LoginSteps(bool wsl, string? exe) =>
        wsl ? "open WSL (type wsl in a terminal), run claude and log in once"
        : exe != null ? $"open a terminal, run \"{exe}\" and log in once"
        : "open a terminal, run claude and log in once";
}
