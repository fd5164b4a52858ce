/*
 * Runs a batch of install items through four stages (download, install, verify and history), each
 * served by its own thread-pool loop that fetches from a locked queue, awaits that stage's worker
 * and blocks on an auto-reset event when its queue is empty. The WorkEnd handlers are attached by
 * PrepareInstallation for a fresh run or by ResumeRemainingInstallationBackground for a resume.
 * They move each item to the next queue, update InstallStatusDB and signal the next loop, while
 * finished or failed items collect in completeQ. Status changes publish a snapshot of the whole
 * batch list through BulkItemStatusChanged. The history loop ends the batch once no queue holds
 * items and no loop is busy: it stops and wakes every loop, raises BulkInstallationCompleted and
 * clears completed entries from the store.
 */
using SU3.Data;
using SU3.Install.Workers;
using SU3.Information;
using SU3.SysMon;
using SU3.Utils;
using SU3.Worker;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SU3.Install
{
    /// <summary>
    /// An install job that adds verify and condition results and an auto-update flag to the shared
    /// item info. CISCode holds an 11-character code followed by a 2-character revision, which CIS
    /// and REV split apart.
    /// </summary>
    public class InstallItem : InstallItemInfo
    {
        public VerifyResult VR;
        public ConditionResult CR;

        public InstallItem() { }

        /// <summary>
        /// Short form for new jobs: the verify result is NOT_INSTALLED, there is no condition
        /// result, and auto-update is off.
        /// </summary>
        public InstallItem(InstallStage stage, InstallStatus status, Guid guid, string cisCode) : this(stage, status, guid, VerifyResult.NOT_INSTALLED, ConditionResult.CONDITION_NONE, cisCode, false)
        {
        }

        public InstallItem(InstallStage stage, InstallStatus status, Guid guid, VerifyResult vr, ConditionResult cr, string cisCode, bool autoUpdate)
        {
            this.Stage = stage;
            this.Status = status;
            this.Guid = guid;
            this.VR = vr;
            this.CR = cr;
            this.CISCode = cisCode;
            this.AutoUpdate = autoUpdate;
        }

        /// <summary>
        /// Substring throws ArgumentOutOfRangeException when CISCode is shorter than 11 characters,
        /// and REV needs at least 13. For example, "ABCDEFGHIJK01" gives CIS "ABCDEFGHIJK" and REV
        /// "01".
        /// </summary>
        public string CIS { get { return CISCode.Substring(0, 11); } }
        public string REV { get { return CISCode.Substring(11, 2); } }
        public bool AutoUpdate { get; set; }

        /// <summary>
        /// Concatenates CIS and REV back into one code, so the result splits the same way again.
        /// Converted items start at Start with status Waiting.
        /// </summary>
        public static InstallItem ConvertFromDisplayName(DriverDisplayName dn)
        {
            return new InstallItem(InstallStage.Start, InstallStatus.Waiting, dn.Guid, dn.CIS + dn.REV);
        }
    }


    /// <summary>
    /// A List used as a first-in, first-out queue: Append adds at the end and Fetch takes from the
    /// front. Append, Fetch and RemoveAll share one private lock, but inherited members such as
    /// Count, Any, Clear and the indexer take no lock in this class.
    /// </summary>
    public class SU3Queue<T> : List<T>
    {
        public void Append(T newT)
        {
            lock (_sync)
            {
                base.Add(newT);
            }
        }

        /// <summary>
        /// Items leave in the order they were appended. On an empty list Fetch returns default(T),
        /// which is null for the InstallItem queues, and callers read that as "no work".
        /// </summary>
        public T Fetch()
        {
            var item = default(T);

            // Count is read inside the lock, so a concurrent Fetch cannot empty the list between
            // the check and the read.
            lock (_sync)
            {
                if (Count == 0)
                {
                    return item;
                }

                item = this[0];
                // RemoveAt(0) shifts every remaining element down, so each fetch costs time in
                // proportion to the queue length.
                RemoveAt(0);
            }

            return item;
        }

        /// <summary>Removes under the same lock as Append and Fetch.</summary>
        public new int RemoveAll(Predicate<T> match)
        {
            lock (_sync)
            {
                return base.RemoveAll(match);
            }
        }

        /// <summary>
        /// Guards Append, Fetch and RemoveAll so they do not interleave.
        /// </summary>
        object _sync = new object();
    }


    /// <summary>
    /// BulkInstallationManager : Download, Install, Verify, History
    /// </summary>
    public class BulkInstallation
    {
        /// <summary>
        /// Raised from the history loop when the batch ends, carrying the queue of finished and
        /// failed items.
        /// </summary>
        public event Action<SU3Queue<InstallItem>> BulkInstallationCompleted;
        /// <summary>
        /// Carries a fresh copy of the whole batch list rather than just the changed item, so a
        /// subscriber can redraw every row.
        /// </summary>
        public event Action<List<InstallItem>> BulkItemStatusChanged;

        /// <summary>
        /// Keeps all four loops going; the history loop clears it when no work remains.
        /// </summary>
        bool _running = false;
        /// <summary>
        /// Each flag is true while its loop holds a fetched item and is awaiting the worker.
        /// Together with the queue counts, these flags are what IsRemainingJobs reads.
        /// </summary>
        bool _workingDownload = false;
        bool _workingInstall = false;
        bool _workingVerify = false;
        bool _workingHistory = false;

        /// <summary>
        /// Every item in the batch, whatever its stage. Reads and changes lock on the list itself.
        /// </summary>
        List<InstallItem> bulkWork = new List<InstallItem>();

        /// <summary>
        /// Items flow from downQ through instQ and verifyQ to historyQ, and any may leave early for
        /// completeQ, which is handed to BulkInstallationCompleted.
        /// </summary>
        SU3Queue<InstallItem> downQ = new SU3Queue<InstallItem>();
        SU3Queue<InstallItem> instQ = new SU3Queue<InstallItem>();
        SU3Queue<InstallItem> verifyQ = new SU3Queue<InstallItem>();
        SU3Queue<InstallItem> historyQ = new SU3Queue<InstallItem>();
        SU3Queue<InstallItem> completeQ = new SU3Queue<InstallItem>();

        // Install Worker
        readonly AWorkerBase down = new DownloadWorker();
        /// <summary>
        /// One worker per stage. The handlers attached to their Progress and WorkEnd events are
        /// what move items between the queues.
        /// </summary>
        readonly AWorkerBase install = new InstallWorker();
        readonly AWorkerBase verify = new VerifyWorker();
        readonly AWorkerBase history = new HistoryWorker();

        // Wait Thread
        readonly EventWaitHandle waitDown = new EventWaitHandle(true, EventResetMode.AutoReset);
        /// <summary>
        /// Auto-reset events wake one waiting loop per Set. waitDown starts signalled so the
        /// download loop's first wait passes at once; the other loops sleep until a handler sets
        /// their event.
        /// </summary>
        readonly EventWaitHandle waitInst = new EventWaitHandle(false, EventResetMode.AutoReset);
        readonly EventWaitHandle waitVerify = new EventWaitHandle(false, EventResetMode.AutoReset);
        readonly EventWaitHandle waitHistory = new EventWaitHandle(false, EventResetMode.AutoReset);

        public bool IsRunning() { return _running; }

        /// <summary>
        /// Attaches the fresh-run routing handlers and starts the loops. Each call attaches another
        /// full set of handlers, so it belongs once per instance, and only one of this method and
        /// the resume method should be used.
        /// </summary>
        public void PrepareInstallation()
        {
            // Any worker's progress republishes the full batch snapshot.
            down.Progress += (w, p) => BulkItemStatusChangedHandler(w);
            install.Progress += (w, p) => BulkItemStatusChangedHandler(w);
            verify.Progress += (w, p) => BulkItemStatusChangedHandler(w);
            history.Progress += (w, p) => BulkItemStatusChangedHandler(w);

            down.WorkEnd += (w, f) => // Download Item
            {
                // Emergency-stage items publish no snapshot on entry to a handler.
                if (w.Stage != InstallStage.Emergency) BulkItemStatusChangedHandler(w);
                if (f == ErrorMessageType.Success)
                {
                    // On a successful download the item moves to the install stage, and waitInst
                    // wakes the install loop.
                    w.Stage = InstallStage.Process;
                    w.Status = InstallStatus.InProgress;

                    instQ.Append(w as InstallItem);
                    waitInst.Set();

                    BulkItemStatusChangedHandler(w);
                }
                else if (f == ErrorMessageType.Item_AlreadyCurrent)
                {
                    // An item that is already current is recorded as End/Done in the store and
                    // finishes without installing.
                    InstallStatusDB.Instance.SetInstallStage(w.Guid.ToString(), InstallStage.End);
                    InstallStatusDB.Instance.SetInstallStatus(w.Guid.ToString(), InstallStatus.Done);

                    completeQ.Append(w as InstallItem);
                }
                else
                {
                    w.Status = InstallStatus.Error;
                    // The failing error code is kept in Percentage as a number, so the item
                    // carries it into completeQ.
                    w.Percentage = (int)f;

                    // A network error leaves the item at Download with status Retry in the store
                    // and empties downQ, so no further downloads start in this batch.
                    if (f == ErrorMessageType.Network_Error)
                    {
                        InstallStatusDB.Instance.SetInstallStage(w.Guid.ToString(), InstallStage.Download);
                        InstallStatusDB.Instance.SetInstallStatus(w.Guid.ToString(), InstallStatus.Retry);
                        downQ.Clear();
                    }
                    else
                    {
                        InstallStatusDB.Instance.SetInstallStage(w.Guid.ToString(), InstallStage.End);
                        InstallStatusDB.Instance.SetInstallStatus(w.Guid.ToString(), InstallStatus.Error);
                    }
                    completeQ.Append(w as InstallItem);
                }
                // Set after every download end so the history loop rechecks whether any work
                // remains.
                waitHistory.Set();
            };

            install.WorkEnd += (w, f) => // Install Item
            {
                if (w.Stage != InstallStage.Emergency) BulkItemStatusChangedHandler(w);
                if (f == ErrorMessageType.Success)
                {
                    // On success the worker's final status is stored, and that status decides the
                    // route.
                    InstallStatusDB.Instance.SetInstallStatus(w.Guid.ToString(), w.Status);

                    // BulkInstalled and Downgraded items finish here without the verify and
                    // history steps.
                    if (w.Status == InstallStatus.BulkInstalled || w.Status == InstallStatus.Downgraded)
                    {
                        InstallStatusDB.Instance.SetInstallStage(w.Guid.ToString(), InstallStage.Process);
                        completeQ.Append(w as InstallItem);
                        BulkItemStatusChangedHandler(w);
                    }
                    else if (w.Status == InstallStatus.Reboot)
                    {
                        // Blocks the thread that raised WorkEnd for three seconds before the item
                        // is queued for verification.
                        Thread.Sleep(3000);

                        InstallStatusDB.Instance.SetInstallStage(w.Guid.ToString(), InstallStage.Verify);
                        verifyQ.Append(w as InstallItem);
                        waitVerify.Set();
                    }
                    else // Install Failed
                    {
                        // Any other status is treated as a failed install, even though the worker
                        // reported Success.
                        InstallStatusDB.Instance.SetInstallStage(w.Guid.ToString(), InstallStage.End);
                        InstallStatusDB.Instance.SetInstallStatus(w.Guid.ToString(), InstallStatus.Error);
                        w.Status = InstallStatus.Error;
                        w.Percentage = (int)f;
                        completeQ.Append(w as InstallItem);
                    }
                }
                else if (f == ErrorMessageType.Item_AlreadyCurrent)
                {
                    // An already-current item is removed from the store and sent straight to
                    // history, skipping verify; the waitHistory.Set below wakes that loop.
                    InstallStatusDB.Instance.RemoveItem(w.Guid.ToString());
                    historyQ.Append(w as InstallItem);
                }
                else
                {
                    InstallStatusDB.Instance.SetInstallStage(w.Guid.ToString(), InstallStage.End);
                    InstallStatusDB.Instance.SetInstallStatus(w.Guid.ToString(), InstallStatus.Error);
                    w.Status = InstallStatus.Error;
                    w.Percentage = (int)f;
                    completeQ.Append(w as InstallItem);
                }
                waitHistory.Set();
            };

            verify.WorkEnd += (w, f) => // Verify Item
            {
                if (w.Stage != InstallStage.Emergency) BulkItemStatusChangedHandler(w);
                // Codes below 100 move the item on to history. Higher codes mark it as an error,
                // but it still passes through the history step.
                if ((int)f < 100)
                {
                    InstallStatusDB.Instance.SetInstallStage(w.Guid.ToString(), InstallStage.History);
                    historyQ.Append(w as InstallItem);
                    waitHistory.Set();
                    return;
                }
                InstallStatusDB.Instance.SetInstallStage(w.Guid.ToString(), InstallStage.End);
                InstallStatusDB.Instance.SetInstallStatus(w.Guid.ToString(), InstallStatus.Error);
                w.Status = InstallStatus.Error;
                w.Percentage = (int)f;
                historyQ.Append(w as InstallItem);
                waitHistory.Set();
            };

            history.WorkEnd += (w, f) => // Write Log
            {
                if (w.Stage != InstallStage.Emergency) BulkItemStatusChangedHandler(w);
                // Codes below 100 finish the item as End, keeping Error or recording Done. Higher
                // codes mark it Error, and either way it ends in completeQ.
                if ((int)f < 100)
                {
                    // The job is done, so the store no longer counts it as remaining work.
                    InstallStatusDB.Instance.SetInstallStage(w.Guid.ToString(), InstallStage.End);
                    InstallStatusDB.Instance.SetInstallStatus(w.Guid.ToString(), w.Status == InstallStatus.Error ? InstallStatus.Error : InstallStatus.Done);
                    completeQ.Append(w as InstallItem);
                    return;
                }
                w.Status = InstallStatus.Error;
                w.Percentage = (int)f;
                completeQ.Append(w as InstallItem);
            };

            //Start Bulk Installation
            _running = true;
            // The four loops run on thread-pool threads and wait on their own events, so they run
            // independently of this call.
            ThreadPool.QueueUserWorkItem((_) => StartNextDownloadAsync());
            ThreadPool.QueueUserWorkItem((_) => StartNextInstallAsync());
            ThreadPool.QueueUserWorkItem((_) => StartNextVerifyAsync());
            ThreadPool.QueueUserWorkItem((_) => StartNextHistoryAsync());
        }

        /// <summary>
        /// Add Bulk Install Item
        /// </summary>
        /// <param name="items">InstallItem Queue</param>
        public void AddInstallItems(IEnumerable<InstallItem> items, bool isResume = false)
        {
            // Each item is queued for download, listed in the batch and registered in the store
            // with its current stage and status. A single waitDown signal after the loop wakes the
            // download loop for the whole set.
            foreach (InstallItem item in items)
            {
                // Items already installed or downgraded keep their stage and status and only
                // trigger a snapshot.
                if (item.Status == InstallStatus.BulkInstalled || item.Status == InstallStatus.Downgraded)
                {
                    BulkItemStatusChangedHandler(item);
                }
                else if (isResume == false)
                {
                    item.Stage = InstallStage.Start;
                    item.Status = InstallStatus.InProgress;
                }
                downQ.Append(item);
                lock (bulkWork) bulkWork.Add(item);
                InstallStatusDB.Instance.AddItem(item.Guid.ToString(), item.CIS, item.REV, item.Stage, item.Status);
            }
            waitDown.Set();
        }

        /// <summary>
        /// Resume Bulk Install Remaining Version Driver
        /// </summary>
        /// <param name="items">
        /// InstallItem's IEnumerable Queue
        /// </param>
        public void ResumeRemainingInstallationBackground(IEnumerable<InstallItem> items)
        {
            // The given items become the batch. Only those with status BulkInstalled or Downgraded
            // are queued for download; the rest stay listed but are not run.
            bulkWork = items.ToList();

            foreach (var item in bulkWork.Where((i) => (i.Status == InstallStatus.BulkInstalled || i.Status == InstallStatus.Downgraded)))
            {
                downQ.Append(item);
                BulkItemStatusChangedHandler(item);
            }

            // A final item at the Emergency stage with an empty Guid goes last in the queue. Its
            // stage is not Download, so the download worker passes it straight through.
            downQ.Append(new InstallItem(InstallStage.Emergency, InstallStatus.Reboot, Guid.Empty, string.Empty));

            // Same progress wiring as a fresh run; the WorkEnd handlers below route items
            // differently from that run.
            down.Progress += (w, p) => BulkItemStatusChangedHandler(w);
            install.Progress += (w, p) => BulkItemStatusChangedHandler(w);
            verify.Progress += (w, p) => BulkItemStatusChangedHandler(w);
            history.Progress += (w, p) => BulkItemStatusChangedHandler(w);

            down.WorkEnd += (w, f) => // Resume Download Item
            {
                if (w.Stage != InstallStage.Emergency) BulkItemStatusChangedHandler(w);
                // Codes below 100 send the item on to install, and any other code fails it
                // directly into completeQ.
                if ((int)f < 100)
                {
                    instQ.Append(w as InstallItem);
                    waitInst.Set();
                }
                else
                {
                    w.Status = InstallStatus.Error;
                    w.Percentage = (int)f;
                    completeQ.Append(w as InstallItem);
                }
                waitHistory.Set();
            };

            install.WorkEnd += (w, f) => // Resume Install Item
            {
                // ProcessStep is reset first, and the worker's status is stored before the route
                // is chosen, whatever the outcome.
                w.ProcessStep = 0;
                if (w.Stage != InstallStage.Emergency) BulkItemStatusChangedHandler(w);
                InstallStatusDB.Instance.SetInstallStatus(w.Guid.ToString(), w.Status);
                if ((int)f < 100)
                {
                    // BulkInstalled and Downgraded items finish here without verification.
                    if (w.Status == InstallStatus.BulkInstalled)
                    {
                        completeQ.Append(w as InstallItem);
                    }
                    else if (w.Status == InstallStatus.Downgraded)
                    {
                        completeQ.Append(w as InstallItem);
                    }
                    else if (w.Status == InstallStatus.Reboot)
                    {
                        InstallStatusDB.Instance.SetInstallStage(w.Guid.ToString(), InstallStage.Verify);
                        verifyQ.Append(w as InstallItem);
                        waitVerify.Set();
                    }
                    else
                    {
                        // Other statuses are marked Error yet still pass through verification,
                        // unlike the fresh-run handler, which finishes them at once.
                        InstallStatusDB.Instance.SetInstallStage(w.Guid.ToString(), InstallStage.End);
                        w.Status = InstallStatus.Error;
                        w.Percentage = (int)f;
                        verifyQ.Append(w as InstallItem);
                        waitVerify.Set();
                    }
                }
                else
                {
                    InstallStatusDB.Instance.SetInstallStage(w.Guid.ToString(), InstallStage.End);
                    w.Status = InstallStatus.Error;
                    completeQ.Append(w as InstallItem);
                }
                waitHistory.Set();
            };

            verify.WorkEnd += (w, f) => // Resume Verify Item
            {
                if (w.Stage != InstallStage.Emergency) BulkItemStatusChangedHandler(w);
                InstallStatusDB.Instance.SetInstallStatus(w.Guid.ToString(), w.Status);
                // Codes below 100 move the item to history. Higher codes fail it straight into
                // completeQ with no history step, unlike the fresh-run handler.
                if ((int)f < 100)
                {
                    InstallStatusDB.Instance.SetInstallStage(w.Guid.ToString(), InstallStage.History);
                    historyQ.Append(w as InstallItem);
                    waitHistory.Set();
                    return;
                }
                InstallStatusDB.Instance.SetInstallStage(w.Guid.ToString(), InstallStage.End);
                w.Status = InstallStatus.Error;
                w.Percentage = (int)f;
                completeQ.Append(w as InstallItem);
            };

            history.WorkEnd += (w, f) => // Resume Write Log
            {
                if (w.Stage != InstallStage.Emergency) BulkItemStatusChangedHandler(w);
                // Every item is marked End in the store before the outcome is checked; the stored
                // status is not changed here.
                InstallStatusDB.Instance.SetInstallStage(w.Guid.ToString(), InstallStage.End);
                if ((int)f < 100)
                {
                    completeQ.Append(w as InstallItem);
                    return;
                }
                w.Status = InstallStatus.Error;
                w.Percentage = (int)f;
                completeQ.Append(w as InstallItem);
            };


            //Start Bulk Installation
            _running = true;
            // Starts the same four loops as a fresh run.
            ThreadPool.QueueUserWorkItem((_) => StartNextDownloadAsync());
            ThreadPool.QueueUserWorkItem((_) => StartNextInstallAsync());
            ThreadPool.QueueUserWorkItem((_) => StartNextVerifyAsync());
            ThreadPool.QueueUserWorkItem((_) => StartNextHistoryAsync());
        }

        /// <summary>
        /// Send Bulk Installation status to Bulk Installation Form
        /// </summary>
        /// <param name="w">InstallItem Information</param>
        private void BulkItemStatusChangedHandler(InstallItemInfo w)
        {
            // Copies the batch list under its lock and raises the event outside the lock, so
            // subscribers can iterate while the loops keep changing the batch. The list holds the
            // same item objects, not copies of them.
            List<InstallItem> list = new List<InstallItem>();
            lock (bulkWork) foreach (var iItem in bulkWork) { list.Add((InstallItem)iItem); }
            this.BulkItemStatusChanged?.Invoke(list);
        }

        /// <summary>
        /// Cancel All Download Item
        /// </summary>
        public void CancelAllBulkInstallation()
        {
            // The install queue is drained before the download queue, and each drained item leaves
            // the batch, as a single cancel does, and the status store; only the running download
            // is cancelled, and the other stages finish their current items.
            while (instQ.Count > 0)
            {
                // Fetch can return null if another thread empties the queue after the Count check,
                // hence the null test.
                var item = instQ.Fetch();
                if (item != null)
                {
                    lock (bulkWork) bulkWork.RemoveAll(i => i.Guid == item.Guid);
                    InstallStatusDB.Instance.RemoveItem(item.Guid.ToString());
                }
            }
            while (downQ.Count > 0)
            {
                var item = downQ.Fetch();
                if (item != null)
                {
                    lock (bulkWork) bulkWork.RemoveAll(i => i.Guid == item.Guid);
                    InstallStatusDB.Instance.RemoveItem(item.Guid.ToString());
                }
            }
            (down as DownloadWorker).CancelAsync();
        }

        /// <summary>
        /// Cancel Download Item
        /// </summary>
        public void CancelInstallation(InstallItem item)
        {
            // The download running now can only be stopped through its token; waiting items are
            // just removed from the download and install queues.
            if ((down as DownloadWorker).currentItemID == item.Guid)
            {
                (down as DownloadWorker).CancelAsync();
            }
            else
            {
                // Under the loops' fetch lock, so the download loop does not take from the queue
                // while it is searched.
                lock (_jobsLock)
                if (downQ.Any(i => i.Guid == item.Guid))
                {
                    downQ.RemoveAll(i => i.Guid == item.Guid);
                }
            }
            // The item also leaves the install queue, the batch and the store whether or not it
            // was downloading; an item already in verify or history keeps running.
            instQ.RemoveAll(i => i.Guid == item.Guid);
            lock (bulkWork) bulkWork.RemoveAll(i => i.Guid == item.Guid);
            InstallStatusDB.Instance.RemoveItem(item.Guid.ToString());
        }

        /// <summary>
        /// Operate After Bulkinstallation complete
        /// </summary>
        public void CompleteInstallation()
        {
            // Passes the live completeQ itself rather than a copy.
            BulkInstallationCompleted?.Invoke(completeQ);
        }

        #region Threads
        private async void StartNextDownloadAsync()
        {
            while (_running)
            {
                // Taken and marked busy in one step, so an item is never between the queue and
                // the worker when the history loop looks for remaining jobs.
                InstallItem item;
                lock (_jobsLock) { item = downQ.Fetch(); _workingDownload = item != null; }
                // With nothing queued, the loop blocks until an add, an upstream handler or the
                // end of the batch sets its event.
                if (item == null) { waitDown.WaitOne(); Thread.Sleep(10); }
                else
                {
                    // Stops the loop when a reboot is needed and leaves the remaining items
                    // queued; the fetched item is dropped and no longer keeps the worker busy.
                    if (DataSourceManager.Instance.NeedReboot) { _workingDownload = false; break; }

                    // Only items at Start move to Download/Waiting. Resumed items keep their later
                    // stage, so the download worker skips them.
                    item.Status = item.Stage == InstallStage.Start ? InstallStatus.Waiting : item.Status;
                    item.Stage = item.Stage == InstallStage.Start ? InstallStage.Download : item.Stage;

                    // _workingDownload stays true across the await, so the batch cannot be judged
                    // finished while a download runs.
                    await down.RunAsync(item);

                    _workingDownload = false;
                    // The history loop looks again now that this loop is idle: an item this loop
                    // ended may have been the batch's last.
                    waitHistory.Set();
                }

                Thread.Sleep(10);
            }
        }

        private async void StartNextInstallAsync()
        {
            while (_running)
            {
                // Taken and marked busy in one step, so an item is never between the queue and
                // the worker when the history loop looks for remaining jobs.
                InstallItem item;
                lock (_jobsLock) { item = instQ.Fetch(); _workingInstall = item != null; }
                if (item == null) { waitInst.WaitOne(); Thread.Sleep(10); }
                else
                {
                    // The fetched item is dropped and no longer keeps the worker busy.
                    if (DataSourceManager.Instance.NeedReboot) { _workingInstall = false; break; }

                    // Stage is set both on the item and in the store before the install worker
                    // starts.
                    item.Stage = InstallStage.Process;
                    item.Status = InstallStatus.Waiting;
                    InstallStatusDB.Instance.SetInstallStage(item.Guid.ToString(), InstallStage.Process);

                    await install.RunAsync(item);

                    _workingInstall = false;
                    // The history loop looks again now that this loop is idle: an item this loop
                    // ended may have been the batch's last.
                    waitHistory.Set();
                }

                Thread.Sleep(10);
            }
        }

        private async void StartNextVerifyAsync()
        {
            while (_running)
            {
                // Taken and marked busy in one step, so an item is never between the queue and
                // the worker when the history loop looks for remaining jobs.
                InstallItem item;
                lock (_jobsLock) { item = verifyQ.Fetch(); _workingVerify = item != null; }
                if (item == null) { waitVerify.WaitOne(); Thread.Sleep(10); }
                else
                {
                    // The fetched item is dropped and no longer keeps the worker busy.
                    if (DataSourceManager.Instance.NeedReboot) { _workingVerify = false; break; }

                    item.Stage = InstallStage.Verify;
                    // An Error status, as set by the resume install handler, survives into
                    // verification.
                    item.Status = item.Status == InstallStatus.Error ? InstallStatus.Error : InstallStatus.Waiting;

                    await verify.RunAsync(item);

                    _workingVerify = false;
                    // The history loop looks again now that this loop is idle: an item this loop
                    // ended may have been the batch's last.
                    waitHistory.Set();
                }

                Thread.Sleep(10);
            }
        }

        private async void StartNextHistoryAsync()
        {
            while (_running)
            {
                // Taken and marked busy in one step, so an item is never between the queue and
                // the worker when the history loop looks for remaining jobs.
                InstallItem item;
                lock (_jobsLock) { item = historyQ.Fetch(); _workingHistory = item != null; }
                if (item == null) { waitHistory.WaitOne(); Thread.Sleep(10); }
                else
                {
                    // The fetched item is dropped and no longer keeps the worker busy.
                    if (DataSourceManager.Instance.NeedReboot) { _workingHistory = false; break; }

                    item.Stage = InstallStage.History;
                    // Error and Done pass through unchanged; any other status becomes Waiting.
                    item.Status = item.Status == InstallStatus.Error || item.Status == InstallStatus.Done ? item.Status : InstallStatus.Waiting;

                    await history.RunAsync(item);

                    _workingHistory = false;
                }

                // Checked after every pass, including a wake-up with nothing queued, so the
                // signals other loops send after each item drive the end-of-batch check.
                if (!this.IsRemainingJobs())
                {
                    // Clears the flag and then sets all four events, so each blocked loop wakes,
                    // sees _running false and exits.
                    _running = false;

                    waitDown.Set();
                    waitInst.Set();
                    waitVerify.Set();
                    waitHistory.Set();

                    // The completion event is raised before the store drops its completed entries
                    // and the monitors refresh.
                    CompleteInstallation();

                    InstallStatusDB.Instance.ClearCompleted();
                    SysMonMgr.Instance.RefreshAll();

                    break;
                }
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Guards each loop's fetch-and-mark step, the remaining-jobs check and the download-queue
        /// search in CancelInstallation.
        /// </summary>
        private readonly object _jobsLock = new object();

        /// <summary>
        /// True while any queue holds an item or any loop sits between fetching an item and its
        /// worker returning. For example, with every queue empty but _workingInstall true, it stays
        /// true until the install loop clears the flag and sets waitHistory.
        /// </summary>
        private bool IsRemainingJobs()
        {
            lock (_jobsLock)
            return downQ.Count > 0 || instQ.Count > 0 || verifyQ.Count > 0 || historyQ.Count > 0 ||
                   _workingDownload || _workingInstall || _workingVerify || _workingHistory;
        }
        #endregion

    }
}
