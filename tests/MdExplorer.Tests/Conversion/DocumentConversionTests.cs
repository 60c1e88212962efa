/*
 * Runs conversions through the service's DocumentConversion API in projects filled with generated
 * documents. Convert starts a job and Finished polls it until it is done or failed. The first test
 * walks the OCR path: before a model is installed, a Word file's attached pdf waits and converting
 * a pdf is refused. It then installs a model, follows the install until done, and reads both pdfs.
 * The other tests check the Word and Excel output and the requests that are refused.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using MdExplorer.Tests.Service;

namespace MdExplorer.Tests.Conversion;

/// The OCR engine and model installed from the download host stand-in, pdfs read through the
/// llama-server stand-in (tesseract), Word and Excel files into markdown, the attached pdfs of a Word file.
[Collection("service")]
public class DocumentConversionTests(ServiceFixture service) : IClassFixture<DownloadHostFixture>
{
    const string Api = "/api/DocumentConversion";

    [Fact]
    public async Task InstallsTheOcrModelThenReadsPdfsAlsoAttachedToWord()
    {
        var project = await service.NewProjectAsync(fill: p =>
        {
            // The generated pdf holds these two text lines, which OCR must recover.
            File.WriteAllBytes(Path.Combine(p, "scan.pdf"), TestDocuments.Pdf("Invoice number 4711", "Total due 250 euro"));
            // The Word file carries this pdf as an attachment.
            TestDocuments.Word(Path.Combine(p, "cover.docx"), TestDocuments.Pdf("Delivery note 31"));
        });

        // Before any model: the Word page is written and its attached pdf waits.
        var cover = await Finished(await Convert(project.Path, "cover.docx"));
        // The Word text converts without OCR, and its one attached pdf is counted as waiting.
        Assert.Equal(1, cover.GetProperty("pdfsWaitingForOcr").GetInt32());
        var coverId = cover.GetProperty("id").GetString();
        // Without a model, both converting the attached pdfs and converting a pdf answer 409.
        Assert.Equal(HttpStatusCode.Conflict, (await service.Http.PostAsJsonAsync($"{Api}/jobs/{coverId}/attached-pdfs", new { })).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await service.Http.PostAsJsonAsync($"{Api}/convert", new { projectPath = project.Path, source = "scan.pdf" })).StatusCode);

        var model = (await service.Http.GetFromJsonAsync<JsonElement>($"{Api}/ocr-models")).GetProperty("models")[0];
        var modelId = model.GetProperty("id").GetString();
        (await service.Http.PostAsync($"{Api}/ocr-models/{modelId}/install", null)).EnsureSuccessStatusCode();
        // The install runs in the background through the phases "engine" and "model". It is polled
        // up to 600 times with 100 ms waits, about a minute, and after that it must be "done".
        for (var tries = 0; (await State()).GetProperty("phase").GetString() is "engine" or "model" && tries < 600; tries++) await Task.Delay(100);
        var state = await State();
        Assert.True(state.GetProperty("phase").GetString() == "done", state.ToString());
        var models = await service.Http.GetFromJsonAsync<JsonElement>($"{Api}/ocr-models");
        Assert.True(models.GetProperty("engineInstalled").GetBoolean());
        Assert.True(models.GetProperty("models")[0].GetProperty("ready").GetBoolean());

        await Finished(await Convert(project.Path, "scan.pdf"));
        Assert.Contains("Invoice number 4711", File.ReadAllText(Path.Combine(project.Path, "scan.md")));

        // Naming the installed model starts follow-up jobs for the attached pdfs, and the first
        // one is followed here.
        var started = await service.Http.PostAsJsonAsync($"{Api}/jobs/{coverId}/attached-pdfs", new { modelId });
        var followUp = (await started.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("followUpJobIds")[0].GetString()!;
        var page = (await Finished(followUp)).GetProperty("outputRelativePath").GetString()!;
        Assert.Contains("Delivery note 31", File.ReadAllText(Path.Combine(project.Path, page)));
        // cover.md now links to the page written for the attached pdf.
        Assert.Contains($"({Path.GetFileName(page)})", File.ReadAllText(Path.Combine(project.Path, "cover.md")));
    }

    [Fact]
    public async Task ConvertsWordAndExcelToMarkdown()
    {
        var project = await service.NewProjectAsync(fill: p =>
        {
            TestDocuments.Word(Path.Combine(p, "report.docx"));
            TestDocuments.Excel(Path.Combine(p, "sales.xlsx"));
        });

        await Finished(await Convert(project.Path, "report.docx"));
        var report = File.ReadAllText(Path.Combine(project.Path, "report.md"));
        Assert.Contains("# Quarterly report", report);
        Assert.Contains("- First point\n- Second point", report);
        Assert.Contains("| Alpha | 42 |", report);
        Assert.Contains("[Example site](https://example.org/)", report);
        // Images are saved under assets/report_img and linked with their alt text.
        Assert.Contains("![A red box](assets/report_img/img1.png)", report);
        Assert.True(File.Exists(Path.Combine(project.Path, "assets", "report_img", "img1.png")));

        await Finished(await Convert(project.Path, "sales.xlsx"));
        var sales = File.ReadAllText(Path.Combine(project.Path, "sales.md"));
        // The sheet becomes a heading followed by a table.
        Assert.Contains("## Sales", sales);
        Assert.Contains("| Apples | 3 |", sales);
    }

    [Fact]
    public async Task RefusesWhatItCannotConvert()
    {
        var project = await service.NewProjectAsync(fill: p =>
        {
            File.WriteAllText(Path.Combine(p, "notes.txt"), "plain");
            File.WriteAllBytes(Path.Combine(p, "old.pdf"), TestDocuments.Pdf("old"));
            File.WriteAllText(Path.Combine(p, "old.md"), "# kept");
        });

        // A missing source gives 400 with a message that names the file.
        var missing = await service.Http.PostAsJsonAsync($"{Api}/convert", new { projectPath = project.Path, source = "absent.docx" });
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
        Assert.Contains("The file does not exist: absent.docx", await missing.Content.ReadAsStringAsync());
        // Both sources are refused with 400, and the existing old.md keeps its text.
        foreach (var source in new[] { "notes.txt", "old.pdf" })
            Assert.Equal(HttpStatusCode.BadRequest, (await service.Http.PostAsJsonAsync($"{Api}/convert", new { projectPath = project.Path, source, modelId = "ocr-standin" })).StatusCode);
        Assert.Equal("# kept", File.ReadAllText(Path.Combine(project.Path, "old.md")));
        // An unknown model id and an unknown job id both give 404.
        Assert.Equal(HttpStatusCode.NotFound, (await service.Http.PostAsync($"{Api}/ocr-models/no-such-model/install", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await service.Http.GetAsync($"{Api}/jobs/no-such-job")).StatusCode);
    }

    async Task<string> Convert(string projectPath, string source)
    {
        var response = await service.Http.PostAsJsonAsync($"{Api}/convert", new { projectPath, source });
        var body = await response.Content.ReadAsStringAsync();
        // A failed start puts the response body in the assertion message.
        Assert.True(response.IsSuccessStatusCode, body);
        return JsonDocument.Parse(body).RootElement.GetProperty("id").GetString()!;
    }

    /// Follows the job to its end; it must end done.
    async Task<JsonElement> Finished(string id)
    {
        // Polls up to 1200 times with 100 ms waits, about two minutes. "failed" ends the wait at
        // once and fails the test, showing the service's output.
        for (var tries = 0; tries < 1200; tries++)
        {
            var job = await service.Http.GetFromJsonAsync<JsonElement>($"{Api}/jobs/{id}");
            var status = job.GetProperty("status").GetString();
            if (status is "done" or "failed")
            {
                Assert.True(status == "done", job.ToString() + "\n" + service.Output);
                return job;
            }
            await Task.Delay(100);
        }
        // Reached only when neither "done" nor "failed" came within the limit.
        throw new TimeoutException($"conversion {id} did not end");
    }

    /// <summary>
    /// Read by the install loop of the first test.
    /// </summary>
    Task<JsonElement> State() => service.Http.GetFromJsonAsync<JsonElement>($"{Api}/install-state");
}
