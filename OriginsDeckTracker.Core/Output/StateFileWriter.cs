using System;
using System.Threading;

namespace OriginsDeckTracker.Core.Output;

/// <summary>
/// Publishes the per-match session document on a background thread, so the caller does not wait on
/// the disk.
/// </summary>
/// <remarks>
/// Only the latest document is retained: a newer publish replaces one that has not been written yet.
/// Publishing never raises a write failure into the caller; failures are counted and the newest
/// error is kept.
/// </remarks>
public sealed class StateFileWriter : IDisposable
{
    private readonly string _path;
    private readonly Thread _worker;
    // Each of these is only ever read or written under _gate.
    private readonly object _gate = new();
    private string? _pending;
    private int _writes;
    private int _failures;
    private string? _lastError;
    /// <summary>
    /// Volatile because Run reads it outside the lock; it is set under the lock together with
    /// _disposed.
    /// </summary>
    private volatile bool _stopping;
    private bool _disposed;

    public StateFileWriter(string path)
    {
        _path = path;
        // A background thread does not keep the process alive, so a document still pending at exit
        // without Dispose can be lost.
        _worker = new Thread(Run) { IsBackground = true, Name = "OriginsDeckTracker state writer" };
        _worker.Start();
    }

    /// <summary>The file this writer keeps current.</summary>
    public string Path => _path;

    /// <summary>Successful writes so far.</summary>
    public int Writes { get { lock (_gate) { return _writes; } } }

    /// <summary>Writes that failed and were skipped over rather than raised.</summary>
    public int Failures { get { lock (_gate) { return _failures; } } }

    /// <summary>The exception the newest failed write carried, as kind and message.</summary>
    public string? LastError { get { lock (_gate) { return _lastError; } } }

    /// <summary>
    /// Queues <paramref name="document"/> as the session's latest state. Once <see cref="Dispose"/> has
    /// run the document is dropped.
    /// </summary>
    public void Publish(string document)
    {
        if (document is null)
        {
            throw new ArgumentNullException(nameof(document));
        }

        lock (_gate)
        {
            // Checked under the same lock that Dispose sets it under, so no document is queued
            // after the final flush.
            if (_disposed)
            {
                return;
            }

            _pending = document;
        }

        // AutoResetEvent holds a single set, so several publishes before the worker wakes cause
        // one write of the latest document.
        _signal.Set();
    }

    /// <summary>
    /// Stops the worker, waiting at most one second for it, and flushes any document still retained;
    /// a worker still writing after that flushes it itself.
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
            _stopping = true;
        }

        _signal.Set();
        // A worker still writing after the timeout is left to finish: it writes what is still
        // retained and then exits, so no older write of its lands over a newer one, and the event
        // it waits on is not disposed under it.
        if (!_worker.Join(TimeSpan.FromSeconds(1)))
        {
            return;
        }

        // A document still retained after the join missed it; write it rather than lose it.
        FlushPending();
        _signal.Dispose();
    }

    private void Run()
    {
        while (true)
        {
            // The timeout wins the wait once per tick while nothing is happening; a publish wins it at once.
            _signal.WaitOne(TimeSpan.FromMilliseconds(250));

            string? document;
            lock (_gate)
            {
                document = _pending;
                _pending = null;
            }

            // While stopping, the worker keeps writing until a pass finds nothing pending, and
            // only then exits.
            if (document is not null)
            {
                Write(document);
            }
            else if (_stopping)
            {
                break;
            }
        }
    }

    private void FlushPending()
    {
        string? document;
        lock (_gate)
        {
            document = _pending;
            _pending = null;
        }

        if (document is not null)
        {
            Write(document);
        }
    }

    private void Write(string document)
    {
        try
        {
            AtomicTextFile.Write(_path, document);
            lock (_gate)
            {
                _writes++;
            }
        }
        catch (Exception exception)
        {
            // Failures are counted, never raised.
            lock (_gate)
            {
                _failures++;
                _lastError = exception.GetType().Name + ": " + exception.Message;
            }
        }
    }

    /// <summary>
    /// Auto-reset: each wait consumes the signal, so the next loop waits again until a new publish
    /// or the timeout.
    /// </summary>
    private readonly AutoResetEvent _signal = new(false);
}
