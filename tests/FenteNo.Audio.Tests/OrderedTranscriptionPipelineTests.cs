using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FenteNo.Audio;
using Xunit;

namespace FenteNo.Audio.Tests;

public class OrderedTranscriptionPipelineTests
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task EmitsInSubmissionOrderWhenLaterChunksComeBackFirst()
    {
        // Each transcription waits on a reply keyed by its text, so the test decides the order
        // they finish in.
        var replies = new ConcurrentDictionary<string, TaskCompletionSource<string>>();
        var emitted = new List<string>();
        int inFlight = 0, mostInFlight = 0;
        var pipeline = new OrderedTranscriptionPipeline(
            2,
            async payload =>
            {
                var said = Encoding.UTF8.GetString(payload);
                mostInFlight = Math.Max(mostInFlight, Interlocked.Increment(ref inFlight));
                var text = await replies.GetOrAdd(said, _ => new TaskCompletionSource<string>()).Task;
                Interlocked.Decrement(ref inFlight);
                return text;
            },
            emitted.Add);

        foreach (var said in new[] { "first", "second", "third" })
        {
            pipeline.Submit(Encoding.UTF8.GetBytes(said));
        }
        // "third" is requested only after "second" returns, because with a limit of two it waits
        // for a free slot.
        Reply(replies, "second");
        Assert.True(SpinWait.SpinUntil(() => replies.ContainsKey("third"), Patience));
        Reply(replies, "third");
        // Nothing is emitted while "first" is pending, even though the later chunks are done.
        Assert.Empty(emitted);
        Reply(replies, "first");

        await pipeline.DrainAsync().WaitAsync(Patience);
        Assert.Equal(new[] { "FIRST", "SECOND", "THIRD" }, emitted);
        Assert.Equal(2, mostInFlight);
    }

    [Fact]
    public async Task FailedOrEmptyTranscriptHoldsNothingBack()
    {
        var emitted = new List<string>();
        var pipeline = new OrderedTranscriptionPipeline(
            3,
            payload => Encoding.UTF8.GetString(payload) switch
            {
                "garbled" => Task.FromException<string>(new InvalidOperationException("The service refused it.")),
                "silence" => Task.FromResult(string.Empty),
                var said => Task.FromResult(said),
            },
            emitted.Add);

        // An empty payload, a failed call and an empty transcript emit nothing and do not hold
        // back "clear".
        pipeline.Submit(Array.Empty<byte>());
        foreach (var said in new[] { "garbled", "silence", "clear" })
        {
            pipeline.Submit(Encoding.UTF8.GetBytes(said));
        }

        await pipeline.DrainAsync().WaitAsync(Patience);
        Assert.Equal(new[] { "clear" }, emitted);
    }

    [Fact]
    public void ChunkSubmittedAsTheLastWorkerFindsTheQueueEmptyIsStillTranscribed()
    {
        int emitted = 0;
        var pipeline = new OrderedTranscriptionPipeline(
            1,
            payload => Task.Run(() => "said"),
            _ => Interlocked.Increment(ref emitted));

        // Each chunk goes in just as the worker that emitted the one before it is finishing.
        var random = new Random(7);
        // For one second, each chunk is submitted just as the single worker finishes the one
        // before. The seeded spin jitter varies that moment repeatably, to show that a chunk
        // arriving as the worker exits is not lost.
        var clock = Stopwatch.StartNew();
        for (int submitted = 1; clock.Elapsed < TimeSpan.FromSeconds(1); submitted++)
        {
            pipeline.Submit(new byte[] { 1 });
            var waited = Stopwatch.StartNew();
            // Busy-waits for each chunk's transcript, failing after five seconds.
            while (Volatile.Read(ref emitted) < submitted)
            {
                Assert.True(waited.Elapsed < Patience, $"Chunk {submitted} was never transcribed.");
            }
            Thread.SpinWait(random.Next(3));
        }
    }

    /// <summary>
    /// The reply is upper-cased so emitted text can be told apart from the input.
    /// </summary>
    private static void Reply(ConcurrentDictionary<string, TaskCompletionSource<string>> replies, string said) =>
        replies.GetOrAdd(said, _ => new TaskCompletionSource<string>()).SetResult(said.ToUpperInvariant());
}
