namespace Sellanix.Logic;

/// <summary>Typed stored settings over a provider's settings store.</summary>
public sealed class Settings
{
    readonly ISettingsStore store;
    readonly Func<bool> noWrites;

    internal Settings(ISettingsStore store, Func<bool> noWrites)
    {
        this.store = store;
        this.noWrites = noWrites;
    }

    /// <summary>The provider store, for callers that need store-specific version metadata.</summary>
    public ISettingsStore Store => store;

    /// <summary>Read one raw setting from the provider's store.</summary>
    public string Get(string name) => store.Get(name);

    /// <summary>Write one raw setting. In --no-settings mode discard it so a temp install run does not become
    /// the player's chosen settings.</summary>
    public void Set(string name, string value)
    {
        // noWrites is asked on every write rather than once at construction, so the mode can
        // change after the object is built; reads still go to the store either way.
        if (!noWrites()) store.Set(name, value);
    }

    /// <summary>The folder the launcher installs into. Null when this is the first run, so pick one.</summary>
    public string GameFolder
    {
        // An empty stored value reads as null, so a cleared folder and a never-set one look the
        // same to callers.
        get { string v = Get(SettingNames.GameFolder); return v is { Length: > 0 } ? v : null; }
        // Null is stored as empty, which the getter turns back into null.
        set => Set(SettingNames.GameFolder, value ?? "");
    }

    /// <summary>The game language. Empty when never chosen.</summary>
    public string Language { get => Get(SettingNames.Language); set => Set(SettingNames.Language, value ?? ""); }

    /// <summary>Whether the game runs with NVIDIA DLSS.</summary>
    public bool Dlss { get => Get(SettingNames.Dlss) == "1"; set => Set(SettingNames.Dlss, value ? "1" : "0"); }

    /// <summary>The version an update screen asked to be left alone.</summary>
    public string SetupSkip { get => Get(SettingNames.SetupSkip); set => Set(SettingNames.SetupSkip, value ?? ""); }

    /// <summary>The generation date of the manifest the player last installed the game from.</summary>
    public string ManifestSignedAt { get => Get(SettingNames.ManifestSignedAt); set => Set(SettingNames.ManifestSignedAt, value ?? ""); }

    /// <summary>Whether the player wants a desktop shortcut. On until they turn it off.</summary>
    public bool Desktop { get => Get(SettingNames.Desktop) != "0"; set => Set(SettingNames.Desktop, value ? "1" : "0"); }

    /// <summary>Whether the player wants a Start-menu entry. On until they turn it off.</summary>
    public bool StartMenu { get => Get(SettingNames.StartMenu) != "0"; set => Set(SettingNames.StartMenu, value ? "1" : "0"); }

    /// <summary>The recorded state of the mods archive already merged into this game folder.</summary>
    public string ModsBuilt { get => Get(SettingNames.ModsBuilt); set => Set(SettingNames.ModsBuilt, value ?? ""); }

    /// <summary>The recorded state of the sound archive already merged.</summary>
    public string Sounds { get => Get(SettingNames.Sounds); set => Set(SettingNames.Sounds, value ?? ""); }

    /// <summary>Music sample volume, 0 to 100.</summary>
    public int MusicVolume { get => Percent(SettingNames.MusicVolume, 40); set => Set(SettingNames.MusicVolume, Math.Clamp(value, 0, 100).ToString()); }

    /// <summary>Sound effect volume, 0 to 100.</summary>
    public int SoundVolume { get => Percent(SettingNames.SoundVolume, 70); set => Set(SettingNames.SoundVolume, Math.Clamp(value, 0, 100).ToString()); }

    /// <summary>Whether the launcher's own sounds are off.</summary>
    public bool Muted { get => Get(SettingNames.Muted) == "1"; set => Set(SettingNames.Muted, value ? "1" : "0"); }

    /// <summary>The accent color as #rrggbb. Anything unrecognized falls back to the brand gold rather than
    /// leaving the window unstyled.</summary>
    public string Color
    {
        // A stored value that does not parse is never rewritten here; every read just falls back
        // to the gold.
        get => LauncherColor.Parse(Get(SettingNames.Color)) ?? LauncherColor.Default;
        // Unlike the other setters, a bad color throws instead of being stored, so the store only
        // ever gains parsed values.
        set => Set(SettingNames.Color, LauncherColor.Parse(value)
            ?? throw new ArgumentException("Not a #rrggbb color: " + value));
    }

    /// <summary>
    /// Anything non-numeric or outside 0..100 reads as the fallback: "150" gives 40 for music, not
    /// 100.
    /// </summary>
    int Percent(string name, int fallback) =>
        int.TryParse(Get(name), out int v) && v is >= 0 and <= 100 ? v : fallback;
}
