using Sellanix.Logic;

namespace Sellanix.Tests;

/// <summary>A test root of the test's own, and contexts on it as the launcher makes them.</summary>
sealed class TestRoot : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("sellanix-root-").FullName;

    public string this[string relative] => System.IO.Path.Combine(Path, relative);

    /// <summary>A context on this machine's platform, under the test root; the launcher's own
    /// file is a path inside it.</summary>
    public SellanixContext Context(params (string Name, string? Value)[] env) => SellanixContext.Create(
        new Dictionary<string, string?>(env.Select(e => KeyValuePair.Create(e.Name, e.Value)))
        { ["SELLANIX_TEST_ROOT"] = Path }, this["self/SellanixSetup.exe"]);

    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}
