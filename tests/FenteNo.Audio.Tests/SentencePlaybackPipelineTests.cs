/*
 * Tests SentencePlaybackPipeline with in-memory synthesis, which encodes each sentence's text as
 * UTF-8, and with play callbacks that record or steer the run. They cover in-order playing with
 * progress reports and keeping paused time out of elapsed through an injected clock. They also
 * cover ending in Stopped on Stop or cancellation, failing on empty audio or a throwing play, and
 * limits on concurrent and lookahead synthesis.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FenteNo.Audio;
using Xunit;

namespace FenteNo.Audio.Tests;

public class SentencePlaybackPipelineTests
{
    private const string Text = "One is first. Two comes next. Three ends it.";

    /// <summary>
    /// Start and Length locate each sentence in Text; one space separates the sentences, so the
    /// second starts at 14, the third at 30, and the text ends at 44.
    /// </summary>
    private static readonly SentenceSegment[] Segments =
    {
        new("One is first.", 0, 13),
        new("Two comes next.", 14, 15),
        new("Three ends it.", 30, 14),
    };

    private static Task<byte[]> Synthesize(SentenceSegment segment, CancellationToken token) =>
        Task.FromResult(Encoding.UTF8.GetBytes(segment.Text));

    [Fact]
    public async Task ReadsEachSentenceInOrderAndReportsIt()
    {
        var played = new List<string>();
        var reports = new ConcurrentQueue<ReadAloudProgress>();
        using var pipeline = new SentencePlaybackPipeline(
            Segments,
            Synthesize,
            (segment, audio, token) =>
            {
                played.Add(Encoding.UTF8.GetString(audio));
                return Task.CompletedTask;
            },
            reports.Enqueue);

        var result = await pipeline.RunAsync();

        Assert.Equal(ReadAloudState.Finished, result.State);
        Assert.Equal(Segments.Select(s => s.Text), played);
        // Only Playing reports are checked. Each must carry its sentence's index in order, its
        // text, offsets that cut that text out of Text, and the count of three.
        var playing = reports.Where(r => r.State == ReadAloudState.Playing).ToList();
        Assert.Equal(new[] { 0, 1, 2 }, playing.Select(r => r.SentenceIndex));
        foreach (var report in playing)
        {
            var segment = Segments[report.SentenceIndex];
            Assert.Equal(segment.Text, report.SentenceText);
            Assert.Equal(segment.Text, Text.Substring(report.SentenceStart, report.SentenceLength));
            Assert.Equal(3, report.SentenceCount);
        }
    }

    [Fact]
    public async Task LeavesPausedTimeOutOfElapsed()
    {
        // The clock moves only when play advances it: one second per sentence, plus ten seconds
        // while paused during the first. That makes 13 seconds in all, so the expected elapsed of
        // 3 leaves the pause out.
        var now = TimeSpan.Zero;
        int pauses = 0, resumes = 0;
        var options = new SentencePlaybackOptions
        {
            Clock = () => now,
            PausePlayback = () => pauses++,
            ResumePlayback = () => resumes++,
        };
        // Declared before it is assigned so the play callback can call Pause and Resume on it; for
        // the same reason it is disposed by hand below.
        SentencePlaybackPipeline? pipeline = null;
        pipeline = new SentencePlaybackPipeline(
            Segments,
            Synthesize,
            (segment, audio, token) =>
            {
                now += TimeSpan.FromSeconds(1);
                if (segment.Start == 0)
                {
                    pipeline!.Pause();
                    now += TimeSpan.FromSeconds(10);
                    pipeline.Resume();
                }
                return Task.CompletedTask;
            },
            options: options);

        var result = await pipeline.RunAsync();

        Assert.Equal(ReadAloudState.Finished, result.State);
        Assert.Equal(TimeSpan.FromSeconds(3), result.Elapsed);
        Assert.Equal(1, pauses);
        Assert.Equal(1, resumes);
        pipeline.Dispose();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task StopOrCancelEndsInStopped(bool cancelToken)
    {
        using var cancellation = new CancellationTokenSource();
        var played = new List<int>();
        SentencePlaybackPipeline? pipeline = null;
        pipeline = new SentencePlaybackPipeline(
            Segments,
            Synthesize,
            async (segment, audio, token) =>
            {
                played.Add(segment.Start);
                if (cancelToken) cancellation.Cancel();
                else pipeline!.Stop();
                // This wait ends only when the token given to play is cancelled, so the test also
                // shows that both Stop and the caller's cancellation reach the running play.
                await Task.Delay(Timeout.Infinite, token);
            });

        var result = await pipeline.RunAsync(cancellation.Token);

        Assert.Equal(ReadAloudState.Stopped, result.State);
        Assert.Equal(new[] { 0 }, played);
        pipeline.Dispose();
    }

    [Fact]
    public async Task NoAudioFromSynthesisFailsAtThatSentence()
    {
        using var pipeline = new SentencePlaybackPipeline(
            Segments,
            (segment, token) => segment.Start == 14 ? Task.FromResult(Array.Empty<byte>()) : Synthesize(segment, token),
            (segment, audio, token) => Task.CompletedTask);

        var result = await pipeline.RunAsync();

        Assert.Equal(ReadAloudState.Failed, result.State);
        Assert.Equal(1, result.SentenceIndex);
        Assert.Contains("sentence 2", result.ErrorMessage);
    }

    [Fact]
    public async Task PlayThatThrowsFailsWithItsMessage()
    {
        using var pipeline = new SentencePlaybackPipeline(
            Segments,
            Synthesize,
            (segment, audio, token) => throw new InvalidOperationException("The speaker is gone."));

        var result = await pipeline.RunAsync();

        Assert.Equal(ReadAloudState.Failed, result.State);
        Assert.Equal(0, result.SentenceIndex);
        // The exception's message becomes ErrorMessage unchanged, and the failure is reported at
        // the first sentence.
        Assert.Equal("The speaker is gone.", result.ErrorMessage);
    }

    [Fact]
    public async Task SynthesizesNoMoreAtOnceOrFurtherAheadThanAllowed()
    {
        // Start is the index times 12, so synthesis recovers each sentence's index as Start / 12.
        var sentences = Enumerable.Range(0, 6).Select(i => new SentenceSegment("Sentence " + i + ".", i * 12, 11)).ToList();
        int inFlight = 0, mostInFlight = 0, finished = 0, furthestAhead = 0;
        var options = new SentencePlaybackOptions { MaxConcurrentSyntheses = 2, Lookahead = 3 };
        using var pipeline = new SentencePlaybackPipeline(
            sentences,
            async (segment, token) =>
            {
                int index = segment.Start / 12;
                // Measures how far ahead of finished playback this synthesis starts. With
                // Lookahead 3, sentence 2 may start while sentence 0 still plays, so at most 2 is
                // expected.
                InterlockedMax(ref furthestAhead, index - Volatile.Read(ref finished));
                InterlockedMax(ref mostInFlight, Interlocked.Increment(ref inFlight));
                // Synthesis takes 10 ms against 30 ms for each play, so without limits it would
                // run well ahead of playback.
                await Task.Delay(10, token);
                Interlocked.Decrement(ref inFlight);
                return Encoding.UTF8.GetBytes(segment.Text);
            },
            async (segment, audio, token) =>
            {
                await Task.Delay(30, token);
                Interlocked.Increment(ref finished);
            },
            options: options);

        var result = await pipeline.RunAsync();

        Assert.Equal(ReadAloudState.Finished, result.State);
        Assert.InRange(mostInFlight, 1, 2);
        Assert.InRange(furthestAhead, 0, 2);
    }

    /// <summary>
    /// Raises target to value if value is larger, and retries when another thread changes target
    /// between the read and the exchange.
    /// </summary>
    private static void InterlockedMax(ref int target, int value)
    {
        int seen;
        while ((seen = Volatile.Read(ref target)) < value && Interlocked.CompareExchange(ref target, value, seen) != seen) { }
    }
}
