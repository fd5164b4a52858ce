using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SU3.IPCWork
{
    /// <summary>
    /// Unordered store: ConcurrentBag gives no FIFO order, so messages may be dequeued in any
    /// order, not in the order they were enqueued.
    /// </summary>
    public class LocalIpcMessageQueue<T>
    {
        public static readonly LocalIpcMessageQueue<Message> ClientQueue = new LocalIpcMessageQueue<Message>();
        public static readonly LocalIpcMessageQueue<Message> EngineQueue = new LocalIpcMessageQueue<Message>();

        ConcurrentBag<T> _queue = new ConcurrentBag<T>();

        public event Action Enqueued;
        public void Enqueue(T msg)
        {
            // Subscribers are notified on a thread-pool thread after the add, so a handler may
            // find the item already taken by another caller.
            _queue.Add(msg);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Enqueued?.Invoke();
            });

            Thread.Sleep(10);
        }
        public T Dequeue()
        {
            // Returns default(T), null for Message, when the queue is empty.
            _queue.TryTake(out var temp);
            return temp;
        }
    }
}
