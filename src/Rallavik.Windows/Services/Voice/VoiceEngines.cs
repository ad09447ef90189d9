using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Rallavik.Windows.Services.Voice;

/// <summary>
/// Which engines a hosted service says this computer is registered for.
/// </summary>
/// <remarks>
/// Read from the <c>voice</c> block of a service reply. A reply without one is <b>Twilio only</b>.
/// </remarks>
public sealed class VoiceEngines
{
    /// <summary>Twilio's reserved name, and what a computer without a declaration is.</summary>
    public const string Twilio = "twilio";

    /// <summary>The Rallavik engine's name.</summary>
    public const string Rallavik = "rallavik";

    /// <summary>The block version this parser understands.</summary>
    public const int BlockVersion = 1;

    /// <summary>No block at all: Twilio only.</summary>
    public static readonly VoiceEngines TwilioOnly =
        new(present: false, incoming: new[] { Twilio }, outgoing: Twilio);

    private VoiceEngines(bool present, IReadOnlyList<string> incoming, string outgoing)
    {
        Present = present;
        Incoming = incoming;
        Outgoing = outgoing;
    }

    /// <summary>Whether a <c>voice</c> block was there, used only to describe the reading.</summary>
    public bool Present { get; }

    /// <summary>
    /// The registered engines, <b>in the order the reply gave them</b>. Nothing here sorts it.
    /// </summary>
    public IReadOnlyList<string> Incoming { get; }

    /// <summary>The engine an outgoing call runs under.</summary>
    public string Outgoing { get; }

    /// <summary>Whether the given engine is among the registered ones.</summary>
    public bool RegistersWith(string engine) => Incoming.Contains(engine);

    /// <summary>Whether the Rallavik engine is registered.</summary>
    public bool HasRallavik => RegistersWith(Rallavik);

    /// <summary>Whether the Twilio engine is registered.</summary>
    public bool HasTwilio => RegistersWith(Twilio);

    /// <summary>
    /// Whether another reading names the same engines in the same order with the same outgoing
    /// one. <see cref="Present"/> is left out: it only describes how the reading came about.
    /// </summary>
    public bool SameAs(VoiceEngines other) =>
        Outgoing == other.Outgoing && Incoming.SequenceEqual(other.Incoming);

    public override string ToString() =>
        $"incoming {string.Join("+", Incoming)}, outgoing {Outgoing}{(Present ? "" : " (no voice block)")}";

    /// <summary>Engines are two fixed names; anything else is an engine this build predates.</summary>
    private static bool IsEngine(string name) => name is Twilio or Rallavik;

    /// <summary>Parse the reply's <c>voice</c> block.</summary>
    /// <remarks>
    /// Entries that are not strings, engines this build does not know and repeats are skipped.
    /// No block, no <c>incoming</c> array, no known engine left, or a <c>v</c> that is present
    /// but not a number or not <see cref="BlockVersion"/> reads as Twilio only. An
    /// <c>outgoing</c> that is missing or not a known engine is Twilio.
    /// </remarks>
    public static VoiceEngines Read(JsonElement reply)
    {
        if (reply.ValueKind != JsonValueKind.Object ||
            !reply.TryGetProperty("voice", out var voice) ||
            voice.ValueKind != JsonValueKind.Object ||
            !voice.TryGetProperty("incoming", out var incoming) ||
            incoming.ValueKind != JsonValueKind.Array)
        {
            return TwilioOnly;
        }
        if (voice.TryGetProperty("v", out var versionElement) &&
            (versionElement.ValueKind != JsonValueKind.Number ||
             !versionElement.TryGetInt32(out var version) ||
             version != BlockVersion))
        {
            return TwilioOnly;
        }

        var order = new List<string>();
        foreach (var entry in incoming.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.String)
            {
                continue;
            }
            var name = entry.GetString()!;
            if (IsEngine(name) && !order.Contains(name))
            {
                order.Add(name);
            }
        }
        if (order.Count == 0)
        {
            return TwilioOnly;
        }

        var outgoing = voice.TryGetProperty("outgoing", out var outgoingElement) &&
                       outgoingElement.ValueKind == JsonValueKind.String &&
                       IsEngine(outgoingElement.GetString()!)
            ? outgoingElement.GetString()!
            : Twilio;
        return new VoiceEngines(present: true, incoming: order, outgoing: outgoing);
    }

    /// <summary>
    /// Malformed JSON is Twilio only, not nothing.
    /// </summary>
    public static VoiceEngines Read(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return Read(document.RootElement);
        }
        catch (JsonException)
        {
            return TwilioOnly;
        }
    }
}
