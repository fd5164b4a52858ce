using System.Threading;

namespace MediaInstaller.Engine
{
    /// <summary>
    /// Runs Work on a pool thread; IsBusy is true until Work returns, and RunAsync does nothing
    /// while it is. A caller that finds it busy leaves its job to the run on, so a run that was
    /// asked after it began goes once more: the job may have come after Work's last look.
    /// </summary>
    public abstract class ABackgroundThreadWorker
    {
        private int _busy;
        private int _asked;

        public bool IsBusy
        {
            get
            {
                // Marked before the read, so a run that ends after the read finds the mark.
                Interlocked.Exchange(ref _asked, 1);
                return Volatile.Read(ref _busy) != 0;
            }
        }

        public virtual void Init()
        {
        }

        public void RunAsync()
        {
            if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
                return;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                Interlocked.Exchange(ref _asked, 0);
                try
                {
                    Work(this, null);
                }
                finally
                {
                    Interlocked.Exchange(ref _busy, 0);
                }
                if (Interlocked.Exchange(ref _asked, 0) != 0)
                    RunAsync();
            });
        }

        public abstract void Work(object sender, object param);
    }
}
