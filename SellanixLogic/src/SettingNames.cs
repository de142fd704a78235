namespace Sellanix.Logic
{
    public enum ShortcutPlace { Desktop, StartMenu }

    /// <summary>
    /// Names under which the settings store keeps each value; renaming one loses what users have
    /// saved.
    /// </summary>
    public static class SettingNames
    {
        public const string Desktop = "Desktop";
        public const string StartMenu = "StartMenu";
        public const string Language = "Language";
        public const string GameFolder = "GameFolder";
        public const string Dlss = "Dlss";
        // A release whose launcher could not start on this PC: it is not fetched again.
        public const string SetupSkip = "SetupSkip";
        public const string Sounds = "Sounds";
        public const string ModsBuilt = "ModsBuilt";
        // The `signed_at` of the most recent release list accepted; a list signed earlier is not used.
        public const string ManifestSignedAt = "ManifestSignedAt";
        public const string MusicVolume = "MusicVolume";
        public const string SoundVolume = "SoundVolume";
        public const string Muted = "Muted";
        public const string Color = "Color";
    }

    public enum SourceKind { Nup, Folders }

    /// <summary>
    /// Cancelled is kept apart from Offline so that a cancelled check is never reported as a
    /// network failure.
    /// </summary>
    public enum FailureKind { Cancelled, Offline, NoRoom, CutOff, NotStarted, NoRelease, Other }

    public enum LatencyVendor { None, Nvidia, Amd }

    public enum GameOptionKind { Choice, Slider }

    public enum GameOptionTab { Display, Graphics, Audio, Controls, System }

    public enum GpuVendor { Nvidia, Amd, Intel, Other }

    public enum StartScreen { Exit, Install, Check, Launch, Uninstall }

    public enum TexturePackHave { None, Partial, Installed }
}
