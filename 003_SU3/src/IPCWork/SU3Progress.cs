/*
 * Runs a dedicated thread that waits for progress messages from the engine and raises
 * ReceiveProgress on that thread for each non-null one. The loop has no exit of its own, so
 * StopRecvProgress ends it by aborting the thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SU3.IPCWork
{
    public class SU3Progress
    {
        public event Action<Message> ReceiveProgress;

        private static volatile SU3Progress _instance;
        public static SU3Progress Instance => _instance ?? (_instance = new SU3Progress());

        protected SU3Progress()
        {
        }

        private IPCInterface ipc = new IPCInterface();
        private Thread thread;

        public void StartRecvProgress()
        {
            thread = new Thread(async () =>
            {
                while (true)
                {
                    // Blocks on the result instead of awaiting it, so the loop never leaves this
                    // thread and the Abort in StopRecvProgress can reach it.
                    Message message = ipc.ReceiveProgressFromEngineAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    if (message != null)
                    {
                        ReceiveProgress?.Invoke(message);
                    }
                }
            });

            thread.Start();
        }
        public void StopRecvProgress()
        {
            thread?.Abort();
        }
    }
}
