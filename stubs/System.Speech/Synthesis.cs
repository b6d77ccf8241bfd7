// Stand-in for Windows speech (System.Speech), which Mono lacks: see System.Speech.csproj.
// The synthesiser lists one installed voice and plays nothing: each prompt "lasts" a time computed
// from its length and the rate, then SpeakCompleted is raised.

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;

namespace System.Speech.Synthesis;

public enum SynthesizerState
{
    Ready = 0,
    Speaking = 1
}

public sealed class VoiceInfo
{
    internal VoiceInfo(string name, CultureInfo culture)
    {
        Name = name;
        Culture = culture;
    }

    public string Name { get; }
    public CultureInfo Culture { get; }
}

public sealed class InstalledVoice
{
    internal InstalledVoice(VoiceInfo voiceInfo) => VoiceInfo = voiceInfo;

    public VoiceInfo VoiceInfo { get; }
    public bool Enabled => true;
}

public sealed class SpeakCompletedEventArgs : AsyncCompletedEventArgs
{
    internal SpeakCompletedEventArgs(bool cancelled) : base(null, cancelled, null)
    {
    }
}

public sealed class SpeechSynthesizer : IDisposable
{
    /// <summary>At rate 0 a character takes 60 ms (about 180 words a minute).</summary>
    private const double MillisecondsPerCharacter = 60;

    private static readonly ReadOnlyCollection<InstalledVoice> Voices = new(
        [new InstalledVoice(new VoiceInfo("Voix de synthèse FenveTra", new CultureInfo("fr-FR")))]);

    private readonly object _gate = new();
    private readonly SpeechEventDispatcher _events = new();
    private readonly Queue<(string Text, int Rate)> _prompts = new();
    private CancellationTokenSource _cancellation = new();
    private bool _running;
    private bool _disposed;
    private int _rate;

    public event EventHandler<SpeakCompletedEventArgs>? SpeakCompleted;

    /// <summary>Speaking while a prompt is being spoken or waits in the queue.</summary>
    public SynthesizerState State
    {
        get
        {
            lock (_gate) return _prompts.Count > 0 ? SynthesizerState.Speaking : SynthesizerState.Ready;
        }
    }

    /// <summary>-10 (three times slower) to 10 (three times faster); 0 is the normal speed.</summary>
    public int Rate
    {
        get => _rate;
        set
        {
            if (value is < -10 or > 10) throw new ArgumentOutOfRangeException(nameof(value), "The rate must be between -10 and 10.");
            _rate = value;
        }
    }

    public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
    {
        ThrowIfDisposed();
        return Voices;
    }

    public void SelectVoice(string name)
    {
        ThrowIfDisposed();
        if (name is null) throw new ArgumentNullException(nameof(name));
        if (!Voices.Any(voice => string.Equals(voice.VoiceInfo.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ArgumentException("Cannot set voice. No matching voice is installed or the voice was disabled.", nameof(name));
        }
    }

    /// <summary>There is no audio output: the prompts are only timed.</summary>
    public void SetOutputToDefaultAudioDevice() => ThrowIfDisposed();

    /// <summary>Queues the text; prompts are spoken one after the other, each with the rate set
    /// when it was queued.</summary>
    public void SpeakAsync(string textToSpeak)
    {
        if (textToSpeak is null) throw new ArgumentNullException(nameof(textToSpeak));
        lock (_gate)
        {
            ThrowIfDisposed();
            _prompts.Enqueue((textToSpeak, _rate));
            if (_running) return;
            _running = true;
            var token = _cancellation.Token;
            Task.Run(() => SpeakQueue(token));
        }
    }

    /// <summary>Drops every queued prompt; each one still raises SpeakCompleted, cancelled.</summary>
    public void SpeakAsyncCancelAll()
    {
        int cancelled;
        lock (_gate)
        {
            ThrowIfDisposed();
            cancelled = _prompts.Count;
            _prompts.Clear();
            _cancellation.Cancel();
            _cancellation = new CancellationTokenSource();
            _running = false;
        }
        for (var i = 0; i < cancelled; i++) Raise(cancelled: true);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _prompts.Clear();
            _cancellation.Cancel();
        }
    }

    private void SpeakQueue(CancellationToken token)
    {
        while (true)
        {
            (string Text, int Rate) prompt;
            lock (_gate)
            {
                // A cancellation has already taken the queue over (and raised its events).
                if (token.IsCancellationRequested) return;
                if (_prompts.Count == 0)
                {
                    _running = false;
                    return;
                }
                prompt = _prompts.Peek();
            }
            var duration = prompt.Text.Length * MillisecondsPerCharacter / Math.Pow(3, prompt.Rate / 10.0);
            if (token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(duration))) return;
            lock (_gate)
            {
                if (token.IsCancellationRequested) return;
                // Dequeued before the event, so a handler reading State sees Ready after the last prompt.
                _prompts.Dequeue();
            }
            Raise(cancelled: false);
        }
    }

    private void Raise(bool cancelled)
    {
        var args = new SpeakCompletedEventArgs(cancelled);
        _events.Post(() => SpeakCompleted?.Invoke(this, args));
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(SpeechSynthesizer));
    }
}
