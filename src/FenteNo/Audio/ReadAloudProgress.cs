using System;

namespace FenteNo.Audio;

/// <summary>
/// A point-in-time report of the read-aloud service: what it is doing, which sentence it is on,
/// where that sentence sits in the text, and for how long it has been playing — so a surface can
/// show the sentence, mark it, and label a clock without keeping its own copy of the position.
/// </summary>
public sealed class ReadAloudProgress
{
    public ReadAloudProgress(
        ReadAloudState state,
        int sentenceIndex,
        int sentenceCount,
        string? sentenceText,
        int sentenceStart,
        int sentenceLength,
        TimeSpan elapsed,
        string? errorMessage = null)
    {
        // Index, count, start and length are stored as given, with no check that they agree.
        State = state;
        SentenceIndex = sentenceIndex;
        SentenceCount = sentenceCount;
        // Null text is stored as empty, so readers of SentenceText never see null.
        SentenceText = sentenceText ?? string.Empty;
        SentenceStart = sentenceStart;
        SentenceLength = sentenceLength;
        Elapsed = elapsed;
        ErrorMessage = errorMessage;
    }

    public ReadAloudState State { get; }

    /// <summary>Zero-based; -1 when no sentence is current (Idle, or not started yet).</summary>
    public int SentenceIndex { get; }

    public int SentenceCount { get; }

    public string SentenceText { get; }

    /// <summary>Character offset of the current sentence within the source text, for highlighting.</summary>
    public int SentenceStart { get; }

    /// <summary>Length of the current sentence in characters, for highlighting.</summary>
    public int SentenceLength { get; }

    /// <summary>
    /// Playback time on the playback's own clock: pauses stop it, so it is not the wall time
    /// since playing began.
    /// </summary>
    public TimeSpan Elapsed { get; }

    /// <summary>Set only for Failed: what went wrong, human-readable. Null otherwise.</summary>
    public string? ErrorMessage { get; }

    // States in which nothing is being read: stopped, finished, failed, or not started.
    public bool IsTerminal =>
        State is ReadAloudState.Stopped or
                 ReadAloudState.Finished or
                 ReadAloudState.Failed or
                 ReadAloudState.Idle;

    // True while speech is being made, played, or paused.
    public bool IsActive =>
        State is ReadAloudState.Generating or
                 ReadAloudState.Playing or
                 ReadAloudState.Paused;

    // One-based, for "sentence N" style display. When
    // nothing is current it is 0 (alongside SentenceIndex -1).
    public int DisplayNumber =>
        SentenceIndex >= 0 ? SentenceIndex + 1 : 0;

    public override string ToString() =>
        $"{State} {DisplayNumber}/{SentenceCount} @{Elapsed:mm\\:ss}";
}
