/*
 * Checks the dictation cadence presets. Each step's token reads back in any case and with leading
 * whitespace. Unknown, empty or null tokens fall back to Balanced. Speech frame counts have a
 * floor of one.
 */
using FenteNo.Audio;
using Xunit;

namespace FenteNo.Audio.Tests;

public class DictationCadenceTests
{
    [Fact]
    public void EveryStepReadsBackFromItsToken()
    {
        foreach (var step in DictationCadencePresets.AllSteps)
        {
            var token = DictationCadencePresets.ToToken(step);
            Assert.Equal(step, DictationCadencePresets.ParseStep(token.ToUpperInvariant()));
            Assert.Equal(step, DictationCadencePresets.ForToken(" " + token.ToLowerInvariant()).Step);
        }

        var chosen = DictationCadencePresets.ForToken("moreaccurate");
        // The preset for "moreaccurate" carries these exact timing and frame values.
        Assert.Equal(1.5, chosen.DispatchAfterSilenceSec);
        Assert.Equal(4.5, chosen.SpeechChunkSec);
        Assert.Equal(4, chosen.ExtendThresholdArmMinFrames);
    }

    [Theory]
    [InlineData("Slowest")]
    [InlineData("")]
    [InlineData(null)]
    public void UnknownOrEmptyTokenReadsAsBalanced(string? token)
    {
        Assert.False(DictationCadencePresets.TryParseStep(token!, out _));
        Assert.Equal(DictationCadenceStep.Balanced, DictationCadencePresets.ForToken(token!).Step);
    }

    [Fact]
    public void MinSpeechFramesRoundsHalfAwayFromZeroAndNeverBelowOne()
    {
        // Per the test name, these check that halves round away from zero; 0.1, zero and NaN all
        // give one frame.
        Assert.Equal(3, DictationCadencePresets.MinSpeechFramesFor(1.25));
        Assert.Equal(1, DictationCadencePresets.MinSpeechFramesFor(0.1));
        Assert.Equal(1, DictationCadencePresets.MinSpeechFramesFor(0));
        Assert.Equal(1, DictationCadencePresets.MinSpeechFramesFor(double.NaN));
    }
}
