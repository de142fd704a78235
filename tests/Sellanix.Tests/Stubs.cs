using System.Diagnostics;

namespace Sellanix.Tests;

/// <summary>The repository's stand-ins, run as the start script runs them.</summary>
static class Stubs
{
    public static readonly string Repo = FindRepo();

    static string FindRepo()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d is not null && !File.Exists(System.IO.Path.Combine(d.FullName, "Sellanix.sln"))) d = d.Parent;
        return d?.FullName ?? throw new DirectoryNotFoundException("no Sellanix.sln above the tests");
    }

    public static string Path(params string[] parts) => System.IO.Path.Combine([Repo, "stubs", .. parts]);

    /// <summary>Runs a program to its end and gives what it printed; a failure fails the test.</summary>
    public static string Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var errors = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{file} {string.Join(' ', args)}: {errors.Result}");
        return output;
    }

    /// <summary>A stand-in game package in <paramref name="folder"/>: romfs/, exefs/ and the
    /// .nup whose path is returned.</summary>
    public static string GamePackage(string folder, params string[] args)
        => Run("python3", [Path("make_game_package.py"), folder, .. args]).Trim();
}

/// <summary>A stand-in server role, on 127.0.0.1 until disposed.</summary>
sealed class StubServer : IDisposable
{
    readonly Process process;
    public string Base { get; }

    public StubServer(string role, params string[] args)
    {
        var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        foreach (var a in new[] { Stubs.Path("servers.py"), role }.Concat(args)) psi.ArgumentList.Add(a);
        process = Process.Start(psi)!;
        var line = process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("the " + role + " server did not start");
        Base = line["listening on ".Length..];
    }

    public void Dispose() { process.Kill(); process.Dispose(); }
}

/// <summary>Tests that run the stand-in tools set process-wide variables, so they run one at a time.</summary>
[CollectionDefinition("stand-ins", DisableParallelization = true)]
public class StandInCollection;
