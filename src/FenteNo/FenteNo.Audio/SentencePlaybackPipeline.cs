/*
 * Reads a list of sentences aloud by synthesizing audio in background workers and playing the
 * audio back strictly in order. Each sentence has its own completion slot. Workers claim the next
 * index with an atomic counter and fill that slot, while the playback loop awaits the slots in
 * sequence. A semaphore sized by Lookahead limits how far synthesis may run ahead: a worker takes
 * a permit before claiming a sentence, and playback returns one after each sentence plays. Pause,
 * Resume, Stop and failures are coordinated under one lock, each state change goes to an optional
 * progress callback, and RunAsync may run only once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace FenteNo.Audio
{
    public sealed class SentencePlaybackPipeline : IDisposable
    {
        private readonly IReadOnlyList<SentenceSegment> _sentences;
        private readonly Func<SentenceSegment, CancellationToken, Task<byte[]>> _synthesizeAsync;
        private readonly Func<SentenceSegment, byte[], CancellationToken, Task> _playAsync;
        private readonly Action<ReadAloudProgress> _onProgress;
        private readonly SentencePlaybackOptions _options;
        /// <summary>
        /// Each sentence gets one slot. Slots use asynchronous continuations, so completing one
        /// from a worker or from Abort does not run the playback loop inline on that thread.
        /// </summary>
        private readonly TaskCompletionSource<byte[]>[] _slots;
        /// <summary>
        /// Starts with Lookahead permits, and playback releases one per played sentence. With
        /// Lookahead 3, sentences 0, 1 and 2 may be synthesized before anything plays, and sentence
        /// 3 waits until sentence 0 has played.
        /// </summary>
        private readonly SemaphoreSlim _lookaheadGate;
        private readonly PausableClock _clock;
        private readonly object _gate = new object();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Non-null only while paused. The playback loop awaits its task, and Resume or Abort
        /// completes it.
        /// </summary>
        private TaskCompletionSource<bool> _pauseGate;
        private Exception _failure;
        private bool _stopRequested;
        private bool _started;
        private bool _disposed;
        /// <summary>
        /// Lets Resume restart the clock only if it was running when the pause began, for example
        /// not during synthesis of the first sentence.
        /// </summary>
        private bool _clockRunningAtPause;
        /// <summary>
        /// Starts at -1 so the first Interlocked.Increment yields sentence 0.
        /// </summary>
        private int _nextToSynthesize = -1;
        private int _currentIndex = -1;
        /// <summary>
        /// Set only together with the first recorded failure, so RunAsync can report the sentence
        /// that failed.
        /// </summary>
        private int _failedIndex = -1;
        private ReadAloudState _state;
        private ReadAloudState _stateBeforePause = ReadAloudState.Generating;

        public SentencePlaybackPipeline(
            IReadOnlyList<SentenceSegment> sentences,
            Func<SentenceSegment, CancellationToken, Task<byte[]>> synthesizeAsync,
            Func<SentenceSegment, byte[], CancellationToken, Task> playAsync,
            Action<ReadAloudProgress> onProgress = null,
            SentencePlaybackOptions options = null)
        {
            _sentences = sentences ?? throw new ArgumentNullException(nameof(sentences));
            _synthesizeAsync = synthesizeAsync ?? throw new ArgumentNullException(nameof(synthesizeAsync));
            _playAsync = playAsync ?? throw new ArgumentNullException(nameof(playAsync));
            _onProgress = onProgress;
            _options = options ?? new SentencePlaybackOptions();
            // Zero workers or zero permits would leave every slot pending and the playback loop
            // waiting forever, so both values must be at least 1.
            if (_options.MaxConcurrentSyntheses < 1)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(options),
                    "MaxConcurrentSyntheses must be at least 1.");
            }
            if (_options.Lookahead < 1)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(options),
                    "Lookahead must be at least 1.");
            }

            _clock = new PausableClock(_options.Clock);
            _lookaheadGate = new SemaphoreSlim(_options.Lookahead, int.MaxValue);
            _slots = new TaskCompletionSource<byte[]>[_sentences.Count];
            for (var index = 0; index < _slots.Length; index++)
            {
                _slots[index] = new TaskCompletionSource<byte[]>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }

        public ReadAloudState State
        {
            get
            {
                lock (_gate)
                {
                    return _state;
                }
            }
        }

        public TimeSpan Elapsed => _clock.Elapsed;

        public bool IsPaused
        {
            get
            {
                lock (_gate)
                {
                    return _pauseGate != null;
                }
            }
        }

        public int SentenceCount => _sentences.Count;

        /// <summary>
        /// Runs the whole read-aloud and returns the terminal progress: Finished, Stopped or
        /// Failed. Workers and the playback loop share a token linked to both the caller's token
        /// and the internal source.
        /// </summary>
        public async Task<ReadAloudProgress> RunAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            lock (_gate)
            {
                if (_started)
                {
                    throw new InvalidOperationException("This pipeline has already been run.");
                }
                _started = true;
            }

            // With no sentences, Finished is reported immediately, without starting any workers or
            // the clock.
            if (_sentences.Count == 0)
            {
                var empty = Transition(ReadAloudState.Finished, -1);
                Report(empty);
                return empty;
            }

            // Registering Stop on the caller's token sets the stop flag, so caller cancellation is
            // reported as Stopped rather than Finished.
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cts.Token))
            using (cancellationToken.Register(Stop))
            {
                var token = linked.Token;
                Report(Transition(ReadAloudState.Generating, -1));

                // Workers beyond the sentence count would only claim indices past the end. For
                // example, 4 concurrent syntheses for 2 sentences start 2 workers.
                var workerCount = Math.Min(_options.MaxConcurrentSyntheses, _sentences.Count);
                var workers = new Task[workerCount];
                for (var index = 0; index < workerCount; index++)
                {
                    workers[index] = Task.Run(() => RunSynthesisWorkerAsync(token), CancellationToken.None);
                }

                try
                {
                    await RunPlaybackLoopAsync(token).ConfigureAwait(false);
                }
                finally
                {
                    // Abort runs even after normal completion. It cancels the shared token so
                    // workers blocked on the semaphore wake and exit, which lets WhenAll below
                    // complete.
                    Abort(null, false);
                    try
                    {
                        await Task.WhenAll(workers).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Worker failures are captured into the shared cause.
                    }
                }

                _clock.Stop();
                string errorMessage = null;
                int reportedIndex = _currentIndex;
                ReadAloudState terminal;
                lock (_gate)
                {
                    // A recorded failure wins over a stop, and a stop or caller cancellation wins
                    // over finishing. A failure is reported at the failing sentence rather than
                    // the last one played.
                    if (_failure != null)
                    {
                        terminal = ReadAloudState.Failed;
                        errorMessage = _failure.Message;
                        if (_failedIndex >= 0)
                        {
                            reportedIndex = _failedIndex;
                        }
                    }
                    else if (_stopRequested || cancellationToken.IsCancellationRequested)
                    {
                        terminal = ReadAloudState.Stopped;
                    }
                    else
                    {
                        terminal = ReadAloudState.Finished;
                    }
                }

                var terminalProgress = Transition(terminal, reportedIndex, errorMessage);
                Report(terminalProgress);
                return terminalProgress;
            }
        }

        /// <summary>
        /// Ignored when already paused or in a terminal state. The clock's running state is
        /// captured under the lock before the clock is paused. The optional transport hook halts
        /// audio already playing, and its exceptions are swallowed.
        /// </summary>
        public void Pause()
        {
            lock (_gate)
            {
                if (_pauseGate != null || IsTerminalLocked())
                {
                    return;
                }
                _pauseGate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _stateBeforePause = _state;
                _clockRunningAtPause = _clock.IsRunning;
            }

            _clock.Pause();
            try
            {
                _options.PausePlayback?.Invoke();
            }
            catch
            {
                // Transport cleanup is best-effort.
            }

            Report(Transition(ReadAloudState.Paused, _currentIndex));
        }

        public void Resume()
        {
            TaskCompletionSource<bool> wasPaused;
            bool clockWasRunning;
            ReadAloudState next;
            lock (_gate)
            {
                if (_pauseGate == null || IsTerminalLocked())
                {
                    return;
                }
                wasPaused = _pauseGate;
                _pauseGate = null;
                clockWasRunning = _clockRunningAtPause;
                // If the remembered state is Paused, Generating is used instead, so Resume never
                // reports Paused.
                next = _stateBeforePause == ReadAloudState.Paused
                    ? ReadAloudState.Generating
                    : _stateBeforePause;
            }

            try
            {
                _options.ResumePlayback?.Invoke();
            }
            catch
            {
                // Transport resume is best-effort.
            }

            if (clockWasRunning)
            {
                _clock.Resume();
            }

            // Completing the old gate after the lock is released lets the playback loop leave
            // WaitWhilePausedAsync.
            wasPaused?.TrySetResult(true);
            Report(Transition(next, _currentIndex));
        }

        public void Stop()
        {
            Abort(null, true);
        }

        /// <summary>
        /// Plays sentences in index order, awaiting each slot in turn. A canceled or faulted slot
        /// ends the loop, and RunAsync decides the reported outcome.
        /// </summary>
        private async Task RunPlaybackLoopAsync(CancellationToken token)
        {
            int index = 0;
            while (index < _sentences.Count)
            {
                var sentence = _sentences[index];
                byte[] audio;
                try
                {
                    // Reports Generating, pointing at the previous sentence, only when playback
                    // must actually wait for synthesis and is not paused.
                    if (!_slots[index].Task.IsCompleted && !IsPaused)
                    {
                        Report(Transition(ReadAloudState.Generating, index - 1));
                    }
                    audio = await _slots[index].Task.ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Worker failure is authoritative and reported by RunAsync.
                    break;
                }

                // The pause check comes after the audio is ready, so a pause during synthesis
                // holds that sentence until Resume. Cancellation while paused ends the loop.
                if (!await WaitWhilePausedAsync(token).ConfigureAwait(false))
                {
                    return;
                }
                if (token.IsCancellationRequested)
                {
                    return;
                }

                lock (_gate)
                {
                    _currentIndex = index;
                }
                // The clock starts with the first sentence's playback, so Elapsed excludes the
                // initial synthesis wait.
                if (index == 0)
                {
                    _clock.Start();
                }
                Report(Transition(ReadAloudState.Playing, index));

                try
                {
                    await _playAsync(sentence, audio, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // A playback error is recorded against this sentence, and Abort cancels all
                    // remaining work.
                    Abort(ex, false, index);
                    break;
                }

                try
                {
                    // Returning a permit lets a worker synthesize one more sentence. After Dispose
                    // the semaphore throws, which ends the loop.
                    _lookaheadGate.Release();
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                index++;
            }
        }

        /// <summary>
        /// Returns true when not paused and not cancelled, and false once the token is cancelled.
        /// It loops because a new pause may begin right after the previous gate completes, and it
        /// reports Paused each time it starts waiting.
        /// </summary>
        private async Task<bool> WaitWhilePausedAsync(CancellationToken token)
        {
            while (true)
            {
                TaskCompletionSource<bool> gate;
                lock (_gate)
                {
                    gate = _pauseGate;
                }
                if (gate == null)
                {
                    return !token.IsCancellationRequested;
                }

                Report(Transition(ReadAloudState.Paused, _currentIndex));
                var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                using (token.Register(() => cancelled.TrySetResult(false)))
                {
                    var completed = await Task.WhenAny(gate.Task, cancelled.Task).ConfigureAwait(false);
                    if (completed == cancelled.Task)
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Each worker repeatedly takes a lookahead permit, claims the next unclaimed index
        /// atomically, synthesizes that sentence and completes its slot. It exits when indices run
        /// out, on cancellation, or after recording a failure.
        /// </summary>
        private async Task RunSynthesisWorkerAsync(CancellationToken token)
        {
            while (true)
            {
                try
                {
                    await _lookaheadGate.WaitAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }

                int index = Interlocked.Increment(ref _nextToSynthesize);
                // An index past the end means every sentence has already been claimed by some
                // worker.
                if (index >= _sentences.Count)
                {
                    return;
                }

                // The claimed slot is canceled rather than left pending, so the playback loop
                // cannot wait on it forever.
                if (token.IsCancellationRequested)
                {
                    _slots[index].TrySetCanceled();
                    return;
                }

                try
                {
                    var audio = await _synthesizeAsync(_sentences[index], token).ConfigureAwait(false);
                    // A null or empty result counts as a failure of this sentence, not as silence.
                    if (audio == null || audio.Length == 0)
                    {
                        throw new InvalidOperationException(
                            $"The text-to-speech service returned no audio for sentence {index + 1}.");
                    }
                    _slots[index].TrySetResult(audio);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    _slots[index].TrySetCanceled();
                    break;
                }
                catch (Exception ex)
                {
                    Abort(ex, false, index);
                    break;
                }
            }
        }

        /// <summary>
        /// Keeps only the first failure and its index, sets the stop flag when asked, releases any
        /// pause waiter, cancels the shared token and cancels every slot still pending. Slots that
        /// already hold audio keep it, because TrySetCanceled does nothing on completed tasks.
        /// </summary>
        private void Abort(Exception failure, bool stopRequested, int failedIndex = -1)
        {
            lock (_gate)
            {
                if (failure != null && _failure == null)
                {
                    _failure = failure;
                    _failedIndex = failedIndex;
                }
                if (stopRequested)
                {
                    _stopRequested = true;
                }
                var pauseGate = _pauseGate;
                _pauseGate = null;
                pauseGate?.TrySetResult(true);
            }

            try
            {
                _cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
                // Cancellation already raced with disposal.
            }

            foreach (var slot in _slots)
            {
                slot.TrySetCanceled();
            }
        }

        /// <summary>
        /// Reads _state without locking, so callers must already hold _gate.
        /// </summary>
        private bool IsTerminalLocked()
        {
            return _state == ReadAloudState.Stopped ||
                   _state == ReadAloudState.Finished ||
                   _state == ReadAloudState.Failed;
        }

        /// <summary>
        /// Stores the new state under the lock and builds a snapshot. An index outside the list,
        /// such as -1 before the first sentence plays, gives index -1, empty text, and zero start
        /// and length.
        /// </summary>
        private ReadAloudProgress Transition(ReadAloudState state, int index, string errorMessage = null)
        {
            var hasSentence = index >= 0 && index < _sentences.Count;
            var sentence = hasSentence ? _sentences[index] : default(SentenceSegment);
            lock (_gate)
            {
                _state = state;
            }

            return new ReadAloudProgress(
                state,
                hasSentence ? index : -1,
                _sentences.Count,
                hasSentence ? sentence.Text : string.Empty,
                hasSentence ? sentence.Start : 0,
                hasSentence ? sentence.Length : 0,
                _clock.Elapsed,
                errorMessage);
        }

        /// <summary>
        /// Callback exceptions are swallowed, so progress listeners cannot change the outcome.
        /// </summary>
        private void Report(ReadAloudProgress progress)
        {
            if (_onProgress == null)
            {
                return;
            }
            try
            {
                _onProgress(progress);
            }
            catch
            {
                // UI progress notifications must not interrupt playback.
            }
        }

        /// <summary>
        /// Runs once. It aborts without marking a stop, then disposes the token source and
        /// semaphore; later use of these by the loop or workers is caught as
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
            }

            Abort(null, false);
            try
            {
                _cts.Dispose();
            }
            catch
            {
            }
            try
            {
                _lookaheadGate.Dispose();
            }
            catch
            {
            }
        }
    }
}
