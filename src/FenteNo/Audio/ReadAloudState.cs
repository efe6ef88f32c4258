namespace FenteNo.Audio;

/// <summary>
/// What the read-aloud service is doing. Idle comes first, so a service that has not run holds
/// the default value.
/// </summary>
public enum ReadAloudState
{
    /// <summary>Nothing has been started yet.</summary>
    Idle,

    /// <summary>Speech is being synthesized ahead of the speaker.</summary>
    Generating,

    /// <summary>A sentence is being played.</summary>
    Playing,

    /// <summary>The reading is paused and its clock stands still.</summary>
    Paused,

    /// <summary>The reading was stopped before its end.</summary>
    Stopped,

    /// <summary>Every sentence has been played.</summary>
    Finished,

    /// <summary>A synthesis or a playback failed; the progress says what went wrong.</summary>
    Failed,
}
