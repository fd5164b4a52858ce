using System.Threading.Tasks;

namespace SU3.Worker
{
    /// <summary>
    /// One step of an install or download run: it works one item at a time and reports its
    /// progress and its end.
    /// </summary>
    public abstract class AWorkerBase
    {
        public abstract event WorkerProgressEventHandler Progress;

        public abstract event WorkerEndEventHandler WorkEnd;

        public abstract Task RunAsync(InstallItemInfo itemInfo);
    }
}
