using System;
using System.Net.Http;

namespace Sellanix.Logic;

public static class BuildInfo
{
    public const string Home = "https://sellanix-online.example";
    public const string ReleaseApi = "https://sellanix-online.example/releases.json";
    public const string Downloads = "https://sellanix-online.example";
    public const string SetupAsset = "SellanixSetup.exe";
    public const string ToolsAsset = "Sellanix-Tools.zip";
    public const string ToolsCodeAsset = "Sellanix-Tools-code.zip";
    public const string ToolsBaseAsset = "Sellanix-Tools-base.zip";
    public const string LinuxListAsset = "sellanix-linux.txt";
    public const string AppName = "Sellanix Online";
    public const string TexturePackBase = "";

    public const string Version = "v0.8.5.2.1";

    public static bool IsDev =>
#if SELLANIX_DEV
        true;
#else
        false;
#endif

    public static string UserAgent => "SellanixOnlineSetup/" + Version;
}
