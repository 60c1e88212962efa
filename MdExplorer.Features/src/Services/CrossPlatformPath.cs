namespace MdExplorer.Features.Services;

/// Where the program keeps its own data on this machine.
public static class CrossPlatformPath
{
    /// The program's data folder: MdExplorer under the user's application data (XDG_CONFIG_HOME or
    /// ~/.config on Linux).
    public static string GetAppDataPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "MdExplorer");
}
