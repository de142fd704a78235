namespace Sellanix.Logic;

/// <summary>What fetching the tools is doing.</summary>
public enum ToolsStep
{
    /// <summary>Looking up the latest tools.</summary>
    Checking,

    /// <summary>Downloading the tools.</summary>
    Downloading,

    /// <summary>Checking what was downloaded.</summary>
    Verifying,

    /// <summary>Unpacking the tools into place.</summary>
    Unpacking,

    /// <summary>Fetching Python.</summary>
    Python,
}

/// <summary>
/// Progress of fetching the tools; Fraction runs from 0 to 1, and Bytes counts toward Total.
/// </summary>
public sealed record ToolsProgress(ToolsStep Step, double Fraction, long Bytes, long Total, string Text);
