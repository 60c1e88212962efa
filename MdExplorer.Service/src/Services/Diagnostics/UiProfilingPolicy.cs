namespace MdExplorer.Services.Diagnostics;

// L'intestazione che permette alla pagina del client di profilare il proprio JavaScript.
public static class UiProfilingPolicy
{
    /// <summary>
    /// The page can use the browser's JavaScript self-profiling only when its response carries this
    /// header.
    /// </summary>
    public const string Header = "Document-Policy";
    public const string Value = "js-profiling";

    // Vale solo per la pagina principale del client.
    public static bool AppliesTo(string requestPath) =>
        string.Equals(requestPath, "/client2/index.html", StringComparison.OrdinalIgnoreCase);
}
