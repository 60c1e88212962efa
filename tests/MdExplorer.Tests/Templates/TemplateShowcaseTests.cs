/*
 * Integration tests that call the shared service's api/templateshowcase endpoints. Each test
 * builds a git repository with TemplateRepo and passes the repository's folder as the url
 * parameter of describe. The first test checks the described metadata, the language fallback, the
 * rendered deck and its image, and the empty and agent-city pages. The second test checks the 502
 * answers for a missing repository and for a missing manifest, and the page shown for a file that
 * is not a deck.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MdExplorer.Tests.Service;

namespace MdExplorer.Tests.Templates;

/// api/templateshowcase describes a template repository and renders its decks as slides.
[Collection("service")]
public class TemplateShowcaseTests(ServiceFixture service)
{
    [Fact]
    public async Task DescribesATemplateAndRendersItsDeck()
    {
        // The manifest lists slides only for en.
        var repo = new TemplateRepo(new()
        {
            [".mde-template/demo/mde-template.yml"] = TemplateRepo.Manifest("demo", "project", "1.2.0", "slides:\n  en: .mde-template/demo/slides.md"),
            [".mde-template/demo/slides.md"] = "---\ndocument_type: slides\n---\n\n# Demo deck\n\n![map](map.png)\n\n---\n\n## Second slide\n",
            [".mde-template/demo/map.png"] = "PNG",
            ["README.md"] = "# readme",
        });

        // Asks for Italian, which the manifest does not list, so the test expects speaks to be
        // false and the slides to fall back to en.
        var entry = await service.Http.GetFromJsonAsync<JsonElement>($"/api/templateshowcase/describe?url={Uri.EscapeDataString(repo.Path)}&language=it");
        Assert.Equal("demo", entry.GetProperty("id").GetString());
        Assert.Equal("1.2.0", entry.GetProperty("version").GetString());
        Assert.False(entry.GetProperty("speaks").GetBoolean());
        Assert.Equal("en", entry.GetProperty("slidesLanguage").GetString());

        var page = entry.GetProperty("page").GetString()!;
        // page is a URL returned by the service, fetched as-is.
        var deck = await service.Http.GetStringAsync(page);
        Assert.Contains("<h1 id=\"demo-deck\">Demo deck</h1>", deck);
        // The deck's slide separator "---" starts a second slide, which the test expects to get
        // the id slide-2.
        Assert.Contains("<section class=\"slide\" id=\"slide-2\">", deck);
        // Asks for the image next to the deck by swapping the file name in the page URL; the test
        // expects the media type image/png and the stored text "PNG" back unchanged.
        var picture = await service.Http.GetAsync(page.Replace("slides.md", "map.png"));
        Assert.Equal("image/png", picture.Content.Headers.ContentType!.MediaType);
        Assert.Equal("PNG", await picture.Content.ReadAsStringAsync());

        // With language=it, the empty-project page is expected to contain the Italian text
        // "Progetto vuoto".
        Assert.Contains("Progetto vuoto", await service.Http.GetStringAsync("/api/templateshowcase/empty?language=it"));
        Assert.Contains("agent-city/workflows/hello.workflow.md", await service.Http.GetStringAsync("/api/templateshowcase/agent-city?language=en"));
    }

    [Fact]
    public async Task RefusesWhatIsNoTemplate()
    {
        // This path under the temporary folder is never created, so describe is expected to fail
        // with 502 and name the path in its JSON error.
        var nowhere = await service.Http.GetAsync($"/api/templateshowcase/describe?url={Uri.EscapeDataString(Path.Combine(Path.GetTempPath(), "no-such-repository"))}&language=en");
        Assert.Equal(HttpStatusCode.BadGateway, nowhere.StatusCode);
        Assert.Contains("no-such-repository", (await nowhere.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        // A valid git repository without any template manifest.
        var plain = new TemplateRepo(new() { ["README.md"] = "# not a template" });
        var noManifest = await service.Http.GetAsync($"/api/templateshowcase/describe?url={Uri.EscapeDataString(plain.Path)}&language=en");
        Assert.Equal(HttpStatusCode.BadGateway, noManifest.StatusCode);
        Assert.Contains("mde-template.yml", await noManifest.Content.ReadAsStringAsync());

        // A Markdown file with no slides front matter is answered with a page that says so.
        var notADeck = new TemplateRepo(new()
        {
            [".mde-template/demo/mde-template.yml"] = TemplateRepo.Manifest("demo", "project", "1.0.0", "slides:\n  en: .mde-template/demo/notes.md"),
            [".mde-template/demo/notes.md"] = "# Just notes\n",
        });
        // describe still succeeds here; only the page it points to reports the missing slides
        // front matter.
        var entry = await service.Http.GetFromJsonAsync<JsonElement>($"/api/templateshowcase/describe?url={Uri.EscapeDataString(notADeck.Path)}&language=en");
        Assert.Contains("document_type: slides", await service.Http.GetStringAsync(entry.GetProperty("page").GetString()));
    }
}
