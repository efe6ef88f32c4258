using System;

namespace FenteNo.Audio;

/// <summary>
/// Controls how the playback engine keeps the speaker supplied: how many sentences are synthesized
/// at a time, how far ahead synthesis runs of the sentence being played, how the host's own
/// playback is paused and resumed, and which clock is read.
///
/// A plain settable class, adjusted before the player is constructed.
/// </summary>
public sealed class SentencePlaybackOptions
{
    /// <summary>
    /// How many sentences may be synthesized at once while the engine fills the queue ahead of the
    /// speaker.
    /// </summary>
    public int MaxConcurrentSyntheses { get; set; } = 2;

    /// <summary>
    /// How many sentences are kept synthesized ahead of the one being spoken, so a normal pause
    /// between sentences rarely runs the queue dry.
    /// </summary>
    public int Lookahead { get; set; } = 3;

    /// <summary>
    /// Called when a pause begins, to pause the clip that is playing.
    /// Null when nothing needs to follow playback.
    /// </summary>
    public Action? PausePlayback { get; set; }

    /// <summary>Called when resuming, to undo what <see cref="PausePlayback"/> did.</summary>
    public Action? ResumePlayback { get; set; }

    /// <summary>
    /// The clock the engine reads. Null when none is supplied.
    /// </summary>
    public Func<TimeSpan>? Clock { get; set; }
}
