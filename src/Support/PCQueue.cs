/*
 * A producer-consumer queue: one named worker thread, at the given priority, hands each item to
 * onDequeued in the order in which they were queued.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class PCQueue<T>
    {
        public Action<T> onDequeued;

        private readonly Queue<T> items = new Queue<T>();
        private readonly int capacity;
        private readonly Thread worker;
        private bool isStopped;
        private bool isDraining;

        public PCQueue(string name, ThreadPriority priority, int capacity)
        {
            this.capacity = capacity;
            worker = new Thread(run) { Name = name, Priority = priority, IsBackground = true };
            worker.Start();
        }

        /// <summary>
        /// False when the queue is full or stopped.
        /// </summary>
        public bool TryEnqueue(T item)
        {
            lock (items)
            {
                if (isStopped || items.Count >= capacity) return false;
                items.Enqueue(item);
                Monitor.Pulse(items);
                return true;
            }
        }

        /// <summary>
        /// Ends the worker. With drain, the items still queued are handed on first and the call
        /// waits for them; without it, they are dropped.
        /// </summary>
        public void Stop(bool drain)
        {
            lock (items)
            {
                isStopped = true;
                isDraining = drain;
                if (!drain) items.Clear();
                Monitor.Pulse(items);
            }
            if (drain && Thread.CurrentThread != worker) worker.Join();
        }

        private void run()
        {
            while (true)
            {
                T item;
                lock (items)
                {
                    while (items.Count == 0 && !isStopped) Monitor.Wait(items);
                    if (items.Count == 0 || (isStopped && !isDraining)) return;
                    item = items.Dequeue();
                }
                try { onDequeued?.Invoke(item); }
                catch (Exception) { /* a failing handler must not end the worker */ }
            }
        }
    }
}
