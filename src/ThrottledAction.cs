/*
 * Wraps one queued action with its condition check, a one-shot timer and a run counter.
 * TryComplete counts a run, runs the action and starts the timer. When the timer elapses, TryRun
 * asks the check whether the action is done, and if not the action is handed back through the
 * requeue callback. Once IsReady turns false, both TryRun and TryComplete call the trigger-next
 * callback instead.
 */
using Drarerio.BBus.Core;
using System;
using System.Timers;

internal class ThrottledAction : IDisposable
{
    private const int MaxRetries = 10;

    private readonly Action _action;
    private readonly Func<bool, bool> _check;
    private readonly Action _triggerNext;
    private readonly Action<ThrottledAction> _requeue;
    private readonly Action _timeoutCallback;
    private readonly Timer _timer;
    private readonly bool _withRetry;
    private bool _disposed;
    private int _retries;
    private readonly object _key;
    private readonly int _priorityValue;
    private readonly Priority _level;

    public ThrottledAction(object key, Action action, Action timeoutCallback, Func<bool, bool> check, Priority priority, Action triggerNext, Action<ThrottledAction> requeue, bool withRetry)
    {
        _action = action;
        _timeoutCallback = timeoutCallback;
        _check = check;
        _triggerNext = triggerNext;
        _requeue = requeue;
        _withRetry = withRetry;
        _level = priority;
        _key = key;

        // A passing first check changes the working priority, which sets both the timer interval
        // and PriorityValue, while Level keeps the caller's priority.
        if (check(true))
        {
            priority = (Priority)Numbers.to(1);
        }

        // AutoReset is false, so the timer fires once per Start and TryComplete restarts it after
        // each run.
        _timer = new Timer
        {
            Interval = (int)priority == Numbers.to(1) ? Numbers.to(4) : priority == Priority.Normal ? Numbers.to(3) : Numbers.to(2),
            AutoReset = false
        };
        _timer.Elapsed += OnElapsed;
        _priorityValue = (int)priority;
    }

    public object Key
    {
        get { return _key; }
    }

    public int PriorityValue
    {
        get { return _priorityValue; }
    }

    public Priority Level
    {
        get { return _level; }
    }

    public bool IsReady
    {
        get
        {
            if (_disposed)
            {
                return false;
            }

            // Without withRetry, a single completed run is enough to make the action not ready.
            if (_retries != 0 && !_withRetry)
            {
                return false;
            }

            return _retries < MaxRetries;
        }
    }

    public bool TryRun(bool firstCheck)
    {
        lock (this)
        {
            if (!IsReady)
            {
                _triggerNext();
                return true;
            }

            return _check(firstCheck);
        }
    }

    public bool TryComplete()
    {
        lock (this)
        {
            if (!IsReady)
            {
                _triggerNext();
                return false;
            }

            _timer.Stop();
            _retries++;
            _action();
            _timer.Start();
            return true;
        }
    }

    public void Dispose()
    {
        // With MaxRetries at 10, the timeout callback runs once _retries is 9 or more.
        if (_retries + 1 >= MaxRetries)
        {
            _timeoutCallback?.Invoke();
        }

        lock (this)
        {
            _disposed = true;
            _timer.Dispose();
        }
    }

    private void OnElapsed(object sender, ElapsedEventArgs e)
    {
        if (TryRun(false))
        {
            return;
        }

        lock (this)
        {
            // The disposed check under the lock stops an action that was disposed during the check
            // from being requeued.
            if (!_disposed)
            {
                _requeue(this);
            }
        }
    }
}
