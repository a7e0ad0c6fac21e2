using Priority_Queue;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace Drarerio.BBus.Core
{
    public class ActionsThrottler
    {
        private const int MaxPendingActions = 1;

        private readonly SimplePriorityQueue<ThrottledAction> _queue = new SimplePriorityQueue<ThrottledAction>();
        private readonly ConcurrentDictionary<object, ThrottledAction> _pendingActions = new ConcurrentDictionary<object, ThrottledAction>();

        /// <summary>
        /// Add action to the bBus
        /// </summary>
        /// <param name="action">The action</param>
        /// <param name="key">Any key to identify the action</param>
        /// <param name="check">Condition checker</param>
        /// <param name="withRetry">Condition to set if the action could be tried later</param>
        public void AddAction(object key, Action action, Func<bool, bool> check, Priority priority, bool withRetry)
        {
            AddAction(key, action, check, null, priority, withRetry);
        }

        /// <summary>
        /// Add action to the bBus
        /// </summary>
        /// <param name="key">Any key to identify the action</param>
        /// <param name="action">The action</param>
        /// <param name="check">Condition checker</param>
        /// <param name="withRetry">Condition to set if the action could be tried later</param>
        public void AddAction(object key, Action action, Func<bool, bool> check, Action timeoutCallback, Priority priority, bool withRetry)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            if (check == null)
            {
                throw new ArgumentNullException("check");
            }

            EnqueueAction(new ThrottledAction(key, action, timeoutCallback, check, priority, TriggerNextActionAsync, EnqueueAction, withRetry));
        }

        /// <summary>
        /// Check if a given action is waiting to be triggered
        /// </summary>
        /// <param name="key">Action identifier</param>
        public bool HasPendingAction(object key)
        {
            // Keys are compared with Equals in both places, so a boxed value key matches too.
            return _pendingActions.ContainsKey(key) || _queue.Any(a => Equals(a.Key, key));
        }

        /// <summary>
        /// Trigger next queued action (if exists) in ThreadPool Thread
        /// </summary>
        public void TriggerNextActionAsync()
        {
            TriggerNextAction(true);
        }

        /// <summary>
        /// Trigger next queued action (if exists). Set async to false to trigger it in the same Thread
        /// </summary>
        public void TriggerNextAction(bool async)
        {
            if (async)
            {
                // The queued pass takes the lock itself, so this call returns without waiting for
                // any action to run.
                ThreadPool.QueueUserWorkItem(TriggerNextActionSync);
            }
            else
            {
                // The lock keeps passes from the thread pool and from timers from dequeuing or
                // promoting at the same time.
                lock (this)
                {
                    foreach (var action in _pendingActions)
                    {
                        // A true result means the condition now holds, or the action can no longer
                        // run; either way it leaves the pending set.
                        if (action.Value.TryRun(false))
                        {
                            _pendingActions.TryRemove(action.Key, out ThrottledAction dummy);
                            action.Value.Dispose();
                        }
                    }

                    // With MaxPendingActions at 1, at most one action is pending and being retried
                    // at any time.
                    while (_queue.Count > 0 && _pendingActions.Count < MaxPendingActions)
                    {
                        MoveToPending(_queue.Dequeue());
                    }
                }
            }
        }

        private void EnqueueAction(ThrottledAction action)
        {
            // Removing the entry for this key first means a re-added key replaces the pending
            // action instead of running beside it.
            _pendingActions.TryRemove(action.Key, out ThrottledAction pendingAction);

            // When a timer re-queues its own action, that object must stay alive to go back in the
            // queue, so only a different action with the same key is disposed.
            if (pendingAction != action)
            {
                pendingAction?.Dispose();
            }

            // Lower values are dequeued first, so the value computed in ThrottledAction sets the
            // run order.
            _queue.Enqueue(action, action.PriorityValue);
            TriggerNextActionAsync();
        }

        //Return true if action is moved to pending actions and run, or false if it is removed from pending actions
        private bool MoveToPending(ThrottledAction action)
        {
            // Dequeued actions are no longer in the queue; this call is for actions still held
            // there.
            _queue.TryRemove(action);

            _pendingActions[action.Key] = action;

            // A false result means the action has used up its tries, so it is dropped and
            // disposed, which may raise its timeout callback.
            if (action.TryComplete())
            {
                return true;
            }

            _pendingActions.TryRemove(action.Key, out ThrottledAction dummy);
            action.Dispose();
            return false;
        }

        private void TriggerNextActionSync(object obj)
        {
            TriggerNextAction(false);
        }
    }
}
