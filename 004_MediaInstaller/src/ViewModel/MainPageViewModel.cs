/*
 * Main-page view model of the installer client, which talks to a separate engine process over two
 * local IPC message queues. Each command handler puts a Message on the engine queue, records it in
 * requestList and dispatches a signal to ClientStateMachine. Replies arrive on the client queue
 * and are drained by OnSU3EngineMessageQueued, which moves handling onto the UI thread, updates
 * the lists held by DriversVM and sends more signals to the state machine. Before that,
 * PrepareClient runs a startup exchange (client info, then language) under its own
 * PrepareStateMachine and reports the outcome through CompletePrepareEvent. Initialize then
 * subscribes the main reply handler and wires the state machine's events to the Loading, dialog
 * and engine-availability properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Reflection;

using Foundation.MVVM;
using Serilog;
using qf4net;

using SU3;
using SU3.Data;
using SU3.IPCWork;
using SU3.Information;
using SU3.CommonInterface;
using CommonInterface;
using MediaInstaller.StateMachine;
using Model = MediaInstaller.Model;

namespace MediaInstaller.ViewModel
{
    /// <summary>
    /// The constructor only creates DriversVM. PrepareClient and Initialize are separate calls made
    /// from outside, and EulaVM is assigned from outside too, so every use of it in this class
    /// checks it for null first.
    /// </summary>
    public class MainPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Raised with 0 by the language reply, but only while SelectedIndex still holds its
        /// starting value of -1. ShowServiceDownloadEvent is raised by OnUnavailable once its
        /// retries run out, and CompletePrepareEvent carries the result of the PrepareClient
        /// exchange.
        /// </summary>
        public event Action<int> ChangePanelEvent;
        public event Action ShowServiceDownloadEvent;
        public event Action ShowEngineRunningEvent;
        public event Action ShowRebootMessageEvent;
        public event Action<bool> CompletePrepareEvent;
        /// <summary>
        /// Keeps the multilingual resources from being loaded more than once. Both the prepare
        /// handler and the main reply handler load them only while this is false and then set it.
        /// PrepareClient sets it back to false after it subscribes its handler.
        /// </summary>
        public bool LanguageInitialized = false;

        /// <summary>
        /// Retries left before the service-download view is raised. OnUnavailable counts it down
        /// and clamps it at zero, and every message the main handler receives puts it back to 5.
        /// </summary>
        private int retryCnt = 5;
        /// <summary>
        /// False until the first InitializeEngine reply. That reply sends a language request and
        /// sets this flag. Every later InitializeEngine reply resends the newest pending request
        /// instead.
        /// </summary>
        public bool Initialized = false;

        private bool _useUrlProtocol = false;

        private IPCInterface ipc = new IPCInterface();
        /// <summary>
        /// Receives every progress and simple-request signal the handlers dispatch. Initialize
        /// wires its events to this class and starts it, and it must be started before its
        /// dispatches are handled.
        /// </summary>
        private ClientStateMachine stateMachine = new ClientStateMachine();
        /// <summary>
        /// Requests that are still waiting for an answer, in the order they were sent. The main
        /// handler removes the first entry whose id matches a reply, while the prepare handler
        /// removes every match. Status replies clear all CheckStatus entries, and an
        /// InitializeEngine reply after the first one resends the last entry and then empties the
        /// list.
        /// </summary>
        private IPCMessageQueue<Message> requestList = new IPCMessageQueue<Message>();


        /// <summary>
        /// Engine replies are taken from this queue. Its Enqueued event drives PrepareClient's
        /// handler during startup and OnSU3EngineMessageQueued after Initialize.
        /// </summary>
        private LocalIpcMessageQueue<Message> _recvQueue = LocalIpcMessageQueue<Message>.ClientQueue;
        /// <summary>
        /// Every outgoing request is enqueued here. Enqueuing is the whole send step, and nothing
        /// in this class waits for delivery.
        /// </summary>
        private LocalIpcMessageQueue<Message> _sendQueue = LocalIpcMessageQueue<Message>.EngineQueue;

        #region ViewModel Member

        /// <summary>
        /// Holds the driver list (DriverDetailPageVMList), the working, installing and downloading
        /// lists, CurrentInProgressCount, CanInstallAll and DetailModel. Every handler in this
        /// class reads or updates these.
        /// </summary>
        public SubViews.DriversViewModel DriversVM { get; set; }
        /// <summary>
        /// When IsAutoInstallDriver is set, the next StandBy event or driver list that allows
        /// install-all clears the flag and starts install-all, so this happens once per setting.
        /// </summary>
        public EULAPageViewModel EulaVM { get; set; }
        internal ClientStateMachine StateMachine
        {
            get { return stateMachine; }
            set { stateMachine = value; }
        }
        /// <summary>
        /// Set by OnResumeEvent. A driver list reply or a Ready-status install reply that arrives
        /// while this is set sends the resume request. Install replies at End, at Reboot or Retry,
        /// and with an Error that aborts the batch clear it.
        /// </summary>
        public bool NeedToResume
        {
            get { return _needToResume; }
            set { _needToResume = value; }
        }
        public bool AutoInstallDriver
        {
            get { return _autoInstallDriver; }
            set { _autoInstallDriver = value; }
        }
        /// <summary>
        /// Makes a second call to Initialize do nothing, so the reply handler and the state machine
        /// events are not subscribed twice.
        /// </summary>
        private bool bInitialized = false;
        private bool _needToResume;
        private bool _autoInstallDriver;

        /// <summary>
        /// Set to false by OnUnavailable. A status reply, OnStandByEvent or OnResumeEvent sets it
        /// back to true, and the status and resume paths also hide the dialog when they do.
        /// </summary>
        public bool EngineAvailable
        {
            get { return _EngineAvailable; }
            set
            {
                _EngineAvailable = value;
                RaisePropertyChanged(() => EngineAvailable);
            }
        }
        private bool _EngineAvailable = true;
        /// <summary>
        /// Busy indicator for the view. The StartSimpleRequest event and the Loading and
        /// CheckEngine events turn it on, and the FinishedSimpleRequest, StandBy and Unavailable
        /// events and the CancelAll reply turn it off.
        /// </summary>
        public bool Loading
        {
            get { return _Loading; }
            set
            {
                _Loading = value;
                RaisePropertyChanged(() => Loading);
            }
        }
        private bool _Loading = false;

        /// <summary>
        /// Shown by the low-battery error path of an aborted install. It is hidden again by
        /// OnStandByEvent, and by a status or resume that finds the engine marked unavailable.
        /// </summary>
        public bool DialogEnabled
        {
            get { return _DialogEnabled; }
            set
            {
                _DialogEnabled = value;
                RaisePropertyChanged(() => DialogEnabled);
            }
        }
        private bool _DialogEnabled = false;
        public string DialogTitle
        {
            get { return _DialogTitle; }
            set
            {
                _DialogTitle = value;
                RaisePropertyChanged(() => DialogTitle);
            }
        }
        private string _DialogTitle = "";
        public string DialogDesc
        {
            get { return _DialogDesc; }
            set
            {
                _DialogDesc = value;
                RaisePropertyChanged(() => DialogDesc);
            }
        }
        private string _DialogDesc = "";
        /// <summary>
        /// The only value this class assigns is LowBattery, which is set together with the dialog
        /// text.
        /// </summary>
        public DialogStatus CurrentDialogStatus
        {
            get { return _currentDialogStatus; }
            set
            {
                _currentDialogStatus = value;
                RaisePropertyChanged(() => CurrentDialogStatus);
            }
        }
        private DialogStatus _currentDialogStatus;

        /// <summary>
        /// Starts out true. The low-battery path sets it to false, and no code in this class sets
        /// it back to true.
        /// </summary>
        public bool DialogEnableCancel
        {
            get { return _DialogEnableCancel; }
            set
            {
                _DialogEnableCancel = value;
                RaisePropertyChanged(() => DialogEnableCancel);
            }
        }
        private bool _DialogEnableCancel = true;

        /// <summary>
        /// The getter appends a done/total count to the stored text. Done counts items with status
        /// Done, and total counts every item whose status is not Ready. With items in Done, Waiting
        /// and Ready, the result is the stored text followed by "1 / 2 ". With no non-Ready item,
        /// only the stored text comes back.
        /// </summary>
        public string TotalStatusText
        {
            get
            {
                // Any exception thrown while counting makes the getter return an empty string, so
                // a binding never sees the exception.
                try
                {
                    int completeCount = DriversVM.SortedWorkingItemList.Count(v => v.CurrentInstallStatus == SU3.InstallStatus.Done);
                    int totalCount = DriversVM.SortedWorkingItemList.Count(v => v.CurrentInstallStatus != SU3.InstallStatus.Ready);
                    if (totalCount > 0)
                    {
                        return _totalStatusText + string.Format("{0} / {1} ", completeCount, totalCount);
                    }
                    return _totalStatusText;
                }
                catch (Exception) { return ""; }
            }
            // The handlers assign a fixed text here. The main effect is the change notification,
            // which makes bindings read the getter again and pick up fresh counts.
            set
            {
                _totalStatusText = value;
                RaisePropertyChanged(() => TotalStatusText);
            }
        }
        private string _totalStatusText = "";

        /// <summary>
        /// Menu_Driver, Menu_App and Menu_Setting are filled from localized strings on each
        /// language reply, so they stay null until the first reply arrives.
        /// </summary>
        public string Menu_Driver
        {
            get { return _menu_Driver; }
            set
            {
                _menu_Driver = value;
                RaisePropertyChanged(() => Menu_Driver);
            }
        }
        private string _menu_Driver;

        public string Menu_App
        {
            get { return _menu_App; }
            set
            {
                _menu_App = value;
                RaisePropertyChanged(() => Menu_App);
            }
        }
        private string _menu_App;

        public string Menu_Setting
        {
            get { return _menu_Setting; }
            set
            {
                _menu_Setting = value;
                RaisePropertyChanged(() => Menu_Setting);
            }
        }
        private string _menu_Setting;

        /// <summary>
        /// Raises no change notification, so the view must push its value here. At -1, the language
        /// reply switches to panel 0. At 0 or below, a finished install reply refreshes the driver
        /// list.
        /// </summary>
        public int SelectedIndex
        {
            get { return _SelectedIndex; }
            set { _SelectedIndex = value; }
        }
        private int _SelectedIndex = -1;

        /// <summary>
        /// Filled from the RequestModelCodeByName reply, which yields "" when the reply cannot be
        /// parsed. OnDownloadModelBundle does nothing while this is empty.
        /// </summary>
        public string LastModelCode
        {
            get { return _LastModelCode; }
            set
            {
                _LastModelCode = value;
                RaisePropertyChanged(() => LastModelCode);
            }
        }
        private string _LastModelCode = "";
        /// <summary>
        /// The reply handler replaces the whole collection instead of filling it, so a binding
        /// follows the change through the property notification, not through collection events.
        /// </summary>
        public ObservableCollection<string> SearchingModelOSList
        {
            get { return _SearchingModelOSList; }
            set
            {
                _SearchingModelOSList = value;
                RaisePropertyChanged(() => SearchingModelOSList);
            }
        }
        private ObservableCollection<string> _SearchingModelOSList = new ObservableCollection<string>();
        public ObservableCollection<string> SearchingModelList
        {
            get { return _SearchingModelList; }
            set
            {
                _SearchingModelList = value;
                RaisePropertyChanged(() => SearchingModelList);
            }
        }
        private ObservableCollection<string> _SearchingModelList = new ObservableCollection<string>();
        /// <summary>The engine's settings as its last settings reply gave them ("" or "Y" is on).</summary>
        public bool AutoUpdate
        {
            get { return _AutoUpdate; }
            set
            {
                _AutoUpdate = value;
                RaisePropertyChanged(() => AutoUpdate);
            }
        }
        private bool _AutoUpdate;
        /// <summary>
        /// Filled by the same settings reply and with the same rule as AutoUpdate.
        /// SetNotificationCommand and SetAutoupdateCommand send a change to the engine but leave
        /// these properties as they are until settings are read again.
        /// </summary>
        public bool Notification
        {
            get { return _Notification; }
            set
            {
                _Notification = value;
                RaisePropertyChanged(() => Notification);
            }
        }
        private bool _Notification;
        #endregion

        #region Command
        /// <summary>
        /// Each command is created the first time it is read and then cached, so every binding
        /// shares one instance. None of the commands supplies a CanExecute check, so the handlers
        /// test their parameters themselves.
        /// </summary>
        public ICommand InstallDriverItemCommand
        {
            get
            {
                if (_installDriverItemCommand == null)
                {
                    _installDriverItemCommand = new DelegateCommand(p => OnInstallDriverItem(p));
                }
                return _installDriverItemCommand;
            }
        }
        private ICommand _installDriverItemCommand;
        public ICommand UpdateDriverItemCommand
        {
            get
            {
                if (_updateDriverItemCommand == null)
                {
                    _updateDriverItemCommand = new DelegateCommand(p => OnUpdateDriverItem(p));
                }
                return _updateDriverItemCommand;
            }
        }
        private ICommand _updateDriverItemCommand;
        public ICommand OpenDownloadItemCommand
        {
            get
            {
                if (_openDownloadItemCommand == null)
                {
                    _openDownloadItemCommand = new DelegateCommand(p => OnOpenDownloadItem(p));
                }
                return _openDownloadItemCommand;
            }
        }
        private ICommand _openDownloadItemCommand;

        public ICommand InstallAllDriverItemCommand
        {
            get
            {
                if (_installAllDriverItemCommand == null)
                {
                    _installAllDriverItemCommand = new DelegateCommand(p => OnInstallAllDriverItem(p));
                }
                return _installAllDriverItemCommand;
            }
        }
        private ICommand _installAllDriverItemCommand;

        public ICommand DownloadDriverItemCommand
        {
            get
            {
                if (_downloadDriverItemCommand == null)
                {
                    _downloadDriverItemCommand = new DelegateCommand(p => OnDownloadDriverItem(p));
                }
                return _downloadDriverItemCommand;
            }
        }
        private ICommand _downloadDriverItemCommand;

        public ICommand RequestDriverDetailCommand
        {
            get
            {
                if (_requestDriverDetailCommand == null)
                {
                    _requestDriverDetailCommand = new DelegateCommand(p => OnRequestDriverDetail(p));
                }
                return _requestDriverDetailCommand;
            }
        }
        private ICommand _requestDriverDetailCommand;

        public ICommand RefreshDriverListCommand
        {
            get
            {
                if (_refreshDriverListCommand == null)
                {
                    _refreshDriverListCommand = new DelegateCommand(p => OnRefreshDriverList(p));
                }
                return _refreshDriverListCommand;
            }
        }
        private ICommand _refreshDriverListCommand;

        public ICommand CancelAllWorkingItemsCommand
        {
            get
            {
                if (_CancelAllWorkingItemsCommand == null)
                {
                    _CancelAllWorkingItemsCommand = new DelegateCommand(p => OnCancelAllWorkingItems(p));
                }
                return _CancelAllWorkingItemsCommand;
            }
        }
        private ICommand _CancelAllWorkingItemsCommand;

        public ICommand CancelDownloadCommand
        {
            get
            {
                if (_cancelDownloadCommand == null)
                {
                    _cancelDownloadCommand = new DelegateCommand(p => OnCancelDownload(p));
                }
                return _cancelDownloadCommand;
            }
        }
        private ICommand _cancelDownloadCommand;
        public ICommand CancelInstallCommand
        {
            get
            {
                if (_cancelInstallCommand == null)
                {
                    _cancelInstallCommand = new DelegateCommand(p => OnCancelInstall(p));
                }
                return _cancelInstallCommand;
            }
        }
        private ICommand _cancelInstallCommand;

        public ICommand InitializeEngineCommand
        {
            get
            {
                if (_initializeEngineCommand == null)
                {
                    _initializeEngineCommand = new DelegateCommand(p => OnInitializeEngineCommand(p));
                }
                return _initializeEngineCommand;
            }
        }
        private ICommand _initializeEngineCommand;

        public ICommand GetSettingInfoCommand
        {
            get
            {
                if (_getSettingInfoCommand == null)
                {
                    _getSettingInfoCommand = new DelegateCommand(p => OnGetSettingInfoCommand(p));
                }
                return _getSettingInfoCommand;
            }
        }
        private ICommand _getSettingInfoCommand;

        public ICommand SetSerialNumberCommand
        {
            get
            {
                if (_setSerialNumberCommand == null)
                {
                    _setSerialNumberCommand = new DelegateCommand(p => OnSetSerialNumberCommand(p));
                }
                return _setSerialNumberCommand;
            }
        }
        private ICommand _setSerialNumberCommand;

        public ICommand SetEulaCommand
        {
            get
            {
                if (_setEulaCommand == null)
                {
                    _setEulaCommand = new DelegateCommand(p => OnSetEulaCommand(p));
                }
                return _setEulaCommand;
            }
        }
        private ICommand _setEulaCommand;

        public ICommand SetTutorialCommand
        {
            get
            {
                if (_setTutorialCommand == null)
                {
                    _setTutorialCommand = new DelegateCommand(p => OnSetTutorialCommand(p));
                }
                return _setTutorialCommand;
            }
        }
        private ICommand _setTutorialCommand;

        public ICommand SetAutoupdateCommand
        {
            get
            {
                if (_setAutoupdateCommand == null)
                {
                    _setAutoupdateCommand = new DelegateCommand(p => OnSetAutoupdateCommand(p));
                }
                return _setAutoupdateCommand;
            }
        }
        private ICommand _setAutoupdateCommand;

        public ICommand SetNotificationCommand
        {
            get
            {
                if (_setNotificationCommand == null)
                {
                    _setNotificationCommand = new DelegateCommand(p => OnSetNotificationCommand(p));
                }
                return _setNotificationCommand;
            }
        }
        private ICommand _setNotificationCommand;

        public ICommand LaunchServiceDownloadCommand
        {
            get
            {
                if (_launchServiceDownloadCommand == null)
                {
                    _launchServiceDownloadCommand = new DelegateCommand(p => OnLaunchServiceDownloadCommand(p));
                }
                return _launchServiceDownloadCommand;
            }
        }
        private ICommand _launchServiceDownloadCommand;
        /// <summary>Searches the download center's models by the keyword given as the parameter.</summary>
        public ICommand SearchModelCommand
        {
            get { return _searchModelCommand ?? (_searchModelCommand = new DelegateCommand(p => OnGetSearchingModelList(p))); }
        }
        private ICommand _searchModelCommand;
        /// <summary>Asks for the OS list and the model code of the model given as the parameter.</summary>
        public ICommand SelectSearchingModelCommand
        {
            get { return _selectSearchingModelCommand ?? (_selectSearchingModelCommand = new DelegateCommand(p => OnGetSearchingModelOSCodeList(p))); }
        }
        private ICommand _selectSearchingModelCommand;
        /// <summary>Makes a bundle of the selected model's drivers for the OS given as the parameter.</summary>
        public ICommand DownloadModelBundleCommand
        {
            get { return _downloadModelBundleCommand ?? (_downloadModelBundleCommand = new DelegateCommand(p => OnDownloadModelBundle(p))); }
        }
        private ICommand _downloadModelBundleCommand;
        #endregion

        #region Event

        /// <summary>
        /// Asks the engine to continue interrupted work. It is called when NeedToResume is set and
        /// a list or Ready-status reply arrives, or when NeedToResume is set after the list came.
        /// </summary>
        private async void OnResumeInstall(object param)
        {
            // Sorting first lets the view show the current rows before the engine answers. The
            // request carries no content. Its replies come back under the same id and go through
            // the install branch of the reply handler, where a list at End also clears
            // NeedToResume and requests the language again.
            DriversVM.RefreshSort();
            Message message = new Message { id = IPCMessage.RequestResumeInstallItem };
            _sendQueue.Enqueue(message);
            requestList.Enqueue(message);
            await stateMachine.Dispatch(new QEvent((int)CSignal.StartProgress));
        }
        /// <summary>
        /// Sends one install request for every driver in the list that offers an install or an
        /// update and whose working type is Install. If no driver qualifies, nothing is sent and no
        /// state changes.
        /// </summary>
        private async void OnInstallAllDriverItem(object param)
        {
            Message message = new Message();

            message.id = IPCMessage.RequestInstallItem;
            // The same predicate is used twice: Any decides whether anything is sent, and Where
            // collects the GUIDs. A change to one must be made to the other as well.
            if (DriversVM.DriverDetailPageVMList.Any(i => (i.InstallResultType == InstallResultType.INSTALL_AVAILABLE
                    || i.InstallResultType == InstallResultType.UPDATE_AVAILABLE)
                    && i.SWCate == SWCate.Driver
                    && i.WorkingType == Model.WorkingType.Install))
            {
                List<Guid> guidList = DriversVM.DriverDetailPageVMList.
                        Where(i => (i.InstallResultType == InstallResultType.INSTALL_AVAILABLE
                        || i.InstallResultType == InstallResultType.UPDATE_AVAILABLE)
                        && i.SWCate == SWCate.Driver
                        && i.WorkingType == Model.WorkingType.Install).Select(i => i.GUID).ToList();
                // The content is a JSON list of GUIDs. A driver that appears twice in the list
                // contributes its GUID twice.
                message.content = JsonConverter<List<Guid>>.Instance.Serialize(guidList);
                _sendQueue.Enqueue(message);
                requestList.Enqueue(message);
                // The request is queued and the progress state is entered before the local lists
                // are touched. The loop below then brings the working and installing rows in line
                // with what was sent.
                await stateMachine.Dispatch(new QEvent((int)CSignal.StartProgress));

                DriversVM.RefreshSort();
                // update install state
                foreach (Guid g in guidList)
                {
                    // Add WorkingList
                    if (DriversVM.WorkingItemList.Any(i => i.GUID == g))
                    {
                        // An entry already in the working set keeps its stage and status and only
                        // switches its working type. A new entry starts as Waiting.
                        DriversVM.WorkingItemList.Where(i => i.GUID == g).First().WorkingType = Model.WorkingType.Install;
                    }
                    else
                    {
                        DriversVM.WorkingItemList.Add(new Model.DriverItemModel { GUID = g, WorkingType = Model.WorkingType.Install, CurrentInstallStatus = InstallStatus.Waiting });
                    }
                    // Recomputed on every pass as the number of working items whose stage is not
                    // End. For example, two new entries added to a set holding one ended item give
                    // 1 and then 2.
                    DriversVM.CurrentInProgressCount = DriversVM.WorkingItemList.Where(i => i.CurrentInstallStage != InstallStage.End).Count();
                    // Update Installing state
                    if (DriversVM.InstallingItemList.Any(i => i.GUID == g))
                    {
                        // A row already in the installing list goes back to Waiting at stage
                        // Start, so it shows as queued again until progress for it arrives.
                        Model.DriverItemModel updateItem = DriversVM.InstallingItemList.Where(i => i.GUID == g).First();
                        updateItem.CurrentInstallStatus = InstallStatus.Waiting;
                        updateItem.CurrentInstallStage = InstallStage.Start;
                    }
                }
            }
        }
        /// <summary>
        /// Installs one driver. A parameter that is not a DriverItemModel is replaced by a fresh
        /// model, so the GUID test below decides whether anything is sent at all.
        /// </summary>
        private async void OnInstallDriverItem(object param)
        {
            Model.DriverItemModel item = new Model.DriverItemModel();
            Model.DriverItemModel selectedItem = param as Model.DriverItemModel;
            if (selectedItem != null)
            {
                item = selectedItem;
            }

            Message message = new Message();

            message.id = IPCMessage.RequestInstallItem;

            // The driver must be in the list with working type Install. Download-type rows for the
            // same GUID are ignored here.
            if (DriversVM.DriverDetailPageVMList.Any(i => i.GUID == item.GUID && i.WorkingType == Model.WorkingType.Install))
            {
                List<Guid> guidList = DriversVM.DriverDetailPageVMList
                    .Where(i => i.GUID == item.GUID && i.WorkingType == Model.WorkingType.Install).Select(i => i.GUID).ToList();
                message.content = JsonConverter<List<Guid>>.Instance.Serialize(guidList);
                _sendQueue.Enqueue(message);
                requestList.Enqueue(message);
                await stateMachine.Dispatch(new QEvent((int)CSignal.StartProgress));

                DriversVM.RefreshSort();
                // update install state
                foreach (Guid g in guidList)
                {
                    // Add WorkingList
                    if (DriversVM.WorkingItemList.Any(i => i.GUID == g))
                    {
                        // A reused entry is reset to stage Start and status Ready so that it counts
                        // as in progress again.
                        DriversVM.WorkingItemList.Where(i => i.GUID == g).First().WorkingType = Model.WorkingType.Install;
                        DriversVM.WorkingItemList.Where(i => i.GUID == g).First().CurrentInstallStage = InstallStage.Start;
                        DriversVM.WorkingItemList.Where(i => i.GUID == g).First().CurrentInstallStatus = InstallStatus.Ready;
                    }
                    else
                    {
                        // New entries here get no explicit status, unlike install-all, where they
                        // start as Waiting.
                        DriversVM.WorkingItemList.Add(new Model.DriverItemModel { GUID = g, WorkingType = Model.WorkingType.Install });
                    }
                    DriversVM.CurrentInProgressCount = DriversVM.WorkingItemList.Where(i => i.CurrentInstallStage != InstallStage.End).Count();

                    // Update Installing state
                    if (DriversVM.InstallingItemList.Any(i => i.GUID == g))
                    {
                        Model.DriverItemModel updateItem = DriversVM.InstallingItemList.Where(i => i.GUID == g).First();
                        updateItem.CurrentInstallStatus = InstallStatus.Waiting;
                        updateItem.CurrentInstallStage = InstallStage.Start;
                    }
                }

            }
             // Runs whether or not a request was sent, so the clicked row shows Waiting even when
             // the GUID test found nothing.
             item.CurrentInstallStatus = InstallStatus.Waiting;
             TotalStatusText = "update";
        }

        /// <summary>
        /// Same request as a single install, but it returns at once for a parameter that is not a
        /// model. It does not touch InstallingItemList, and it sorts after the working set has been
        /// updated.
        /// </summary>
        private async void OnUpdateDriverItem(object param)
        {
            Model.DriverItemModel item = param as Model.DriverItemModel;
            if (item != null)
            {
                Message message = new Message();

                message.id = IPCMessage.RequestInstallItem;

                if (DriversVM.DriverDetailPageVMList.Any(i => i.GUID == item.GUID && i.WorkingType == Model.WorkingType.Install))
                {
                    List<Guid> guidList = DriversVM.DriverDetailPageVMList
                        .Where(i => i.GUID == item.GUID && i.WorkingType == Model.WorkingType.Install).Select(i => i.GUID).ToList();

                    message.content = JsonConverter<List<Guid>>.Instance.Serialize(guidList);
                    _sendQueue.Enqueue(message);
                    requestList.Enqueue(message);
                    await stateMachine.Dispatch(new QEvent((int)CSignal.StartProgress));

                    // update install state
                    foreach (Guid g in guidList)
                    {
                        // Add WorkingList
                        if (DriversVM.WorkingItemList.Any(i => i.GUID == g))
                        {
                            DriversVM.WorkingItemList.Where(i => i.GUID == g).First().WorkingType = Model.WorkingType.Install;
                            DriversVM.WorkingItemList.Where(i => i.GUID == g).First().CurrentInstallStage = InstallStage.Start;
                            DriversVM.WorkingItemList.Where(i => i.GUID == g).First().CurrentInstallStatus = InstallStatus.Ready;
                        }
                        else
                        {
                            DriversVM.WorkingItemList.Add(new Model.DriverItemModel { GUID = g, WorkingType = Model.WorkingType.Install });
                        }
                        DriversVM.CurrentInProgressCount = DriversVM.WorkingItemList.Where(i => i.CurrentInstallStage != InstallStage.End).Count();
                    }
                    DriversVM.RefreshSort();
                }

                item.CurrentInstallStatus = InstallStatus.Waiting;
                TotalStatusText = "update";
            }
        }
        /// <summary>
        /// Asks the engine to open what it downloaded for this driver. The content is the driver
        /// GUID, and the request goes through the simple-request path without progress.
        /// </summary>
        private async void OnOpenDownloadItem(object param)
        {
            Model.DriverItemModel item = param as Model.DriverItemModel;
            if (item != null)
            {
                Message message = new Message { id = IPCMessage.RequestOpenSingleDownload, content = JsonConverter<Guid>.Instance.Serialize(item.GUID) };
                _sendQueue.Enqueue(message);
                requestList.Enqueue(message);
                await stateMachine.Dispatch(new QEvent((int)CSignal.StartSimpleRequest));
            }
        }
        /// <summary>
        /// Downloads one driver. The list must hold an entry with this GUID and working type
        /// Download, otherwise the method returns before anything changes or is sent.
        /// </summary>
        private async void OnDownloadDriverItem(object param)
        {
            Model.DriverItemModel item = param as Model.DriverItemModel;
            if (item != null)
            {
                Model.DriverItemModel model = DriversVM.DriverDetailPageVMList.FirstOrDefault(d => (d.GUID == item.GUID && d.WorkingType == Model.WorkingType.Download));
                if (model == null)
                    return;
                model.CurrentInstallStage = InstallStage.Start;
                model.CurrentInstallStatus = InstallStatus.Waiting;
                // The click time is stamped on the list entry together with the Start and Waiting
                // state, so the row is already shown as queued before the request goes out.
                model.CommandInvokedTime = DateTime.Now;
                DriversVM.RefreshSort();

                DownloadSWReqParam downloadParam = new DownloadSWReqParam();
                // The request Id is the driver GUID. Replies use it as the row key: the finished
                // result's Id and each progress report's ReqId become the Guid passed to
                // UpdateDownloadingItem.
                downloadParam.Id = item.GUID;
                downloadParam.SW = new List<DriverDisplayName>();
                DriverDisplayName drv = new DriverDisplayName { Guid = model.GUID, CIS = model.Cis, REV = model.Rev };
                downloadParam.SW.Add(drv);

                // Sent with InProgress status. Download progress comes back under the same
                // status and is handled in that branch of OnSU3EngineMessageQueued.
                Message message = new Message { id = IPCMessage.RequestSingleDownload, content = JsonConverter<DownloadSWReqParam>.Instance.Serialize(downloadParam), status = IPCStatus.InProgress };
                _sendQueue.Enqueue(message);
                requestList.Enqueue(message);
                await stateMachine.Dispatch(new QEvent((int)CSignal.StartProgress));

                // Add WorkingList
                if (DriversVM.WorkingItemList.Any(i => i.GUID == drv.Guid))
                {
                    // A reused working entry is switched to Download and reset to stage Start with
                    // status Ready, so it counts as in progress again.
                    DriversVM.WorkingItemList.Where(i => i.GUID == drv.Guid).First().WorkingType = Model.WorkingType.Download;
                    DriversVM.WorkingItemList.Where(i => i.GUID == drv.Guid).First().CurrentInstallStage = InstallStage.Start;
                    DriversVM.WorkingItemList.Where(i => i.GUID == drv.Guid).First().CurrentInstallStatus = InstallStatus.Ready;
                }
                else
                {
                    DriversVM.WorkingItemList.Add(new Model.DriverItemModel { GUID = drv.Guid, WorkingType = Model.WorkingType.Download });
                }
                DriversVM.CurrentInProgressCount = DriversVM.WorkingItemList.Where(i => i.CurrentInstallStage != InstallStage.End).Count();

                // Update Downloading state
                if (DriversVM.DownloadingItemList.Any(i => i.GUID == drv.Guid))
                {
                    // A row already in the downloading list goes back to Ready; its progress then
                    // comes from the engine's broadcasts.
                    DriversVM.DownloadingItemList.Where(i => i.GUID == drv.Guid).First().CurrentInstallStatus = InstallStatus.Ready;
                }

                item.CurrentInstallStatus = InstallStatus.Waiting;
                TotalStatusText = "update";
            }
        }

        /// <summary>
        /// Only the GUID is sent. The reply builds a new model with images and screenshots and puts
        /// it in DriversVM.DetailModel.
        /// </summary>
        private async void OnRequestDriverDetail(object param)
        {
            Model.DriverItemModel selectedItem = param as Model.DriverItemModel;
            if (selectedItem != null)
            {
                DriverDisplayName request = new DriverDisplayName { Guid = selectedItem.GUID };
                Message newMsg = new Message { id = IPCMessage.RequestDriverDetail, content = JsonConverter<DriverDisplayName>.Instance.Serialize(request) };
                _sendQueue.Enqueue(newMsg);
                requestList.Enqueue(newMsg);
                await stateMachine.Dispatch(new QEvent((int)CSignal.StartSimpleRequest));
            }
        }

        /// <summary>
        /// Empties the driver entries before asking for a new list, so the reply can add every
        /// driver again without meeting stale rows.
        /// </summary>
        private async void OnRefreshDriverList(object param)
        {
            if (DriversVM.DriverDetailPageVMList != null)
            {
                // The query runs again on each pass and removes the first driver entry it finds,
                // until no driver entry is left. Entries of other categories stay in the list.
                while (DriversVM.DriverDetailPageVMList.Where(l => l.SWCate == SWCate.Driver).ToList().Count > 0)
                {
                    DriversVM.RemoveDriverItemFromList(DriversVM.DriverDetailPageVMList.Where(l => l.SWCate == SWCate.Driver).ToList().FirstOrDefault());
                }
            }
            Message message = new Message { id = IPCMessage.RequestDriverList };
            _sendQueue.Enqueue(message);
            requestList.Enqueue(message);
            await stateMachine.Dispatch(new QEvent((int)CSignal.StartSimpleRequest));
        }

        /// <summary>
        /// Searches only with a trimmed keyword of at least five characters. For example, " ab12 "
        /// trims to four characters and sends nothing, while " ab123 " sends "ab123".
        /// </summary>
        private async void OnGetSearchingModelList(object param)
        {
            string request = param as string;
            if (request != null)
            {
                request = request.Trim();
                if (!string.IsNullOrEmpty(request))
                {
                    if (request.Length >= 5)
                    {
                        Log.Verbose("RequestModelListBykeyword :  " + request);
                        // The keyword goes out as raw text, while the model name in the OS request
                        // below is serialized as a JSON string.
                        Message message = new Message { id = IPCMessage.RequestModelListByKeyword, content = request };
                        _sendQueue.Enqueue(message);
                        requestList.Enqueue(message);
                        await stateMachine.Dispatch(new QEvent((int)CSignal.StartSimpleRequest));
                    }
                }
            }
        }

        /// <summary>
        /// Sends two requests for one model name: its supported OS list and its model code. They
        /// share a single state-machine dispatch, and each reply fills its own property.
        /// </summary>
        private async void OnGetSearchingModelOSCodeList(object param)
        {
            string request = param as string;
            if (request != null)
            {
                Message message = new Message { id = IPCMessage.RequestSupportedOSByModel, content = JsonConverter<string>.Instance.Serialize(request) };
                _sendQueue.Enqueue(message);
                requestList.Enqueue(message);
                // Kept so that OnDownloadModelBundle can name the model, because only its code
                // comes back from the engine.
                _searchingModel = request;
                Message code = new Message { id = IPCMessage.RequestModelCodeByName, content = JsonConverter<string>.Instance.Serialize(request) };
                _sendQueue.Enqueue(code);
                requestList.Enqueue(code);
                await stateMachine.Dispatch(new QEvent((int)CSignal.StartSimpleRequest));
            }
        }
        private string _searchingModel;

        /// <summary>
        /// Needs an OS string and a model code already received. The bundle target combines the
        /// name last selected, that code and the chosen OS.
        /// </summary>
        private async void OnDownloadModelBundle(object param)
        {
            string os = param as string;
            if (os != null && !string.IsNullOrEmpty(LastModelCode))
            {
                DownloadTargetInfo target = new DownloadTargetInfo { ModelName = _searchingModel, ModelCode = LastModelCode, OS = os };
                Message message = new Message { id = IPCMessage.RequestBulkDownload, content = JsonConverter<DownloadTargetInfo>.Instance.Serialize(target) };
                _sendQueue.Enqueue(message);
                requestList.Enqueue(message);
                await stateMachine.Dispatch(new QEvent((int)CSignal.StartProgress));
            }
        }

        /// <summary>
        /// Local state is marked first, then CancelAll is sent. The reply removes ended and
        /// cancelled items from WorkingItemList.
        /// </summary>
        private async void OnCancelAllWorkingItems(object param)
        {
            foreach (var item in DriversVM.InstallingItemList.ToList().FindAll(i => i.CurrentInstallStage != InstallStage.End))
            {
                // Items still at stage Start with status Ready are left as they are, and so are
                // items already at stage End. In the installing and downloading lists, an item
                // whose status is already Done keeps it; in the working list below, it becomes
                // Cancel.
                if (item.CurrentInstallStage != InstallStage.Start || item.CurrentInstallStatus != InstallStatus.Ready)
                {
                    item.CurrentInstallStage = InstallStage.End;
                    item.CurrentInstallStatus = (item.CurrentInstallStatus == InstallStatus.Done) ? item.CurrentInstallStatus : InstallStatus.Cancel;
                }
            }

            foreach (var item in DriversVM.DownloadingItemList.ToList().FindAll(i => i.CurrentInstallStage != InstallStage.End))
            {
                if (item.CurrentInstallStage != InstallStage.Start || item.CurrentInstallStatus != InstallStatus.Ready)
                {
                    item.CurrentInstallStage = InstallStage.End;
                    item.CurrentInstallStatus = (item.CurrentInstallStatus == InstallStatus.Done) ? item.CurrentInstallStatus : InstallStatus.Cancel;
                }
            }

            foreach (Model.DriverItemModel item in DriversVM.WorkingItemList.Where(i => i.CurrentInstallStage != InstallStage.End))
            {
                if (item.CurrentInstallStage != InstallStage.Start || item.CurrentInstallStatus != InstallStatus.Ready)
                {
                    item.CurrentInstallStage = InstallStage.End;
                    item.CurrentInstallStatus = InstallStatus.Cancel;
                }
            }

            // Recomputed after all three passes. Items left at stage Start with status Ready still
            // count as in progress until the reply removes them or work on them ends.
            DriversVM.CurrentInProgressCount = DriversVM.WorkingItemList.Where(i => i.CurrentInstallStage != InstallStage.End).Count();

            // CancelAll carries no content, so the engine decides what it covers. Its reply prunes
            // the working list.
            Message newMsg = new Message { id = IPCMessage.CancelAll };
            _sendQueue.Enqueue(newMsg);
            requestList.Enqueue(newMsg);
            await stateMachine.Dispatch(new QEvent((int)CSignal.StartSimpleRequest));
        }

        /// <summary>
        /// Expects the GUID in both InstallingItemList and WorkingItemList. Both entries are marked
        /// cancelled before the cancel is sent.
        /// </summary>
        private async void OnCancelInstall(object param)
        {
            Model.DriverItemModel cancelingItem = param as Model.DriverItemModel;
            if (cancelingItem != null)
            {
                Model.DriverItemModel model = DriversVM.InstallingItemList.Find(i => i.GUID == cancelingItem.GUID);
                model.CurrentInstallStage = InstallStage.End;
                model.CurrentInstallStatus = InstallStatus.Cancel;

                Model.DriverItemModel workingItem = DriversVM.WorkingItemList.Where(i => i.GUID == cancelingItem.GUID).First();
                workingItem.CurrentInstallStage = InstallStage.End;
                workingItem.CurrentInstallStatus = InstallStatus.Cancel;

                DriversVM.CurrentInProgressCount = DriversVM.WorkingItemList.Where(i => i.CurrentInstallStage != InstallStage.End).Count();

                Message message = new Message { id = IPCMessage.CancelInstall, content = JsonConverter<Guid>.Instance.Serialize(cancelingItem.GUID) };
                _sendQueue.Enqueue(message);
                requestList.Enqueue(message);
                await stateMachine.Dispatch(new QEvent((int)CSignal.StartSimpleRequest));
            }
        }

        /// <summary>
        /// Expects the GUID in both DownloadingItemList and WorkingItemList. Both entries are
        /// marked cancelled before the cancel is sent.
        /// </summary>
        private async void OnCancelDownload(object param)
        {
            Model.DriverItemModel cancelingItem = param as Model.DriverItemModel;
            if (cancelingItem != null)
            {
                Model.DriverItemModel model = DriversVM.DownloadingItemList.Find(i => i.GUID == cancelingItem.GUID);
                model.CurrentInstallStage = InstallStage.End;
                model.CurrentInstallStatus = InstallStatus.Cancel;

                Model.DriverItemModel workingItem = DriversVM.WorkingItemList.Where(i => i.GUID == cancelingItem.GUID).First();
                workingItem.CurrentInstallStage = InstallStage.End;
                workingItem.CurrentInstallStatus = InstallStatus.Cancel;

                DriversVM.CurrentInProgressCount = DriversVM.WorkingItemList.Where(i => i.CurrentInstallStage != InstallStage.End).Count();
                Message message = new Message { id = IPCMessage.CancelDownload, content = JsonConverter<Guid>.Instance.Serialize(cancelingItem.GUID) };
                _sendQueue.Enqueue(message);
                requestList.Enqueue(message);
                await stateMachine.Dispatch(new QEvent((int)CSignal.StartSimpleRequest));
            }
        }

        /// <summary>
        /// Not recorded in requestList. The engine answers with an InitializeEngine reply, which then
        /// replays the newest pending request.
        /// </summary>
        private async void OnInitializeEngineCommand(object param)
        {
            Message newMsg = new Message { id = IPCMessage.InitializeEngine };
            _sendQueue.Enqueue(newMsg);
            // ReadStatus makes the state machine check the engine again, because this request does
            // not go through the simple-request path.
            await stateMachine.Dispatch(new QEvent((int)CSignal.ReadStatus));
        }

        /// <summary>
        /// The reply sets AutoUpdate and Notification from the engine's stored configuration.
        /// </summary>
        private async void OnGetSettingInfoCommand(object param)
        {
            Message newMsg = new Message { id = IPCMessage.RequestSettingInfo };
            _sendQueue.Enqueue(newMsg);
            requestList.Enqueue(newMsg);
            await stateMachine.Dispatch(new QEvent((int)CSignal.StartSimpleRequest));
        }

        /// <summary>
        /// The parameter must not be null, because its ToString result is what gets sent. The reply
        /// re-runs InitializeEngine so the engine status is read again.
        /// </summary>
        private async void OnSetSerialNumberCommand(object param)
        {
            Message newMsg = new Message { id = IPCMessage.SetSerialNumber, content = JsonConverter<string>.Instance.Serialize(param.ToString()) };
            _sendQueue.Enqueue(newMsg);
            requestList.Enqueue(newMsg);
            await stateMachine.Dispatch(new QEvent((int)CSignal.StartSimpleRequest));
        }

        private async void OnSetEulaCommand(object param)
        {
            // Acceptance is always sent as "Y". The reply re-runs InitializeEngine so the next
            // status the engine reports is handled.
            Message newMsg = new Message { id = IPCMessage.SetEULA, content = JsonConverter<string>.Instance.Serialize("Y") };
            _sendQueue.Enqueue(newMsg);
            requestList.Enqueue(newMsg);
            await stateMachine.Dispatch(new QEvent((int)CSignal.StartSimpleRequest));
        }
        private async void OnSetTutorialCommand(object param)
        {
            // Sent as local time in yyyyMMddTHHmmss form, a JSON string like every value the
            // engine stores.
            Message newMsg = new Message { id = IPCMessage.SetTutorial, content = JsonConverter<string>.Instance.Serialize(DateTime.Now.ToString("yyyyMMddTHHmmss")) };
            _sendQueue.Enqueue(newMsg);
            requestList.Enqueue(newMsg);
            await stateMachine.Dispatch(new QEvent((int)CSignal.StartSimpleRequest));
        }

        private async void OnSetAutoupdateCommand(object param)
        {
            // The parameter must be a boxed bool, because the cast throws for anything else. True
            // goes out as "Y" and false as "N".
            Message newMsg = new Message { id = IPCMessage.SetAutoUpdate, content = JsonConverter<string>.Instance.Serialize((bool)param ? "Y" : "N") };
            _sendQueue.Enqueue(newMsg);
            requestList.Enqueue(newMsg);
            await stateMachine.Dispatch(new QEvent((int)CSignal.StartSimpleRequest));
        }

        private async void OnSetNotificationCommand(object param)
        {
            // Same rule as the auto-update setter: a boxed bool is sent as "Y" or "N", and the
            // Notification property is not changed here.
            Message newMsg = new Message { id = IPCMessage.SetNotification, content = JsonConverter<string>.Instance.Serialize((bool)param ? "Y" : "N") };
            _sendQueue.Enqueue(newMsg);
            requestList.Enqueue(newMsg);
            await stateMachine.Dispatch(new QEvent((int)CSignal.StartSimpleRequest));
        }

        /// <summary>
        /// The content is a fresh GUID string, not JSON-serialized. It is called after the first
        /// InitializeEngine reply and after a resumed install ends, and its reply reloads the menu
        /// labels.
        /// </summary>
        internal async void OnRequestLanguageCommand(object param)
        {
            if (LanguageInitialized == false)
            {
                LanguageInitialized = false;
            }
            Message newMsg = new Message { id = IPCMessage.RequestLanguage, content = Guid.NewGuid().ToString() };
            _sendQueue.Enqueue(newMsg);
            requestList.Enqueue(newMsg);
            await stateMachine.Dispatch(new QEvent((int)CSignal.StartSimpleRequest));
        }

        /// <summary>
        /// Only shuts down the application. Nothing is sent to the engine.
        /// </summary>
        private async void OnLaunchServiceDownloadCommand(object param)
        {
            Application.Current.Shutdown();
        }
        #endregion

        #region Method
        /// <summary>
        /// Resolves an image name to a file URI on a pool thread. A cached copy under Images is
        /// used if there is one, otherwise the file is downloaded into that folder first. A name
        /// that resolves outside the folder or a failed download gives "", and any other failure
        /// returns the name unchanged.
        /// </summary>
        private async Task<string> GetImage(string imageFileName)
        {
            return await Task.Run(async () =>
              {
                  // The service address comes from the ImageServiceAddress app setting, with a
                  // built-in fallback when the setting is missing. The file name is appended as
                  // the filename query value.
                  string imageUri = string.Format("{0}filedownloader.aspx?type=IMG&filename={1}", System.Configuration.ConfigurationManager.AppSettings["ImageServiceAddress"] ?? "http://images.example/", imageFileName);

                  try
                  {
                      DataSourceManager i = DataSourceManager.Instance;
                      

                      // The cache folder is Images next to the assembly. Its full path is the base
                      // for the containment check below.
                      string imagesDir = new DirectoryInfo(Path.Combine(i.GetAssemblyDirectory(), "Images")).FullName;
                      String dirPath = Path.GetFullPath(Path.Combine(imagesDir, imageFileName));
                      // The root gets a trailing separator so that a sibling folder cannot pass
                      // the prefix test. With root C:\app\Images\, a name resolving to
                      // C:\app\ImagesX\a.png does not start with it and gives "".
                      string imagesRoot = imagesDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                      if (!dirPath.StartsWith(imagesRoot, StringComparison.OrdinalIgnoreCase))
                      {
                          return string.Empty;
                      }
                      if (File.Exists(dirPath))
                      {
                          // A '#' is escaped as %23, because a file URI would otherwise treat the
                          // rest of the path as a fragment.
                          return string.Format("file:///{0}", dirPath.Replace("#", "%23"));
                      }
                      else
                      {
                          try
                          {
                              using (var client = new System.Net.WebClient())
                              {
                                  // The download is written straight into the cache folder, so the
                                  // next call for the same name finds the file and skips the
                                  // network.
                                  client.DownloadFile(imageUri, dirPath);
                                  return string.Format("file:///{0}", dirPath.Replace("#", "%23"));
                              }
                          }
                          catch
                          {
                              return string.Empty;
                          }
                      }
                  }
                  catch (Exception)
                  {
                  }
                  // Reached only when the outer block throws, for example while resolving the
                  // paths, and the caller then gets the original name back.
                  return imageFileName;
              });
        }
        /// <summary>Convert default icon image</summary>
        ///
        /// <param name="cate">
        /// The cate.
        /// </param>
        /// <param name="keyword">
        /// The keyword.
        /// </param>
        private string ConvertDefaultIconImage(SWCate cate, string keyword = "")
        {
            // The category gives the starting icon: drivers get the driver icon, and every other
            // category gets the consulting icon. Keyword checks then run in a fixed order and the
            // first match wins, so "CHIPSET GRAPHIC" gives the chipset icon. An empty keyword
            // keeps the category icon.
            string stringBuilder = cate == SWCate.Driver ? "/MediaInstaller;component/Resource/400/ic_driver.scale-400.png" : "/MediaInstaller;component/Resource/400/ic_consulting.scale-400.png";

            // Each test upper-cases the keyword, except the WLAN exclusion in the LAN test, which
            // compares the keyword as given. For that reason the driver-list caller upper-cases
            // the keyword first. Then "WLAN CARD" skips the LAN icon and gets the wireless one.
            if (keyword.ToUpper().Contains("CHIPSET"))
            {
                stringBuilder = "/MediaInstaller;component/Resource/400/ic_chipset.scale-400.png";
            }
            else if (keyword.ToUpper().Contains("GRAPHIC"))
            {
                stringBuilder = "/MediaInstaller;component/Resource/400/ic_graphic.scale-400.png";
            }
            else if (keyword.ToUpper().Contains("SOUND"))
            {
                stringBuilder = "/MediaInstaller;component/Resource/400/ic_sound.scale-400.png";
            }
            else if (keyword.ToUpper().Contains("LAN") && !keyword.Contains("WLAN"))
            {
                stringBuilder = "/MediaInstaller;component/Resource/400/ic_lan.scale-400.png";
            }
            else if (keyword.ToUpper().Contains("WLAN"))
            {
                stringBuilder = "/MediaInstaller;component/Resource/400/ic_wirelesslan.scale-400.png";
            }
            else if (keyword.ToUpper().Contains("BLUETOOTH"))
            {
                stringBuilder = "/MediaInstaller;component/Resource/400/ic_bluetooth.scale-400.png";
            }
            else if (keyword.ToUpper().Contains("CAMERA"))
            {
                stringBuilder = "/MediaInstaller;component/Resource/400/ic_camera.scale-400.png";
            }
            else if (keyword.ToUpper().Contains("TOUCHPAD"))
            {
                stringBuilder = "/MediaInstaller;component/Resource/400/ic_touchpad.scale-400.png";
            }
            else if (keyword.ToUpper().Contains("TSP"))
            {
                stringBuilder = "/MediaInstaller;component/Resource/400/ic_touchscreen.scale-400.png";
            }
            else if (keyword.ToUpper().Contains("SENSOR"))
            {
                stringBuilder = "/MediaInstaller;component/Resource/400/ic_sensor.scale-400.png";
            }
            return stringBuilder;
        }

        #endregion

        private Random rd = new Random((int)DateTime.Now.Ticks);

        /// <summary>
        /// Only the driver sub-view model is created here. The queues, the request list and the
        /// state machine are field initializers, and nothing is subscribed until PrepareClient or
        /// Initialize runs.
        /// </summary>
        public MainPageViewModel()
        {
            DriversVM = new SubViews.DriversViewModel();
        }

        private void CreateQueue()
        {
        }
        /// <summary>
        /// Runs the startup exchange. The prepare machine calls the actions below to send client
        /// info and then the language request, each guarded by a 3-second timer. Replies come in
        /// through a local queue handler, and the result action stops the machine, unsubscribes
        /// that handler and raises CompletePrepareEvent. byEngine is passed to the machine's
        /// constructor.
        /// </summary>
        public void PrepareClient(string baseDir = null, bool byEngine = false)
        {
            // The handler waits for this flag before dispatching replies, because a reply can
            // arrive while the machine is still starting. The flag is set only after Start and a
            // short pause.
            bool smInitialized = false;
            PrepareStateMachine sm = new PrepareStateMachine(byEngine);
            MediaInstaller.Timer.SU3TimerInfo prepareTimer = null;
            Action onQueue = null;

            // Two fresh IDs are made for this run. The client-info one is sent as the second entry
            // of the parameter list, and the language one is sent JSON-serialized as the request
            // content.
            string msgIdInitClient = Guid.NewGuid().ToString();
            string msgIdReqLang = Guid.NewGuid().ToString();

            CreateQueue();

            // Sends the base directory and this run's ID as a JSON list of strings. The reply is
            // matched by message id and turned into ReceiveInitClientInfoResponse.
            sm.InitializeClientInfoAction += (PrepareStateMachine localSM) =>
            {
                List<string> lParams = new List<string> {
                    baseDir,
                    msgIdInitClient,
                };

                Message message = new Message { id = IPCMessage.InitializeClientInfo, content = JsonConverter<List<string>>.Instance.Serialize(lParams) };
                _sendQueue.Enqueue(message);
                requestList.Enqueue(message);

                // Any earlier timer is removed before a new one is added, so at most one prepare
                // timer is live. When it expires, the machine gets a TimerExpiredSignal that names
                // the timer.
                if (prepareTimer != null)
                {
                    MediaInstaller.Timer.SU3TimerMgr.Instance.RemoveTimer(prepareTimer);
                }
                prepareTimer = new MediaInstaller.Timer.SU3TimerInfo(new TimeSpan(0, 0, 3));
                prepareTimer.Expired += async (e) =>
                {
                    await sm.Dispatch(new TimerExpiredSignal() { Timer = e });
                };
                MediaInstaller.Timer.SU3TimerMgr.Instance.AddTimer(prepareTimer);
            };
            // Same pattern as the client-info action. The language request is recorded and a fresh
            // 3-second timer replaces any previous one.
            sm.RequestLanguageAction += (PrepareStateMachine localSM) =>
            {
                Message newMsg = new Message { id = IPCMessage.RequestLanguage, content = JsonConverter<string>.Instance.Serialize(msgIdReqLang) };
                _sendQueue.Enqueue(newMsg);
                requestList.Enqueue(newMsg);

                if (prepareTimer != null)
                {
                    MediaInstaller.Timer.SU3TimerMgr.Instance.RemoveTimer(prepareTimer);
                }
                prepareTimer = new MediaInstaller.Timer.SU3TimerInfo(new TimeSpan(0, 0, 3));
                prepareTimer.Expired += async (e) =>
                {
                    await sm.Dispatch(new TimerExpiredSignal() { Timer = e });
                };
                MediaInstaller.Timer.SU3TimerMgr.Instance.AddTimer(prepareTimer);

            };

            // Ends the exchange: the timer is removed, the machine is stopped and the queue
            // handler is detached before the result is raised. A second result would unsubscribe
            // nothing and raise the event again.
            sm.PrepareResultAction += (localSM, result) =>
            {
                if (prepareTimer != null)
                {
                    MediaInstaller.Timer.SU3TimerMgr.Instance.RemoveTimer(prepareTimer);
                    prepareTimer = null;
                }
                sm.Stop();
                // After this, the client queue feeds only handlers subscribed elsewhere, such as
                // OnSU3EngineMessageQueued.
                _recvQueue.Enqueued -= onQueue;
                CompletePrepareEvent?.Invoke(result);
            };

            // Called by the machine to drop the pending timer without starting a new one.
            sm.ResetTimer += () =>
            {
                if (prepareTimer != null)
                {
                    MediaInstaller.Timer.SU3TimerMgr.Instance.RemoveTimer(prepareTimer);
                    prepareTimer = null;
                }
            };
            sm.Failed += (o, a) => { };
            sm.Quiescent += (o, a) => { };

            // Drains the client queue until Dequeue returns null. Only client-info and language
            // replies are handled; any other message is taken off the queue and not handled here.
            onQueue = async () =>
            {
                while (true)
                {
                    Message msg = _recvQueue.Dequeue();
                    if (msg == null)
                    {
                        Thread.Sleep(10);
                        break;
                    }
                    Thread.Sleep(300);

                    switch (msg.id)
                    {
                        case IPCMessage.InitializeClientInfo:
                            {
                                // Every pending request with this id is removed, not just the
                                // first, unlike the main handler.
                                if (requestList.Exists(i => i.id == msg.id))
                                {
                                    requestList.RemoveAll(i => i.id == msg.id);
                                }

                                // Polls every 100 ms until PrepareClient has finished starting the
                                // machine, so the dispatch cannot reach a machine that has not
                                // started.
                                while (!smInitialized)
                                {
                                    await Task.Delay(100);
                                }

                                try
                                {
                                    await sm.Dispatch(new QEvent((int)PrepareSignals.ReceiveInitClientInfoResponse));
                                }
                                catch (Exception e)
                                {
                                    // A failed dispatch is logged with this method's reflected
                                    // class and name, and the loop goes on with the next message.
                                    string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                                    string methodName = MethodBase.GetCurrentMethod().Name;
                                    Log.Error(className + ">" + methodName + " : " + e.Message); Log.Verbose(e.StackTrace);
                                }
                            }
                            break;

                        case IPCMessage.RequestLanguage:
                            {
                                if (requestList.Exists(i => i.id == msg.id))
                                {
                                    requestList.RemoveAll(i => i.id == msg.id);
                                }
                                // The reply content is handed to the resource manager only while
                                // no language is loaded yet, so later language replies in this
                                // phase leave the strings as they are.
                                if (!LanguageInitialized)
                                {
                                    LocalizedStringManager.Instance.LoadMultilingualResource(msg.content.ToString());
                                    LanguageInitialized = true;
                                }
                                while (!smInitialized)
                                {
                                    await Task.Delay(100);
                                }

                                try {
                                    await sm.Dispatch(new QEvent((int)PrepareSignals.ReceiveLanguageRevision));
                                }
                                catch (Exception e)
                                {
                                    string className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                                    string methodName = MethodBase.GetCurrentMethod().Name;
                                    Log.Error(className + ">" + methodName + " : " + e.Message); Log.Verbose(e.StackTrace);
                                }
                            }
                            break;
                        default:
                            break;
                    }
                }
            };
            // Subscribed before the machine starts, so a reply that comes back early is queued and
            // waits for the flag instead of being missed.
            _recvQueue.Enqueued += onQueue;
            LanguageInitialized = false;
            #region Trace
            // Every event the prepare machine handles is traced through SMLogger under the
            // PrepareStateMachine type.
            sm.TraceEvent = (MethodInfo info, IQEvent evt) => SMLogger.TraceSM(typeof(MediaInstaller.StateMachine.PrepareStateMachine), info, evt);

            #endregion

            // Start triggers the first action, sending client info. The pause and the flag below
            // then release any reply handler waiting on smInitialized.
            sm.Start();

            Thread.Sleep(100);
            smInitialized = true;
        }
        /// <summary>
        /// A one-shot DispatcherTimer: the first tick disables it and then dispatches ReadStatus 3
        /// seconds after the call. Each call makes its own timer.
        /// </summary>
        private void RetryEngineCheck()
        {
            var _timer = new System.Windows.Threading.DispatcherTimer();
            _timer.Tick += async (st, et) =>
            {
                _timer.IsEnabled = false;
                await stateMachine.Dispatch(new QEvent((int)CSignal.ReadStatus));
            };
            _timer.Interval = new TimeSpan(0, 0, 3);
            _timer.Start();

        }
        private async Task MsgSendFailed()
        {
        }
        /// <summary>
        /// Wires the main reply handler and the state machine's events, then starts the machine. It
        /// runs only once per instance.
        /// </summary>
        internal void Initialize()
        {
            if (bInitialized)
            {
                return;
            }
            CreateQueue();

            // From here on every engine reply goes through OnSU3EngineMessageQueued. If the
            // prepare handler is still subscribed, both handlers drain the same queue.
            _recvQueue.Enqueued += OnSU3EngineMessageQueued;
            #region Trace
            stateMachine.TraceEvent = (MethodInfo info, IQEvent evt) => SMLogger.TraceSM(typeof(ClientStateMachine), info, evt);

            stateMachine.UnavailableEvent += OnUnavailable;
            stateMachine.LoadingEvent += OnLoading;
            stateMachine.CheckEngineEvent += OnCheckEngine;
            stateMachine.StandByEvent += OnStandByEvent;
            stateMachine.ResumeEvent += OnResumeEvent;
            stateMachine.StartCommunicatingEvent += OnStartCommunicatingEvent;
            stateMachine.StopCommunicatingEvent += OnStopCommunicatingEvent;
            stateMachine.RunningEvent += OnRunningEvent;
            stateMachine.CancelingEvent += OnCancelingEvent;
            stateMachine.StartSimpleRequestEvent += OnStartSimpleRequestEvent;
            stateMachine.FinishedSimpleRequestEvent += OnFinishedSimpleRequestEvent;
            #endregion

            // The machine is started only after all events are attached, so the transitions at
            // start reach the handlers below.
            stateMachine.Start();

            bInitialized = true;
        }
        /// <summary>
        /// Drains the queue on the thread that raised Enqueued and posts each message to the UI
        /// thread with BeginInvoke. The loop does not wait for that handling, and it returns when
        /// Dequeue yields null.
        /// </summary>
        private void OnSU3EngineMessageQueued()
        {
            while (true)
            {
                Message msg = _recvQueue.Dequeue();
                if (msg == null)
                {
                    Thread.Sleep(10);
                    break;
                }
                // msg is declared inside the loop, so each posted delegate keeps its own message.
                // Handling, list updates and dispatches all run on the UI thread.
                Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
                {
                    Log.Verbose("Receive Message: " + msg.id.ToString());
                    // Only the first pending request with the reply's id is removed, so two
                    // requests of the same kind need two replies to clear.
                    if (requestList.Exists(i => i.id == msg.id))
                    {
                        requestList.Remove(requestList.Find(i => i.id == msg.id));
                    }
                    // Any reply proves the engine is reachable, so the retry budget used by
                    // OnUnavailable is refilled.
                    retryCnt = 5;
                    switch (msg.id)
                    {
                        #region SM Area
                        case IPCMessage.InitializeEngine:
                            {
                                // An init result also answers any outstanding engine status
                                // request, so every CheckStatus entry is cleared, not just
                                // one.
                                if (requestList.Exists(i => i.id == IPCMessage.CheckStatus))
                                {
                                    requestList.RemoveAll(i => i.id == IPCMessage.CheckStatus);
                                }
                                await stateMachine.Dispatch(new QEvent((int)CSignal.ReadStatus));
                                // On the first init reply, the language is requested. After that,
                                // only the newest pending request is resent and the list is
                                // emptied. For example, with settings and driver-list requests
                                // pending, only the driver-list request is resent and both entries
                                // are dropped.
                                if (!Initialized)
                                {
                                    OnRequestLanguageCommand(null);
                                    Initialized = true;
                                }
                                else if (requestList.Count > 0)
                                {
                                    _sendQueue.Enqueue(requestList[requestList.Count - 1]);
                                    requestList.Clear();
                                }
                            }
                            break;
                        case IPCMessage.EngineIdle:
                        case IPCMessage.EngineRunning:
                            {
                                if (requestList.Exists(i => i.id == IPCMessage.CheckStatus))
                                {
                                    requestList.RemoveAll(i => i.id == IPCMessage.CheckStatus);
                                }
                                // A status reply after an outage restores availability and hides
                                // the dialog.
                                if (!EngineAvailable)
                                {
                                    EngineAvailable = true;
                                    DialogEnabled = false;
                                }

                                // The content is one EngineStatus value, and each status maps to
                                // one state-machine signal. Values not listed in the switch change
                                // nothing.
                                SU3.EngineStatus engineStatus = JsonConverter<SU3.EngineStatus>.Instance.Deserialize(msg.content);
                                Log.Verbose("EngineRunning Content: " + engineStatus.ToString());
                                switch (engineStatus)
                                {
                                    case EngineStatus.IDLE:
                                        {
                                            // Loading is set before the move to StandBy, and
                                            // OnStandByEvent clears it again.
                                            Loading = true;
                                            await stateMachine.Dispatch(new QEvent((int)CSignal.ReadStatusCompleted));
                                        }
                                        break;
                                    case EngineStatus.BUSY:
                                        {
                                            await stateMachine.Dispatch(new QEvent((int)CSignal.Loading));
                                        }
                                        break;
                                    case EngineStatus.NEED_EULA:
                                        {
                                            await stateMachine.Dispatch(new QEvent((int)CSignal.NeedEula));
                                        }
                                        break;
                                    case EngineStatus.NEED_TUTORIAL:
                                        {
                                            await stateMachine.Dispatch(new QEvent((int)CSignal.NeedShowTutorial));
                                        }
                                        break;
                                    case EngineStatus.NEED_SERIALNUMBER:
                                        {
                                            await stateMachine.Dispatch(new QEvent((int)CSignal.NeedSerialNumber));
                                        }
                                        break;
                                    case EngineStatus.NEED_RESUME:
                                        {
                                            await stateMachine.Dispatch(new QEvent((int)CSignal.NeedResume));
                                        }
                                        break;
                                    case EngineStatus.SYSTEM_ERROR:
                                        {
                                            await stateMachine.Dispatch(new QEvent((int)CSignal.NeedToShowError));
                                        }
                                        break;
                                    case EngineStatus.NOT_SUPPORT:
                                        {
                                            await stateMachine.Dispatch(new QEvent((int)CSignal.NotSupport));
                                        }
                                        break;
                                    case EngineStatus.NEED_REBOOT:
                                        {
                                            await stateMachine.Dispatch(new QEvent((int)CSignal.NeedReboot));
                                        }
                                        break;
                                    default:
                                        {

                                        }
                                        break;
                                }
                            }
                            break;
                        #endregion

                        case IPCMessage.RequestDriverList:
                            {
                                // The simple request ends before parsing, so Loading clears even
                                // when the content is not a list.
                                await stateMachine.Dispatch(new QEvent((int)CSignal.EndSimpleRequest));
                                List<DriverDisplayName> driverList = JsonConverter<List<DriverDisplayName>>.Instance.Deserialize(msg.content);
                                if (driverList != null)
                                {
                                    foreach (DriverDisplayName info in driverList)
                                    {
                                        // Entries whose result is Default are skipped and never
                                        // appear in the view.
                                        if (info.ResultStatus == InstallResultType.Default)
                                        {
                                            continue;
                                        }
                                        Model.DriverItemModel drvItem = new Model.DriverItemModel { GUID = info.Guid, Cis = info.CIS, Rev = info.REV, SWCate = info.SWCate, Thumbnail = info.Thumbnail, DriverName = info.Name, Size = info.Size, InstallResultType = info.ResultStatus, CurrentInstallStage = info.Stage };
                                        if (string.IsNullOrEmpty(info.Thumbnail))
                                        {
                                            if (info.Keyword != null)
                                            {
                                                // The keyword is upper-cased before the icon lookup,
                                                // so the LAN and WLAN tests compare the same form.
                                                drvItem.Thumbnail = ConvertDefaultIconImage(SWCate.Driver, info.Keyword.ToUpper());
                                            }
                                            else
                                            {
                                                drvItem.Thumbnail = ConvertDefaultIconImage(SWCate.Driver);
                                            }
                                        }
                                        else
                                        {
                                            // The thumbnail becomes a local file URI, "" when the
                                            // download fails or the name resolves outside the
                                            // image folder, or the name itself when resolving
                                            // fails.
                                            drvItem.Thumbnail = await GetImage(info.Thumbnail);
                                        }
                                        DriversVM.AddDriverItemToList(drvItem);
                                    }

                                    // A resume that was waiting for the list goes out only after
                                    // every driver row has been added.
                                    if (NeedToResume)
                                    {
                                        OnResumeInstall(null);
                                    }
                                }

                                // Recomputed even when the list failed to parse. Install-all is
                                // possible when any driver is not Latest and is idle (stage
                                // Start) or finished (stage End).
                                DriversVM.CanInstallAll = DriversVM.DriverDetailPageVMList.Any(i => (i.CurrentInstallStage == InstallStage.End || i.CurrentInstallStage == InstallStage.Start)
                                    && i.InstallResultType != InstallResultType.INSTALLED
                                    && i.SWCate == SWCate.Driver);
                                // Install-all starts here at most once per setting, because the
                                // EULA flag is cleared before the call.
                                if (DriversVM.CanInstallAll && EulaVM != null && EulaVM.IsAutoInstallDriver)
                                {
                                    EulaVM.IsAutoInstallDriver = false;
                                    OnInstallAllDriverItem(null);
                                }
                            }
                            break;

                        case IPCMessage.RequestDriverDetail:
                            {
                                await stateMachine.Dispatch(new QEvent((int)CSignal.EndSimpleRequest));
                                ItemDetailInfo detailInfo = JsonConverter<ItemDetailInfo>.Instance.Deserialize(msg.content);
                                if (detailInfo != null)
                                {
                                    try
                                    {
                                        new Version(detailInfo.Version);
                                    }
                                    catch (Exception)
                                    {
                                        detailInfo.Version = "0.0.0.0";
                                    }


                                    Model.DriverItemModel drv = new Model.DriverItemModel { GUID = detailInfo.Guid, Cis = detailInfo.CIS, Rev = detailInfo.REV, SWCate = detailInfo.SWCate, MultiLangTitle = detailInfo.MultiLangTitle, MultiLangDesc = detailInfo.MultiLangDesc, Thumbnail = detailInfo.Thumbnail, Version = detailInfo.Version, Size = detailInfo.Size };
                                    if (string.IsNullOrEmpty(detailInfo.Thumbnail))
                                    {
                                        if (detailInfo.Keyword != null)
                                        {
                                            drv.Thumbnail = ConvertDefaultIconImage(drv.SWCate, detailInfo.Keyword);
                                        }
                                        else
                                        {
                                            drv.Thumbnail = ConvertDefaultIconImage(drv.SWCate);
                                        }
                                    }
                                    else
                                    {
                                        drv.Thumbnail = await GetImage(detailInfo.Thumbnail);
                                    }

                                    
                                    // Each non-empty screenshot name is resolved through GetImage
                                    // in order and added as an image source.
                                    foreach (var screen in detailInfo.ScreenShot)
                                    {
                                        if (!string.IsNullOrEmpty(screen))
                                        {
                                            drv.Screenshots.Add(new ImageSource<string>(await GetImage(screen)));
                                        }
                                    }

                                    // A driver takes its result type from its row in the driver
                                    // list, and First expects that row to be there. Other
                                    // categories get Default.
                                    drv.InstallResultType = drv.SWCate == SWCate.Driver ? DriversVM.DriverDetailPageVMList.Where(l => l.GUID == drv.GUID).First().InstallResultType : InstallResultType.Default;
                                    // The detail shows Waiting when an installing or downloading
                                    // row for the same GUID is queued, and Ready otherwise.
                                    if (DriversVM.InstallingItemList.Any(i => i.GUID == drv.GUID && i.CurrentInstallStatus == InstallStatus.Waiting) ||
                                        DriversVM.DownloadingItemList.Any(i => i.GUID == drv.GUID && i.CurrentInstallStatus == InstallStatus.Waiting))
                                    {
                                        drv.CurrentInstallStatus = InstallStatus.Waiting;
                                    }
                                    else
                                    {
                                        drv.CurrentInstallStatus = InstallStatus.Ready;
                                    }

                                    DriversVM.DetailModel = drv;
                                }
                            }
                            break;

                        case IPCMessage.RequestInstallItem:
                        case IPCMessage.RequestResumeInstallItem:
                        case IPCMessage.RequestSingleDownload:
                            {
                                // End means the engine finished the batch, and so does Error with
                                // a list (some items failed). The content is either a list of
                                // finished drivers or, for a download, a single
                                // DownloadSWRespParam.
                                if (msg.status == IPCStatus.End || msg.status == IPCStatus.Error && JsonConverter<List<DriverDisplayName>>.Instance.Deserialize(msg.content) != null)
                                {
                                    List<DriverDisplayName> itemList = JsonConverter<List<DriverDisplayName>>.Instance.Deserialize(msg.content);

                                    if (itemList != null)
                                    {
                                        // Progress stops before the rows are updated. The working
                                        // and installing rows of each listed driver then end at
                                        // stage End with status Done and the engine's result type.
                                        NeedToResume = false;
                                        await stateMachine.Dispatch(new QEvent((int)CSignal.StopProgress));

                                        foreach (DriverDisplayName updateInfo in itemList)
                                        {
                                            // Update InstallingList
                                            if (DriversVM.InstallingItemList.Any(i => i.GUID == updateInfo.Guid))
                                            {
                                                Model.DriverItemModel updateItem = DriversVM.InstallingItemList.Find(i => i.GUID == updateInfo.Guid);

                                                updateItem.InstallResultType = updateInfo.ResultStatus;
                                                updateItem.CurrentInstallStage = InstallStage.End;
                                                updateItem.CurrentInstallStatus = InstallStatus.Done;
                                            }

                                            // Update WorkingList
                                            if (DriversVM.WorkingItemList.Any(i => i.GUID == updateInfo.Guid))
                                            {
                                                Model.DriverItemModel updateItem = DriversVM.WorkingItemList.Where(i => i.GUID == updateInfo.Guid).First();

                                                updateItem.InstallResultType = updateInfo.ResultStatus;
                                                updateItem.CurrentInstallStage = InstallStage.End;
                                                updateItem.CurrentInstallStatus = InstallStatus.Done;
                                                DriversVM.CurrentInProgressCount = DriversVM.WorkingItemList.Where(i => i.CurrentInstallStage != InstallStage.End).Count();
                                            }
                                        }

                                        // A finished resume asks for the language again.
                                        // Otherwise, after a one-second pause, the driver list is
                                        // refreshed, but only while SelectedIndex is 0 or below.
                                        if (msg.id == IPCMessage.RequestResumeInstallItem)
                                        {
                                            OnRequestLanguageCommand(null);
                                        }
                                        else if (SelectedIndex <= 0)
                                        {
                                            System.Threading.Thread.Sleep(1000);
                                            OnRefreshDriverList(null);
                                        }
                                    }
                                    else
                                    {
                                        // When the content does not yield a driver list, it is
                                        // read as a download result, and that item is reported as
                                        // Done at 100 percent.
                                        DownloadSWRespParam result = JsonConverter<DownloadSWRespParam>.Instance.Deserialize(msg.content);
                                        if (result != null)
                                        {
                                            InstallItemInfo item = new InstallItemInfo
                                            {
                                                Guid = result.Id,
                                                Stage = InstallStage.End,
                                                Percentage = 100,
                                                Status = InstallStatus.Done,
                                            };
                                            // The whole download is reported as one final update.
                                            // Progress stops only when the result parses.
                                            DriversVM.UpdateDownloadingItem(item);
                                            await stateMachine.Dispatch(new QEvent((int)CSignal.StopProgress));
                                        }
                                    }
                                }
                                else if (msg.status == IPCStatus.InProgress)
                                {
                                    // Use Receive message broadcasting.
                                    List<InstallItemInfo> itemList = JsonConverter<List<InstallItemInfo>>.Instance.Deserialize(msg.content);

                                    // Progress broadcasts carry either a list of InstallItemInfo
                                    // for installs or one DownloadSWProgress for a download. Only
                                    // GUIDs not yet in WorkingItemList are added here; existing
                                    // entries are updated through UpdateInstallingItem.
                                    if (itemList != null)
                                    {
                                        foreach (InstallItemInfo updateInfo in itemList)
                                        {
                                            // A model is built for each report but added only for
                                            // GUIDs new to the working set, and the count is
                                            // recomputed after each addition.
                                            Model.DriverItemModel model = new Model.DriverItemModel { GUID = updateInfo.Guid, Cis = updateInfo.CISCode, CurrentInstallStage = updateInfo.Stage, CurrentInstallStatus = updateInfo.Status, Percentage = updateInfo.Percentage };
                                            if (!DriversVM.WorkingItemList.Any(i => i.GUID == model.GUID))
                                            {
                                                DriversVM.WorkingItemList.Add(model);
                                                DriversVM.CurrentInProgressCount = DriversVM.WorkingItemList.Where(i => i.CurrentInstallStage != InstallStage.End).Count();
                                            }
                                        }
                                        // The full list then goes to UpdateInstallingItem, which
                                        // updates rows that already exist with the reported stage,
                                        // status and percentage.
                                        DriversVM.UpdateInstallingItem(itemList, IPCStatus.InProgress);
                                    }
                                    else
                                    {
                                        SU3.DownloadSWProgress res = JsonConverter<SU3.DownloadSWProgress>.Instance.Deserialize(msg.content);
                                        if (res != null)
                                        {
                                            // Stages are mapped as follows: Clean becomes Process,
                                            // Download stays Download, and every other download
                                            // stage becomes End.
                                            SU3.InstallItemInfo item = new InstallItemInfo
                                            {
                                                Guid = res.ReqId,
                                                CISCode = res.ItemInfo.CISCode,
                                                Percentage = res.ItemInfo.Percentage,
                                                Stage = res.Stage == DownloadStage.Clean ? InstallStage.Process : res.Stage == DownloadStage.Download ? InstallStage.Download : InstallStage.End,
                                                Status = res.ItemInfo.Status
                                            };
                                            DriversVM.UpdateDownloadingItem(item);
                                        }

                                    }
                                }
                                else if (msg.status == IPCStatus.Reboot || msg.status == IPCStatus.Retry)
                                {
                                    // The batch ended with items that wait for a restart, or that
                                    // are to be made again later; the content is their last
                                    // progress.
                                    NeedToResume = false;
                                    List<InstallItemInfo> itemList = JsonConverter<List<InstallItemInfo>>.Instance.Deserialize(msg.content);
                                    if (itemList != null)
                                    {
                                        DriversVM.UpdateInstallingItem(itemList, msg.status);
                                    }
                                    // Reboot moves the machine to the reboot state, and Retry only
                                    // stops progress.
                                    await stateMachine.Dispatch(new QEvent((int)(msg.status == IPCStatus.Reboot ? CSignal.NeedReboot : CSignal.StopProgress)));
                                }
                                else if (msg.status == IPCStatus.Ready)
                                {
                                    List<InstallItemInfo> itemList = JsonConverter<List<InstallItemInfo>>.Instance.Deserialize(msg.content);

                                    if (itemList != null)
                                    {
                                        // Work the engine already holds is added to the working
                                        // set with its reported stage and status, so
                                        // CurrentInProgressCount covers it.
                                        foreach (InstallItemInfo updateInfo in itemList)
                                        {
                                            Model.DriverItemModel model = new Model.DriverItemModel { GUID = updateInfo.Guid, Cis = updateInfo.CISCode, CurrentInstallStage = updateInfo.Stage, CurrentInstallStatus = updateInfo.Status, Percentage = updateInfo.Percentage };
                                            if (!DriversVM.WorkingItemList.Any(i => i.GUID == model.GUID))
                                            {
                                                DriversVM.WorkingItemList.Add(model);
                                                DriversVM.CurrentInProgressCount = DriversVM.WorkingItemList.Where(i => i.CurrentInstallStage != InstallStage.End).Count();
                                            }
                                        }

                                        // A Ready-status reply lists work the engine already
                                        // holds. A pending resume is sent only after those items
                                        // are in WorkingItemList.
                                        if (NeedToResume)
                                        {
                                            OnResumeInstall(null);
                                        }
                                    }
                                }
                                else
                                {
                                    if (msg.status == IPCStatus.Error && msg.id == IPCMessage.RequestSingleDownload)
                                    {
                                        // A cancelled or failed download has ended its own row with
                                        // its last report; install rows are left alone.
                                        await stateMachine.Dispatch(new QEvent((int)CSignal.StopProgress));
                                    }
                                    else if (msg.status == IPCStatus.Error)
                                    {
                                        // Error without a list means the engine aborted the batch,
                                        // and the content is the ErrorMessageType reason. NeedToResume is
                                        // cleared first so the aborted work is not resumed.
                                        NeedToResume = false;
                                        await stateMachine.Dispatch(new QEvent((int)CSignal.StopProgress));
                                        ErrorMessageType errorMessageType = JsonConverter<ErrorMessageType>.Instance.Deserialize(msg.content);
                                        // The low-battery reason opens a dialog without a cancel
                                        // option, with its localized title and text. Other reasons
                                        // show no dialog.
                                        if (errorMessageType == ErrorMessageType.System_LowBattery)
                                        {
                                            DialogEnabled = true;
                                            DialogTitle = LocalizedStringManager.Instance.GetString("PopupBatteryLogWrn_Title_ConnectPowerCable");
                                            DialogDesc = LocalizedStringManager.Instance.GetString("PopupBatteryLogWrn_Msg_ConnectPowerCable");
                                            CurrentDialogStatus = DialogStatus.LowBattery;
                                            DialogEnableCancel = false;
                                        }

                                        // Installing items that are also in the working set are
                                        // marked Retry with the error. Every installing
                                        // item, marked or not, is passed back to
                                        // AddDriverItemToList. The ToList copies give each loop a
                                        // snapshot to iterate.
                                        foreach (Model.DriverItemModel dim in DriversVM.InstallingItemList.ToList())
                                        {
                                            if (DriversVM.WorkingItemList.ToList().Exists(i => i.GUID == dim.GUID))
                                            {
                                                dim.CurrentInstallStage = InstallStage.End;
                                                dim.CurrentInstallStatus = InstallStatus.Retry;
                                                dim.ErrorType = errorMessageType;
                                            }
                                            DriversVM.AddDriverItemToList(dim);
                                        }

                                        // Every working item ends at stage End, so
                                        // CurrentInProgressCount reaches zero. Items already
                                        // cancelled keep that status rather than Retry.
                                        foreach (Model.DriverItemModel workingItem in DriversVM.WorkingItemList.ToList())
                                        {
                                            workingItem.ErrorType = errorMessageType;
                                            workingItem.CurrentInstallStage = InstallStage.End;
                                            if (workingItem.CurrentInstallStatus != InstallStatus.Cancel)
                                            {
                                                workingItem.CurrentInstallStatus = InstallStatus.Retry;
                                            }
                                            DriversVM.CurrentInProgressCount = DriversVM.WorkingItemList.Where(i => i.CurrentInstallStage != InstallStage.End).Count();
                                        }
                                    }
                                }
                            }
                            break;

                        #region Send Working and Response message ------------

                        case IPCMessage.SetTutorial:
                            {
                                // The tutorial reply ends both the simple request and any progress
                                // state.
                                await stateMachine.Dispatch(new QEvent((int)CSignal.EndSimpleRequest));
                                await stateMachine.Dispatch(new QEvent((int)CSignal.StopProgress));
                            }
                            break;
                        case IPCMessage.SetSerialNumber:
                            {
                                await stateMachine.Dispatch(new QEvent((int)CSignal.EndSimpleRequest));
                                // The engine status is read again after a serial number, so the
                                // next requirement the engine reports is handled.
                                InitializeEngineCommand.Execute(null);
                            }
                            break;
                        case IPCMessage.SetEULA:
                            {
                                await stateMachine.Dispatch(new QEvent((int)CSignal.EndSimpleRequest));
                                // Accepting the EULA also re-runs the engine initialization so the
                                // status after acceptance is read.
                                InitializeEngineCommand.Execute(null);
                            }
                            break;
                        case IPCMessage.SetAutoUpdate:
                        case IPCMessage.SetNotification:
                        case IPCMessage.RequestOpenSingleDownload:
                        case IPCMessage.CancelDownload:
                            {
                                // These replies only end the simple request; their content is not
                                // read.
                                await stateMachine.Dispatch(new QEvent((int)CSignal.EndSimpleRequest));
                            }
                            break;

                        case IPCMessage.RequestLanguage:
                            {
                                await stateMachine.Dispatch(new QEvent((int)CSignal.EndSimpleRequest));
                                // Resources load only the first time. The menu labels below are
                                // refreshed on every language reply.
                                if (!LanguageInitialized)
                                {
                                    LocalizedStringManager.Instance.LoadMultilingualResource(msg.content.ToString());
                                    LanguageInitialized = true;
                                }
                                Menu_Driver = LocalizedStringManager.Instance.GetString("Main_AllSoftware").ToString();
                                Menu_App = LocalizedStringManager.Instance.GetString("Main_Title_QuavilorApps").ToString();
                                Menu_Setting = LocalizedStringManager.Instance.GetString("Main_Title_Settings").ToString();

                                // Switches to panel 0 only while no panel has been selected. An
                                // exception thrown by a panel handler is caught here.
                                try { if (SelectedIndex == -1) {
                                        this.ChangePanelEvent?.Invoke(0);}
                                }
                                catch (Exception ex) { var error = ex.Message; }
                                
                                LanguageInitialized = true;
                            }
                            break;

                        case IPCMessage.RequestModelListByKeyword:
                            {
                                await stateMachine.Dispatch(new QEvent((int)CSignal.EndSimpleRequest));
                                // A reply that is not a list gives an empty collection, so the
                                // view never binds to null.
                                SearchingModelList = new ObservableCollection<string>(JsonConverter<List<string>>.Instance.Deserialize(msg.content) ?? new List<string>());
                            }
                            break;
                        case IPCMessage.RequestSupportedOSByModel:
                            {
                                await stateMachine.Dispatch(new QEvent((int)CSignal.EndSimpleRequest));
                                SearchingModelOSList = new ObservableCollection<string>(JsonConverter<List<string>>.Instance.Deserialize(msg.content) ?? new List<string>());
                            }
                            break;
                        case IPCMessage.RequestModelCodeByName:
                            {
                                await stateMachine.Dispatch(new QEvent((int)CSignal.EndSimpleRequest));
                                // A reply that does not parse gives "", which keeps the bundle
                                // download disabled.
                                LastModelCode = JsonConverter<string>.Instance.Deserialize(msg.content) ?? "";
                            }
                            break;
                        case IPCMessage.RequestSettingInfo:
                            {
                                await stateMachine.Dispatch(new QEvent((int)CSignal.EndSimpleRequest));
                                SU3.Data.SU3Config settings = JsonConverter<SU3.Data.SU3Config>.Instance.Deserialize(msg.content);
                                if (settings != null)
                                {
                                    // An empty value or "Y" in any case counts as on, so "y" is on
                                    // and "N" is off.
                                    AutoUpdate = string.IsNullOrEmpty(settings.AutoUpdate) || settings.AutoUpdate.ToUpper() == "Y";
                                    Notification = string.IsNullOrEmpty(settings.Notification) || settings.Notification.ToUpper() == "Y";
                                }
                            }
                            break;
                        case IPCMessage.RequestBulkDownload:
                            {
                                // Progress keeps the page busy; the end of the bundle, made or not,
                                // ends it.
                                if (msg.status != IPCStatus.InProgress)
                                {
                                    // Bundle replies end the simple request path only through
                                    // StopProgress, and only when their status is not InProgress.
                                    await stateMachine.Dispatch(new QEvent((int)CSignal.StopProgress));
                                }
                            }
                            break;
                        case IPCMessage.CancelInstall:
                            {
                                // The install row named by the reply's GUID is marked cancelled;
                                // Find expects that row to exist. Then every ended or cancelled
                                // working entry is removed, walking backwards so RemoveAt does not
                                // shift entries still to be visited.
                                Model.DriverItemModel dim = DriversVM.InstallingItemList.Find(i => i.GUID == JsonConverter<Guid>.Instance.Deserialize(msg.content));
                                dim.CurrentInstallStatus = InstallStatus.Cancel;
                                for (int i = DriversVM.WorkingItemList.Count - 1; i >= 0; i--)
                                {
                                    if (DriversVM.WorkingItemList[i].CurrentInstallStage == InstallStage.End ||
                                        DriversVM.WorkingItemList[i].CurrentInstallStatus == InstallStatus.Cancel)
                                    {
                                        DriversVM.WorkingItemList.RemoveAt(i);
                                    }
                                }

                                DriversVM.CurrentInProgressCount = DriversVM.WorkingItemList.Where(i => i.CurrentInstallStage != InstallStage.End).Count();
                                await stateMachine.Dispatch(new QEvent((int)CSignal.EndSimpleRequest));
                            }
                            break;
                        case IPCMessage.CancelAll:
                            {
                                // The CancelAll reply clears Loading first, before the working
                                // entries are pruned and the simple request ends.
                                Loading = false;

                                // Walking backwards stops RemoveAt from shifting entries not yet
                                // visited. With three items, removing index 2 and then 1 leaves
                                // index 0 valid. Ended and cancelled items leave
                                // the working list.
                                for (int i = DriversVM.WorkingItemList.Count - 1; i >= 0; i--)
                                {
                                    if (DriversVM.WorkingItemList[i].CurrentInstallStage == InstallStage.End ||
                                        DriversVM.WorkingItemList[i].CurrentInstallStatus == InstallStatus.Cancel)
                                    {
                                        DriversVM.WorkingItemList.RemoveAt(i);
                                    }
                                }

                                DriversVM.CurrentInProgressCount = DriversVM.WorkingItemList.Where(i => i.CurrentInstallStage != InstallStage.End).Count();
                                await stateMachine.Dispatch(new QEvent((int)CSignal.EndSimpleRequest));
                            }
                            break;

                        #endregion
                    }
                }));
            }
        }
        /// <summary>
        /// Each unavailable report hides the busy state and uses one retry. Starting from 5, the
        /// first four reports leave 4, 3, 2 and 1 and schedule a recheck. The fifth leaves 0 and
        /// raises ShowServiceDownloadEvent, and later reports keep raising it until a reply refills
        /// the count.
        /// </summary>
        private async void OnUnavailable()
        {
            EngineAvailable = false;
            Loading = false;
            retryCnt--;
            retryCnt = retryCnt < 0 ? 0 : retryCnt;
            if (retryCnt > 0)
            {
                RetryEngineCheck();
            }
            else
            {
                ShowServiceDownloadEvent?.Invoke();
            }
        }

        /// <summary>
        /// The engine is busy, so its status is read again after 3 seconds while the busy indicator
        /// stays on.
        /// </summary>
        private void OnLoading()
        {
            Loading = true;
            RetryEngineCheck();
        }

        /// <summary>
        /// The indicator is turned on only while the engine is believed available, which keeps the
        /// unavailable view free of a spinner. The CheckStatus request is recorded so status
        /// replies can clear it.
        /// </summary>
        private void OnCheckEngine()
        {
            if (EngineAvailable)
            {
                Loading = true;
            }
            Message newMsg = new Message { id = IPCMessage.CheckStatus };
            _sendQueue.Enqueue(newMsg);
            requestList.Enqueue(newMsg);
        }

        /// <summary>
        /// Entering stand-by restores availability and clears the dialog and busy state.
        /// CanInstallAll is recomputed before the one-time auto install is checked.
        /// </summary>
        private void OnStandByEvent()
        {
            if (EngineAvailable == false)
            {
                EngineAvailable = true;
            }

            DialogEnabled = false;
            Loading = false;

            DriversVM.OnCanInstallAllCommand(null);
            if (DriversVM.CanInstallAll == true && EulaVM != null && EulaVM.IsAutoInstallDriver)
            {
                EulaVM.IsAutoInstallDriver = false;
                OnInstallAllDriverItem(null);
            };
        }
        private void OnStartCommunicatingEvent()
        {
        }
        private void OnStopCommunicatingEvent()
        {
        }
        private void OnRunningEvent(Message message)
        {
        }
        private void OnCancelingEvent()
        {
        }

        /// <summary>
        /// The simple-request start and finish events only drive the busy indicator.
        /// </summary>
        private void OnStartSimpleRequestEvent()
        {
            Loading = true;
        }

        private void OnFinishedSimpleRequestEvent()
        {
            Loading = false;
        }
        /// <summary>
        /// The reboot request is recorded like the others but dispatches no signal.
        /// </summary>
        public void OnRebootEvent()
        {
            Message newMsg = new Message { id = IPCMessage.RequestSystemReboot };
            _sendQueue.Enqueue(newMsg);
            requestList.Enqueue(newMsg);
        }
        private async void OnResumeEvent()
        {
            // Set so that the next driver list or Ready-status reply sends RequestResumeInstallItem.
            // A list that came before this status is already filled, so the resume goes out now.
            // The language request below carries no content, unlike the other language requests.
            NeedToResume = true;
            if (DriversVM.DriverDetailPageVMList.Any(i => i.SWCate == SWCate.Driver))
            {
                OnResumeInstall(null);
            }
            if (EngineAvailable == false)
            {
                EngineAvailable = true;
                DialogEnabled = false;
            }
            // The simple-request state is entered before the language request below is queued, so
            // its reply ends that state through the language branch.
            await stateMachine.Dispatch(new QEvent((int)CSignal.StartSimpleRequest));

            Message newMsg = new Message { id = IPCMessage.RequestLanguage };
            _sendQueue.Enqueue(newMsg);
            requestList.Enqueue(newMsg);
        }

        /// <summary>Change theme</summary>
        public void ChangeTheme(string mode = null)
        {
            // The mode is fixed to SYSTEM, so the branch follows the system app-mode colour. The
            // other branches cannot be reached with this value.
            string themeMode = "SYSTEM";

            if (themeMode == "SYSTEM")
            {
                
                // The colours are compared by their string form. Black selects the dark
                // dictionary, and any other colour selects the static one.
                if (SystemInformation.Instance.GetAppModeColor().ToString() == System.Windows.Media.Colors.Black.ToString())
                {
                    // The application must keep its colour dictionary at index 0 of
                    // MergedDictionaries, because setting Source there replaces that dictionary's
                    // content.
                    Application.Current.Resources.MergedDictionaries[0].Source = new Uri("pack://application:,,,/Themes/DarkColors.xaml", UriKind.Absolute);
                }
                else
                {
                    Application.Current.Resources.MergedDictionaries[0].Source = new Uri("pack://application:,,,/Themes/StaticColors.xaml", UriKind.Absolute);
                }

            }
            else if (themeMode == "LIGHT")
            {
                Application.Current.Resources.MergedDictionaries[0].Source = new Uri("pack://application:,,,/Themes/StaticColors.xaml", UriKind.Absolute);
            }
            else if (themeMode == "DARK")
            {
                Application.Current.Resources.MergedDictionaries[0].Source = new Uri("pack://application:,,,/Themes/DarkColors.xaml", UriKind.Absolute);
            }
        }
    }
}
