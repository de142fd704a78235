namespace Sellanix.Logic;

/// <summary>
/// NVIDIA's DLSS: its files are not Sellanix's to carry, and with them comes a license written
/// for NVIDIA's code, not this one.
/// </summary>
public sealed class Dlss(SellanixContext ctx)
{
    /// <summary>
    /// The words the user must pick to give consent.
    /// </summary>
    public const string AcceptLabel = "I accept";
    public bool Available => Gpus.HasNvidia();
    public bool Chosen => ctx.Settings.Dlss;

    /// <summary>What NVIDIA's license asks, for the platform this runs on.</summary>
    public string LicenseText => !ctx.IsWindows
        ? "NVIDIA DLSS is NVIDIA's, not Sellanix's. With it ticked, the build downloads NVIDIA's DLSS SDK "
          + "(release v310.9.16) from github.com/NVIDIA/DLSS, under NVIDIA's own license, the NVIDIA RTX SDKs "
          + "license:\n\nhttps://github.com/NVIDIA/DLSS/blob/9981c6350dc58c0ce21f024fd65e31e851c31689/LICENSE.txt\n\n"
          + "Its files stay on this PC (in the builder's ngx-sdk folder, and libnvidia-ngx-dlss.so in the "
          + "game folder's ngx folder). Sellanix never includes or shares them: never share a game folder "
          + "built with them.\n\nDo you accept NVIDIA's license?"
        : "NVIDIA DLSS and DLSS frame generation are NVIDIA's, under NVIDIA's own licenses "
          + "(github.com/NVIDIA/DLSS, LICENSE.txt; github.com/NVIDIA-RTX/Streamline, license.txt). Their files "
          + "are downloaded to this PC; a game folder built with them must not be shared. Do you accept "
          + "NVIDIA's licenses?";

    /// <summary>
    /// Consent is kept in the settings, and stays until turned off.
    /// </summary>
    public void Accept() => ctx.Settings.Dlss = true;
    public void TurnOff() => ctx.Settings.Dlss = false;

    /// <summary>
    /// Whether a build or an update handles NVIDIA's files: the choice, or a game folder that
    /// was built that way already (whose update must keep those files and their license).
    /// </summary>
    public bool ForBuild(string? updateFolder)
    {
        if (ctx.Settings.Dlss)
            return true;
        // An update of a folder that already holds NVIDIA's files turns the choice on, and keeps
        // it in the settings, so the update keeps those files.
        if (updateFolder is not null && new Game(ctx).HasDlss(updateFolder))
        {
            ctx.Settings.Dlss = true;
            ctx.Log.Write("update: the folder was built with NVIDIA DLSS: updated with it");
            return true;
        }
        return false;
    }
}
