using System.Formats.Tar;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Rallavik.Windows.Services;

/// <summary>
/// One downloadable on-device model as the cloud's manifest describes it.
/// </summary>
public sealed record ModelDescriptor
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>ISO 639-3 codes of the languages the model recognizes.</summary>
    public IReadOnlyList<string> Languages { get; init; } = [];
    /// <summary>Where the archive downloads from; relative addresses are resolved against the manifest's.</summary>
    public string Url { get; init; } = "";
    public long SizeBytes { get; init; }
    public string License { get; init; } = "";
    public string Attribution { get; init; } = "";
    /// <summary>The publisher's page about the model, if any.</summary>
    public string? Source { get; init; }
    /// <summary>Published by someone other than Rallavik, so the user is asked before downloading it.</summary>
    [JsonPropertyName("thirdParty")]
    public bool IsThirdParty { get; init; }

    [JsonIgnore]
    public string DownloadHost => Uri.TryCreate(Url, UriKind.Absolute, out var uri) ? uri.Host : Url;

    [JsonIgnore]
    public string SizeLabel => SizeBytes switch
    {
        >= 1L << 30 => $"{SizeBytes / (double)(1L << 30):0.0} GB",
        >= 1L << 20 => $"{SizeBytes / (double)(1L << 20):0} MB",
        _ => $"{Math.Max(1, SizeBytes / 1024)} KB",
    };

    [JsonIgnore]
    public string LanguagesLabel => string.Join(", ", Languages.Select(LanguageNames.Name));
}

/// <summary>The four files a streaming transducer loads.</summary>
public sealed record ModelFiles(string Encoder, string Decoder, string Joiner, string Tokens)
{
    /// <summary>
    /// The files in an unpacked model folder, at any depth, or null when one is missing. Archives name
    /// them after their training run ("encoder-epoch-99-avg-1.int8.onnx").
    /// </summary>
    public static ModelFiles? Find(string folder)
    {
        if (!Directory.Exists(folder)) return null;
        var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);

        string? Part(string role) => files
            .FirstOrDefault(f => Path.GetFileName(f).Contains(role, StringComparison.OrdinalIgnoreCase) && f.EndsWith(".onnx", StringComparison.OrdinalIgnoreCase));

        var tokens = files.FirstOrDefault(f => Path.GetFileName(f).Equals("tokens.txt", StringComparison.OrdinalIgnoreCase));
        return Part("encoder") is { } encoder && Part("decoder") is { } decoder && Part("joiner") is { } joiner && tokens != null
            ? new ModelFiles(encoder, decoder, joiner, tokens)
            : null;
    }
}

/// <summary>A model that is on this PC, ready to load.</summary>
public sealed record InstalledModel(string Id, ModelFiles Files);

/// <summary>
/// The on-device models: the catalogue from the cloud's manifest, downloads with progress, and the
/// unpacked models under <see cref="Root"/>, one folder each, named by model id. "Auto" has no model
/// of its own: on this PC it means English.
/// </summary>
public sealed class ModelManager
{
    private const string AutoLanguage = "eng";

    public static ModelManager Shared { get; } = new(
        Path.Combine(Settings.Folder, "Models"), Config.ApiUrl + "/api/desktop/models");

    // Downloads run for minutes on a slow line; each is bounded by its caller's token instead.
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string _manifestUrl;
    private readonly object _gate = new();
    private readonly Dictionary<string, Task> _downloads = new();
    private readonly Dictionary<string, double> _progress = new();
    private IReadOnlyList<ModelDescriptor> _catalog = [];

    public ModelManager(string root, string manifestUrl)
    {
        Root = root;
        _manifestUrl = manifestUrl;
    }

    /// <summary>The folder the models are unpacked in.</summary>
    public string Root { get; }

    public IReadOnlyList<ModelDescriptor> Catalog
    {
        get { lock (_gate) return _catalog; }
    }

    public event EventHandler? CatalogChanged;
    public event EventHandler? InstalledChanged;
    public event EventHandler<(string Id, double Progress)>? ProgressChanged;

    private string FolderOf(string modelId) => Path.Combine(Root, modelId);

    /// <summary>
    /// Fetches the manifest. Offline or on a bad answer the catalogue stays as it was: the models
    /// already on this PC keep working, and the next refresh tries again.
    /// </summary>
    public async Task RefreshManifestAsync(CancellationToken ct = default)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(20));
            var text = await Http.GetStringAsync(_manifestUrl, timeout.Token);
            var manifest = JsonSerializer.Deserialize<Manifest>(text, Json) ?? throw new InvalidDataException("empty manifest");
            var baseUri = new Uri(_manifestUrl);
            var models = manifest.Models
                .Where(m => m.Id.Length > 0 && m.Id.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && m.Id is not ("." or ".."))
                .Select(m => m with { Url = new Uri(baseUri, m.Url).ToString() })
                .ToList();

            // An unchanged catalogue raises no change, so the settings rows are not rebuilt for nothing.
            var fresh = JsonSerializer.Serialize(new Manifest(models), Json);
            lock (_gate)
            {
                if (JsonSerializer.Serialize(new Manifest(_catalog.ToList()), Json) == fresh) return;
                _catalog = models;
            }
            Console.WriteLine($"[ModelManager] Catalogue has {models.Count} models");
            CatalogChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ModelManager] Manifest refresh failed: {ex.Message}");
        }
    }

    /// <summary>The catalogue's model for a language (null: Auto), preferring one already on this PC.</summary>
    public ModelDescriptor? ModelForLanguage(string? languageCode)
    {
        var code = languageCode ?? AutoLanguage;
        var models = Catalog.Where(m => m.Languages.Contains(code, StringComparer.OrdinalIgnoreCase)).ToList();
        return models.FirstOrDefault(m => IsInstalled(m.Id)) ?? models.FirstOrDefault();
    }

    public InstalledModel? InstalledModelForLanguage(string? languageCode)
    {
        var code = languageCode ?? AutoLanguage;
        foreach (var model in Catalog.Where(m => m.Languages.Contains(code, StringComparer.OrdinalIgnoreCase)))
        {
            if (!IsDownloading(model.Id) && ModelFiles.Find(FolderOf(model.Id)) is { } files)
                return new InstalledModel(model.Id, files);
        }
        return null;
    }

    /// <summary>Installed means unpacked and complete; a model being downloaded is not yet.</summary>
    public bool IsInstalled(string modelId) => !IsDownloading(modelId) && ModelFiles.Find(FolderOf(modelId)) != null;

    public bool IsDownloading(string modelId)
    {
        lock (_gate) return _downloads.ContainsKey(modelId);
    }

    /// <summary>How far the download has got, 0-1; 0 when none runs.</summary>
    public double Progress(string modelId)
    {
        lock (_gate) return _progress.GetValueOrDefault(modelId);
    }

    /// <summary>
    /// Downloads and unpacks a model. A second call for a model already downloading waits for
    /// that download instead of starting another. Throws when the download or the archive fails.
    /// </summary>
    public Task DownloadAsync(ModelDescriptor model, CancellationToken ct = default)
    {
        lock (_gate)
        {
            if (_downloads.TryGetValue(model.Id, out var running)) return running;
            _progress[model.Id] = 0;
            var task = Task.Run(() => InstallAsync(model, ct));
            _downloads[model.Id] = task;
            return task;
        }
    }

    private async Task InstallAsync(ModelDescriptor model, CancellationToken ct)
    {
        var archive = FolderOf(model.Id) + ".download";
        var unpacked = FolderOf(model.Id) + ".partial";
        var installed = false;
        try
        {
            Directory.CreateDirectory(Root);
            Console.WriteLine($"[ModelManager] Downloading {model.Id} from {model.DownloadHost}");
            await DownloadFileAsync(model, archive, ct);

            if (Directory.Exists(unpacked)) Directory.Delete(unpacked, true);
            Directory.CreateDirectory(unpacked);
            await UnpackAsync(archive, unpacked, ct);
            if (ModelFiles.Find(unpacked) == null)
                throw new InvalidDataException($"The {model.Name} archive lacks the encoder, decoder, joiner or tokens");

            // Swapped in whole, so a model folder is never half written.
            if (Directory.Exists(FolderOf(model.Id))) Directory.Delete(FolderOf(model.Id), true);
            Directory.Move(unpacked, FolderOf(model.Id));
            installed = true;
            Console.WriteLine($"[ModelManager] Installed {model.Id}");
        }
        finally
        {
            File.Delete(archive);
            if (Directory.Exists(unpacked)) Directory.Delete(unpacked, true);
            lock (_gate)
            {
                _downloads.Remove(model.Id);
                _progress.Remove(model.Id);
            }
            if (installed) ProgressChanged?.Invoke(this, (model.Id, 1.0));
            InstalledChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private async Task DownloadFileAsync(ModelDescriptor model, string path, CancellationToken ct)
    {
        using var response = await Http.GetAsync(model.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? model.SizeBytes;

        await using (var source = await response.Content.ReadAsStreamAsync(ct))
        await using (var target = File.Create(path))
        {
            var buffer = new byte[81920];
            long received = 0;
            var reported = 0.0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
                received += read;
                // Unpacking is the last step, so the download itself counts up to 99%.
                var fraction = total > 0 ? Math.Min(0.99, received / (double)total) : 0;
                if (fraction - reported < 0.01) continue;
                reported = fraction;
                lock (_gate) _progress[model.Id] = fraction;
                ProgressChanged?.Invoke(this, (model.Id, fraction));
            }
        }
    }

    /// <summary>Unpacks a .tar.gz archive, the form the cloud serves its models in.</summary>
    private static async Task UnpackAsync(string archive, string folder, CancellationToken ct)
    {
        await using var file = File.OpenRead(archive);
        await using var tar = new GZipStream(file, CompressionMode.Decompress);
        await TarFile.ExtractToDirectoryAsync(tar, folder, overwriteFiles: true, ct);
    }

    /// <summary>Deletes a model's folder. A model still downloading is left alone.</summary>
    public void Remove(string modelId)
    {
        if (IsDownloading(modelId)) return;
        var folder = FolderOf(modelId);
        if (!Directory.Exists(folder)) return;
        Directory.Delete(folder, true);
        Console.WriteLine($"[ModelManager] Removed {modelId}");
        InstalledChanged?.Invoke(this, EventArgs.Empty);
    }

    private sealed record Manifest(List<ModelDescriptor> Models);
}
