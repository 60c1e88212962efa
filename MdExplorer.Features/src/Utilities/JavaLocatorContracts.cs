using Ad.Tools.Dal.Abstractions.Interfaces;
using MdExplorer.Abstractions.Models;

namespace MdExplorer.Features.Utilities;

public interface IJavaLocator
{
    string ResolveJavaPath();
    string ResolveJavaPath(ISessionDB session);
    JavaProbe Probe(string javaPath);
    JavaProbe FindBest(int minimumMajor);
}

/// <summary>
/// Read returns the path and the source together as one named tuple.
/// </summary>
public interface IJavaSettingsStore
{
    (string Path, string Source) Read();
    void Write(string path, string source);
}

/// <summary>
/// Ok is 0, so an unset outcome reads as Ok. The service names the same outcomes from its own side:
/// a replaced path healed itself and leaves a Java that opens, though not the default one.
/// </summary>
public enum JavaHealthOutcome
{
    Ok = 0,
    Replaced = 1,
    UserPathNotSuitable = 2,
    NoSuitableJava = 3,
    SelfHealed = Replaced,
    WrongDefault = Replaced,
    UserConfigured = UserPathNotSuitable,
    Missing = NoSuitableJava
}

public static class JavaPathSources
{
    public const string Auto = "auto";
    public const string User = "user";
}
