using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FenteNo.Audio;

/// <summary>
/// The submit → transcribe → emit pipeline behind a push-to-talk dictation session.
///
/// Up to a set number of chunks are transcribed at once, and the transcripts are emitted in the
/// order the chunks were submitted: each chunk carries a sequence number, and a transcript that
/// comes back early waits until every earlier one has been emitted.
///
/// The queue is the ledger. Pending chunks, and chunks done but not yet emitted (waiting on an
/// earlier one), exist nowhere else.
/// </summary>
public sealed class OrderedTranscriptionPipeline
{
    private readonly int _maxConcurrentUploads;
    private readonly Func<byte[], Task<string>> _transcribeAsync;
    private readonly Action<string> _emit;
    private readonly object _gate = new();

    private readonly Queue<PendingChunk> _pending = new();
    private readonly Dictionary<long, string> _completed = new();
    private long _nextSequence;
    private long _nextToEmit;
    private int _activeWorkers;
    private bool _emitting;
    private TaskCompletionSource<bool>? _drainSignal;

    public OrderedTranscriptionPipeline(
        int maxConcurrentUploads,
        Func<byte[], Task<string>> transcribeAsync,
        Action<string> emit)
    {
        if (maxConcurrentUploads < 1) throw new ArgumentOutOfRangeException(nameof(maxConcurrentUploads));
        _maxConcurrentUploads = maxConcurrentUploads;
        _transcribeAsync = transcribeAsync ?? throw new ArgumentNullException(nameof(transcribeAsync));
        _emit = emit ?? throw new ArgumentNullException(nameof(emit));
    }

    /// <summary>
    /// Accepts a chunk's bytes in capture order; transcription starts as soon as a slot is free.
    /// Submitting never waits for an earlier upload to come back.
    /// Empty payloads are not work: nothing spoken, nothing transcribed.
    /// </summary>
    public void Submit(byte[] payload)
    {
        // Null or empty payloads are dropped before a sequence number is taken, so the numbering
        // has no gaps.
        if (payload is not { Length: > 0 }) return;
        lock (_gate)
        {
            // The number is taken under the same lock as the enqueue, so queue order is always
            // sequence order.
            _pending.Enqueue(new PendingChunk(_nextSequence, payload));
            _nextSequence++;
        }
        StartWorkersIfNeeded();
    }

    /// <summary>
    /// Completes when every submitted chunk has been emitted — every one, including an empty
    /// transcript, which still owns its place in the order. A pipeline that holds nothing is
    /// drained already.
    /// </summary>
    public Task DrainAsync()
    {
        lock (_gate)
        {
            if (IsIdleLocked()) return Task.CompletedTask;
            // One signal is shared by every waiter. Its continuations run asynchronously so they
            // do not run inline on the worker that completes it.
            _drainSignal ??= new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            return _drainSignal.Task;
        }
    }

    private void StartWorkersIfNeeded()
    {
        while (true)
        {
            lock (_gate)
            {
                // The slot is reserved under the lock before the worker starts, so active workers
                // never exceed the limit.
                if (_pending.Count == 0 || _activeWorkers >= _maxConcurrentUploads) break;
                _activeWorkers++;
            }
            // The task is discarded because the worker catches transcription and emit failures
            // itself.
            _ = RunWorkerAsync();
        }
    }

    private async Task RunWorkerAsync()
    {
        try
        {
            while (true)
            {
                PendingChunk item;
                lock (_gate)
                {
                    if (_pending.Count == 0) return;
                    item = _pending.Dequeue();
                }

                string transcript;
                try
                {
                    // A null transcript is stored as empty, like a failed one.
                    transcript = (await _transcribeAsync(item.Payload).ConfigureAwait(false)) ?? string.Empty;
                }
                catch
                {
                    // One chunk that failed must not strand the ones behind it or block the
                    // drain. An empty transcript still claims its place, so the order of what
                    // was said on either side of it holds.
                    transcript = string.Empty;
                }

                lock (_gate) _completed[item.Sequence] = transcript;
                EmitReady();
            }
        }
        finally
        {
            lock (_gate) _activeWorkers--;
            // A chunk submitted after this worker found the queue empty, but before it gave up
            // its slot, found no slot free: start a worker for it now.
            StartWorkersIfNeeded();
            // Workers counted as active block the idle state, so it is this call, after the count
            // drops, that can complete a drain.
            EmitReady();
        }
    }

    private void EmitReady()
    {
        lock (_gate)
        {
            // Only one thread emits at a time, so transcripts reach the recipient in order and
            // never concurrently. A caller that finds emitting in progress leaves its entry to the
            // running loop.
            if (_emitting) return;
            _emitting = true;
        }

        while (true)
        {
            string transcript;
            lock (_gate)
            {
                // The missing check and the clearing of _emitting share one lock, so a transcript
                // stored just after is picked up by its own worker's EmitReady.
                if (!_completed.TryGetValue(_nextToEmit, out transcript!))
                {
                    _emitting = false;
                    break;
                }
                _completed.Remove(_nextToEmit);
                _nextToEmit++;
            }

            // Nothing said is nothing emitted; the sequence above still advances, so the chunks
            // after it are not held back.
            if (transcript.Length > 0)
            {
                // The recipient is called outside the lock, so it can call Submit without
                // deadlocking.
                try { _emit(transcript); }
                catch { /* a recipient's failure does not unwind the chunks after it */ }
            }
        }

        SignalDrainIfIdle();
    }

    private void SignalDrainIfIdle()
    {
        TaskCompletionSource<bool>? signal;
        lock (_gate)
        {
            if (!IsIdleLocked()) return;
            signal = _drainSignal;
            _drainSignal = null;
        }
        signal?.TrySetResult(true);
    }

    /// <summary>
    /// The last test means every sequence number handed out has been emitted, including empty
    /// transcripts.
    /// </summary>
    private bool IsIdleLocked() =>
        _pending.Count == 0 && _activeWorkers == 0 && !_emitting && _nextToEmit == _nextSequence;

    private readonly struct PendingChunk
    {
        public PendingChunk(long sequence, byte[] payload)
        {
            Sequence = sequence;
            Payload = payload;
        }

        public long Sequence { get; }
        public byte[] Payload { get; }
    }
}
