using System;
using System.Collections.Generic;

namespace FenteNo.Audio;

/// <summary>
/// How quickly a push-to-talk dictation session submits what was said: the pause that ends a
/// chunk, the length of a chunk, and how many speech frames are needed before a chunk may be
/// extended.
/// </summary>
public enum DictationCadenceStep
{
    /// <summary>Submits soonest: 1.0 s of trailing silence, chunks of 2.2 s.</summary>
    Faster,

    /// <summary>The default: 1.2 s of trailing silence, chunks of 3.0 s.</summary>
    Balanced,

    /// <summary>
    /// Waits longest before submitting — 1.5 s of trailing silence, chunks of 4.5 s — so a pause
    /// inside a sentence is less likely to split it.
    /// </summary>
    MoreAccurate,
}

/// <summary>
/// One dictation cadence: the step it belongs to and the timings that step sets.
/// </summary>
public sealed class DictationCadence
{
    /// <summary>
    /// The values are stored as given, with no range checks.
    /// </summary>
    public DictationCadence(
        DictationCadenceStep step,
        double dispatchAfterSilenceSec,
        double speechChunkSec,
        int extendThresholdArmMinFrames)
    {
        Step = step;
        DispatchAfterSilenceSec = dispatchAfterSilenceSec;
        SpeechChunkSec = speechChunkSec;
        ExtendThresholdArmMinFrames = extendThresholdArmMinFrames;
    }

    public DictationCadenceStep Step { get; }

    /// <summary>The trailing silence, in seconds, after which a chunk is submitted.</summary>
    public double DispatchAfterSilenceSec { get; }

    /// <summary>The length of a chunk of speech, in seconds.</summary>
    public double SpeechChunkSec { get; }

    /// <summary>How many speech frames are needed before a chunk may be extended.</summary>
    public int ExtendThresholdArmMinFrames { get; }
}

public static class DictationCadencePresets
{
    /// <summary>The number of speech/silence frames per second of capture.</summary>
    public const int FramesPerSecond = 10;

    /// <summary>
    /// The share of a chunk's minimum length that must be speech before the chunk is worth
    /// submitting.
    /// </summary>
    public const double SpeechFractionOfMinChunk = 0.2;

    /// <summary>The cadence used when none has been chosen.</summary>
    public const DictationCadenceStep DefaultStep = DictationCadenceStep.Balanced;

    /// <summary>
    /// An enum value outside the three named steps gets the Balanced timings.
    /// </summary>
    public static DictationCadence For(DictationCadenceStep step) => step switch
    {
        DictationCadenceStep.Faster => new DictationCadence(
            DictationCadenceStep.Faster,
            dispatchAfterSilenceSec: 1.0,
            speechChunkSec: 2.2,
            extendThresholdArmMinFrames: 3),
        DictationCadenceStep.Balanced => new DictationCadence(
            DictationCadenceStep.Balanced,
            dispatchAfterSilenceSec: 1.2,
            speechChunkSec: 3.0,
            extendThresholdArmMinFrames: 3),
        DictationCadenceStep.MoreAccurate => new DictationCadence(
            DictationCadenceStep.MoreAccurate,
            dispatchAfterSilenceSec: 1.5,
            speechChunkSec: 4.5,
            extendThresholdArmMinFrames: 4),
        _ => For(DictationCadenceStep.Balanced),
    };

    /// <summary>
    /// A null, blank or unknown token gives the Balanced timings.
    /// </summary>
    public static DictationCadence ForToken(string token) => For(ParseStep(token));

    /// <summary>
    /// The shortest run of speech worth submitting, in frames: a fraction
    /// (<see cref="SpeechFractionOfMinChunk"/>) of the given minimum chunk length, rounded half
    /// away from zero and never less than one frame. A missing or non-positive length gives one
    /// frame.
    /// </summary>
    public static int MinSpeechFramesFor(double minChunkSec)
    {
        // NaN needs its own test, because NaN <= 0 is false.
        if (double.IsNaN(minChunkSec) || minChunkSec <= 0) return 1;
        // A 3.0 s chunk gives 3.0 × 10 × 0.2 = 6 frames, and 2.2 s gives 4.4, which rounds to 4.
        // For 0.25 s the result is 0.5, which rounds away from zero to 1.
        int frames = (int)Math.Round(minChunkSec * FramesPerSecond * SpeechFractionOfMinChunk, MidpointRounding.AwayFromZero);
        return Math.Max(1, frames);
    }

    /// <summary>
    /// The token a step is stored and read back as. One spelling per step, so a stored token
    /// always reads back to the step that wrote it.
    /// </summary>
    public static string ToToken(DictationCadenceStep step) => step switch
    {
        DictationCadenceStep.Faster       => "Faster",
        DictationCadenceStep.Balanced     => "Balanced",
        DictationCadenceStep.MoreAccurate => "MoreAccurate",
        _ => ToToken(DictationCadenceStep.Balanced),
    };

    /// <summary>
    /// Reads a token back to the step it names. A spelling this client does not model
    /// reads as Balanced, the default.
    /// </summary>
    public static DictationCadenceStep ParseStep(string token)
    {
        // Balanced here has the same value as DefaultStep.
        return TryParseStep(token, out var step) ? step : DictationCadenceStep.Balanced;
    }

    /// <summary>
    /// Whether the token names a step this client models, case-insensitively.
    /// </summary>
    public static bool TryParseStep(string token, out DictationCadenceStep step)
    {
        // The out value is set before any early return, so a false result always comes with
        // Balanced.
        step = DictationCadenceStep.Balanced;
        if (string.IsNullOrWhiteSpace(token)) return false;
        // Surrounding spaces are ignored, so " faster " reads as Faster.
        string t = token.Trim();
        foreach (var s in AllSteps)
        {
            // The comparison is against ToToken, so each step's spelling is kept in one place.
            if (string.Equals(ToToken(s), t, StringComparison.OrdinalIgnoreCase))
            {
                step = s;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// TryParseStep searches only this list, so a step missing from it can be written as a token
    /// but never read back.
    /// </summary>
    public static IReadOnlyList<DictationCadenceStep> AllSteps { get; } = new[]
    {
        DictationCadenceStep.Faster,
        DictationCadenceStep.Balanced,
        DictationCadenceStep.MoreAccurate,
    };
}
