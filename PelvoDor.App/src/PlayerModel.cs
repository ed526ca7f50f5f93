using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using PelvoDor.Audio;
using PelvoDor.Capture;
using PelvoDor.Core;

namespace PelvoDor.App;

/// <summary>
/// Playback of one finished recording: play, pause, seek, the waveform, speed and one-channel listening,
/// for the inspector and the window's player bar alike.
/// <para/>
/// Heard time, not decoded time: samples accepted from the source are sitting in the output's queue, so the
/// reported position runs ahead by exactly what is still queued, and every visible position is corrected.
/// Seeking flushes that queue first, so nothing stale is heard after the jump.
/// </summary>
public sealed class PlayerModel : Observable, IDisposable
{
    /// <summary>
    /// CycleRate steps through these and wraps from 2 back to 1. A rate not on the list, such as
    /// 0.8, moves to 1.25.
    /// </summary>
    public static readonly IReadOnlyList<float> Rates = [1f, 1.25f, 1.5f, 2f];
    public const int WaveformBins = 600;

    /// <summary>How often the clock updates: the smoothness of the playhead, cheap on any hardware.</summary>
    private static readonly TimeSpan TimerInterval = TimeSpan.FromSeconds(0.05);

    /// <summary>The clock already runs every 50 ms; the file is only checked this much less often.</summary>
    private const int TicksBetweenFileChecks = 20;

    private readonly Dispatcher dispatcher;
    private readonly IAppLog log;
    private readonly DispatcherTimer timer;

    private PlaybackSource? player;
    private AudioOutput? output;
    private CancellationTokenSource? loadCancellation;
    private string? file;
    private int ticks;

    private bool isPreparing;
    private bool isPlaying;
    private double duration;
    private string? failure;
    private double currentTime;
    private ChannelMode channelMode;
    private IReadOnlyList<float[]> peaks = Waveform.Empty;
    private float rate = 1;

    public PlayerModel(Dispatcher dispatcher, IAppLog? log = null)
    {
        this.dispatcher = dispatcher;
        this.log = log ?? NoLog.Instance;
        // The constructor with a callback starts the timer, so the initializer switches it off
        // until playback starts.
        timer = new DispatcherTimer(TimerInterval, DispatcherPriority.Normal, (_, _) => Tick(), dispatcher)
        {
            IsEnabled = false,
        };
    }

    /// <summary>True between selecting a recording and its audio and waveform being ready.</summary>
    public bool IsPreparing
    {
        get => isPreparing;
        private set => Set(ref isPreparing, value, nameof(IsPreparing));
    }

    public bool IsPlaying
    {
        get => isPlaying;
        private set => Set(ref isPlaying, value, nameof(IsPlaying));
    }

    /// <summary>Seconds. 0 when nothing is loaded.</summary>
    public double Duration
    {
        get => duration;
        private set => Set(ref duration, value, nameof(Duration));
    }

    /// <summary>Why the recording cannot be played. Null while loading and once it is playable.</summary>
    public string? Failure
    {
        get => failure;
        private set => Set(ref failure, value, nameof(Failure));
    }

    public IReadOnlyList<float[]> Peaks
    {
        get => peaks;
        private set => Set(ref peaks, value, nameof(Peaks));
    }

    public double CurrentTime
    {
        get => currentTime;
        private set => Set(ref currentTime, value, nameof(CurrentTime));
    }

    public float Rate
    {
        get => rate;
        set
        {
            if (!Set(ref rate, value, nameof(Rate)))
                return;
            if (player != null)
                player.Rate = value;
        }
    }

    public ChannelMode ChannelMode
    {
        get => channelMode;
        set
        {
            if (!Set(ref channelMode, value, nameof(ChannelMode)))
                return;
            if (player != null)
                player.ChannelMode = value;
        }
    }

    /// <summary>Replaces whatever is loaded. Prepares and starts playback paused, at the start.</summary>
    public void Load(string path)
    {
        // Cancels any earlier load first, so its late result is thrown away rather than installed.
        Unload();
        if (!File.Exists(path))
        {
            // Set after Unload, which clears Failure. IsPreparing stays false.
            Failure = L.T("The audio file is missing.");
            return;
        }
        IsPreparing = true;
        file = path;
        loadCancellation = new CancellationTokenSource();
        _ = LoadAsync(path, loadCancellation.Token);
    }

    public void Unload()
    {
        loadCancellation?.Cancel();
        loadCancellation = null;
        StopTimer();
        output?.Dispose();
        output = null;
        player?.Dispose();
        player = null;
        file = null;
        IsPlaying = false;
        IsPreparing = false;
        Failure = null;
        Duration = 0;
        CurrentTime = 0;
        Peaks = Waveform.Empty;
    }

    public void TogglePlayback()
    {
        if (player == null || output == null) return;
        if (IsPlaying)
        {
            output.Pause();
            StopTimer();
            IsPlaying = false;
            // After pausing, the playhead shows what was heard, not what was decoded.
            CurrentTime = HeardTime();
            return;
        }
        if (FileIsGone()) return;
        // Starting at the very end means starting over, which is what every player does.
        if (CurrentTime >= Duration - 0.05)
            MoveTo(0);
        output.Play();
        StartTimer();
        IsPlaying = true;
    }

    public void Seek(double time)
    {
        if (player == null) return;
        // With a 60 s recording, Seek(75) lands at 59.99 and Seek(-3) at 0. An empty recording
        // always seeks to 0.
        MoveTo(Math.Min(Math.Max(0, time), Math.Max(0, Duration - 0.01)));
    }

    public void CycleRate()
    {
        var index = 0;
        while (index < Rates.Count && Rates[index] != Rate)
            index++;
        Rate = Rates[(index + 1) % Rates.Count];
    }

    public void Dispose() => Unload();

    private async Task LoadAsync(string path, CancellationToken cancellation)
    {
        var opened = await Task.Run(() => Open(path));
        // Replaced or unloaded meanwhile: nobody else holds this source, so it is disposed here.
        if (cancellation.IsCancellationRequested)
        {
            opened?.Dispose();
            return;
        }
        if (opened == null)
        {
            IsPreparing = false;
            Failure = L.T("This file can't be played.");
            return;
        }
        // Speed and channel chosen before the file was ready are applied now.
        opened.Rate = Rate;
        opened.ChannelMode = ChannelMode;
        player = opened;
        var created = new AudioOutput(new StereoFrames(opened.Read), new WasapiOutputDevice());
        // Passing this output lets Finished and Interrupted ignore events from one already
        // replaced.
        created.OnEnded = () => dispatcher.BeginInvoke(() => Finished(created));
        created.OnFailure = error => dispatcher.BeginInvoke(() => Interrupted(created, error));
        output = created;
        Duration = opened.Duration;
        // Playable before the waveform is done; peaks fill in afterwards.
        IsPreparing = false;
        var loading = await Task.Run(() => Waveform.Peaks(path, WaveformBins, cancellation,
            partial => dispatcher.BeginInvoke(() => { if (!cancellation.IsCancellationRequested) Peaks = partial; })));
        if (!cancellation.IsCancellationRequested)
            Peaks = loading;
    }

    private PlaybackSource? Open(string path)
    {
        try
        {
            return new PlaybackSource(path);
        }
        catch (Exception error) when (error is OggOpusException or IOException or UnauthorizedAccessException)
        {
            log.Write($"could not open {Path.GetFileName(path)} for playback: {Log.Describe(error)}");
            return null;
        }
    }

    private void MoveTo(double time)
    {
        var playing = player;
        if (playing == null || output == null) return;
        output.Flush(() => playing.Seek(time));
        // The queue is empty after the flush, so the target is also the heard time.
        CurrentTime = time;
    }

    /// <summary>Where the ear is: the decoder's position minus what the device has still to play.</summary>
    private double HeardTime()
    {
        if (player == null || output == null) return CurrentTime;
        // Capped at Duration so the playhead never passes the end.
        return Math.Min(Duration, player.PositionHeard(output.QueuedFrames));
    }

    private void Tick()
    {
        if (player == null) return;
        ticks++;
        // FileIsGone unloads the player, so nothing more is read this tick.
        if (ticks % TicksBetweenFileChecks == 0 && FileIsGone()) return;
        CurrentTime = HeardTime();
    }

    /// <summary>
    /// A file can be removed outside the app while a player still shows it. This is the detection: the
    /// handle it holds keeps reading silence with no error anywhere, so absence has to be looked for.
    /// </summary>
    private bool FileIsGone()
    {
        if (file == null || File.Exists(file))
            return false;
        Unload();
        // Set after Unload, which clears Failure.
        Failure = L.T("The audio file is missing.");
        return true;
    }

    private void Finished(AudioOutput finished)
    {
        // Ignores an output that has since been replaced or disposed.
        if (finished != output) return;
        StopTimer();
        IsPlaying = false;
        CurrentTime = Duration;
    }

    private void Interrupted(AudioOutput interrupted, Exception error)
    {
        if (interrupted != output) return;
        log.Write($"playback stopped: {Log.Describe(error)}");
        StopTimer();
        IsPlaying = false;
        CurrentTime = HeardTime();
    }

    private void StartTimer()
    {
        // Restarting the count puts the first file check a full second after playback starts.
        ticks = 0;
        timer.Start();
    }

    private void StopTimer() => timer.Stop();
}
