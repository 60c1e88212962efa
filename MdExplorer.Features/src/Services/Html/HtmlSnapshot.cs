using System.IO;
using System.Runtime.InteropServices;
using PuppeteerSharp;

namespace MdExplorer.Features.Services.Html;

/// <summary>
/// Preview produced locally with an installed, unchanged browser (D195).
///
/// MdExplorer does not carry a copy of a rendering engine the way a Windows app carries
/// WebView2: a copy would be a second application to keep updated, in every build, forever.
/// PuppeteerSharp only starts the browser the user already has, over the DevTools protocol, and
/// only when the window is opened; nothing renders in the background.
///
/// The file is taken as it is: the author's markup, styles and script are what get painted. A file that
/// relies on something it does not ship (a request for a remote font, a fetch of its own data)
/// shows a visible gap in the picture, which is the point of running the file for real.
/// </summary>
public static class HtmlSnapshot
{
    /// <summary>Viewport of the painted frame. Wide enough for a desktop layout (D195).</summary>
    public const int Width = 1280;

    /// <summary>Starting height; the actual canvas is resized to the full page.</summary>
    public const int Height = 800;

    /// <summary>Overrides the choice of browser, for machines with an unusual installation.</summary>
    public const string BrowserVariable = "MDE_HTML_BROWSER";

    /// <summary>
    /// A single 30-second budget. The linked token below cancels after it, so launch, navigation
    /// and screenshot share it in total, and it is also each Puppeteer step's own timeout.
    /// </summary>
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(30);

    /// <summary>The browser that will draw the frame, or null when none is installed.</summary>
    public static string? FindBrowser()
    {
        // An override that names a missing file yields null rather than falling back to the
        // search, so the user's choice is reported as absent and never silently replaced.
        var chosen = Environment.GetEnvironmentVariable(BrowserVariable);
        if (!string.IsNullOrWhiteSpace(chosen))
            return File.Exists(chosen) ? chosen : null;

        // The order of Candidates is the order of preference: the first path that exists wins.
        return Candidates().FirstOrDefault(File.Exists);
    }

    private static IEnumerable<string> Candidates()
    {
        if (OperatingSystem.IsWindows())
        {
            // For each root, Edge is tried before Chrome. A root whose variable is unset is
            // skipped.
            foreach (var root in new[] { "ProgramFiles(x86)", "ProgramFiles", "LocalAppData" }
                                    .Select(Environment.GetEnvironmentVariable)
                                    .Where(r => !string.IsNullOrEmpty(r)))
            {
                yield return Path.Combine(root!, "Microsoft", "Edge", "Application", "msedge.exe");
                yield return Path.Combine(root!, "Google", "Chrome", "Application", "chrome.exe");
            }

            // Windows stops here, so the PATH search below never runs for names without ".exe".
            yield break;
        }

        if (OperatingSystem.IsMacOS())
        {
            yield return "/Applications/Microsoft Edge.app/Contents/MacOS/Microsoft Edge";
            yield return "/Applications/Google Chrome.app/Contents/MacOS/Google Chrome";
            yield return "/Applications/Chromium.app/Contents/MacOS/Chromium";

            yield break;
        }

        // The name is the outer loop, so "google-chrome" in any PATH directory wins over
        // "chromium" in an earlier one.
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var name in new[] { "google-chrome", "google-chrome-stable", "chromium", "chromium-browser",
                                     "microsoft-edge", "microsoft-edge-stable" })
            foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
                yield return Path.Combine(dir, name);
    }

    /// <summary>
    /// Draws the file and writes the PNG. Returns null on success or a message for the caller to show: an
    /// absent browser, a refusal, a page that never lets go, or a cancellation.
    ///
    /// The profile directory is private to this call and disposable: a second launch of Edge against the
    /// same profile would be refused, and nothing from an author's markup may end up in the user's own
    /// browser history.
    /// </summary>
    public static async Task<string?> RenderAsync(string htmlFile, string pngFile, CancellationToken ct = default)
    {
        var browser = FindBrowser();
        if (browser == null)
            return UiText.Say("nessun browser trovato (Edge o Chrome)", "no browser found (Edge or Chrome)");

        // A new GUID per call, so two renders running at once never share a profile.
        var profile = Path.Combine(Path.GetTempPath(), "mde-html-snapshot-" + Guid.NewGuid().ToString("N"));
        try
        {
            // Linked: either the caller's token or the time limit ends the wait.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(Limit);

            await using var b = await Puppeteer.LaunchAsync(new LaunchOptions
            {
                ExecutablePath = browser,
                Headless = true,
                UserDataDir = profile,
                Timeout = (int)Limit.TotalMilliseconds,
                Args = new[]
                {
                    "--no-first-run", "--no-default-browser-check", "--hide-scrollbars", "--disable-extensions",
                },
            }).WaitAsync(limit.Token).ConfigureAwait(false);

            await using var page = await b.NewPageAsync().WaitAsync(limit.Token).ConfigureAwait(false);

            await page.SetViewportAsync(new ViewPortOptions { Width = Width, Height = Height })
                      .WaitAsync(limit.Token).ConfigureAwait(false);

            // The file's own base, so its relative assets resolve. Without it every image and
            // stylesheet in the page would be painted as missing and the file would read as broken.
            await page.GoToAsync(new Uri(Path.GetFullPath(htmlFile)).AbsoluteUri, new NavigationOptions
            {
                WaitUntil = new[] { WaitUntilNavigation.Networkidle0 },
                Timeout = (int)Limit.TotalMilliseconds,
            }).WaitAsync(limit.Token).ConfigureAwait(false);

            // GetFullPath first, so a bare file name still has a directory to create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pngFile))!);
            await page.ScreenshotAsync(pngFile, new ScreenshotOptions { FullPage = true, Type = ScreenshotType.Png })
                      .WaitAsync(limit.Token).ConfigureAwait(false);
            // Null means success. Callers treat any string as a message to show.
            return null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the time limit fired. A cancellation by the caller propagates as
            // an exception.
            return UiText.Say(
                $"il browser non ha finito in {Limit.TotalSeconds:N0} secondi",
                $"the browser did not finish within {Limit.TotalSeconds:N0} seconds");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure becomes a message. OperationCanceledException is excluded so the
            // caller's own cancellation is never turned into text.
            return UiText.Say("il browser non ha potuto disegnare la pagina: ", "the browser could not draw the page: ")
                   + ex.Message;
        }
        finally
        {
            // By now the browser and page have been disposed at the end of the try block, so the
            // profile is only deleted after the browser was asked to close.
            try { if (Directory.Exists(profile)) Directory.Delete(profile, recursive: true); }
            catch { /* Chromium may still be closing its files; the OS cleans the temp directory. */ }
        }
    }
}
