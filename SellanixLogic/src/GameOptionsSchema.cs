using System.Globalization;

namespace Sellanix.Logic;

/// <summary>
/// The catalogue of the game's options: every row of its options file, on the options page's tabs,
/// with its range, default and readouts, and the rules that tie the upscaler, the render
/// resolution and the output size together.
/// </summary>
public static class GameOptionsSchema
{
    // The upscaler's values: an engine, or the engine at full size (no lower render resolution).
    const int Off = 0, Dlss = 1, Dlaa = 2, Fsr3 = 3, Fsr4 = 4, Fsr4Native = 5, Fsr3Native = 6;
    const int Native = 1;

    static Func<string?> gameFolder = () => null;
    static LatencyVendor latency = LatencyVendor.None;

    static string Text(int v) => v.ToString(CultureInfo.InvariantCulture);

    static GameOptionRow Row(GameOptionTab tab, string section, string name, string key, int lo, int hi, int dflt,
        string? help, string[]? labels = null, int step = 1, bool restart = false, bool preset = true)
    {
        var choice = labels is not null;
        return new GameOptionRow
        {
            Tab = tab, Section = section, Name = name, Key = key, Lo = lo, Hi = hi, Step = step, Default = dflt,
            Kind = choice ? GameOptionKind.Choice : GameOptionKind.Slider, Help = help, Restart = restart,
            PresetExempt = !preset, Parts = [],
            Format = choice ? (v, _) => v >= lo && v - lo < labels!.Length ? labels![v - lo] : Text(v) : (v, _) => Text(v),
            ChoiceList = choice ? () => labels!.Select((l, i) => new GameOptionChoice(lo + i, l)).ToList() : null,
        };
    }

    static GameOptionRow Toggle(GameOptionTab tab, string section, string name, string key, int dflt, string help, bool restart = false)
        => Row(tab, section, name, key, 0, 1, dflt, help, ["Off", "On"], restart: restart, preset: false);

    static readonly string[] Sizes = ["Your screen", "1280 × 720", "1600 × 900", "1920 × 1080", "2560 × 1440",
        "3840 × 2160", "5120 × 2880", "Handheld (1280 × 720)", "Custom size", "Custom size, stretched to the screen"];

    static readonly string[] Upscalers = ["Off: the game's own scaling", "NVIDIA DLSS", "NVIDIA DLAA (DLSS at full size)",
        "AMD FSR 3.1", "AMD FSR 4", "AMD FSR 4 at full size", "AMD FSR 3.1 at full size"];

    // The render resolution's steps, by value: 0 lets the game choose as it plays.
    static readonly (string Name, int Percent)[] Scales = [("Dynamic", 0), ("Native", 100), ("Ultra quality", 77),
        ("Quality", 67), ("Balanced high", 62), ("Balanced", 58), ("Performance", 50), ("Ultra performance", 33)];

    static readonly GameOptionPart FrameGeneration = new("frame_generation", 0, 12, 0, v => v switch
    {
        0 => "Off", 1 => "The game's own, 2×", >= 10 => "NVIDIA DLSS frame generation, " + (v - 8) + "×", _ => Text(v),
    });

    public static IReadOnlyList<GameOptionRow> All { get; } =
    [
        Row(GameOptionTab.Display, "Screen", "Output size", "output_res", 0, 9, 0,
            "The size of the picture the game sends to your screen.", Sizes, restart: true),
        Row(GameOptionTab.Display, "Screen", "Custom width", "output_width", 320, 7680, 1280,
            "The width of the custom output size.", step: 2, restart: true),
        Row(GameOptionTab.Display, "Screen", "Custom height", "output_height", 240, 4320, 720,
            "The height of the custom output size.", step: 2, restart: true),
        Row(GameOptionTab.Display, "Screen", "Shape", "ultrawide", 0, 3, 0,
            "The picture's shape: wider shapes show more of the world at the sides.", ["16:9", "16:10", "21:9", "32:9"], restart: true),
        Row(GameOptionTab.Display, "Frame rate", "Frame rate cap", "frame_rate_cap", 0, 5, 0,
            "The most frames a second the game draws.", ["60 fps", "90 fps", "120 fps", "144 fps", "165 fps", "Uncapped"]),
        Row(GameOptionTab.Display, "Frame rate", "Vsync", "vsync", 0, 1, 1,
            "Waits for the screen, so the picture never tears.", ["Off", "On"]),
        Row(GameOptionTab.Display, "Frame rate", "Steady frame rate", "steady_frame_rate", 0, 2, 0,
            "Holds the frame rate at a step it can keep, so dips show less.", ["Off", "Half the refresh rate", "In steps of the refresh rate"]),

        Row(GameOptionTab.Graphics, "Upscaling", "Upscaler", "dlss", Off, Fsr3Native, Off,
            "Draws the game smaller and scales it up to the output size, for more frames.", Upscalers, restart: true) with
        {
            Format = (v, _) => v is >= Off and <= Fsr3Native ? Upscalers[v] : Text(v),
        },
        Row(GameOptionTab.Graphics, "Upscaling", "Render resolution", "resolution", 0, 7, Native,
            "How large the game draws before the picture is scaled to the output size.", [.. Scales.Select(s => s.Name)]) with
        {
            Format = ResolutionLabel,
        },
        new GameOptionRow
        {
            Tab = GameOptionTab.Graphics, Section = "Upscaling", Name = "Frame generation", Key = "@frame_generation",
            Lo = 0, Hi = 12, Step = 1, Kind = GameOptionKind.Choice, Restart = true, PresetExempt = false,
            Help = "Adds drawn frames between the game's own. DLSS frame generation needs an NVIDIA card.",
            Parts = [FrameGeneration], Merge = new GameOptionMerge(p => p[0], (v, _) => [v]),
            Format = (v, _) => FrameGeneration.Label(v),
            ChoiceList = () => new[] { 0, 1, 10, 11, 12 }.Select(v => new GameOptionChoice(v, FrameGeneration.Label(v))).ToList(),
        },
        Row(GameOptionTab.Graphics, "Graphics chip", "Graphics chip", "gpu_device", 0, 15, 0,
            "The graphics chip the game draws with, on a PC that has more than one.", restart: true) with
        {
            Kind = GameOptionKind.Choice,
            Format = (v, _) => v == 0 ? "Automatic" : GpuNameOf(v) ?? "Graphics chip " + v,
            ChoiceList = () => [new GameOptionChoice(0, "Automatic"), .. GameGpus().Select((g, i) => new GameOptionChoice(i + 1, g))],
        },
        Row(GameOptionTab.Graphics, "Latency", "Low latency", "nvidia_reflex", 0, 2, 2,
            "Cuts the time between a button press and the picture.", ["Off", "On", "On + boost"]) with
        {
            Format = (v, _) => (v switch { 0 => "Off", 1 => "On", _ => "On + boost" })
                + (latency switch { LatencyVendor.Nvidia => " (NVIDIA Reflex)", LatencyVendor.Amd => " (AMD Anti-Lag)", _ => "" }),
        },
        Toggle(GameOptionTab.Graphics, "Latency", "Frame pacing", "frame_pacing", 1, "Spaces the frames evenly, so motion looks smooth."),
        Toggle(GameOptionTab.Graphics, "Latency", "Start frames early", "tail_early", 1, "Starts the next frame before the last one is shown."),

        Row(GameOptionTab.Audio, "Microphone", "Microphone", "microphone", 0, 9, 0,
            "Plays the ocarina by whistling or humming into a microphone.", ["Off", "The system's microphone", "The chosen microphone"]) with
        {
            Format = (v, _) => v switch { 0 => "Off", 1 => "The system's microphone", _ => "The chosen microphone" },
        },

        Row(GameOptionTab.Controls, "Sticks", "Left stick dead zone", "left_stick_dead_zone", 0, 50, 10,
            "How far the left stick moves before the game takes it as moved, in percent."),
        Row(GameOptionTab.Controls, "Sticks", "Right stick dead zone", "right_stick_dead_zone", 0, 50, 10,
            "How far the right stick moves before the game takes it as moved, in percent."),
        Row(GameOptionTab.Controls, "Rumble", "Rumble strength", "rumble_strength", 0, 300, 100,
            "How strongly the controller rumbles, in percent.", step: 25),

        Row(GameOptionTab.System, "Game", "Game speed", "game_speed", 0, 1, 1,
            "How the game's world runs: as the original did, or smoothed to the frame rate.", ["Original", "Smooth"], restart: true),
        Row(GameOptionTab.System, "Game", "Replay helper threads", "replay_helper_threads", 0, 8, 8,
            "Threads that prepare the game's next frames on other processor cores.",
            ["Off", "Auto, 2 threads", "Auto, 3 threads", "Auto, 4 threads", "Auto, 5 threads", "Auto, 6 threads", "Auto, 7 threads", "Auto, 8 threads", "Automatic"], restart: true),
        Toggle(GameOptionTab.System, "Advanced", "Reuse descriptors", "descriptor_reuse", 1, "Keeps the graphics descriptors between frames.", true),
        Toggle(GameOptionTab.System, "Advanced", "Sampler cache", "sampler_cache", 1, "Keeps the texture samplers between frames.", true),
        Toggle(GameOptionTab.System, "Advanced", "Fast pipeline link", "fast_pipeline_link", 1, "Links the shaders the quick way first.", true),
        Toggle(GameOptionTab.System, "Advanced", "Lazy write-back", "lazy_write-back", 1, "Writes the graphics memory back only when it is read.", true),
        Toggle(GameOptionTab.System, "Advanced", "Opaque textures as BC1", "opaque_textures_as_bc1", 1, "Packs textures without transparency smaller.", true),
    ];

    /// <summary>The parts the merged rows are made of, by key.</summary>
    public static IReadOnlyDictionary<string, GameOptionPart> Parts { get; } =
        All.Where(r => r.IsMerged).SelectMany(r => r.Parts).ToDictionary(p => p.Key);

    /// <summary>Keys the file holds that are no row's value but that this version reads.</summary>
    static readonly HashSet<string> Kept = ["options_version", "gpu_device_name", "microphone_device", "output_custom_size",
        "handheld_profile", "dynamic_resolution", "stick_dead_zone"];

    public static GameOptionRow? ByKey(string key) => All.FirstOrDefault(r => r.Key == key);

    /// <exception cref="ArgumentException">The key is not one of this version's rows.</exception>
    public static GameOptionRow Get(string key) => ByKey(key) ?? throw new ArgumentException("The game has no option " + key + ".", nameof(key));

    public static GameOptionPart? Part(string key) => Parts.GetValueOrDefault(key);

    /// <summary>The row a line of the file belongs to: its own, or the merged row it is a part of.</summary>
    public static GameOptionRow? RowOfLine(string key) => ByKey(key) ?? All.FirstOrDefault(r => r.Parts.Any(p => p.Key == key));

    public static IEnumerable<GameOptionRow> RowsOf(GameOptionTab tab) => All.Where(r => r.Tab == tab);

    /// <summary>A key that holds a value of this version: a row's or a part's.</summary>
    public static bool IsValueKey(string key) => ByKey(key) is { IsMerged: false } || Parts.ContainsKey(key);

    /// <summary>A key this version reads, whether or not it holds a value.</summary>
    public static bool IsKept(string key) => IsValueKey(key) || Kept.Contains(key);

    /// <summary>The custom size as the game reads it: a side out of its bounds takes its default.</summary>
    public static (int, int) CustomRowsRead(int width, int height)
    {
        var w = Get("output_width");
        var h = Get("output_height");
        return (width >= w.Lo && width <= w.Hi ? width : w.Default, height >= h.Lo && height <= h.Hi ? height : h.Default);
    }

    /// <summary>The per-stick dead zone an older file's one shared setting (1 to 5) stands for.</summary>
    public static IReadOnlyList<int> SharedZone { get; } = [-1, 5, 10, 15, 20, 25];

    /// <summary>
    /// The output choice as the game reads it from a file of that version: a choice past those the
    /// version had is your screen. Files before version 8 had no handheld size and no stretched
    /// custom size; the caller moves their last choices up.
    /// </summary>
    public static int OutputResRead(int outputRes, int version, int ultrawide) =>
        outputRes < 0 || outputRes > (version < 8 ? 8 : 9) ? 0 : outputRes;

    /// <summary>Whether the upscaler value draws at full size: the resolution then reads -1.</summary>
    public static bool FullScale(int dlss) => dlss is Dlaa or Fsr4Native or Fsr3Native;

    /// <summary>The upscaling engine of an upscaler value; 0 is none.</summary>
    public static int Engine(int dlss) => dlss switch { Dlss or Dlaa => Dlss, Fsr3 or Fsr3Native => Fsr3, Fsr4 or Fsr4Native => Fsr4, _ => Off };

    /// <summary>The full-size value of an engine.</summary>
    public static int NativeOf(int engine) => engine switch { Dlss => Dlaa, Fsr3 => Fsr3Native, Fsr4 => Fsr4Native, _ => Off };

    /// <summary>Whether the game draws at the output size with these settings.</summary>
    public static bool NativeSize(int dlss, int resolution) => FullScale(dlss) || (Engine(dlss) == Off && resolution == Native);

    /// <summary>The resolutions an upscaler value offers: the game's own scaling from dynamic to
    /// performance; an engine from full size (-1) down to ultra performance.</summary>
    public static IEnumerable<int> ResolutionSteps(int dlss) => Engine(dlss) == Off ? [0, 1, 2, 3, 5, 6] : [-1, 3, 5, 6, 7];

    /// <summary>A resolution brought onto the nearest step the upscaler value offers.</summary>
    public static int SnapResolution(int dlss, int resolution)
    {
        if (FullScale(dlss)) return resolution;
        var steps = ResolutionSteps(dlss).Where(s => s >= 0).ToList();
        return steps.Contains(resolution) ? resolution : steps.MinBy(s => Math.Abs(s - resolution));
    }

    /// <summary>The engines in the order the upscaler's choice lists them.</summary>
    public static IEnumerable<int> UpscalerOrder { get; } = [Off, Dlss, Fsr3, Fsr4];

    /// <summary>Whether the output choice fixes the picture's shape (handheld and custom sizes).</summary>
    public static bool OutputShaped(IGameOptionValues values) => values.Get("output_res") >= 7;

    /// <summary>The name of a graphics chip by its number in the game's list (1 is the first).</summary>
    public static string? GpuNameOf(int gpuDevice)
    {
        var gpus = GameGpus();
        return gpuDevice >= 1 && gpuDevice <= gpus.Count ? gpus[gpuDevice - 1] : null;
    }

    /// <summary>
    /// The game's graphics chips: the PC's, in the order the game numbers them, and the one the
    /// game's options file names where the PC no longer shows it.
    /// </summary>
    static List<string> GameGpus()
    {
        var names = Gpus.List().Select(g => g.Name).ToList();
        if (gameFolder() is { } folder && GameOptionsFile.Load(folder).Raw("gpu_device_name") is { Length: > 0 } saved
            && !names.Contains(saved)) names.Add(saved);
        return names;
    }

    /// <summary>Where the game folder is, for the graphics chip it saved.</summary>
    public static void UseGameGpus(Func<string?> folder) => gameFolder = folder;

    /// <summary>Names the low-latency row after the system's graphics chip: NVIDIA Reflex or AMD Anti-Lag.</summary>
    public static void UseSystemLatency() => latency = Gpus.Main()?.Vendor switch
    {
        GpuVendor.Nvidia => LatencyVendor.Nvidia,
        GpuVendor.Amd => LatencyVendor.Amd,
        _ => LatencyVendor.None,
    };

    /// <summary>The render resolution's readout: the engine's name for the step, with its share of the output.</summary>
    static string ResolutionLabel(int v, IGameOptionValues? values)
    {
        if (v == -1) return "Full size";
        if (v < 0 || v >= Scales.Length) return Text(v);
        var (name, percent) = Scales[v];
        var engine = values is null ? Off : Engine(values.Get("dlss"));
        return percent == 0 ? name : engine == Off && v == Native ? "Native" : $"{name} ({percent}%)";
    }
}
