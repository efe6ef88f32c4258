using System;

namespace FenteNo.Audio;

/// <summary>
/// An injectable stopwatch whose pauses are honoured.
///
/// Elapsed is the time between Start and now (or the last Pause/Stop) minus every PAUSED
/// stretch; nothing else. Every member takes the same lock, so the clock can be read on one
/// thread and paused from another.
/// </summary>
public sealed class PausableClock
{
    private readonly Func<TimeSpan> _now;
    private readonly object _gate = new();

    private TimeSpan _accumulated;      // banked across pauses
    private TimeSpan _runningSince;     // where the current running stretch began
    private bool _running;

    /// <summary>
    /// The clock to read time from. Defaults to a stopwatch started now; tests can pass a
    /// fixed or stepping time source.
    /// </summary>
    public PausableClock(Func<TimeSpan>? now = null)
    {
        if (now is not null)
        {
            _now = now;
            return;
        }
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Only differences between readings are used, so the stopwatch's starting point does not
        // matter.
        _now = () => stopwatch.Elapsed;
    }

    /// <summary>True between Start/Resume and Pause/Stop.</summary>
    public bool IsRunning
    {
        get { lock (_gate) return _running; }
    }

    /// <summary>
    /// Time that ACTUALLY elapsed: everything banked on pauses plus whatever the current running
    /// stretch has covered.
    /// </summary>
    public TimeSpan Elapsed
    {
        get
        {
            lock (_gate)
            {
                // For example, Start at 0 s, Pause at 5 s, Resume at 8 s and read at 10 s gives 5
                // + 2 = 7 s.
                return _running ? _accumulated + (_now() - _runningSince) : _accumulated;
            }
        }
    }

    /// <summary>Begin counting from zero. The normal start of a fresh playback.</summary>
    public void Start()
    {
        lock (_gate)
        {
            // Banked time is dropped, so Start on a running or paused clock begins again from
            // zero.
            _accumulated = TimeSpan.Zero;
            _runningSince = _now();
            _running = true;
        }
    }

    /// <summary>
    /// Stop counting, keeping what has elapsed. The running stretch is banked, so reads on
    /// either side of the pause agree.
    /// </summary>
    public void Pause()
    {
        lock (_gate)
        {
            // A second Pause returns at once, so a stretch is never banked twice.
            if (!_running) return;
            _accumulated += _now() - _runningSince;
            _running = false;
        }
    }

    /// <summary>Start counting again from where Pause stopped. Never a second Start.</summary>
    public void Resume()
    {
        lock (_gate)
        {
            // Resume on a running clock returns at once, so the current stretch is not restarted
            // and lost.
            if (_running) return;
            _runningSince = _now();
            _running = true;
        }
    }

    /// <summary>Stop counting, keeping what has elapsed — the same as Pause.</summary>
    public void Stop() => Pause();

    /// <summary>End the run and zero the clock — the state a Start follows from.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            _accumulated = TimeSpan.Zero;
            // After Reset, Resume counts from zero, the same as Start.
            _runningSince = TimeSpan.Zero;
            _running = false;
        }
    }
}
