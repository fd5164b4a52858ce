using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace SU3.IPCWork
{
    /// <summary>
    /// The heartbeat and progress channels between the engine and the client. Both run in one
    /// process here, so a channel is a pair of counters: a heartbeat counts as delivered once the
    /// client has taken it.
    /// </summary>
    public class IPCInterface
    {
        private const int AckTimeout = 5000;
        private static readonly SemaphoreSlim _heartBeat = new SemaphoreSlim(0);
        private static readonly SemaphoreSlim _heartBeatAck = new SemaphoreSlim(0);
        private static readonly BlockingCollection<Message> _progress = new BlockingCollection<Message>();

        /// <summary>True when the client took the heartbeat in time.</summary>
        public async Task<bool> SendHeartBeatToClientAsync()
        {
            _heartBeat.Release();
            if (await _heartBeatAck.WaitAsync(AckTimeout))
                return true;

            // Nobody took it: withdraw it, unless the client took it just now.
            return !_heartBeat.Wait(0);
        }

        /// <summary>False when no heartbeat came within the timeout.</summary>
        public async Task<bool> ReceiveHeartBeatFromEngineAsync(int timeout)
        {
            if (!await _heartBeat.WaitAsync(timeout))
                return false;

            _heartBeatAck.Release();
            return true;
        }

        /// <summary>The next progress message, or null when none came within a second.</summary>
        public Task<Message> ReceiveProgressFromEngineAsync()
        {
            Message message;
            _progress.TryTake(out message, 1000);
            return Task.FromResult(message);
        }
    }
}
