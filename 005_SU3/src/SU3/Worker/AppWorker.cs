/*
 * Delegates for an install item's finish, with an error-message type, and its progress.
 */
using iTuner;
using Serilog;
using SU3.Information;

namespace SU3.Worker
{
    public delegate void WorkerEndEventHandler(InstallItemInfo item, ErrorMessageType type);
    public delegate void WorkerProgressEventHandler(InstallItemInfo item, int progress);
}
