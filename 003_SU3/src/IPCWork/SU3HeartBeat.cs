/*
 * Keeps a heartbeat between engine and client through one shared instance. The sending side pings
 * the client every second until a ping fails. The receiving side waits up to 5000 ms for each
 * heartbeat and raises NoHeartBeat once when one is missed. Both start methods and StopHeartBeat
 * share one start counter, so only the first start creates a loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SU3.IPCWork
{
    public class SU3HeartBeat
    {
        public event Action NoHeartBeat;

        private static volatile SU3HeartBeat _instance;
        public static SU3HeartBeat Instance => _instance ?? (_instance = new SU3HeartBeat());

        protected SU3HeartBeat()
        {
        }

        private IPCInterface ipc = new IPCInterface();
        /// <summary>
        /// Counts starts of both kinds together; for example, after StartSendHeartBeat, a call to
        /// StartRecvHeartBeat only raises the count to 2 and starts no receiving loop.
        /// </summary>
        private int startCount = 0;
        private Thread thread;
        private bool stop;
        private SynchronizationContext _synch;

        public void StartSendHeartBeat()
        {
            if (++startCount > 1)
                return;
            thread = new Thread(async () =>
            {
                while (stop == false)
                {
                    var ret = await ipc.SendHeartBeatToClientAsync();
                    if (ret)
                        Console.WriteLine("Client Alive : {0}", startCount);
                    else
                    {
                        // A failed ping ends the loop; a new loop begins only after stops bring
                        // the count back to zero and a new start is made.
                        Console.WriteLine("Client Dead : {0}", startCount);
                        break;
                    }
                    await Task.Delay(1000);
                }
            });
            stop = false;
            thread.Start();
        }
        public void StopHeartBeat()
        {
            // Clamped at 0 so extra stops cannot make the count negative; two starts need two
            // stops before the loop is told to stop.
            startCount = Math.Max(0, startCount - 1);
            if (startCount == 0)
            {
                stop = true;
                thread?.Abort();
            }
        }
        public void StartRecvHeartBeat(SynchronizationContext synch)
        {
            // Set before the count check, so a call that starts no loop still replaces the context
            // the event is raised on.
            _synch = synch;
            if (++startCount > 1)
                return;
            stop = false;
            thread = new Thread(async () =>
            {
                while (stop == false)
                {
                    // Each wait allows 5000 ms; the first missed heartbeat fires NoHeartBeat once
                    // and ends the loop. The loop leaves its thread at the first await, so Abort
                    // misses it: a stop ends it, and a wait that ends after a stop fires nothing.
                    if (!await ipc.ReceiveHeartBeatFromEngineAsync(5000) && stop == false)
                    {
                        if (_synch != null)
                        {
                            // Send runs the handlers synchronously on the given context, such as a
                            // UI thread, before the loop ends.
                            _synch.Send(_ => { NoHeartBeat?.Invoke(); }, null);
                        }
                        else
                        {
                            NoHeartBeat?.Invoke();
                        }
                        break;
                    }
                }
            });
            thread.Start();
        }
    }
}
