using Sellanix.Logic;

namespace Sellanix.Tests;

/// <summary>A test root with the stand-in tool set in place and a stand-in game package.</summary>
sealed class StandIns : IDisposable
{
    public TestRoot Root { get; } = new();
    public SellanixContext Ctx { get; }
    public string Nup { get; }

    public StandIns(params string[] packageArgs)
    {
        // The programs the launcher starts read the test root from the environment, as they do
        // under the launcher.
        Environment.SetEnvironmentVariable("SELLANIX_TEST_ROOT", Root.Path);
        Ctx = Root.Context();
        Nup = Stubs.GamePackage(Root["package"], packageArgs);
        PutTools(Ctx.ToolsFolder);
    }

    public static void PutTools(string into)
    {
        foreach (var f in Directory.EnumerateFiles(Stubs.Path("tools"), "*", SearchOption.AllDirectories).Where(f => !f.Contains("__pycache__")))
        {
            var to = Path.Combine(into, Path.GetRelativePath(Stubs.Path("tools"), f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to, true);
        }
    }

    public string Tag => File.ReadLines(Stubs.Path("tools", "VERSION")).First().Trim();

    /// <summary>A build of the stand-in package into the test root, through the build runner.</summary>
    public BuildResult Build(string folder = "games/one", BuildRunner? runner = null, CancellationToken token = default) =>
        (runner ?? new BuildRunner(Ctx)).RunAsync(BuildRequest.New(GameIntake.Normalize(Nup)!, Root[folder], "fr"), token).GetAwaiter().GetResult();

    /// <summary>Plays the built game until it has saved once, then closes it.</summary>
    public void PlayOnce(string game)
    {
        var g = new Game(Ctx);
        using var p = g.Play(game)!;
        Assert.True(SpinWait.SpinUntil(() => new Saves(Ctx).Newest(game) is not null, 5000));
        Ctx.Platform.KillTree(p);
        Assert.True(SpinWait.SpinUntil(() => !g.IsRunning(game), 5000));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("SELLANIX_TEST_ROOT", null);
        Root.Dispose();
    }
}
