/*
 * Plays WAV files through NAudio with per-call volume, fades, looping and a choice of DirectSound
 * or WaveOut output. Each running sound is tracked under a caller-supplied busy key, so it can be
 * stopped by exact key, by key prefix, or all at once. PlayWav checks the path and sweeps expired
 * entries. It then either starts one playback or registers a LoopController whose timer keeps
 * starting one-shot child playbacks, keyed from the parent key, with the parent key recorded on
 * each. Both shared lists are guarded by one static lock, while readers and devices are built
 * outside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Timer = System.Threading.Timer;

namespace BrivaNix
{
    /// <summary>
    /// Per-call settings; Clone is a shallow copy, which is enough because every member is a value
    /// type or a string.
    /// </summary>
    internal sealed class HudAudioPlaybackOptions
    {
        /// <summary>
        /// 100 means unity gain; CreatePlayback treats zero or negative as 100, and values above
        /// 100 amplify with clamping in GainSampleProvider.
        /// </summary>
        public int VolumePercent { get; set; } = 100;
        public bool LoopEnabled { get; set; }
        public int LoopIntervalMs { get; set; }
        public int FadeInMs { get; set; }
        public int FadeOutMs { get; set; }
        public int OutputDeviceNumber { get; set; } = -1;
        /// <summary>
        /// Passed through UscAudioOutputHelper.NormalizeBackend; only a normalized "directsound"
        /// opens DirectSoundOut, and any other result opens WaveOutEvent.
        /// </summary>
        public string BackendKey { get; set; } = "directsound";
        /// <summary>
        /// Without a non-empty GUID here, the default DirectSound device is opened.
        /// </summary>
        public Guid? DirectSoundDeviceGuid { get; set; }

        public HudAudioPlaybackOptions Clone()
        {
            return (HudAudioPlaybackOptions)MemberwiseClone();
        }
    }

    internal static class HudAudioEngine
    {
        /// <summary>
        /// Guards both lists below; all reads and writes of them happen inside this lock.
        /// </summary>
        private static readonly object _gate = new object();
        /// <summary>
        /// Every started playback, loop children included; entries leave through Cleanup, the Stop
        /// methods, or their own PlaybackStopped handler.
        /// </summary>
        private static readonly List<ActivePlayback> _active = new List<ActivePlayback>();
        /// <summary>
        /// Loop controllers; StartLoopController stops any controller already on the same key
        /// before adding, so there is one controller per key.
        /// </summary>
        private static readonly List<LoopController> _loops = new List<LoopController>();

        /// <summary>
        /// Returns true when a single playback started or a loop controller was registered, even if
        /// that loop's first child later fails; a missing file, a blocked Finish start, a device
        /// failure or any exception gives false.
        /// </summary>
        internal static bool PlayWav(string absPath, HudAudioPlaybackBehavior behavior, string busyKey, HudAudioPlaybackOptions options = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(absPath) || !File.Exists(absPath))
                    return false;

                if (options == null)
                    options = new HudAudioPlaybackOptions();

                // Sweeps expired entries first so that a sound past its expected end no longer
                // counts as busy in the Finish check.
                Cleanup();

                if (options.LoopEnabled)
                {
                    // Children run with LoopEnabled off, so each child is a one-shot stream and
                    // repetition comes from the controller's timer.
                    var childOptions = options.Clone();
                    childOptions.LoopEnabled = false;
                    // The interval is the gap between starts, or after the end in Finish mode;
                    // negative values count as zero.
                    return StartLoopController(absPath, behavior, busyKey, childOptions, Math.Max(0, options.LoopIntervalMs));
                }

                return StartSinglePlayback(absPath, behavior, busyKey, options, null) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The controller is stopped before the playbacks so its timer cannot start a fresh child;
        /// playbacks whose parent key matches are the loop's children.
        /// </summary>
        internal static void StopByKey(string busyKey)
        {
            if (string.IsNullOrWhiteSpace(busyKey)) return;

            lock (_gate)
            {
                StopLoopControllers(x => string.Equals(x.BusyKey, busyKey, StringComparison.Ordinal));
                StopInternal(x => string.Equals(x.BusyKey, busyKey, StringComparison.Ordinal) || string.Equals(x.ParentBusyKey, busyKey, StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// Only ends repetition; children that are already playing run to their end.
        /// </summary>
        internal static void StopLoopSchedulingByKey(string busyKey)
        {
            if (string.IsNullOrWhiteSpace(busyKey)) return;

            lock (_gate)
            {
                StopLoopControllers(x => string.Equals(x.BusyKey, busyKey, StringComparison.Ordinal));
            }
        }

        internal static void StopAll()
        {
            lock (_gate)
            {
                StopLoopControllers(_ => true);
                StopInternal(_ => true);
            }
        }

        /// <summary>
        /// Ordinal prefix match that skips blank keys, e.g. prefix "hud" stops "hud.alert" and also
        /// its child "hud.alert#loop#3" through the parent key.
        /// </summary>
        internal static void StopByPrefix(string prefix)
        {
            if (string.IsNullOrWhiteSpace(prefix)) return;

            lock (_gate)
            {
                StopLoopControllers(x => !string.IsNullOrWhiteSpace(x.BusyKey) && x.BusyKey.StartsWith(prefix, StringComparison.Ordinal));
                StopInternal(x => (!string.IsNullOrWhiteSpace(x.BusyKey) && x.BusyKey.StartsWith(prefix, StringComparison.Ordinal)) || (!string.IsNullOrWhiteSpace(x.ParentBusyKey) && x.ParentBusyKey.StartsWith(prefix, StringComparison.Ordinal)));
            }
        }

        /// <summary>
        /// Non-loop entries expire at EndUtc, which is the clip length plus a margin; loop entries
        /// have DateTime.MaxValue and leave only once disposed.
        /// </summary>
        internal static void Cleanup()
        {
            lock (_gate)
            {
                var now = DateTime.UtcNow;
                // Walks backwards so RemoveAt does not skip the element that shifts into the freed
                // slot.
                for (int i = _active.Count - 1; i >= 0; i--)
                {
                    var a = _active[i];
                    if (a.Disposed || (!a.IsLoop && a.EndUtc <= now))
                    {
                        _active.RemoveAt(i);
                        a.Dispose();
                    }
                }

                for (int i = _loops.Count - 1; i >= 0; i--)
                {
                    if (_loops[i].IsDisposed)
                        _loops.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Caller must hold _gate; each matching entry is removed first and then disposed.
        /// </summary>
        private static void StopInternal(Func<ActivePlayback, bool> predicate)
        {
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                var a = _active[i];
                if (predicate(a))
                {
                    _active.RemoveAt(i);
                    a.Dispose();
                }
            }
        }

        /// <summary>
        /// Caller must hold _gate; same remove-then-dispose pattern as StopInternal.
        /// </summary>
        private static void StopLoopControllers(Func<LoopController, bool> predicate)
        {
            for (int i = _loops.Count - 1; i >= 0; i--)
            {
                var item = _loops[i];
                if (predicate(item))
                {
                    _loops.RemoveAt(i);
                    item.Dispose();
                }
            }
        }

        /// <summary>
        /// Called from a loop timer thread, so it takes the lock itself.
        /// </summary>
        private static void StopChildPlaybacks(string parentBusyKey)
        {
            lock (_gate)
            {
                StopInternal(x => string.Equals(x.ParentBusyKey, parentBusyKey, StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// Clears any loop and playbacks on the same key first, so a new loop replaces an old one
        /// instead of running beside it.
        /// </summary>
        private static bool StartLoopController(string absPath, HudAudioPlaybackBehavior behavior, string busyKey, HudAudioPlaybackOptions options, int loopIntervalMs)
        {
            lock (_gate)
            {
                StopLoopControllers(x => string.Equals(x.BusyKey, busyKey, StringComparison.Ordinal));
                StopInternal(x => string.Equals(x.BusyKey, busyKey, StringComparison.Ordinal) || string.Equals(x.ParentBusyKey, busyKey, StringComparison.Ordinal));

                var loop = new LoopController
                {
                    BusyKey = busyKey,
                    AbsPath = absPath,
                    Behavior = behavior,
                    Options = options.Clone(),
                    LoopIntervalMs = Math.Max(0, loopIntervalMs)
                };
                _loops.Add(loop);
                loop.Start();
                return true;
            }
        }

        /// <summary>
        /// Returns the delay in ms before the next attempt; only the Finish chain uses it. When the
        /// controller is gone it returns 100. When a child fails to start it returns at least 50,
        /// e.g. interval 0 retries after 50 ms.
        /// </summary>
        private static int TryStartLoopChild(LoopController loop)
        {
            if (loop == null || loop.IsDisposed)
                return 100;

            var childBusyKey = loop.CreateChildBusyKey();
            // Each child plays as Overlap under its own serial key, so siblings never block or
            // restart it; the loop's behaviour is applied by the controller instead.
            var playback = StartSinglePlayback(loop.AbsPath, HudAudioPlaybackBehavior.Overlap, childBusyKey, loop.Options, loop.BusyKey);
            if (playback == null)
                return Math.Max(50, loop.LoopIntervalMs);

            // In Finish mode the next start waits for the sound to finish plus the gap, e.g. a
            // 1200 ms clip with a 300 ms interval starts again after 1500 ms.
            if (loop.Behavior == HudAudioPlaybackBehavior.Finish)
                return Math.Max(1, playback.DurationMs + Math.Max(0, loop.LoopIntervalMs));

            // Overlap and Restart repeat at the plain interval, at least 1 ms.
            return Math.Max(1, loop.LoopIntervalMs);
        }

        /// <summary>
        /// Finish refuses while an undisposed entry holds the key, and Restart stops same-key
        /// entries first; any other value starts alongside them. Returns null when blocked or when
        /// building the pipeline fails.
        /// </summary>
        private static ActivePlayback StartSinglePlayback(string absPath, HudAudioPlaybackBehavior behavior, string busyKey, HudAudioPlaybackOptions options, string parentBusyKey)
        {
            lock (_gate)
            {
                if (behavior == HudAudioPlaybackBehavior.Finish)
                {
                    if (_active.Any(x => !x.Disposed && string.Equals(x.BusyKey, busyKey, StringComparison.Ordinal)))
                        return null;
                }
                else if (behavior == HudAudioPlaybackBehavior.Restart)
                {
                    StopInternal(x => string.Equals(x.BusyKey, busyKey, StringComparison.Ordinal));
                }
            }

            // The device and readers are built outside the lock so that file and device setup
            // never blocks other callers; this means two Finish calls with the same key can
            // both pass the check above.
            var playback = CreatePlayback(absPath, busyKey, options, parentBusyKey);
            if (playback == null || playback.Output == null)
                return null;

            // When the device stops, at the end of the stream or through Stop, the entry removes
            // and disposes itself; Dispose returns early on a second call, so a Stop method and
            // this handler can both reach it.
            playback.Output.PlaybackStopped += (_, __) =>
            {
                lock (_gate)
                {
                    _active.Remove(playback);
                }
                playback.Dispose();
            };

            // Registered before Play, so the Stop methods can find the sound as soon as it is
            // audible.
            lock (_gate)
            {
                _active.Add(playback);
            }

            playback.Output.Play();
            return playback;
        }

        private static string NormalizeBackend(string key)
        {
            return UscAudioOutputHelper.NormalizeBackend(key);
        }

        /// <summary>
        /// Builds reader, wrappers, gain, fade and output device for one sound; any exception
        /// yields null.
        /// </summary>
        private static ActivePlayback CreatePlayback(string absPath, string busyKey, HudAudioPlaybackOptions options, string parentBusyKey)
        {
            try
            {
                // The probe reader is opened only to measure duration and is closed by the using
                // block; playback reads from a second reader.
                using (var probe = new WaveFileReader(absPath))
                {
                    int durationMs = 0;
                    try
                    {
                        // Duration is at least 1 ms, or 0 when TotalTime throws; at 0 no fade-out
                        // is scheduled and EndUtc falls 250 ms after start.
                        durationMs = (int)Math.Max(1, probe.TotalTime.TotalMilliseconds);
                    }
                    catch
                    {
                        durationMs = 0;
                    }

                    var baseReader = new WaveFileReader(absPath);
                    // The guard turns reads after disposal into end of stream, so the device
                    // thread gets 0 bytes instead of an exception.
                    WaveStream waveStream = new GuardedWaveStream(baseReader);

                    if (options.LoopEnabled)
                    {
                        var loopGap = Math.Max(0, options.LoopIntervalMs);
                        waveStream = loopGap <= 0 ? (WaveStream)new LoopStream(waveStream) : new LoopStreamWithGap(waveStream, loopGap);
                    }

                    ISampleProvider sample = waveStream.ToSampleProvider();

                    // E.g. 50 gives 0.5 and 250 gives 2.5; a gain within 0.0001 of 1 skips the
                    // wrapper entirely.
                    float gain = Math.Max(0f, options.VolumePercent <= 0 ? 1f : options.VolumePercent / 100f);
                    if (Math.Abs(gain - 1f) > 0.0001f)
                        sample = new GainSampleProvider(sample, gain);

                    FadeInOutSampleProvider fade = null;
                    // Fade-out applies only to non-looping sounds; the second argument makes
                    // NAudio's provider start silent when a fade-in is requested, so nothing is
                    // heard before BeginFadeIn.
                    if (options.FadeInMs > 0 || (!options.LoopEnabled && options.FadeOutMs > 0))
                    {
                        fade = new FadeInOutSampleProvider(sample, options.FadeInMs > 0);
                        sample = fade;
                    }

                    var backend = NormalizeBackend(options.BackendKey);
                    IWavePlayer output;
                    try
                    {
                        if (string.Equals(backend, "directsound", StringComparison.Ordinal))
                        {
                            output = options.DirectSoundDeviceGuid.HasValue && options.DirectSoundDeviceGuid.Value != Guid.Empty
                                ? new DirectSoundOut(options.DirectSoundDeviceGuid.Value)
                                : new DirectSoundOut();
                        }
                        else
                        {
                            output = new WaveOutEvent { DeviceNumber = options.OutputDeviceNumber };
                        }

                        output.Init(new SampleToWaveProvider(sample));
                    }
                    catch
                    {
                        if (string.Equals(backend, "waveout", StringComparison.Ordinal) && options.OutputDeviceNumber != -1)
                            return null;
                        if (string.Equals(backend, "directsound", StringComparison.Ordinal) && options.DirectSoundDeviceGuid.HasValue)
                            return null;
                        throw;
                    }

                    // The fade-in starts before StartSinglePlayback calls Play.
                    if (fade != null && options.FadeInMs > 0)
                    {
                        try { fade.BeginFadeIn(options.FadeInMs); } catch { }
                    }

                    Timer fadeOutTimer = null;
                    // Scheduled only when the clip is more than 20 ms longer than the fade, and
                    // timed from pipeline construction, e.g. a 3000 ms clip with a 500 ms fade-out
                    // fires at 2500 ms.
                    if (fade != null && !options.LoopEnabled && options.FadeOutMs > 0 && durationMs > (options.FadeOutMs + 20))
                    {
                        var dueTime = Math.Max(1, durationMs - options.FadeOutMs);
                        fadeOutTimer = new Timer(_ =>
                        {
                            try { fade.BeginFadeOut(options.FadeOutMs); } catch { }
                        }, null, dueTime, Timeout.Infinite);
                    }

                    // Cleanup uses EndUtc: now plus max(100, duration + 250), e.g. a 1200 ms clip
                    // expires 1450 ms later; loops never expire by time.
                    return new ActivePlayback
                    {
                        BusyKey = busyKey,
                        ParentBusyKey = parentBusyKey,
                        Output = output,
                        Disposable = new CompositeDisposable(waveStream, output),
                        FadeOutTimer = fadeOutTimer,
                        EndUtc = options.LoopEnabled ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(Math.Max(100, durationMs + 250)),
                        DurationMs = Math.Max(1, durationMs),
                        IsLoop = options.LoopEnabled
                    };
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// One running sound's resources and the bookkeeping the engine's lists and filters read.
        /// </summary>
        private sealed class ActivePlayback : IDisposable
        {
            public string BusyKey = string.Empty;
            public string ParentBusyKey;
            public IWavePlayer Output;
            public IDisposable Disposable;
            public Timer FadeOutTimer;
            public DateTime EndUtc;
            public int DurationMs;
            public bool IsLoop;
            public bool Disposed;

            /// <summary>
            /// Fields are cleared before release, and each release step has its own catch so one
            /// failure does not skip the rest. The timer goes first so a pending fade-out cannot
            /// fire into a stopped pipeline, then the device is stopped and disposed, then the
            /// composite.
            /// </summary>
            public void Dispose()
            {
                if (Disposed) return;
                Disposed = true;

                var timer = FadeOutTimer;
                var output = Output;
                var disposable = Disposable;
                FadeOutTimer = null;
                Output = null;
                Disposable = null;

                try { timer?.Dispose(); } catch { }
                try { if (output != null) output.Stop(); } catch { }
                try { if (output != null) ((IDisposable)output).Dispose(); } catch { }
                try { if (disposable != null) disposable.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Disposes items in reverse order of construction, skipping null items and swallowing each
        /// item's exception.
        /// </summary>
        private sealed class CompositeDisposable : IDisposable
        {
            private readonly IDisposable[] _items;

            public CompositeDisposable(params IDisposable[] items)
            {
                _items = items ?? Array.Empty<IDisposable>();
            }

            public void Dispose()
            {
                for (int i = _items.Length - 1; i >= 0; i--)
                {
                    try { _items[i]?.Dispose(); } catch { }
                }
            }
        }

        /// <summary>
        /// Serializes reads, seeks and disposal on its own lock; after disposal, or when the source
        /// throws, Length, Position and Read report 0 and seeks are ignored.
        /// </summary>
        private sealed class GuardedWaveStream : WaveStream
        {
            private readonly WaveStream _source;
            private readonly WaveFormat _waveFormat;
            private bool _disposed;
            private readonly object _gate = new object();

            public GuardedWaveStream(WaveStream source)
            {
                _source = source;
                // The format is cached so WaveFormat stays readable after the source is disposed.
                _waveFormat = source.WaveFormat;
            }

            public override WaveFormat WaveFormat => _waveFormat;
            public override long Length
            {
                get
                {
                    lock (_gate)
                    {
                        if (_disposed) return 0;
                        try { return _source.Length; }
                        catch { return 0; }
                    }
                }
            }

            public override long Position
            {
                get
                {
                    lock (_gate)
                    {
                        if (_disposed) return 0;
                        try { return _source.Position; }
                        catch { return 0; }
                    }
                }
                set
                {
                    lock (_gate)
                    {
                        if (_disposed) return;
                        try { _source.Position = value; }
                        catch { }
                    }
                }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                lock (_gate)
                {
                    if (_disposed) return 0;
                    try { return _source.Read(buffer, offset, count); }
                    catch { return 0; }
                }
            }

            /// <summary>
            /// The finalizer path only runs the base cleanup; the source is disposed once, on
            /// explicit Dispose, under the lock.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (!disposing)
                {
                    base.Dispose(disposing);
                    return;
                }

                lock (_gate)
                {
                    if (_disposed) return;
                    _disposed = true;
                    try { _source.Dispose(); } catch { }
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Fills each request by rewinding the source to 0 whenever it runs dry, so reads return
        /// short only when it cannot loop.
        /// </summary>
        private sealed class LoopStream : WaveStream
        {
            private readonly WaveStream _source;

            public LoopStream(WaveStream source)
            {
                _source = source;
            }

            public override WaveFormat WaveFormat => _source.WaveFormat;
            public override long Length => _source.Length;
            public override long Position
            {
                get => _source.Position;
                set => _source.Position = value;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int totalRead = 0;
                while (totalRead < count)
                {
                    int read = _source.Read(buffer, offset + totalRead, count - totalRead);
                    if (read > 0)
                    {
                        totalRead += read;
                        continue;
                    }

                    // A zero-length source would spin forever; a disposed GuardedWaveStream also
                    // reports 0 here, which ends the loop after disposal.
                    if (_source.Length <= 0)
                        break;

                    _source.Position = 0;
                    // A seek that does not take effect means the source cannot rewind, so reading
                    // stops rather than spinning.
                    if (_source.Position != 0)
                        break;
                }

                return totalRead;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    try { _source.Dispose(); } catch { }
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Loops like LoopStream but inserts a run of zeroed bytes after each pass.
        /// </summary>
        private sealed class LoopStreamWithGap : WaveStream
        {
            private readonly WaveStream _source;
            private readonly int _gapBytesTotal;
            private int _gapBytesRemaining;

            public LoopStreamWithGap(WaveStream source, int gapMs)
            {
                _source = source;

                int gapBytes = 0;
                try
                {
                    // E.g. 250 ms at 44100 bytes/s is 11025 bytes, cut to 11024 for a 2-byte
                    // BlockAlign so the gap ends on a frame boundary.
                    gapBytes = (int)Math.Round(Math.Max(0, gapMs) * (_source.WaveFormat.AverageBytesPerSecond / 1000.0), MidpointRounding.AwayFromZero);
                    int align = Math.Max(1, _source.WaveFormat.BlockAlign);
                    gapBytes -= (gapBytes % align);
                }
                catch
                {
                    gapBytes = 0;
                }

                _gapBytesTotal = Math.Max(0, gapBytes);
                // No gap before the first pass.
                _gapBytesRemaining = 0;
            }

            public override WaveFormat WaveFormat => _source.WaveFormat;
            public override long Length => _source.Length;
            public override long Position
            {
                get => _source.Position;
                // A seek cancels any pending gap.
                set { _source.Position = value; _gapBytesRemaining = 0; }
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int totalRead = 0;
                while (totalRead < count)
                {
                    if (_gapBytesRemaining > 0)
                    {
                        int fill = Math.Min(count - totalRead, _gapBytesRemaining);
                        Array.Clear(buffer, offset + totalRead, fill);
                        totalRead += fill;
                        _gapBytesRemaining -= fill;
                        continue;
                    }

                    int read = _source.Read(buffer, offset + totalRead, count - totalRead);
                    if (read > 0)
                    {
                        totalRead += read;
                        continue;
                    }

                    if (_source.Length <= 0)
                        break;

                    _source.Position = 0;
                    if (_source.Position != 0)
                        break;

                    // The gap is queued after each successful rewind, so it plays before the
                    // repeated audio.
                    _gapBytesRemaining = _gapBytesTotal;
                }

                return totalRead;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    try { _source.Dispose(); } catch { }
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Scales each sample and clamps it to [-1, 1], e.g. 0.6 at gain 2.5 becomes 1.0; a
        /// disposed or torn-down source reads as end of stream.
        /// </summary>
        private sealed class GainSampleProvider : ISampleProvider
        {
            private readonly ISampleProvider _source;
            private readonly float _gain;

            public GainSampleProvider(ISampleProvider source, float gain)
            {
                _source = source;
                _gain = gain;
            }

            public WaveFormat WaveFormat => _source.WaveFormat;

            public int Read(float[] buffer, int offset, int count)
            {
                int read;
                try
                {
                    read = _source.Read(buffer, offset, count);
                }
                catch (ObjectDisposedException)
                {
                    return 0;
                }
                catch (NullReferenceException)
                {
                    return 0;
                }

                if (read <= 0)
                    return read;

                for (int i = 0; i < read; i++)
                {
                    float value = buffer[offset + i] * _gain;
                    if (value > 1f) value = 1f;
                    else if (value < -1f) value = -1f;
                    buffer[offset + i] = value;
                }

                return read;
            }
        }

        private sealed class LoopController : IDisposable
        {
            /// <summary>
            /// Interlocked flags; _running makes a tick that arrives while the previous callback is
            /// still working return without doing anything.
            /// </summary>
            private int _disposed;
            private int _running;
            private long _childSerial;
            public string BusyKey = string.Empty;
            public string AbsPath = string.Empty;
            public HudAudioPlaybackOptions Options = new HudAudioPlaybackOptions();
            public HudAudioPlaybackBehavior Behavior;
            public int LoopIntervalMs;
            public Timer Timer;

            public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

            public void Start()
            {
                if (Behavior == HudAudioPlaybackBehavior.Finish)
                {
                    // Finish runs as a chain of one-shot timers, each delay set by the clip
                    // that just started; other behaviours use a fixed-period timer.
                    ScheduleFinishCycle(0);
                    return;
                }

                // First tick fires at once (due 0), then every max(1, interval) ms.
                var period = Math.Max(1, LoopIntervalMs);
                Timer = new Timer(_ =>
                {
                    if (IsDisposed) return;
                    if (Interlocked.Exchange(ref _running, 1) != 0) return;
                    try
                    {
                        // Restart silences the previous children before starting the next one.
                        if (Behavior == HudAudioPlaybackBehavior.Restart)
                            HudAudioEngine.StopChildPlaybacks(BusyKey);

                        HudAudioEngine.TryStartLoopChild(this);
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _running, 0);
                    }
                }, null, 0, period);
            }

            /// <summary>
            /// Each one-shot timer replaces the last and is created from inside the previous
            /// callback, which forms the Finish chain.
            /// </summary>
            public void ScheduleFinishCycle(int dueMs)
            {
                if (IsDisposed) return;

                try { Timer?.Dispose(); } catch { }
                Timer = new Timer(_ =>
                {
                    if (IsDisposed) return;
                    if (Interlocked.Exchange(ref _running, 1) != 0) return;
                    try
                    {
                        var nextDelay = HudAudioEngine.TryStartLoopChild(this);
                        // Checked again because StopByKey may dispose the controller while the
                        // child was starting.
                        if (!IsDisposed)
                            ScheduleFinishCycle(Math.Max(1, nextDelay));
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _running, 0);
                    }
                }, null, Math.Max(0, dueMs), Timeout.Infinite);
            }

            /// <summary>
            /// Atomic serial, e.g. key "alarm" yields "alarm#loop#1", then "alarm#loop#2".
            /// </summary>
            public string CreateChildBusyKey()
            {
                var serial = Interlocked.Increment(ref _childSerial);
                return $"{BusyKey}#loop#{serial}";
            }

            /// <summary>
            /// Runs once through the Interlocked flag and only stops further ticks; the engine's
            /// Stop methods stop the children separately.
            /// </summary>
            public void Dispose()
            {
                if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

                try { Timer?.Dispose(); } catch { }
                Timer = null;
            }
        }
    }
}
