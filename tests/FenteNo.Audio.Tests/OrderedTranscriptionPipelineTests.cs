using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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
        Reply(replies, "second");
        Assert.True(SpinWait.SpinUntil(() => replies.ContainsKey("third"), Patience));
        Reply(replies, "third");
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

        pipeline.Submit(Array.Empty<byte>());
        foreach (var said in new[] { "garbled", "silence", "clear" })
        {
            pipeline.Submit(Encoding.UTF8.GetBytes(said));
        }

        await pipeline.DrainAsync().WaitAsync(Patience);
        Assert.Equal(new[] { "clear" }, emitted);
    }

    private static void Reply(ConcurrentDictionary<string, TaskCompletionSource<string>> replies, string said) =>
        replies.GetOrAdd(said, _ => new TaskCompletionSource<string>()).SetResult(said.ToUpperInvariant());
}
