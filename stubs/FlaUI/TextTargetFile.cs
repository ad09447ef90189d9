// Part of the FlaUI stand-in: TextTarget's file, which holds the field's text, caret and caret
// rectangle as TextTarget last drew them, and which TextTarget takes text and caret writes from.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FlaUI.Core;

public static class TextTargetFile
{
    public sealed record FieldState(long Window, int Pid, string Text, int Caret, System.Drawing.Rectangle? CaretRect);

    public static string Path =>
        Environment.GetEnvironmentVariable("RALLAVIK_TEXTTARGET_FILE") is { Length: > 0 } path
            ? path
            : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "rallavik-texttarget.json");

    public static FieldState? Read()
    {
        try
        {
            if (JsonNode.Parse(File.ReadAllText(Path)) is not JsonObject json) return null;
            var rect = json["caretRect"] is JsonArray { Count: 4 } r
                ? new System.Drawing.Rectangle((int)r[0]!, (int)r[1]!, (int)r[2]!, (int)r[3]!)
                : (System.Drawing.Rectangle?)null;
            return new FieldState((long?)json["window"] ?? 0, (int?)json["pid"] ?? 0,
                (string?)json["text"] ?? "", (int?)json["caret"] ?? 0, rect);
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Written whole and renamed into place, so a reader never sees half a file.</summary>
    public static void Write(FieldState state)
    {
        var json = new JsonObject
        {
            ["window"] = state.Window,
            ["pid"] = state.Pid,
            ["text"] = state.Text,
            ["caret"] = Math.Clamp(state.Caret, 0, state.Text.Length),
        };
        if (state.CaretRect is { } r) json["caretRect"] = new JsonArray(r.X, r.Y, r.Width, r.Height);
        var temp = Path + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(temp, json.ToJsonString());
        File.Move(temp, Path, true);
    }
}
