// Stands in for sherpa-onnx's streaming recognizer (OnlineRecognizer, OnlineStream and their configs).
// A transducer's encoder, decoder and joiner must exist as files, as the real loader needs them, but
// are not read: recognition is Rallavik.Recognition.ToneRecognizer, one word per voiced stretch,
// picked by pitch from the vocabulary in the model's tokens file (OnlineModelConfig.Tokens: one word a
// line; a "word id" line as sherpa-onnx writes it counts by its first field).
using Rallavik.Recognition;

namespace SherpaOnnx;

public class FeatureConfig
{
    public int SampleRate = 16000;
    public int FeatureDim = 80;
}

public class OnlineTransducerModelConfig
{
    public string Encoder = "";
    public string Decoder = "";
    public string Joiner = "";
}

public class OnlineModelConfig
{
    public OnlineTransducerModelConfig Transducer = new();
    public string Tokens = "";
    public int NumThreads = 1;
    public string Provider = "cpu";
    public int Debug;
}

public class OnlineRecognizerConfig
{
    public FeatureConfig FeatConfig = new();
    public OnlineModelConfig ModelConfig = new();
    public string DecodingMethod = "greedy_search";
    public int MaxActivePaths = 4;
    public int EnableEndpoint;
    public float Rule1MinTrailingSilence = 2.4f;
    public float Rule2MinTrailingSilence = 1.2f;
    public float Rule3MinUtteranceLength = 20f;
}

public class OnlineRecognizerResult
{
    internal OnlineRecognizerResult(string text) => Text = text;

    public string Text { get; }
}

public class OnlineRecognizer : IDisposable
{
    private readonly IReadOnlyList<string> _vocabulary;
    private readonly EndpointRules _rules;
    private readonly bool _endpoints;
    private bool _disposed;

    public OnlineRecognizer(OnlineRecognizerConfig config)
    {
        var transducer = config.ModelConfig.Transducer;
        foreach (var file in new[] { transducer.Encoder, transducer.Decoder, transducer.Joiner, config.ModelConfig.Tokens })
        {
            if (!File.Exists(file)) throw new FileNotFoundException($"sherpa-onnx: model file '{file}' does not exist", file);
        }
        _vocabulary = File.ReadLines(config.ModelConfig.Tokens)
            .Select(line => line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Where(fields => fields.Length > 0)
            .Select(fields => fields[0])
            .ToList();
        if (_vocabulary.Count == 0) throw new InvalidDataException($"sherpa-onnx: no tokens in '{config.ModelConfig.Tokens}'");

        _endpoints = config.EnableEndpoint != 0;
        _rules = new EndpointRules(config.Rule1MinTrailingSilence, config.Rule2MinTrailingSilence, config.Rule3MinUtteranceLength);
    }

    public OnlineStream CreateStream()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return new OnlineStream(new ToneRecognizer(_vocabulary, _rules));
    }

    /// <summary>Whether the stream holds audio that has not been decoded yet.</summary>
    public bool IsReady(OnlineStream stream) => stream.HasPending;

    public void Decode(OnlineStream stream)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        stream.DecodePending();
    }

    public OnlineRecognizerResult GetResult(OnlineStream stream) => new(stream.Recognizer.Text);

    public bool IsEndpoint(OnlineStream stream) => _endpoints && stream.Recognizer.IsEndpoint;

    public void Reset(OnlineStream stream) => stream.Recognizer.Reset();

    public void Dispose() => _disposed = true;
}

public class OnlineStream : IDisposable
{
    private readonly List<float> _pending = new();
    private bool _finished;
    private bool _closed;
    private bool _disposed;

    internal OnlineStream(ToneRecognizer recognizer) => Recognizer = recognizer;

    internal ToneRecognizer Recognizer { get; }

    internal bool HasPending => _pending.Count > 0 || (_finished && !_closed);

    /// <summary>Audio at any rate; it is brought to the recognizer's 16 kHz.</summary>
    public void AcceptWaveform(int sampleRate, float[] samples)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (sampleRate == ToneRecognizer.SampleRate)
        {
            _pending.AddRange(samples);
            return;
        }
        var step = sampleRate / (double)ToneRecognizer.SampleRate;
        for (var position = 0.0; position < samples.Length - 1; position += step)
        {
            var left = (int)position;
            _pending.Add(samples[left] + (samples[left + 1] - samples[left]) * (float)(position - left));
        }
    }

    public void InputFinished() => _finished = true;

    internal void DecodePending()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        Recognizer.AcceptWaveform(_pending.ToArray());
        _pending.Clear();
        if (_finished && !_closed)
        {
            Recognizer.InputFinished();
            _closed = true;
        }
    }

    public void Dispose() => _disposed = true;
}
