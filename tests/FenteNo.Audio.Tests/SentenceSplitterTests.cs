/*
 * Checks that "Hi." (under 8 characters) joins the next line and that the long sentence is cut at
 * spaces into pieces of at most 20. Also checks that segments match their source offsets and that
 * blank or null text gives nothing.
 */
using System.Linq;
using FenteNo.Audio;
using Xunit;

namespace FenteNo.Audio.Tests;

public class SentenceSplitterTests
{
    [Fact]
    public void SplitsIntoSegmentsThatMarkTheirSentences()
    {
        const string text = "Hi.\nWho is there?\nThis sentence is far too long for one piece. ";
        var options = new SentenceSplitOptions { MaxCharacters = 20, MinCharacters = 8 };

        var segments = SentenceSplitter.Split(text, options);

        Assert.Equal(
            new[] { "Hi.\nWho is there?", "This sentence is far", "too long for one", "piece." },
            segments.Select(s => s.Text));
        Assert.All(segments, s => Assert.Equal(s.Text, text.Substring(s.Start, s.Length)));
        Assert.All(segments, s => Assert.InRange(s.Length, 1, options.MaxCharacters));
        Assert.Empty(SentenceSplitter.Split(" \r\n\t "));
        Assert.Empty(SentenceSplitter.Split(null!));
    }
}
