namespace Sellanix.Logic;


/// <summary>
/// The activity log. The files are written only on a real machine, never in a
/// test, where the real folder must be left alone.
/// </summary>
public sealed class Log
{
    private readonly SellanixContext ctx;
    private readonly object gate = new();

    internal Log(SellanixContext ctx)
    {
        this.ctx = ctx;
    }

    /// <summary>a line, also handed to whoever is listening</summary>
    public event Action<string>? Written;

    /// <returns>the log file</returns>
    public string FilePath => Path.Combine(ctx.Platform.LogFolder(ctx.Home), "setup.log");

    /// <summary>writes one line, with the time</summary>
    public void Write(string line)
    {
        // Listeners hear every line, even in a test, where nothing is written to disk.
        Written?.Invoke(line);
        if (ctx.NoWrites)
        {
            return;
        }

        try
        {
            // The lock keeps the size check, the delete and the append from interleaving between
            // threads.
            lock (gate)
            {
                var path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Once the file passes 2 MiB it is dropped and started over, so the log keeps no
                // more than about that plus one line.
                if (File.Exists(path) && new FileInfo(path).Length > 2 << 20)
                {
                    File.Delete(path);
                }

                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    + "  " + line + Environment.NewLine);
            }
        }
        catch (Exception)
        {
            // the log never stops the work
        }
    }

    /// <summary>all of it</summary>
    public string ReadAll()
    {
        try
        {
            lock (gate)
            {
                return File.Exists(FilePath) ? File.ReadAllText(FilePath) : "";
            }
        }
        catch (Exception)
        {
            return "";
        }
    }
}
