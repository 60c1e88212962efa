namespace MdExplorer.Features.Services;

/// The language the user interface speaks: "it" or "en".
public interface IUiLanguage
{
    string Current { get; }
    void Remember(string language);
}

/// Picks a message in the user interface's language.
public static class UiText
{
    /// Set at start by the program; without it the English text is said.
    public static IUiLanguage? Language { get; set; }

    public static string Say(string it, string en) => Language?.Current == "it" ? it : en;
}
