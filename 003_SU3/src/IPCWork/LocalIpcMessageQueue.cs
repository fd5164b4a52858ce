/*
 * Passes messages between parts of one process through a thread-safe first-in, first-out queue.
 * Each Enqueue raises Enqueued once on a thread-pool thread, so handlers run apart from the sender
 * and can take the message with Dequeue.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SU3.IPCWork
{
    /// <summary>
    /// First in, first out: messages are dequeued in the order they were enqueued.
    /// </summary>
    public class LocalIpcMessageQueue<T>
    {
        public static readonly LocalIpcMessageQueue<Message> ClientQueue = new LocalIpcMessageQueue<Message>();
        public static readonly LocalIpcMessageQueue<Message> EngineQueue = new LocalIpcMessageQueue<Message>();

        ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();

        public event Action Enqueued;
        public void Enqueue(T msg)
        {
            _queue.Enqueue(msg);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Enqueued?.Invoke();
            });

            // Blocks the sender for 10 ms after each message, which spaces out consecutive
            // enqueues.
            Thread.Sleep(10);
        }
        public T Dequeue()
        {
            // On an empty queue TryDequeue fails and default(T) is returned, which is null for
            // Message.
            _queue.TryDequeue(out var item);
            return item;
        }
    }
}
