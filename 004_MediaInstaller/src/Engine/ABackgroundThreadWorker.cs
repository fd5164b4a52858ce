using System.Threading;

namespace MediaInstaller.Engine
{
    /// <summary>
    /// Runs Work on a pool thread; IsBusy is true until Work returns, and RunAsync does nothing
    /// while it is.
    /// </summary>
    public abstract class ABackgroundThreadWorker
    {
        private int _busy;

        public bool IsBusy
        {
            get { return _busy != 0; }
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
                try
                {
                    Work(this, null);
                }
                finally
                {
                    Interlocked.Exchange(ref _busy, 0);
                }
            });
        }

        public abstract void Work(object sender, object param);
    }
}
