using System.Diagnostics;

namespace FMDofProbe.Tests;

/// <summary>A game folder of its own and the example host run over it with a script.</summary>
public sealed class Host : IDisposable
{
    public readonly string Game = Directory.CreateTempSubdirectory("fmdof-").FullName;
    public string ModDir => Path.Combine(Game, "BepInEx", "plugins", "FMDofProbe");
    public string ConfigDir => Path.Combine(Game, "BepInEx", "plugins", "TorveRex.Core", "config");

    public Host() { Directory.CreateDirectory(ModDir); Directory.CreateDirectory(ConfigDir); }

    public void Write(string name, string text) => File.WriteAllText(Path.Combine(ModDir, name), text);

    /// <summary>Runs the example with these commands, one a line; returns what it printed.</summary>
    public string Run(string script, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        psi.ArgumentList.Add(Game);
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        var err = p.StandardError.ReadToEndAsync();
        p.StandardInput.Write(script.Replace("\r", ""));
        p.StandardInput.Close();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit(60_000);
        return output + err.Result;
    }

    public void Dispose() { try { Directory.Delete(Game, true); } catch { } }
}
