/*
 * Receives client requests from the engine's local IPC queue, dispatches each by its message id to
 * a handler, and answers by putting a copy of the message on the client queue. Init hooks the
 * receive queue so that an enqueue starts a background run when the worker is not busy, and Work
 * then drains the queue until Dequeue returns null. Install, resume and download handlers
 * subscribe to installer and downloader events and keep the request message, reusing it for every
 * progress and completion reply, so one request can get many replies with its id. The fields
 * _bulkInstallation and bulkWorking gate install requests, _downloaders tracks running single
 * downloads by request id, and _processedMsg holds guids of language requests already answered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SU3.CommonInterface;
using SU3.Data;
using SU3.IPCWork;
using SU3.Install;
using SU3.Information;
using SU3;
using SU3.Download;

namespace MediaInstaller.Engine.Scenario
{
    /// <summary>
    /// Handlers run one at a time on the Work loop until their first await, while installer and
    /// downloader callbacks later reply from the thread that raises each event.
    /// </summary>
    internal class EngineScenarioWorker : ABackgroundThreadWorker
    {
        #region MEMBER

        private readonly object _lock = new object();

        // 중복 메세지 처리 방지
        private Dictionary<string, string> _processedMsg = new Dictionary<string, string>();

        /// <summary>
        /// recv message 20시작, 24종료
        /// </summary>        
        private LocalIpcMessageQueue<Message> _recvQueue = LocalIpcMessageQueue<Message>.EngineQueue;
        /// <summary>
        /// send message 10시작
        /// </summary>
        private LocalIpcMessageQueue<Message> _sendQueue = LocalIpcMessageQueue<Message>.ClientQueue;

        private readonly IPCInterface ipc = new IPCInterface();
        private int _cntDownloader = 0;

        // Resuming 진행중인지 확인 여부
        private bool _isRunningResume = false;
        #endregion MEMBER

        /// <summary>
        /// When true, Work drops RequestInstallItem and RequestResumeInstallItem with no reply; the
        /// completion handler of the install path sets it back to false.
        /// </summary>
        private bool bulkWorking = false;
        /// <summary>
        /// The one shared batch installer: null when no batch exists, created by the install or
        /// resume handler that finds it null, and set back to null by the completion handler
        /// attached at that moment. CancelInstall and CancelAll act on it only while it is
        /// non-null.
        /// </summary>
        private BulkInstallation _bulkInstallation;

        #region METHOD

        /// <summary>
        /// Runs synchronously despite its name: it enqueues a copy and returns true, or logs a
        /// warning and returns false when the enqueue throws. No caller in this class checks the
        /// result, so a failed enqueue means the client gets no reply.
        /// </summary>
        private bool ResponseToClientAsync(Message msg)
        {
            Serilog.Log.Verbose("Enter EngineScenarioWorker::ResponseToClientAsync");

            bool retVal = true;
            try
            {
                // A copy goes out: the request object is reused for later progress and completion.
                _sendQueue.Enqueue(new Message { id = msg.id, content = msg.content, status = msg.status });
            }
            catch (Exception e)
            {
                retVal = false;
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;
                Serilog.Log.Warning(className + ">" + methodName + " : " + e.Message);
                Serilog.Log.Verbose(e.StackTrace);
            }
            Serilog.Log.Verbose("Leave EngineScenarioWorker::ResponseToClientAsync");
            return retVal;
        }

        /// <summary>
        /// Calls base.Init before attaching WorkEnqueued to the engine queue's Enqueued event.
        /// </summary>
        public override void Init()
        {
            base.Init();

            // Init runs again when the serial number is set; the handler is subscribed once.
            _recvQueue.Enqueued -= WorkEnqueued;
            _recvQueue.Enqueued += WorkEnqueued;
        }

        /// <summary>
        /// Raised for each enqueue on the engine queue. A new run is scheduled on the thread pool
        /// only when IsBusy is false; otherwise the message stays queued for the run already in
        /// progress.
        /// </summary>
        private void WorkEnqueued()
        {
            if (IsBusy == false)
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback((o) =>
                {
                    RunAsync();
                }));
            }
        }

        /// <summary>
        /// Processes messages one at a time until Dequeue returns null, then logs idle and returns;
        /// a later enqueue starts a new run through WorkEnqueued. An exception from a handler is
        /// logged by the catch below and the loop goes on, so the failed message gets no reply
        /// unless its handler had already sent one. Handlers declared async void return to this
        /// loop at their first await, so exceptions thrown after that point never reach this catch.
        /// </summary>
        public override async void Work(object sender, object param)
        {
            Serilog.Log.Verbose("Enter EngineScenarioWorker::Work");
            while (true)
            {
                Message msg = _recvQueue.Dequeue();
                Console.WriteLine("[{0}] Dequeue : {1}", DateTime.Now.ToString("hh:mm:ss.fff"), msg == null ? "NULL" : msg.id.ToString());
                if (msg == null)
                    break;
               
                try
                {
                    // An id with no case falls to default and is ignored without a reply.
                    switch (msg.id)
                    {
                        case IPCMessage.InitializeClientInfo:
                            Serilog.Log.Debug("Receive from client: InitializeClientInfo");
                            OnInitializeClientInfo(msg);
                            break;
                        case IPCMessage.CheckStatus:
                            Serilog.Log.Debug("Receive from client: CheckStatus");
                            OnCheckEngineStatus();
                            break;
                        case IPCMessage.InitializeEngine:
                            Serilog.Log.Information("Receive from client: InitializeEngine");
                            OnInitializeEngine(msg);
                            break;
                        case IPCMessage.SetSerialNumber:
                            Serilog.Log.Information("Receive from client: SetSerialNumber");
                            OnSetSerialNumber(msg);
                            break;
                        case IPCMessage.RequestDriverList:
                            Serilog.Log.Information("Receive from client: RequestDriverList");
                            // RequestDriverList is answered by OnRequestAllItemList, which
                            // serializes getAllItemDisplayNameList.
                            OnRequestAllItemList(msg);
                            break;
                        case IPCMessage.RequestAppList:
                            Serilog.Log.Information("Receive from client: RequestAppList");
                            OnRequestAppList(msg);
                            break;
                        case IPCMessage.RequestDriverDetail:
                            Serilog.Log.Information("Receive from client: RequestDriverDetail");
                            OnRequestDriverDetail(msg);
                            break;
                        case IPCMessage.RequestSystemShutdown:
                            Serilog.Log.Information("Receive from client: RequestSystemShutdown");
                            OnRequestSystemShutdown();
                            break;
                        case IPCMessage.RequestSystemReboot:
                            Serilog.Log.Information("Receive from client: RequestSystemReboot");
                            OnRequestSystemReboot();
                            break;
                        case IPCMessage.RequestResumeInstallItem:
                            Serilog.Log.Information("Receive from client: RequestResumeInstallItem");
                            // While bulkWorking is true the request is dropped with no reply and
                            // is not kept for later.
                            if (bulkWorking == true)
                                break;
                            OnRequestResumeInstallItem(msg);
                            break;
                        case IPCMessage.RequestInstallItem:
                            Serilog.Log.Information("Receive from client: RequestInstallItem");
                            if (bulkWorking == true)
                                break;
                            OnRequestInstallItem(msg);
                            break;
                        case IPCMessage.SetTutorial:
                            Serilog.Log.Information("Receive from client: SetTutorial");
                            OnSetTutorial(msg);
                            break;
                        case IPCMessage.SetEULA:
                            Serilog.Log.Information("Receive from client: SetEULA");
                            OnSetEULA(msg);
                            break;
                        case IPCMessage.RequestSingleDownload:
                            Serilog.Log.Information("Receive from client: RequestSingleDownload");
                            OnRequestSingleDownload(msg);
                            break;
                        case IPCMessage.RequestOpenSingleDownload:
                            Serilog.Log.Information("Receive from client: RequestOpenSingleDownload");
                            OnRequestOpenSingleDownload(msg);
                            break;
                        case IPCMessage.CancelDownload:
                            Serilog.Log.Information("Receive from client: CancelDownload");
                            OnCancelDownload(msg);
                            break;
                        case IPCMessage.RequestModelListByKeyword:
                            Serilog.Log.Information("Receive from client: RequestModelListByKeyword");
                            // The keyword is passed as the raw content string, while the next two
                            // cases deserialize a JSON string first. Result blocks this loop until
                            // the server call finishes; a failure arrives wrapped in an
                            // AggregateException and is logged by the catch below with no reply
                            // sent.
                            msg.content = JsonConverter<List<string>>.Instance.Serialize(ServerInterface.Instance.GetModelListByKeyword(msg.content).Result);
                            msg.status = IPCStatus.End;
                            ResponseToClientAsync(msg);
                            break;
                        case IPCMessage.RequestSupportedOSByModel:
                            Serilog.Log.Information("Receive from client: RequestSupportedOSByModel");
                            msg.content = JsonConverter<List<string>>.Instance.Serialize(ServerInterface.Instance.GetSupportedOSByModel(JsonConverter<string>.Instance.Deserialize(msg.content)).Result);
                            msg.status = IPCStatus.End;
                            ResponseToClientAsync(msg);
                            break;
                        case IPCMessage.RequestModelCodeByName:
                            Serilog.Log.Information("Receive from client: RequestModelCodeByName");
                            msg.content = JsonConverter<string>.Instance.Serialize(ServerInterface.Instance.GetModelCodeByName(JsonConverter<string>.Instance.Deserialize(msg.content)).Result);
                            msg.status = IPCStatus.End;
                            ResponseToClientAsync(msg);
                            break;
                        case IPCMessage.RequestBulkDownload:
                            Serilog.Log.Information("Receive from client: RequestBulkDownload");
                            OnRequestBulkDownload(msg);
                            break;
                        case IPCMessage.RequestSettingInfo:
                            Serilog.Log.Information("Receive from client: RequestSettingInfo");
                            // The reply is a snapshot of three stored settings; nothing in the
                            // request content is read.
                            msg.content = JsonConverter<SU3Config>.Instance.Serialize(new SU3Config
                            {
                                AutoUpdate = ConfigManager.Instance.AutoUpdate,
                                Notification = ConfigManager.Instance.Notification,
                                DownloadPath = ConfigManager.Instance.DownloadPath
                            });
                            msg.status = IPCStatus.End;
                            ResponseToClientAsync(msg);
                            break;
                        case IPCMessage.SetAutoUpdate:
                            Serilog.Log.Information("Receive from client: SetAutoUpdate");
                            OnSetAutoUpdate(msg);
                            break;
                        case IPCMessage.SetNotification:
                            Serilog.Log.Information("Receive from client: SetNotification");
                            OnSetNotification(msg);
                            break;
                        case IPCMessage.RequestLanguage:
                            Serilog.Log.Information("Receive from client: RequestLanguage");
                            OnRequestLanguage(msg);
                            break;
                        case IPCMessage.CancelInstall:
                            Serilog.Log.Information("Receive from client: CancelInstall");
                            OnCancelInstall(msg);
                            break;
                        case IPCMessage.CancelAll:
                            Serilog.Log.Information("Receive from client: CancelAll");
                            OnCancelAll(msg);
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception e)
                {
                    string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                    string methodName = MethodBase.GetCurrentMethod().Name;
                    Serilog.Log.Error(className + ">" + methodName + " : " + e.Message);
                    Serilog.Log.Verbose(e.StackTrace);
                }
            }
            Serilog.Log.Information("Scenario worker idle");
            Serilog.Log.Verbose("Leave EngineScenarioWorker::Work");
        }

        /// <summary>
        /// Expects content to be a JSON list whose second entry is a guid; with fewer than two
        /// entries the guid stays empty and the request is echoed back unchanged. A guid found in
        /// _processedMsg ends the handler with no reply. This handler never adds to _processedMsg,
        /// so only a guid already recorded by OnRequestLanguage is skipped here.
        /// </summary>
        private async void OnInitializeClientInfo(Message msg)
        {
            Serilog.Log.Verbose("Enter EngineScenarioWorker::OnInitializeClientInfo");
            List<string> clientInfo = JsonConverter<List<string>>.Instance.Deserialize(msg.content);
            string guid = "";
            if (clientInfo.Count >= 2)
            {
                string ProcessId = clientInfo[0];
                guid = clientInfo[1];
            }
            if (string.IsNullOrEmpty(guid) == false)
            {
                if (_processedMsg.ContainsKey(guid))
                    return;
            }
            ResponseToClientAsync(msg);

            Serilog.Log.Verbose("Leave EngineScenarioWorker::OnInitializeClientInfo");
        }

        /// <summary>
        /// Stores and saves the serial number before replying, so if saving throws the exception
        /// reaches the catch in Work and the client gets no reply. The reply content is always the
        /// JSON for true, with status End.
        /// </summary>
        private void OnSetSerialNumber(Message msg)
        {
            Serilog.Log.Verbose("Enter EngineScenarioWorker::OnSetSerialNumber");
            ConfigManager.Instance.SerialNumber = JsonConverter<string>.Instance.Deserialize(msg.content);
            ConfigManager.Instance.SaveConfigFile();
            Serilog.Log.Information("SerialNumber from client received");

            bool result = true;
            msg.content = JsonConverter<bool>.Instance.Serialize(result);
            msg.status = IPCStatus.End;

            this.Init();
            ResponseToClientAsync(msg);
            Serilog.Log.Verbose("Leave EngineScenarioWorker::OnSetSerialNumber");
        }

        /// <summary>
        /// Echoes the request unchanged only after InitializeEngine returns; a throw there leaves
        /// the client without a reply.
        /// </summary>
        private void OnInitializeEngine(Message msg)
        {
            Serilog.Log.Verbose("Enter EngineScenarioWorker::OnInitializeEngine");
            EngineScenario.Instance.InitializeEngine();
            ResponseToClientAsync(msg);
            Serilog.Log.Verbose("Leave EngineScenarioWorker::OnInitializeEngine");
        }

        /// <summary>
        /// Replies with a new message rather than an echo: its id is EngineIdle or EngineRunning
        /// depending on the status, and its content carries the full EngineStatus value as JSON.
        /// </summary>
        private void OnCheckEngineStatus()
        {
            Serilog.Log.Verbose("Enter EngineScenarioWorker::OnCheckEngineStatus");
            ResponseToClientAsync(new Message
            {
                id = (EngineScenario.Instance.Status == EngineStatus.IDLE) ? IPCMessage.EngineIdle : IPCMessage.EngineRunning,
                content = JsonConverter<EngineStatus>.Instance.Serialize(EngineScenario.Instance.Status),
            });
            Serilog.Log.Verbose("Leave EngineScenarioWorker::OnCheckEngineStatus");
        }

        /// <summary>
        /// A null message gets no reply; otherwise the request message is overwritten with the app
        /// name list and status End.
        /// </summary>
        private void OnRequestAppList(Message msg)
        {
            Serilog.Log.Verbose("Enter EngineScenarioWorker::OnRequestAppList");
            if (msg != null)
            {
                var appList = DataSourceManager.Instance.getAppDisplayNameList();
                msg.content = JsonConverter<List<AppDisplayName>>.Instance.Serialize(appList);
                msg.status = IPCStatus.End;
                ResponseToClientAsync(msg);
            }
            Serilog.Log.Verbose("Leave EngineScenarioWorker::OnRequestAppList");
        }

        /// <summary>
        /// Same shape as OnRequestAppList, with the names serialized as a DriverDisplayName list.
        /// </summary>
        private void OnRequestAllItemList(Message msg)
        {
            Serilog.Log.Verbose("Enter EngineScenarioWorker::OnRequestAllItemList");
            if (msg != null)
            {
                var driverList = DataSourceManager.Instance.getAllItemDisplayNameList();
                msg.content = JsonConverter<List<DriverDisplayName>>.Instance.Serialize(driverList);
                msg.status = IPCStatus.End;
                ResponseToClientAsync(msg);
            }
            Serilog.Log.Verbose("Leave EngineScenarioWorker::OnRequestAllItemList");
        }

        /// <summary>
        /// Only the Guid of the deserialized DriverDisplayName is used; a null message or a null
        /// deserialized value ends the handler with no reply.
        /// </summary>
        private void OnRequestDriverDetail(Message msg)
        {
            Serilog.Log.Verbose("Enter EngineScenarioWorker::OnRequestDriverDetail");
            if (msg != null)
            {
                var driver = JsonConverter<DriverDisplayName>.Instance.Deserialize(msg.content);
                if (driver != null)
                {
                    Serilog.Log.Information("Requested driver: GUID(" + driver.Guid + ")");
                    var driverDetail = DataSourceManager.Instance.getItemDetailInfo(driver.Guid);
                    msg.content = JsonConverter<ItemDetailInfo>.Instance.Serialize(driverDetail);
                    msg.status = IPCStatus.End;
                    ResponseToClientAsync(msg);
                }
            }
            Serilog.Log.Verbose("Leave EngineScenarioWorker::OnRequestDriverDetail");
        }

        /// <summary>
        /// Maps every InstallItem to an InstallItemInfo with its CIS code, guid, percentage,
        /// process step, stage and status, and sends the list as JSON on the request message.
        /// updateList must not be null, since Select throws on null. For example, two items give a
        /// two-element JSON array with status InProgress unless another status is passed, and msg
        /// keeps that content until a later call replaces it.
        /// </summary>
        private void OnReportProgress(Message msg, List<InstallItem> updateList, IPCStatus status = IPCStatus.InProgress)
        {
            Serilog.Log.Verbose("Enter EngineScenarioWorker::OnReportProgress");
            if (msg != null)
            {
                var installItemInfoList = updateList.Select(
                    i =>
                    new InstallItemInfo
                    {
                        CISCode = i.CIS,
                        Guid = i.Guid,
                        Percentage = i.Percentage,
                        ProcessStep = i.ProcessStep,
                        Stage = i.Stage,
                        Status = i.Status
                    }).ToList();
                msg.content = JsonConverter<List<InstallItemInfo>>.Instance.Serialize(installItemInfoList);
                msg.status = status;
                ResponseToClientAsync(msg);
            }
            Serilog.Log.Verbose("Leave EngineScenarioWorker::OnReportProgress");
        }

        /// <summary>
        /// Sends msg exactly as the caller left it; used where content and status are already set,
        /// such as the low-battery error.
        /// </summary>
        private void OnCompleteInstallItem(Message msg)
        {
            ResponseToClientAsync(msg);
        }
        private void OnCompleteInstallItem(Message msg, SU3Queue<InstallItem> completeQ)
        {
            Serilog.Log.Verbose("Enter EngineScenarioWorker::OnCompleteInstallItem");
            // With a null message nothing runs, including the service config change below.
            if (msg != null)
            {
                // 서비스는 정상화 시키도록 한다.
                ConfigManager.Instance.ModifyServiceConfig("ENGINE", "STARTUPTYPE", "NORMAL");
                // Checks run in a fixed order and the first match wins: any BulkInstalled item
                // gives Reboot and sets NeedReboot, else any Retry item gives Retry, else with no
                // Error item End with the display names, otherwise Error with the display names.
                // For example, BulkInstalled and Error give Reboot, Retry and Error give Retry,
                // and an empty queue gives End with an empty name list.
                if (completeQ.Any(w => w.Status == InstallStatus.BulkInstalled))
                {
                    // The Reboot and Retry branches leave content untouched, so the client
                    // receives whatever the last progress report put in msg.
                    msg.status = IPCStatus.Reboot;
                    DataSourceManager.Instance.NeedReboot = true;
                }
                else if (completeQ.Any(w => w.Status == InstallStatus.Retry))
                {
                    msg.status = IPCStatus.Retry;
                }
                else if (!completeQ.Any(w => w.Status == InstallStatus.Error))
                {
                    // 모든 Status가 Not Reboot(1) 인경우
                    var driver = DataSourceManager.Instance.getDriverDisplayNameList(completeQ.ToList());
                    msg.content = JsonConverter<List<DriverDisplayName>>.Instance.Serialize(driver);
                    msg.status = IPCStatus.End;
                }
                else
                {
                    // 하나라도 Fail 이 포함된 경우
                    var driver = DataSourceManager.Instance.getDriverDisplayNameList(completeQ.ToList());
                    msg.content = JsonConverter<List<DriverDisplayName>>.Instance.Serialize(driver);
                    msg.status = IPCStatus.Error;
                }

                // Every outcome goes out through the one-argument overload, which sends msg
                // unchanged.
                OnCompleteInstallItem(msg);
            }
            Serilog.Log.Verbose("Leave EngineScenarioWorker::OnCompleteInstallItem");
        }

        /// <summary>
        /// Starts an immediate shutdown and sends no reply; the await hands control back to the
        /// Work loop while the process start runs in a task.
        /// </summary>
        private async void OnRequestSystemShutdown()
        {
            Serilog.Log.Verbose("Enter EngineScenarioWorker::OnRequestSystemShutdown");
            await Task.Factory.StartNew(() => { return Process.Start("shutdown.exe", "-s -t 0"); });
            Serilog.Log.Verbose("Leave EngineScenarioWorker::OnRequestSystemShutdown");
        }

        /// <summary>
        /// Sends no reply of its own. A failure to register the reboot task is logged and the
        /// reboot still goes ahead.
        /// </summary>
        private async void OnRequestSystemReboot()
        {
            Serilog.Log.Verbose("Enter EngineScenarioWorker::OnRequestSystemShutdown");

            try
            {
                // Startup Task 설정
                EngineScenario.RegisterRebootTask();
            }
            catch (Exception ie)
            {
                string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string methodName = MethodBase.GetCurrentMethod().Name;
                Serilog.Log.Error(className + ">" + methodName + " : " + ie.Message);
                Serilog.Log.Verbose(ie.StackTrace);
            }

            // ResponseAsnyc 완료를 위한 대기 Sleep 추가!
            Thread.Sleep(300);

            // The 300 ms sleep above runs before the first await, so it blocks the Work loop
            // thread too; the restart then starts with a zero-second delay.
            await Task.Factory.StartNew(() => { return Process.Start("shutdown.exe", "-r -t 0"); });

            Serilog.Log.Verbose("Leave EngineScenarioWorker::OnRequestSystemShutdown");
        }

        /// <summary>
        /// Echoes the request before storing anything. The value is stored only while the saved one
        /// is null or empty, so the first non-empty value sent is kept and later ones are answered
        /// but ignored.
        /// </summary>
        private void OnSetTutorial(Message msg)
        {
            Serilog.Log.Verbose("Enter EngineScenarioWorker::OnSetTutorial");
            ResponseToClientAsync(msg);

            if (string.IsNullOrEmpty(ConfigManager.Instance.Tutorial))
            {
                ConfigManager.Instance.Tutorial = JsonConverter<string>.Instance.Deserialize(msg.content);
                ConfigManager.Instance.SaveConfigFile();
            }
            Serilog.Log.Verbose("Leave EngineScenarioWorker::OnSetTutorial");
        }

        /// <summary>
        /// Unlike OnSetTutorial, overwrites the stored value every time and replies only after
        /// saving, so a save failure means no reply.
        /// </summary>
        private void OnSetEULA(Message msg)
        {
            Serilog.Log.Verbose("Enter EngineScenarioWorker::OnSetEULA");
            ConfigManager.Instance.CheckEULA = JsonConverter<string>.Instance.Deserialize(msg.content);
            ConfigManager.Instance.SaveConfigFile();
            Serilog.Log.Verbose("Leave EngineScenarioWorker::OnSetEULA");

            ResponseToClientAsync(msg);
        }

        /// <summary>
        /// Running single downloads keyed by request id: an entry is added when a download starts
        /// and removed in its completion handler, and CancelDownload looks requests up here. Every
        /// access locks the dictionary itself.
        /// </summary>
        private readonly Dictionary<Guid, DriverSingleDownloader> _downloaders = new Dictionary<Guid, DriverSingleDownloader>();

        /// <summary>Reports a download item's progress on the request's message.</summary>
        private void OnReportDownload(Message msg, Guid id, DownloadStage stage, DownloadItem item)
        {
            // Marks the message InProgress and replaces its content with one item's progress.
            // CISCode joins CIS and Rev with no separator, so CIS "X" and Rev "1" give "X1";
            // ProcessStep is not carried.
            msg.status = IPCStatus.InProgress;
            msg.content = JsonConverter<DownloadSWProgress>.Instance.Serialize(new DownloadSWProgress
            {
                ReqId = id,
                Stage = stage,
                ItemInfo = new InstallItemInfo { Guid = item.Guid, CISCode = item.CIS + item.Rev, Percentage = item.Percentage, Stage = item.Stage, Status = item.Status }
            });
            ResponseToClientAsync(msg);
        }

        /// <summary>Ends a download request: the request id when it finished, the reason when it was cancelled or failed.</summary>
        private void OnCompleteDownload(Message msg, Guid id, ErrorMessageType result)
        {
            // Relies on the enum's order: a result below Error that is not Cancel counts as
            // finished and sends End with the request id, while Cancel or any value at or above
            // Error sends Error with the result itself as content.
            bool finished = result < ErrorMessageType.Error && result != ErrorMessageType.Cancel;
            msg.status = finished ? IPCStatus.End : IPCStatus.Error;
            msg.content = finished
                ? JsonConverter<DownloadSWRespParam>.Instance.Serialize(new DownloadSWRespParam { Id = id })
                : JsonConverter<ErrorMessageType>.Instance.Serialize(result);
            ResponseToClientAsync(msg);
        }

        /// <summary>Downloads the drivers of the request into the download folder the config names.</summary>
        private async void OnRequestSingleDownload(Message msg)
        {
            // Missing parameters or a missing SW list end the request with no reply.
            DownloadSWReqParam param = JsonConverter<DownloadSWReqParam>.Instance.Deserialize(msg.content);
            if (param == null || param.SW == null)
                return;

            var downloader = new DriverSingleDownloader(param.Id) { TargetPath = ConfigManager.Instance.DownloadPath };
            // Registered before the handlers are attached and before the run starts, so a cancel
            // can find the downloader from here on. A repeated request id replaces the earlier
            // entry.
            lock (_downloaders) _downloaders[param.Id] = downloader;
            // Every item update is sent on this same request message, tagged with the downloader's
            // id.
            downloader.DownloadItemStatusChanged += (id, stage, item) => OnReportDownload(msg, id, stage, item);
            downloader.DownloadCompleted += (id, result) =>
            {
                // The entry is removed before any reply, so a CancelDownload arriving after
                // completion finds nothing.
                lock (_downloaders) _downloaders.Remove(id);
                // A download that did not finish ends its own row as cancelled or failed.
                if (result == ErrorMessageType.Cancel || result >= ErrorMessageType.Error)
                    OnReportDownload(msg, id, DownloadStage.None, new DownloadItem { Guid = id, Status = result == ErrorMessageType.Cancel ? InstallStatus.Cancel : InstallStatus.Error });
                // Whatever the result, the request ends with one End or Error message, sent after
                // the extra row for a cancel or failure.
                OnCompleteDownload(msg, id, result);
            };
            // Items are added only after the awaited RunAsync completes. Since this method is
            // async void, Work moves on to the next message at this await, so the loop below may
            // run after later messages have been handled.
            await downloader.RunAsync();
            foreach (DriverDisplayName sw in param.SW)
            {
                // Each requested driver becomes a DownloadItem carrying only guid, CIS and REV.
                downloader.Add(new DownloadItem { Guid = sw.Guid, CIS = sw.CIS, Rev = sw.REV });
            }
        }

        /// <summary>Shows the downloaded file of an item in its folder; Error when it is not there.</summary>
        private void OnRequestOpenSingleDownload(Message msg)
        {
            // An unknown guid, a missing download folder or no matching file gives Error. The
            // search pattern is the item's download target name plus ".*", so a target name N
            // matches files such as N.zip or N.exe, and the first returned match is used.
            ItemInfo item = DataSourceManager.Instance.getItemInfo(JsonConverter<Guid>.Instance.Deserialize(msg.content));
            string file = item == null || !System.IO.Directory.Exists(ConfigManager.Instance.DownloadPath) ? null
                : System.IO.Directory.GetFiles(ConfigManager.Instance.DownloadPath, DriverDownloader.GetItemDownloadTargetName(item) + ".*").FirstOrDefault();
            msg.status = file == null ? IPCStatus.Error : IPCStatus.End;
            if (file != null)
            {
                try
                {
                    // explorer.exe with /select opens the folder with the file highlighted; a
                    // failure to start it is only logged and the status stays End.
                    Process.Start("explorer.exe", "/select, \"" + file + "\"");
                }
                catch (Exception e)
                {
                    Serilog.Log.Warning("EngineScenarioWorker>OnRequestOpenSingleDownload : " + e.Message);
                }
            }
            ResponseToClientAsync(msg);
        }

        private void OnCancelDownload(Message msg)
        {
            DriverSingleDownloader downloader;
            // The lock covers only the lookup, and CancelAsync is called outside it. An unknown id
            // leaves downloader null, so nothing is cancelled, yet the request is still echoed
            // back.
            lock (_downloaders) _downloaders.TryGetValue(JsonConverter<Guid>.Instance.Deserialize(msg.content), out downloader);
            downloader?.CancelAsync();
            ResponseToClientAsync(msg);
        }

        /// <summary>Makes a bundle (a medium) of every driver the server lists for a model and OS.</summary>
        private async void OnRequestBulkDownload(Message msg)
        {
            // A null target ends with no reply. The server list is awaited, so Work moves on to
            // the next message before the rest of this handler runs.
            DownloadTargetInfo target = JsonConverter<DownloadTargetInfo>.Instance.Deserialize(msg.content);
            if (target == null)
                return;

            Message list = await ServerInterface.Instance.GetDownloadSWListByModel(target.ModelCode, target.OS);
            List<ItemInfo> items = JsonConverter<List<ItemInfo>>.Instance.Deserialize(list.content);
            // Failures are reported with Guid.Empty as the id: a non-End server status gives
            // Network_Error, and an End status with a null or empty list gives
            // Process_NoInstallFile.
            if (list.status != IPCStatus.End || items == null || items.Count == 0)
            {
                OnCompleteDownload(msg, Guid.Empty, list.status == IPCStatus.End ? ErrorMessageType.Process_NoInstallFile : ErrorMessageType.Network_Error);
                return;
            }

            // The id is made here rather than sent by the client, and the bulk downloader is not
            // stored in _downloaders, so CancelDownload does not reach it. Unlike the single
            // download, completion sends no extra row for a cancel or failure.
            Guid id = Guid.NewGuid();
            var downloader = new DriverBulkDownloader(id, target, items);
            downloader.DownloadItemStatusChanged += (d, stage, item) => OnReportDownload(msg, id, stage, item);
            downloader.DownloadCompleted += (d, result) => OnCompleteDownload(msg, id, result);
            await downloader.RunAsync();
            foreach (ItemInfo item in items)
            {
                // Unlike the single download, each item also carries its FURL from the server
                // list.
                downloader.Add(new DownloadItem { Guid = item.Guid, CIS = item.CIS, Rev = item.REV, FURL = item.FURL });
            }
        }

        /// <summary>
        /// Stores the string as sent without checking it, saves, then echoes the request; a save
        /// failure means no reply.
        /// </summary>
        private void OnSetAutoUpdate(Message msg)
        {
            Serilog.Log.Verbose("Enter EngineScenarioWorker::OnSetAutoUpdate");
            ConfigManager.Instance.AutoUpdate = JsonConverter<string>.Instance.Deserialize(msg.content);
            ConfigManager.Instance.SaveConfigFile();
            Serilog.Log.Verbose("Leave EngineScenarioWorker::OnSetAutoUpdate");
            ResponseToClientAsync(msg);
        }

        /// <summary>
        /// Same flow as OnSetAutoUpdate, for the notification setting.
        /// </summary>
        private void OnSetNotification(Message msg)
        {
            Serilog.Log.Verbose("Enter EngineScenarioWorker::OnSetNotification");
            ConfigManager.Instance.Notification = JsonConverter<string>.Instance.Deserialize(msg.content);
            ConfigManager.Instance.SaveConfigFile();
            Serilog.Log.Verbose("Leave EngineScenarioWorker::OnSetNotification");
            ResponseToClientAsync(msg);
        }

        /// <summary>
        /// Answered once per guid: the first request with a given guid is recorded in _processedMsg
        /// and answered, and a later one with the same guid returns with no reply. A null or empty
        /// guid is never recorded, so such requests are always answered.
        /// </summary>
        private void OnRequestLanguage(Message msg)
        {
            Serilog.Log.Verbose("Enter EngineScenarioWorker::OnRequestLanguage");

            string guid = JsonConverter<string>.Instance.Deserialize(msg.content);
            if (string.IsNullOrEmpty(guid) == false)
            {
                if (_processedMsg.ContainsKey(guid))
                    return;
            }
            if (string.IsNullOrEmpty(guid) == false)
            {
                _processedMsg.Add(guid, guid);
            }

            // The region is refreshed from the current region's two-letter ISO code, such as "US",
            // before the language is computed.
            SystemInformation.Instance.Region = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName;
            // The content becomes the language string itself, not JSON, and the status is left as
            // the client sent it.
            msg.content = SystemInformation.Instance.Language = LanguageInformation.Instance.GetPLMOSLanguage();
            Serilog.Log.Verbose("Leave EngineScenarioWorker::OnRequestLanguage");

            ResponseToClientAsync(msg);
        }

        /// <summary>
        /// The cancel target is an InstallItem holding only the guid from the request. Without a
        /// batch nothing is cancelled, but the request is echoed back either way.
        /// </summary>
        private void OnCancelInstall(Message msg)
        {
            Serilog.Log.Verbose("Enter EngineScenarioWorker::OnCancelDownload");
            var cancelItem = new InstallItem { Guid = JsonConverter<Guid>.Instance.Deserialize(msg.content) };

            if (_bulkInstallation != null)
                _bulkInstallation.CancelInstallation(cancelItem);

            Serilog.Log.Verbose("Leave EngineScenarioWorker::OnCancelDownload");

            ResponseToClientAsync(msg);
        }

        /// <summary>
        /// Rebuilds the install list from saved item statuses and restarts it in resume mode. It
        /// sends a first progress report here and the final outcome later from the completion
        /// handler; the low-battery and empty cases end here with an immediate reply.
        /// </summary>
        private void OnRequestResumeInstallItem(Message msg)
        {
            Serilog.Log.Verbose("Enter EngineScenarioWorker::OnRequestResumeInstallItem");
            DataSourceManager.Instance.NeedResume = false;

            // A resume request that arrives while one is running returns with no reply. NeedResume
            // has already been cleared above, even in that case. The flag is reset when the
            // resume ends.
            if (!_isRunningResume)
            {
                _isRunningResume = true;
            }
            else
            {
                return;
            }
            // 초기화 시 표시용 driver list 만들기
            var driverList = DataSourceManager.Instance.getInstallItemList();

            List<InstallItem> iList = new List<InstallItem>();
            // Keeps each saved status whose id matches an item of the current install list and
            // deletes the rest from the status store. For example, saved ids A and B with only A
            // in the list give iList [A] and remove B. A null or empty list breaks at the first
            // row, so nothing is deleted and iList stays empty.
            foreach (var item in InstallStatusDB.Instance.GetAllItemStatus().ToList())
            {
                if (driverList == null) break;

                if (driverList.Count <= 0)
                {
                    break;
                }

                // Ids are compared as strings against Guid.ToString(), which is the lowercase
                // hyphenated form, so a stored id in another form never matches and is deleted.
                if (driverList.Any(i => i.Guid.ToString() == item.Id))
                {
                    // An empty stage becomes Start and an empty status Ready, while an unknown
                    // name makes Enum.Parse throw and the exception reaches the catch in Work.
                    iList.Add(new InstallItem
                    {
                        CISCode = item.CIS + item.Rev,
                        ProcessStep = item.CmdSeq,
                        Guid = Guid.Parse(item.Id),
                        Stage = (InstallStage)Enum.Parse(typeof(InstallStage), string.IsNullOrEmpty(item.Stage) ? "Start" : item.Stage),
                        Status = (InstallStatus)Enum.Parse(typeof(InstallStatus), string.IsNullOrEmpty(item.Status) ? "Ready" : item.Status)
                    });
                }
                else
                {
                    InstallStatusDB.Instance.RemoveItem(item.Id);
                }
            }

            // 배터리 체크
            if (SystemInformation.Instance.CheckPowerStatus() == false)
            {
                foreach (var item in iList)
                {
                    InstallItemInfo iItem = item;
                    iItem.Stage = InstallStage.End;
                    iItem.Status = InstallStatus.Error;
                }
                // With low battery, every item is first reported as End/Error in a progress
                // message. An Error message carrying System_LowBattery follows, sent through the
                // one-argument overload so the status summary is skipped.
                OnReportProgress(msg, iList);

                msg.status = IPCStatus.Error;
                msg.content = JsonConverter<ErrorMessageType>.Instance.Serialize(ErrorMessageType.System_LowBattery);
                this.OnCompleteInstallItem(msg);

                Serilog.Log.Error("OnRequestInstallItem : LowBattery");
                _isRunningResume = false;
                return;
            }

            // InstallItem 목록이 없는 경우
            if (iList.Count <= 0)
            {
                // An empty queue matches no status check in the summary, so the client gets End
                // with an empty name list.
                this.OnCompleteInstallItem(msg, new SU3Queue<InstallItem>());
                Serilog.Log.Information("No resume items.");
                _isRunningResume = false;
                return;
            }

            // One BulkInstallation is reused while it exists. Its handlers capture this msg, so
            // items added by later requests report through the first request's message. The
            // completion handler unsubscribes both handlers and clears _bulkInstallation, so the
            // next request builds a fresh one.
            if (_bulkInstallation == null)
            {
                Action<SU3Queue<InstallItem>> onCompleted = null;
                Action<List<InstallItem>> onStatusChanged = null;
                // Both handlers are async lambdas without an await, so they run synchronously on
                // the thread that raises the event.
                onStatusChanged = async (updateList) =>
                {
                    this.OnReportProgress(msg, updateList);
                };
                onCompleted = async (completeQ) =>
                {
                    // Unsubscribes before replying, so this instance raises nothing more into this
                    // request.
                    _bulkInstallation.BulkInstallationCompleted -= onCompleted;
                    _bulkInstallation.BulkItemStatusChanged -= onStatusChanged;

                    this.OnCompleteInstallItem(msg, completeQ);
                    // Stops the heartbeat this path starts before adding items; the install path
                    // neither starts nor stops it.
                    SU3HeartBeat.Instance.StopHeartBeat();
                    this._bulkInstallation = null;
                    _isRunningResume = false;
                };

                _bulkInstallation = new BulkInstallation();
                _bulkInstallation.BulkInstallationCompleted += onCompleted;
                _bulkInstallation.BulkItemStatusChanged += onStatusChanged;
                // PrepareInstallation runs once, when the instance is created, before any items
                // are added.
                _bulkInstallation.PrepareInstallation();
            }
            // Startup Task 설정
            try
            {
                // A failure here is logged and the resume continues.
                EngineScenario.RegisterRebootTask();
            }
            catch (Exception ie)
            {
                Serilog.Log.Error("EngineScenarioWorker>OnRequestResumeInstallItem : " + ie.Message);
            }

            SU3HeartBeat.Instance.StartSendHeartBeat();

            // The rebuilt items are added before the first progress reply goes out, each with its
            // saved stage and status.
            _bulkInstallation.AddInstallItems(iList, true);  // resume option is TRUE
            OnReportProgress(msg, iList);
        }

        /// <summary>
        /// Installs the items whose guids the client sends as a JSON list. Unlike resume, it sends
        /// no first progress report, starts no heartbeat and does not use _isRunningResume; it
        /// registers the reboot task after either branch, including the low-battery one, and a
        /// failure there reaches the catch in Work.
        /// </summary>
        private void OnRequestInstallItem(Message msg)
        {
            List<InstallItem> iList = DataSourceManager.Instance.getInstallItemList(JsonConverter<List<Guid>>.Instance.Deserialize(msg.content));

            // 배터리 체크
            if (SystemInformation.Instance.CheckPowerStatus() == false)
            {
                foreach (var item in iList)
                {
                    InstallItemInfo iItem = item;
                    iItem.Stage = InstallStage.End;
                    iItem.Status = InstallStatus.Error;
                    // Each row also carries the numeric value of System_LowBattery in Percentage,
                    // which the resume path does not set.
                    iItem.Percentage = (int)ErrorMessageType.System_LowBattery;
                }
                // The rows go out first as an InProgress report; the Error message with
                // System_LowBattery follows through the one-argument overload, skipping the status
                // summary.
                OnReportProgress(msg, iList);

                msg.status = IPCStatus.Error;
                msg.content = JsonConverter<ErrorMessageType>.Instance.Serialize(ErrorMessageType.System_LowBattery);
                this.OnCompleteInstallItem(msg);

                Serilog.Log.Error("OnRequestInstallItem : LowBattery");
            }
            else
            {
                // While a batch exists, new items join it and report through the message of the
                // request that created it.
                if (_bulkInstallation == null)
                {
                    Action<SU3Queue<InstallItem>> onCompleted = null;
                    Action<List<InstallItem>> onStatusChanged = null;
                    onStatusChanged = async (updateList) =>
                    {
                        this.OnReportProgress(msg, updateList);
                    };
                    onCompleted = async (completeQ) =>
                    {
                        _bulkInstallation.BulkInstallationCompleted -= onCompleted;
                        _bulkInstallation.BulkItemStatusChanged -= onStatusChanged;
                        this.OnCompleteInstallItem(msg, completeQ);
                        // The install path clears bulkWorking and _bulkInstallation only when its
                        // batch completes.
                        this.bulkWorking = false;
                        this._bulkInstallation = null;
                    };

                    _bulkInstallation = new BulkInstallation();
                    _bulkInstallation.BulkInstallationCompleted += onCompleted;
                    _bulkInstallation.BulkItemStatusChanged += onStatusChanged;
                    _bulkInstallation.PrepareInstallation();
                }
                // Added without the resume flag.
                _bulkInstallation.AddInstallItems(iList);
            }

            // Startup Task 설정
            EngineScenario.RegisterRebootTask();
        }

        /// <summary>
        /// Cancels the whole batch only while one exists; the request is echoed back either way.
        /// </summary>
        private void OnCancelAll(Message msg)
        {
            Serilog.Log.Verbose("Enter EngineScenarioWorker::OnCancelAll");
            if (_bulkInstallation != null)
            {
                _bulkInstallation.CancelAllBulkInstallation();
            }
            ResponseToClientAsync(msg);
        }

        #endregion METHOD

    }
}
