using Microsoft.Extensions.Options;

namespace MdExplorer.Features.Services;

/// Where the local models and the llama.cpp engine come from, and the catalogue of models
/// (section "LocalModels" of the settings).
public class LocalModelOptions
{
    public const string Section = "LocalModels";

    /// A release in the form of the GitHub API: tag_name and assets {name, browser_download_url, size}.
    public string EngineReleaseUrl { get; set; }

    /// A model file is downloaded from this address followed by "/" and its file name.
    public string ModelBaseUrl { get; set; }

    public List<LocalModel> Models { get; set; } = [];
}

/// A file that goes with a model, such as the projector of a vision model.
public class ModelCompanion
{
    public string FileName { get; set; }
    public long Size { get; set; }
}

/// A model of the catalogue, with where it stands on this machine.
public class LocalModel
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    /// "ocr" for the models that read page images.
    public string Category { get; set; }
    public string FileName { get; set; }
    public long Size { get; set; }
    public int ContextLength { get; set; }
    public List<ModelCompanion> Companions { get; set; } = [];

    public long TotalSize => Size + Companions.Sum(companion => companion.Size);
    public string LocalPath { get; set; }
    /// The model file and all its companions are on the disk.
    public bool IsInstalled { get; set; }
}

/// The local models: the catalogue, their files on the disk, their download.
public interface IModelDownloadService
{
    Task<IEnumerable<LocalModel>> GetAvailableModelsAsync();

    /// The model of the catalogue with that id, or null.
    LocalModel? FindModel(string modelId);

    /// Where a model file (or a companion) is kept.
    string GetModelPath(string fileName);

    /// Downloads the files of the model that are not on the disk yet.
    Task DownloadModelAsync(string modelId, IProgress<DownloadProgress>? progress, CancellationToken ct);
}

public class ModelDownloadService(IOptionsMonitor<LocalModelOptions> options, IHttpClientFactory http) : IModelDownloadService
{
    /// The folder of the models, and of the engine under llama-backends.
    public static string ModelsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "MdExplorer-Models");

    public Task<IEnumerable<LocalModel>> GetAvailableModelsAsync() =>
        Task.FromResult<IEnumerable<LocalModel>>(options.CurrentValue.Models.Select(OnDisk).ToList());

    public LocalModel? FindModel(string modelId) =>
        options.CurrentValue.Models.Where(model => model.Id == modelId).Select(OnDisk).FirstOrDefault();

    public string GetModelPath(string fileName) => Path.Combine(ModelsFolder, fileName);

    public async Task DownloadModelAsync(string modelId, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        var model = FindModel(modelId) ?? throw new ArgumentException(
            UiText.Say($"«{modelId}» non è un modello del catalogo.", $"\"{modelId}\" is not a model of the catalog."));
        var files = new[] { new ModelCompanion { FileName = model.FileName, Size = model.Size } }.Concat(model.Companions);
        var done = 0L;
        using var client = http.CreateClient();
        client.Timeout = Timeout.InfiniteTimeSpan;
        foreach (var file in files)
        {
            var path = GetModelPath(file.FileName);
            if (!File.Exists(path))
            {
                var before = done;
                await DownloadFileAsync(client, options.CurrentValue.ModelBaseUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(file.FileName), path,
                    bytes => progress?.Report(new DownloadProgress
                    {
                        ModelId = modelId, BytesDownloaded = before + bytes, TotalBytes = model.TotalSize,
                        Status = UiText.Say($"Scarico {file.FileName}", $"Downloading {file.FileName}")
                    }), ct);
            }
            done += file.Size;
        }
        progress?.Report(new DownloadProgress { ModelId = modelId, BytesDownloaded = model.TotalSize, TotalBytes = model.TotalSize, Status = "Done" });
    }

    /// Streams the address into the file (through a ".part" file, moved into place at the end),
    /// telling the bytes read so far.
    internal static async Task DownloadFileAsync(HttpClient client, string url, string path, Action<long> read, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var partial = path + ".part";
        using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            await using var source = await response.Content.ReadAsStreamAsync(ct);
            await using var target = File.Create(partial);
            var buffer = new byte[81920];
            long total = 0;
            int count;
            while ((count = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, count), ct);
                total += count;
                read(total);
            }
        }
        File.Move(partial, path, overwrite: true);
    }

    private LocalModel OnDisk(LocalModel model)
    {
        var path = GetModelPath(model.FileName);
        return new LocalModel
        {
            Id = model.Id, Name = model.Name, Description = model.Description, Category = model.Category,
            FileName = model.FileName, Size = model.Size, ContextLength = model.ContextLength, Companions = model.Companions,
            LocalPath = path,
            IsInstalled = File.Exists(path) && model.Companions.All(companion => File.Exists(GetModelPath(companion.FileName)))
        };
    }
}
