using System;
using System.Collections.Generic;
using System.Threading;

namespace MeshServersCommon
{

    /// <summary>
    /// This is meant to be a lightweight TimerQueue class
    /// that handles generic events.
    /// Pass in a delegate that takes one arg,
    /// the value will be given back to you in the
    /// timeout callback, your delegate will only be called
    /// when the timeout expires, otherwise it might never be
    /// triggered and memory will be held
    /// It's n insert/Add
    /// It's n Remove
    /// dispose HEAVILY!!!
    /// </summary>
    public class SmartTimer: IDisposable
    {
        /// <summary>
        /// Delegate used for when a timeout expires
        /// </summary>
        public delegate void Timeout<T>(T value);

        /// <summary>
        /// Keeps track of the timeouts and corresponding values
        /// </summary>
        System.Collections.Generic.LinkedList<TimeoutWrapper> timerList = new LinkedList<TimeoutWrapper>();

        /// <summary>
        /// for quick lookup/removal given an obj
        /// </summary>
        Dictionary<object, TimeoutWrapper> timerTable = new Dictionary<object, TimeoutWrapper>();

        /// <summary>
        /// The last scheduled timeout
        /// </summary>
        Timer mTimer;

        /// <summary>
        /// Indicates weather we are disposing or not
        /// </summary>
        private bool disposing;

        /// <summary>
        /// The timer starts disarmed. The first SortedInsert arms it as a one-shot.
        /// </summary>
        public SmartTimer()
        {
            mTimer = new Timer(new TimerCallback(TimerCall), null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Inserts the new wrapper into our list and
        /// occasionally reschedules the timeout on the timer
        /// </summary>
        /// <param name="w">Wraper</param>
        private LinkedListNode<TimeoutWrapper> SortedInsert(TimeoutWrapper w)
        {
            // Add already holds this lock; the nested lock is re-entrant. Entries with equal
            // expirations go after existing ones, so they fire in insertion order.
            LinkedListNode<TimeoutWrapper> node = null;
            lock (timerTable)
            {
                LinkedListNode<TimeoutWrapper> walk = timerList.First;
                if (walk == null)
                    node = timerList.AddFirst(w);
                else
                {
                    while (walk != null && walk.Value.Expiration <= w.Expiration)
                        walk = walk.Next;
                    if (walk != null)
                        node = timerList.AddBefore(walk, w);
                    else
                        node = timerList.AddLast(w);
                }
                //schedule the next one if our
                //node got inserted at the start of the list
                if (timerList.First.Value == w)
                {
                    // Only a new head changes the schedule. A delay below 1 ms is raised to 1,
                    // because Timer.Change throws on negatives other than -1 and a time already
                    // past should fire at once.
                    int r = (int)(w.Expiration - DateTime.Now).TotalMilliseconds;
                    if (r < 1)
                        r = 1;
                    // A period of -1 makes it one-shot; each firing reschedules for the next head.
                    mTimer.Change(r, -1);
                }
            }

            return node;
        }

        /// <summary>
        /// When the timer expires we fire off 
        /// all timeouts that are in the list with a 0 timebefore
        /// expiration (or negative) and continue doing so
        /// until we run out and reschedule the next timeout fire
        /// </summary>
        /// <param name="target">Empty, ignore for now</param>
        private void TimerCall(object target)
        {
            // Expired entries are unlinked under the lock, and their callbacks run after it is
            // released. A callback can therefore Add the same value again as a new entry.
            List<LinkedListNode<TimeoutWrapper>> toRemove = new List<LinkedListNode<TimeoutWrapper>>();
            DateTime now = DateTime.Now;
            lock (timerTable)
            {
                LinkedListNode<TimeoutWrapper> walk = timerList.First;
                //pull out all the expired ones, mark them to be fired
                while (walk != null)
                {
                    // The list is sorted, so the first unexpired entry ends the scan.
                    if (walk.Value.Expiration > now)
                        break;
                    toRemove.Add(walk);
                    walk = walk.Next;
                }

                foreach (LinkedListNode<TimeoutWrapper> node in toRemove)
                {
                    timerList.Remove(node);
                    timerTable.Remove(node.Value.mValue);
                }

                if (timerList.Count > 0)
                {
                    //set up the next timeout
                    int r = (int)timerList.First.Value.Expiration.Subtract(now).TotalMilliseconds;
                    if (r < 1)
                        r = 1;
                    mTimer.Change(r, -1);
                }
            }
            //fire off the ones past their time
            foreach (LinkedListNode<TimeoutWrapper> node in toRemove)
                node.Value.Expired();
        }

        /// <summary>
        /// dispose it, kill everything
        /// </summary>
        public void Dispose()
        {
            // Stops the timer and drops all pending entries; their callbacks never run. A second
            // call returns early.
            if (disposing)
                return;

            disposing = true;

            lock (timerTable)
            {
                mTimer.Change(Timeout.Infinite, Timeout.Infinite);
                timerList.Clear();
                timerTable.Clear();
            }
        }

        /// <summary>
        /// The value is the dictionary key, so each value has at most one pending timeout. Adding
        /// it again resets the expiry to now plus milliseconds and keeps the original callback. A
        /// null value throws.
        /// </summary>
        public void Add<T>(int milliseconds, T value, Timeout<T> callback)
        {
            lock (timerTable)
            {
                if (timerTable.ContainsKey(value))
                {
                    TimeoutWrapper w = timerTable[value];
                    w.Update(milliseconds);
                    // Unlinks the old node before reinserting so each wrapper sits in the list
                    // exactly once.
                    timerList.Remove(w.mNode);
                    w.mNode = SortedInsert(w);
                }
                else
                {
                    TimeoutWrapper w = new TimeoutWrapper(milliseconds, callback, value);
                    w.mNode = SortedInsert(w);
                    timerTable.Add(value, w);
                }
            }
        }

        /// <summary>
        /// Throws ArgumentException for a value that is not pending, including one that has already
        /// fired.
        /// </summary>
        public DateTime GetExpiration(object value)
        {
            lock (timerTable)
            {
                if (timerTable.ContainsKey(value))
                    return timerTable[value].Expiration;
            }
            throw new System.ArgumentException("Object does not have an expiration");
        }

        /// <summary>
        /// Removes a scheduled timeout
        /// </summary>
        /// <param name="value">Value from a previously scheduled timeout</param>
        public void Remove<T>(T value)
        {
            lock (timerTable)
            {
                if (timerTable.ContainsKey(value))
                {
                    TimeoutWrapper w = timerTable[value];
                    timerTable.Remove(value);
                    // Checked before Remove so the head comparison still sees the node in the
                    // list. If the list becomes empty, the timer stays armed and its next firing
                    // finds nothing.
                    bool isFirst = timerList.First == w.mNode;
                    timerList.Remove(w.mNode);
                    if (isFirst && timerList.Count > 0)
                    {
                        int r = (int)timerList.First.Value.Expiration.Subtract(DateTime.Now).TotalMilliseconds;
                        if (r < 1)
                            r = 1;
                        mTimer.Change(r, Timeout.Infinite);
                    }
                }
            }
        }

        /// <summary>
        /// Allows us to store a delegate
        /// and an expiration for that delegate
        /// </summary>
        internal class TimeoutWrapper
        {
            /// <summary>
            /// Value that we send along to the delegate
            /// </summary>
            internal Object mValue;

            /// <summary>
            /// Timeout handler
            /// </summary>
            Delegate mDelegate;

            /// <summary>
            /// When we expire
            /// </summary>
            internal DateTime Expiration;

            /// <summary>
            /// Node holding this wrapper in the timer list
            /// </summary>
            internal LinkedListNode<TimeoutWrapper> mNode;

            /// <summary>
            /// Constructor takes a timeout, a callback and a
            /// value that gets passed to that callback
            /// </summary>
            /// <param name="milliseconds"></param>
            /// <param name="callback"></param>
            /// <param name="value"></param>
            internal TimeoutWrapper(int milliseconds, Delegate callback, Object value)
            {
                mValue = value;
                mDelegate = callback;
                // Uses local DateTime.Now, the same clock TimerCall compares against.
                Expiration = DateTime.Now.AddMilliseconds(milliseconds);
            }

            internal void Update(int milliseconds)
            {
                Expiration = DateTime.Now.AddMilliseconds(milliseconds);
            }

            /// <summary>
            /// Called when it's time to expire
            /// </summary>
            internal void Expired()
            {
                // DynamicInvoke wraps an exception thrown by the callback in a
                // TargetInvocationException.
                mDelegate.DynamicInvoke(mValue);
            }
        }
    }
}
