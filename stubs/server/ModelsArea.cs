// Stands in for the Rallavik cloud's catalogue of on-device speech models and for the hosts the
// archives download from.
//   GET /api/desktop/models   the manifest ModelManager reads:
//       { "models": [ { id, name, languages: [ISO 639-3], url, sizeBytes, license,
//                       attribution, source, thirdParty } ] }
//   GET /models/{id}.tar.gz   the archive: one folder "{id}/" with encoder-, decoder- and
//       joiner-epoch-99-avg-1.int8.onnx (placeholders: the recognizer stand-in does not read them)
//       and tokens.txt, the model's vocabulary, one word a line: the tone recognizer picks word n
//       for a tone of 200 + 50·n Hz (see stubs/Recognition/ToneRecognizer.cs).
//   POST /test/models/drop?id=ID   test hook: the next download of ID's archive breaks off half-way,
//       as a dropped connection does.
// English, German and French (the last published by a third party); no other language has a model.
using System.Formats.Tar;
using System.IO.Compression;
using System.Text;

namespace Rallavik.StubServer;

public static class ModelsArea
{
    private sealed record Model(string Id, string Name, string Language, bool ThirdParty, string License, string Attribution, string[] Words);

    private static readonly Model[] Models =
    [
        new("streaming-zipformer-en", "English (streaming)", "eng", false, "Apache 2.0",
            "Streaming zipformer transducer trained by Rallavik.",
            ["one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten"]),
        new("streaming-zipformer-de", "Deutsch (streaming)", "deu", false, "Apache 2.0",
            "Streaming zipformer transducer trained by Rallavik.",
            ["eins", "zwei", "drei", "vier", "fünf", "sechs", "sieben", "acht", "neun", "zehn"]),
        new("community-zipformer-fr", "Français (community)", "fra", true, "CC BY 4.0",
            "Trained and published by the Open French Speech community; not affiliated with Rallavik.",
            ["un", "deux", "trois", "quatre", "cinq", "six", "sept", "huit", "neuf", "dix"]),
    ];

    private static readonly Dictionary<string, byte[]> Archives = Models.ToDictionary(m => m.Id, Archive);

    private static readonly HashSet<string> Dropping = new();

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/desktop/models", (HttpRequest request) => Results.Json(new
        {
            models = Models.Select(m => new
            {
                id = m.Id,
                name = m.Name,
                languages = new[] { m.Language },
                url = $"{request.Scheme}://{request.Host}/models/{m.Id}.tar.gz",
                sizeBytes = Archives[m.Id].Length,
                license = m.License,
                attribution = m.Attribution,
                source = m.ThirdParty ? $"{request.Scheme}://{request.Host}/models/{m.Id}" : null,
                thirdParty = m.ThirdParty,
            }),
        }, Gql.Json));

        app.MapGet("/models/{file}", async (string file, HttpContext http) =>
        {
            var id = file.EndsWith(".tar.gz", StringComparison.Ordinal) ? file[..^".tar.gz".Length] : file;
            var model = Models.FirstOrDefault(m => m.Id == id);
            if (model == null) return Results.NotFound();
            if (id == file)
                return Results.Text($"{model.Name}: {model.Attribution} Licence: {model.License}.\n");
            bool drop;
            lock (Dropping) drop = Dropping.Remove(id);
            if (drop)
            {
                Console.WriteLine($"[Models] Dropping the connection half-way through {file}");
                http.Response.ContentLength = Archives[id].Length;
                await http.Response.Body.WriteAsync(Archives[id].AsMemory(0, Archives[id].Length / 2));
                await http.Response.Body.FlushAsync();
                http.Abort();
                return Results.Empty;
            }
            Console.WriteLine($"[Models] Serving {file}");
            return Results.File(Archives[id], "application/gzip", file);
        });

        app.MapPost("/test/models/drop", (string id) =>
        {
            lock (Dropping) Dropping.Add(id);
            return Results.Json(new { dropping = id });
        });
    }

    private static byte[] Archive(Model model)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true))
        using (var tar = new TarWriter(gzip))
        {
            void Add(string name, string text)
            {
                var entry = new PaxTarEntry(TarEntryType.RegularFile, $"{model.Id}/{name}")
                {
                    DataStream = new MemoryStream(Encoding.UTF8.GetBytes(text)),
                };
                tar.WriteEntry(entry);
            }
            foreach (var part in new[] { "encoder", "decoder", "joiner" })
                Add($"{part}-epoch-99-avg-1.int8.onnx", $"{model.Name} {part} (placeholder: the recognizer stand-in reads tokens.txt only)\n");
            Add("tokens.txt", string.Join('\n', model.Words) + "\n");
        }
        return output.ToArray();
    }
}
