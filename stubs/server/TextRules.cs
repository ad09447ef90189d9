// Stands in for the Rallavik cloud's language model for text: plain, deterministic rules applied
// to the user's own words (cleanup of dictation, and the rewrite styles of transformText).
using System.Text.RegularExpressions;

namespace Rallavik.StubServer;

public static partial class TextRules
{
    private static readonly string[] Fillers = ["um", "umm", "uh", "uhh", "er", "erm", "ah", "hmm", "mm"];

    // Drop fillers (um, uh, er, "like" set off by commas), collapse repeated words, capitalise
    // sentence starts and end with a full stop.
    public static string Cleanup(string text)
    {
        var t = " " + text.Trim() + " ";
        foreach (var filler in Fillers)
            t = Regex.Replace(t, $@"(?<=[\s,.!?])\s*{filler}\b[,.]?", "", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @",\s*like\s*,", ",", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"(?<=^\s*|[.!?]\s+)like,\s*", "", RegexOptions.IgnoreCase);
        t = RepeatedWord().Replace(t, "$1");
        return Sentences(t);
    }

    // Tidies spacing and punctuation, capitalises "i" and sentence starts, and ends the text with a
    // full stop unless it already ends with sentence punctuation.
    public static string Sentences(string text)
    {
        var t = Regex.Replace(text, @"\s+", " ").Trim();
        t = Regex.Replace(t, @"\s+([,.!?;:])", "$1");
        t = Regex.Replace(t, @"^[,;:\s]+", "");
        if (t.Length == 0) return "";
        t = Regex.Replace(t, @"\bi\b", "I");
        t = Regex.Replace(t, @"(^|[.!?]\s+)(\p{Ll})", m => m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant());
        if (!".!?".Contains(t[^1])) t = t.TrimEnd(',', ';', ':') + ".";
        return t;
    }

    // The styles of transformText; null for a style (or target language) the rules do not know.
    public static string? Rewrite(string text, string style, string? targetLanguage) => style switch
    {
        "cleanup" => Cleanup(text),
        "improve" => Improve(text),
        "shorten" => Shorten(text),
        "formal" => Replace(Improve(text), Formal),
        "friendly" => Friendly(text),
        "translate" => Translate(text, targetLanguage ?? "English"),
        _ => null,
    };

    // A template mode shapes the cleaned-up dictation: an email around it, or one line per sentence.
    public static string ApplyTemplate(string text, string slug)
    {
        var cleaned = Cleanup(text);
        var lines = SplitSentences(cleaned).Select(s => s.TrimEnd('.'));
        return slug switch
        {
            "email" => "Hi,\n\n" + cleaned + "\n\nBest regards",
            "bullets" => string.Join("\n", lines.Select(l => "- " + l)),
            "todo" => string.Join("\n", lines.Select(l => "- [ ] " + l)),
            "super" => Improve(text),
            _ => cleaned,
        };
    }

    public static IEnumerable<string> SplitSentences(string text) =>
        Regex.Split(text.Trim(), @"(?<=[.!?])\s+").Where(s => s.Length > 0);

    private static string Improve(string text) => Sentences(Replace(Cleanup(text), Casual));

    // Drops hedges and wordy phrases, and sentences that only repeat an earlier one.
    private static string Shorten(string text)
    {
        var t = Replace(Improve(text), Wordy);
        t = Regex.Replace(t, @"\b(basically|actually|really|very|just|literally|totally|honestly|kind of|sort of|I think that|I think)\b\s*", "", RegexOptions.IgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return Sentences(string.Join(" ", SplitSentences(Sentences(t)).Where(s => seen.Add(s.TrimEnd('.', '!', '?')))));
    }

    // Contractions, and a closing exclamation mark instead of the final full stop.
    private static string Friendly(string text)
    {
        var t = Replace(Improve(text), Formal.Select(p => (p.To, p.From)).Where(p => p.Item2.Contains('\'')).ToArray());
        return t.EndsWith('.') ? t[..^1] + "!" : t;
    }

    // Word by word through a small glossary; words it does not hold stay as they are.
    private static string? Translate(string text, string language)
    {
        if (language.Equals("English", StringComparison.OrdinalIgnoreCase)) return Cleanup(text);
        if (!Glossaries.TryGetValue(language, out var glossary)) return null;
        var words = glossary.Split('|').Select(e => e.Split('=')).ToDictionary(e => e[0], e => e[1], StringComparer.OrdinalIgnoreCase);
        var translated = Regex.Replace(Cleanup(text), @"\p{L}+", m =>
        {
            if (!words.TryGetValue(m.Value, out var to)) return m.Value;
            return char.IsUpper(m.Value[0]) && m.Value != "I" ? char.ToUpperInvariant(to[0]) + to[1..] : to;
        });
        return Sentences(translated);
    }

    private static string Replace(string text, (string From, string To)[] pairs)
    {
        foreach (var (from, to) in pairs)
            text = Regex.Replace(text, $@"\b{Regex.Escape(from)}(?!\w)", m => char.IsUpper(m.Value[0]) ? char.ToUpperInvariant(to[0]) + to[1..] : to, RegexOptions.IgnoreCase);
        return text;
    }

    private static readonly (string From, string To)[] Casual =
    [
        ("gonna", "going to"), ("wanna", "want to"), ("gotta", "have to"), ("kinda", "kind of"), ("dunno", "don't know"),
        ("should of", "should have"), ("could of", "could have"), ("would of", "would have"),
    ];

    private static readonly (string From, string To)[] Wordy =
    [
        ("in order to", "to"), ("due to the fact that", "because"), ("at this point in time", "now"),
        ("in the event that", "if"), ("as a matter of fact", "in fact"),
    ];

    private static readonly (string From, string To)[] Formal =
    [
        ("don't", "do not"), ("doesn't", "does not"), ("didn't", "did not"), ("can't", "cannot"), ("won't", "will not"),
        ("isn't", "is not"), ("aren't", "are not"), ("I'm", "I am"), ("you're", "you are"), ("we're", "we are"),
        ("they're", "they are"), ("it's", "it is"), ("that's", "that is"), ("I'll", "I will"), ("we'll", "we will"),
        ("I've", "I have"), ("let's", "let us"), ("yeah", "yes"), ("yep", "yes"), ("nope", "no"), ("hey", "hello"),
        ("thanks", "thank you"), ("guys", "everyone"), ("stuff", "things"), ("ok", "all right"), ("okay", "all right"),
    ];

    private static readonly Dictionary<string, string> Glossaries = new(StringComparer.OrdinalIgnoreCase)
    {
        ["German"] = "hello=hallo|world=Welt|this=dies|is=ist|a=ein|short=kurzer|test=Test|of=von|cloud=Cloud|dictation=Diktat|please=bitte|send=sende|the=die|notes=Notizen|today=heute|thanks=danke|good=guten|morning=Morgen|team=Team|and=und|to=an|for=für|with=mit|meeting=Besprechung|tomorrow=morgen|yes=ja|no=nein|I=ich|you=du|we=wir|it=es|me=mir",
        ["French"] = "hello=bonjour|world=monde|this=ceci|is=est|a=un|short=court|test=test|of=de|cloud=cloud|dictation=dictée|please=s'il vous plaît|send=envoyez|the=les|notes=notes|today=aujourd'hui|thanks=merci|good=bon|morning=matin|team=équipe|and=et|to=à|for=pour|with=avec|meeting=réunion|tomorrow=demain|yes=oui|no=non|I=je|you=vous|we=nous|it=il|me=moi",
        ["Spanish"] = "hello=hola|world=mundo|this=esto|is=es|a=un|short=corto|test=prueba|of=de|cloud=nube|dictation=dictado|please=por favor|send=envía|the=las|notes=notas|today=hoy|thanks=gracias|good=buenos|morning=días|team=equipo|and=y|to=a|for=para|with=con|meeting=reunión|tomorrow=mañana|yes=sí|no=no|I=yo|you=tú|we=nosotros|it=eso|me=me",
        ["Italian"] = "hello=ciao|world=mondo|this=questo|is=è|a=un|short=breve|test=prova|of=di|cloud=cloud|dictation=dettatura|please=per favore|send=invia|the=le|notes=note|today=oggi|thanks=grazie|good=buon|morning=giorno|team=squadra|and=e|to=a|for=per|with=con|meeting=riunione|tomorrow=domani|yes=sì|no=no|I=io|you=tu|we=noi|it=esso|me=me",
    };

    [GeneratedRegex(@"\b(\w+)(?:\s+\1\b)+", RegexOptions.IgnoreCase)]
    private static partial Regex RepeatedWord();
}
