// Stands in for speech recognition (the cloud's and sherpa-onnx's on-device models alike): it
// turns tones into words so that audio made with sox or in a test transcribes to known text.
//
// Public API (namespace Rallavik.Recognition):
//   ToneRecognizer.SampleRate                      16000; every method takes 16 kHz mono float samples in [-1, 1].
//   ToneRecognizer.Transcribe(float[] samples, IReadOnlyList<string> vocabulary) -> string
//       One-shot: the words of every voiced stretch, joined by single spaces ("" for silence).
//   ToneRecognizer.WordFor(double pitchHz, IReadOnlyList<string> vocabulary) -> string
//       vocabulary[round((pitchHz - 200) / 50)] clamped into the list: 200 Hz -> word 0, 250 Hz -> word 1...
//   new ToneRecognizer(IReadOnlyList<string> vocabulary, EndpointRules? rules = null)   streaming
//       AcceptWaveform(ReadOnlySpan<float> samples)   feed audio in any chunk size.
//       Text        the current utterance's words, including a word for the stretch still sounding.
//       IsEndpoint  true once EndpointRules say the utterance ended (see below).
//       Reset()     start the next utterance (clears Text and the endpoint; keeps the rules).
//       InputFinished()  no more audio: a stretch still sounding is closed and becomes a word.
//   EndpointRules(Rule1MinTrailingSilence = 2.4, Rule2MinTrailingSilence = 1.2, Rule3MinUtteranceLength = 20)
//       seconds; rule 1: trailing silence with no word yet; rule 2: trailing silence after a word;
//       rule 3: the utterance is that long. Any rule that holds makes IsEndpoint true.
//
// How: audio is cut in 20 ms frames; a frame is voiced when its RMS is at least 0.01. A voiced
// stretch is a run of voiced frames that lasts at least 60 ms and ends after 100 ms of quiet; its
// pitch is measured by counting zero crossings (with hysteresis so that noise does not count), and
// the pitch picks the word.
namespace Rallavik.Recognition;

public sealed record EndpointRules(
    double Rule1MinTrailingSilence = 2.4,
    double Rule2MinTrailingSilence = 1.2,
    double Rule3MinUtteranceLength = 20);

public sealed class ToneRecognizer
{
    public const int SampleRate = 16000;
    private const int FrameSamples = SampleRate / 50;
    private const float VoicedRms = 0.01f;
    private const int MinStretchFrames = 3;
    private const int StretchGapFrames = 5;

    private readonly IReadOnlyList<string> _vocabulary;
    private readonly EndpointRules _rules;
    private readonly List<string> _words = new();
    private readonly List<float> _stretch = new();
    private readonly float[] _frame = new float[FrameSamples];
    private int _frameFill;
    private int _stretchFrames;
    private int _quietFrames;
    private int _utteranceFrames;

    public ToneRecognizer(IReadOnlyList<string> vocabulary, EndpointRules? rules = null)
    {
        _vocabulary = vocabulary;
        _rules = rules ?? new EndpointRules();
    }

    public string Text
    {
        get
        {
            var words = new List<string>(_words);
            if (_stretchFrames >= MinStretchFrames) words.Add(WordFor(PitchOf(_stretch), _vocabulary));
            return string.Join(' ', words.Where(w => w.Length > 0));
        }
    }

    public bool IsEndpoint
    {
        get
        {
            double trailing = (double)_quietFrames * FrameSamples / SampleRate;
            double length = (double)_utteranceFrames * FrameSamples / SampleRate;
            bool hasWord = _words.Count > 0 || _stretchFrames >= MinStretchFrames;
            if (!hasWord && trailing >= _rules.Rule1MinTrailingSilence) return true;
            if (hasWord && _stretchFrames == 0 && trailing >= _rules.Rule2MinTrailingSilence) return true;
            return length >= _rules.Rule3MinUtteranceLength;
        }
    }

    public static string Transcribe(float[] samples, IReadOnlyList<string> vocabulary)
    {
        // Endpoints never fire here: the one-shot result is every word of the whole recording.
        var recognizer = new ToneRecognizer(vocabulary, new EndpointRules(double.MaxValue, double.MaxValue, double.MaxValue));
        recognizer.AcceptWaveform(samples);
        recognizer.InputFinished();
        return recognizer.Text;
    }

    public static string WordFor(double pitchHz, IReadOnlyList<string> vocabulary)
    {
        if (vocabulary.Count == 0) return "";
        int index = (int)Math.Round((pitchHz - 200) / 50);
        return vocabulary[Math.Clamp(index, 0, vocabulary.Count - 1)];
    }

    public void AcceptWaveform(ReadOnlySpan<float> samples)
    {
        foreach (var sample in samples)
        {
            _frame[_frameFill++] = sample;
            if (_frameFill == FrameSamples)
            {
                OnFrame();
                _frameFill = 0;
            }
        }
    }

    public void InputFinished()
    {
        if (_frameFill > 0)
        {
            Array.Clear(_frame, _frameFill, FrameSamples - _frameFill);
            OnFrame();
            _frameFill = 0;
        }
        CloseStretch();
    }

    public void Reset()
    {
        _words.Clear();
        _stretch.Clear();
        _stretchFrames = 0;
        _quietFrames = 0;
        _utteranceFrames = 0;
    }

    private void OnFrame()
    {
        _utteranceFrames++;
        double sum = 0;
        foreach (var s in _frame) sum += s * s;
        bool voiced = Math.Sqrt(sum / FrameSamples) >= VoicedRms;
        if (voiced)
        {
            _stretch.AddRange(_frame);
            _stretchFrames++;
            _quietFrames = 0;
            return;
        }
        _quietFrames++;
        if (_quietFrames >= StretchGapFrames) CloseStretch();
    }

    private void CloseStretch()
    {
        if (_stretchFrames >= MinStretchFrames) _words.Add(WordFor(PitchOf(_stretch), _vocabulary));
        _stretch.Clear();
        _stretchFrames = 0;
    }

    // Zero crossings with hysteresis at a tenth of the stretch's peak: a crossing counts only when
    // the signal goes from below -h to above +h or back, which ignores noise around zero.
    private static double PitchOf(List<float> samples)
    {
        if (samples.Count == 0) return 0;
        float peak = 0;
        foreach (var s in samples) peak = Math.Max(peak, Math.Abs(s));
        float h = peak * 0.1f;
        int crossings = 0, state = 0;
        foreach (var s in samples)
        {
            int now = s > h ? 1 : s < -h ? -1 : 0;
            if (now == 0) continue;
            if (state != 0 && now != state) crossings++;
            state = now;
        }
        double seconds = (double)samples.Count / SampleRate;
        return crossings / 2.0 / seconds;
    }
}
