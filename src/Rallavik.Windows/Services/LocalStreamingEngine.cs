using System.Diagnostics;
using System.Text;
using System.Threading.Channels;
using SherpaOnnx;

namespace Rallavik.Windows.Services;

/// <summary>
/// A streaming recognizer whose weights the user has downloaded.
///
/// Unlike the two cloud engines this one holds on to its recognizer between recordings, so a
/// new recording on the same model doesn't have to load it again.
/// </summary>
public sealed class LocalStreamingEngine : IDictationEngine, IDisposable
{
    /// <summary>
    /// Used both as the feature rate and as the rate passed with every waveform, so incoming audio
    /// has to be 16 kHz already.
    /// </summary>
    private const int SampleRate = 16000;

    private OnlineRecognizer? _recognizer;
    private string? _loadedModelId;

    private OnlineStream? _stream;
    private Channel<byte[]>? _queue;
    private Task? _worker;
    private TaskCompletionSource<bool>? _finalTcs;

    /// <summary>Serialises anything that touches the recognizer or the worker.</summary>
    private readonly SemaphoreSlim _lifecycle = new(1, 1);

    // Held against the transcription the UI sees, because the worker thread writes it and the
    // caller reads it. Its own lock rather than <see cref="_lifecycle"/>: that one is held across
    // load, freeze and start, and the worker needs these meanwhile.
    private readonly object _sync = new();
    private readonly List<string> _segments = new();
    private string _partial = "";

    public event EventHandler<DictationPartial>? PartialTranscriptionReceived;
    public event EventHandler<string>? FinalTranscriptionReceived;

    public bool IsRunning { get; private set; }

    /// <summary>The model whose weights are in memory, or null before one has been loaded.</summary>
    public string? LoadedModelId => _loadedModelId;

    /// <summary>
    /// Whatever the worker has recognized since the last swap, for keeping a prefix across one.
    /// </summary>
    public string CurrentText
    {
        get { lock (_sync) return Join(_segments, _partial); }
    }

    /// <summary>
    /// Opens a fresh stream and starts the worker — which is all it takes when there is already a
    /// recognizer in memory, and loading one first when there is not.
    /// </summary>
    public async Task StartAsync(InstalledModel model)
    {
        await _lifecycle.WaitAsync();
        try
        {
            // Stop any previous worker before its stream is disposed out from under it.
            await DisconnectCoreAsync();

            // Off the UI thread: loading reads the whole model off disk.
            await Task.Run(() => Load(model));

            lock (_sync)
            {
                _segments.Clear();
                _partial = "";
            }

            // Keeps awaiters of the final from running inline on the worker thread inside
            // TrySetResult.
            _finalTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            StartWorker();
        }
        finally { _lifecycle.Release(); }
    }

    /// <summary>
    /// Replaces the recognizer and starts a stream on it, carrying what has already been
    /// recognized across as a prefix. When nothing is recording, the model is only loaded.
    ///
    /// The whole operation holds the lifecycle lock, which is what serializes it against itself:
    /// two switches in quick succession run one after the other instead of interleaving.
    /// </summary>
    public async Task SwitchModelAsync(InstalledModel model)
    {
        await _lifecycle.WaitAsync();
        try
        {
            // When nothing is recording only the load is needed, and Load returns at once if this
            // model is already in memory.
            if (!IsRunning || _recognizer is null)
            {
                // Loaded now, so the next StartAsync finds it in memory.
                await Task.Run(() => Load(model));
                return;
            }
            // The same model mid-recording leaves the current stream running untouched.
            if (_loadedModelId == model.Id)
                return;

            var queue = NewQueue();

            // The old worker has to stop first: Load disposes the recognizer it decodes against.
            var previousQueue = _queue;
            var previousWorker = _worker;
            // The new queue goes in before the old one is completed. Audio arriving during the
            // load piles up in it, since it is unbounded, and is decoded once the new worker
            // starts, so nothing recorded in between is lost.
            _queue = queue;
            // Completing without the null marker lets the old worker drain and exit without
            // calling Finish, so a switch never raises a final.
            previousQueue?.Writer.TryComplete();
            if (previousWorker is not null)
                await previousWorker;

            // Read only after the old worker has finished, so it includes everything the old
            // stream decoded.
            var prefix = CurrentText.Trim();

            _stream?.Dispose();
            _stream = null;

            try
            {
                // Off the UI thread, for the same reason StartAsync gives: this is the load.
                await Task.Run(() => Load(model));
            }
            catch
            {
                // Load only replaces the recognizer once the new one is built, so recording
                // carries on with the old one.
                FreezePrefix(prefix);
                // The audio queued meanwhile is decoded on the old recognizer, which Load left in
                // place.
                StartWorker(queue);
                throw;
            }

            // Everything recognized so far becomes the prefix every partial of the new stream
            // begins with, so the readout carries on where it was.
            FreezePrefix(prefix);

            StartWorker(queue);

            // Sent as a committed partial so the readout shows the prefix before the new stream
            // produces anything.
            if (prefix.Length > 0)
                PartialTranscriptionReceived?.Invoke(
                    this, new DictationPartial(prefix, IsCommitted: true));

            Console.WriteLine(
                $"[LocalStreamingEngine] Switched to {model.Id}, keeping {prefix.Length} characters");
        }
        finally { _lifecycle.Release(); }
    }

    public Task SendAudioAsync(byte[] audioData)
    {
        // Fewer than four bytes don't make a single sample.
        if (audioData.Length >= 4)
            _queue?.Writer.TryWrite(audioData);
        return Task.CompletedTask;
    }

    public async Task CommitAsync()
    {
        await _lifecycle.WaitAsync();
        try
        {
            // Captured under the lock because Disconnect nulls these two.
            var queue = _queue;
            var worker = _worker;
            if (queue is null || worker is null) return;

            // The null marker can't be mistaken for audio, because SendAudioAsync only writes
            // arrays of at least four bytes.
            queue.Writer.TryWrite(null!);
            // Anything written after the marker is never read, since the worker breaks out on it.
            queue.Writer.TryComplete();

            // Bounded, because the worker has to decode whatever is still queued first —
            // the only code here whose duration depends on the user's hardware, and the UI waits on this.
            await Task.WhenAny(worker, Task.Delay(8000));
        }
        finally { _lifecycle.Release(); }
    }

    public async Task<bool> WaitForFinalAsync(int timeoutMs = 5000)
    {
        // Captured because StartAsync replaces the field. Returns false on timeout, before any
        // recording has started, or when the worker failed.
        var tcs = _finalTcs;
        return tcs is not null &&
               await Task.WhenAny(tcs.Task, Task.Delay(timeoutMs)) == tcs.Task &&
               tcs.Task.Result;
    }

    public async Task DisconnectAsync()
    {
        await _lifecycle.WaitAsync();
        try { await DisconnectCoreAsync(); }
        finally { _lifecycle.Release(); }
    }

    private async Task DisconnectCoreAsync()
    {
        IsRunning = false;

        // Captured before being nulled, because waiting on it is the only way to know
        // when it has stopped using its stream.
        var oldWorker = _worker;

        var queue = _queue;
        _queue = null;
        queue?.Writer.TryComplete();

        _worker = null;

        if (oldWorker is not null)
        {
            try { await oldWorker; }
            catch { /* the worker's own exceptions are caught inside it */ }
        }

        _stream?.Dispose();
        _stream = null;

        lock (_sync)
        {
            _segments.Clear();
            _partial = "";
        }
        // The recognizer is deliberately left alive — see the class summary.
    }

    /// <summary>Unbounded, with a single reader: the worker.</summary>
    private static Channel<byte[]> NewQueue() =>
        Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });

    /// <summary>
    /// Begins decoding a new stream on the current recognizer — on a queue the caller has
    /// already made, when a switch hands one over, or on a fresh one.
    /// </summary>
    private void StartWorker(Channel<byte[]>? preparedQueue = null)
    {
        var queue = preparedQueue ?? NewQueue();

        // Both callers have loaded a recognizer first, so it is not null here.
        var stream = _recognizer!.CreateStream();

        _queue = queue;
        _stream = stream;

        // The worker gets the reader and stream as values rather than fields, so later
        // reassignments never redirect it.
        _worker = Task.Run(() => RunWorkerAsync(queue.Reader, stream));

        IsRunning = true;
    }

    /// <summary>
    /// Empties the readout down to a single prefix that every partial of the next stream rides on
    /// top of, so the transcription carries on where it left off instead of starting afresh.
    /// </summary>
    private void FreezePrefix(string prefix)
    {
        lock (_sync)
        {
            _segments.Clear();
            if (prefix.Length > 0)
                _segments.Add(prefix);
            _partial = "";
        }
    }

    /// <summary>
    /// Builds the transducer recognizer, releasing whatever recognizer it replaces once the new
    /// one exists. Does nothing when that model is already loaded.
    /// </summary>
    private void Load(InstalledModel model)
    {
        // Lets a switch to the model already in memory, or a repeated StartAsync, skip the disk
        // read.
        if (_recognizer is not null && _loadedModelId == model.Id) return;

        var config = new OnlineRecognizerConfig();
        config.FeatConfig.SampleRate = SampleRate;
        config.FeatConfig.FeatureDim = 80;

        config.ModelConfig.Transducer.Encoder = model.Files.Encoder;
        config.ModelConfig.Transducer.Decoder = model.Files.Decoder;
        config.ModelConfig.Transducer.Joiner  = model.Files.Joiner;
        config.ModelConfig.Tokens    = model.Files.Tokens;
        config.ModelConfig.NumThreads = 2;
        config.ModelConfig.Provider   = "cpu";
        config.ModelConfig.Debug      = 0;

        config.DecodingMethod = "greedy_search";
        config.MaxActivePaths = 4;
        config.EnableEndpoint = 1;
        config.Rule1MinTrailingSilence = 2.4f;
        config.Rule2MinTrailingSilence = 1.2f;
        config.Rule3MinUtteranceLength = 30.0f;

        var stopwatch = Stopwatch.StartNew();
        // Built before anything is replaced. If the constructor throws, the previous recognizer
        // and its id stay as they were.
        var recognizer = new OnlineRecognizer(config);
        var previous = _recognizer;
        _recognizer = recognizer;
        _loadedModelId = model.Id;
        previous?.Dispose();

        Console.WriteLine($"[LocalStreamingEngine] Loaded {model.Id} in {stopwatch.ElapsedMilliseconds} ms");
    }

    /// <summary>
    /// Everything a stream produces is reported against that same stream, so a replaced one can
    /// never leak into its successor's readout.
    /// </summary>
    private async Task RunWorkerAsync(ChannelReader<byte[]> reader, OnlineStream stream)
    {
        try
        {
            await foreach (var chunk in reader.ReadAllAsync())
            {
                if (chunk is null)
                {
                    // The marker CommitAsync writes: the recording has ended.
                    Finish(stream);
                    break;
                }

                Feed(stream, chunk);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LocalStreamingEngine] Worker failed: {ex.Message}");
            // Marks the final as failed so WaitForFinalAsync returns false instead of waiting out
            // its timeout.
            _finalTcs?.TrySetResult(false);
        }
    }

    private void Feed(OnlineStream stream, byte[] data)
    {
        // The bytes are raw 32-bit floats. Integer division drops a trailing partial sample: 10
        // bytes give 2 samples and 2 bytes are discarded.
        var samples = new float[data.Length / sizeof(float)];
        Buffer.BlockCopy(data, 0, samples, 0, samples.Length * sizeof(float));

        stream.AcceptWaveform(SampleRate, samples);

        // Captured once, so every call below works against the same recognizer.
        var recognizer = _recognizer!;

        // Decodes every ready frame so the result reflects all the audio fed so far.
        while (recognizer.IsReady(stream))
            recognizer.Decode(stream);

        // Snapshotted under _sync: the ViewModel must never observe an event without the text it came from.
        var result   = recognizer.GetResult(stream).Text.Trim();
        var endpoint = recognizer.IsEndpoint(stream);

        string text;
        lock (_sync)
        {
            if (endpoint)
            {
                // At an endpoint the utterance becomes a segment and the stream is reset so the
                // next one starts empty. Empty results are skipped so Join never doubles a space.
                if (result.Length > 0) _segments.Add(result);
                _partial = "";
                // Reset only this stream.
                recognizer.Reset(stream);
            }
            else
            {
                // Replaced, not appended, because the result is the whole current utterance so
                // far.
                _partial = result;
            }

            text = Join(_segments, _partial);
        }

        // Raised outside the lock and on the worker thread, so handlers run there too.
        PartialTranscriptionReceived?.Invoke(this, new DictationPartial(
            text, IsCommitted: endpoint));
    }

    private void Finish(OnlineStream stream)
    {
        // Tail silence so the last words get a proper endpoint to be decoded against.
        stream.AcceptWaveform(SampleRate, new float[SampleRate / 2 * 3]);
        stream.InputFinished();

        // Captured once, as in Feed.
        var recognizer = _recognizer!;

        while (recognizer.IsReady(stream))
            recognizer.Decode(stream);

        var result = recognizer.GetResult(stream).Text.Trim();

        string finalText;
        lock (_sync)
        {
            if (result.Length > 0) _segments.Add(result);
            _partial = "";
            // Holds only segments: the last result was added above and the partial cleared.
            finalText = Join(_segments, "");
        }

        FinalTranscriptionReceived?.Invoke(this, finalText);

        _finalTcs?.TrySetResult(true);
    }

    /// <summary>Segments are in arrival order.</summary>
    private static string Join(List<string> segments, string partial)
    {
        var all = new List<string>(segments.Count + 1);
        all.AddRange(segments);
        if (partial.Length > 0)
            all.Add(partial);

        // Segments "hello world" and "how" with partial "are" give "hello world how are".
        return string.Join(" ", all);
    }

    public void Dispose()
    {
        _stream?.Dispose();
        _stream = null;
        _recognizer?.Dispose();
        _recognizer = null;
        _loadedModelId = null;
        _lifecycle.Dispose();
    }
}
