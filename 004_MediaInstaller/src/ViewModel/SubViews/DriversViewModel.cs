/*
 * Keeps the driver list behind the drivers view, where each driver GUID normally has two entries:
 * an Install entry and a Download clone. RefreshSort builds InstallingItemList and
 * DownloadingItemList from it as snapshots ordered by CommandInvokedTime. The update methods copy
 * the percentage, stage and status from an InstallItemInfo onto the matching entries and recount
 * the unfinished items in WorkingItemList. Changes to DriverDetailPageVMList in
 * AddDriverItemToList are made through the application dispatcher.
 */
using MediaInstaller.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommonInterface;
using SU3;
using Serilog;

namespace MediaInstaller.ViewModel.SubViews
{
    public class DriversViewModel : ViewModelBase
    {
        /// <summary>
        /// Master list bound to the view. AddDriverItemToList keeps one Install entry and one
        /// Download entry per GUID.
        /// </summary>
        private ObservableCollection<DriverItemModel> _driverDetailPageVMList = new ObservableCollection<DriverItemModel>();
        /// <summary>
        /// This class only looks items up by GUID and updates them in place; it never adds to this
        /// collection. Its items may be different objects from the entries in the master list.
        /// </summary>
        private ObservableCollection<DriverItemModel> _WorkingItemList = new ObservableCollection<DriverItemModel>();
        private int _currentInProgressCount = 0;
        /// <summary>
        /// InstallingItemList and DownloadingItemList are new List objects built by RefreshSort,
        /// not live views. Entries added to the master list appear in them only after the next
        /// RefreshSort.
        /// </summary>
        private List<DriverItemModel> _SortedWorkingItemList;
        private List<DriverItemModel> _InstallingItemList;
        private List<DriverItemModel> _DownloadingItemList;
        private DriverItemModel _detailModel;
        private bool _canInstallAll;
        /// <summary>
        /// Sorts CommandInvokedTime ascending with DateTime.CompareTo, so the earliest invoked
        /// command comes first.
        /// </summary>
        private DateTimeComparer comparer = new DateTimeComparer();

        public DriversViewModel()
        {
            // Builds both snapshot lists up front, so they are empty rather than null when an
            // update method calls Count or Any on them.
            RefreshSort();
        }

        public void RefreshSort()
        {
            // For example, Install entries invoked at 10:05 and 10:01 come out in the order 10:01,
            // 10:05. Download entries are left out.
            InstallingItemList = DriverDetailPageVMList.Where(i => i.WorkingType == WorkingType.Install).OrderBy(d => d.CommandInvokedTime, comparer).ToList();
            DownloadingItemList = DriverDetailPageVMList.Where(i => i.WorkingType == WorkingType.Download).OrderBy(d => d.CommandInvokedTime, comparer).ToList();
        }

        public void AddDriverItemToList(DriverItemModel driverDetail)
        {
            if (driverDetail == null)
            {
                return;
            }

            // remove duplicated model
            for (int i = 0; i < DriverDetailPageVMList.Count(); i++)
            {
                if (DriverDetailPageVMList[i].GUID == driverDetail.GUID)
                {
                    // The i-- keeps the index on the element that slid into the freed slot, so
                    // adjacent duplicates are all removed. The bound list changes on the UI
                    // dispatcher only.
                    Application.Current.Dispatcher.Invoke(() => DriverDetailPageVMList.RemoveAt(i));
                    i--;
                }
            }

            // After the loop above no entry with this GUID is left, so both checks pass. The
            // incoming object becomes the Install entry, and its WorkingType is overwritten.
            if (!DriverDetailPageVMList.Any(i => i.GUID == driverDetail.GUID && i.WorkingType == WorkingType.Install))
            {
                Application.Current.Dispatcher.Invoke(() => {
                    driverDetail.WorkingType = WorkingType.Install;
                    DriverDetailPageVMList.Add(driverDetail);
                });
            }

            if (!DriverDetailPageVMList.Any(i => i.GUID == driverDetail.GUID && i.WorkingType == WorkingType.Download))
            {
                // The Download clone is reset to Ready and Start, so it begins fresh whatever the
                // status of the source item.
                DriverItemModel tempDriverItemModel = driverDetail.GetClone(WorkingType.Download);

                tempDriverItemModel.CurrentInstallStatus = InstallStatus.Ready;
                tempDriverItemModel.CurrentInstallStage = InstallStage.Start;

                Application.Current.Dispatcher.Invoke(() => DriverDetailPageVMList.Add(tempDriverItemModel));
            }

            // Notifies bindings of the whole list property, besides the collection's own change
            // events.
            RaisePropertyChanged(() => DriverDetailPageVMList);
        }

        public void UpdateInstallingItem(List<InstallItemInfo> updateList, IPCStatus status= IPCStatus.InProgress)
        {
            // Update
            if (InstallingItemList.Count <= 0)
            {
                // The snapshot is rebuilt only while it is empty, for example on the first update
                // after items were added. Entries added after that are not seen here until
                // RefreshSort runs again.
                RefreshSort();
            }

            foreach (InstallItemInfo updateInfo in updateList)
            {
                // Entries still in Preinstall status keep their values. Find returns the first
                // Install entry with the GUID, which is the only one when AddDriverItemToList has
                // kept the pairing.
                if (InstallingItemList.Any(l => l.GUID == updateInfo.Guid && l.CurrentInstallStatus != InstallStatus.Preinstall))
                {
                    DriverItemModel tempDriverItemModel = InstallingItemList.Find(l => l.GUID == updateInfo.Guid);

                    tempDriverItemModel.Percentage = updateInfo.Percentage;
                    tempDriverItemModel.CurrentInstallStage = updateInfo.Stage;
                    tempDriverItemModel.CurrentInstallStatus = updateInfo.Status;
                }

                // The same values are also copied onto the matching WorkingItemList item, which
                // can be a separate object from the snapshot entry.
                if (WorkingItemList.Any(l => l.GUID == updateInfo.Guid && l.CurrentInstallStatus != InstallStatus.Preinstall))
                {
                    DriverItemModel driverItem = WorkingItemList.Where(l => l.GUID == updateInfo.Guid).First();
                    driverItem.Percentage = updateInfo.Percentage;
                    driverItem.CurrentInstallStage = updateInfo.Stage;
                    driverItem.CurrentInstallStatus = updateInfo.Status;
                }
            }

            // Assigning 0 first and then the count raises two change notifications.
            CurrentInProgressCount = 0;
            // Counts working items whose stage is not End. For example, three items with one at
            // End give 2.
            CurrentInProgressCount = WorkingItemList.Where(i => i.CurrentInstallStage != InstallStage.End).Count();
        }

        public void UpdateDownloadingItem(InstallItemInfo updateInfo)
        {
            if (DownloadingItemList.Any(l => l.GUID == updateInfo.Guid && l.CurrentInstallStatus != InstallStatus.Preinstall))
            {
                DriverItemModel tempDriverItemModel = DownloadingItemList.Find(l => l.GUID == updateInfo.Guid);

                tempDriverItemModel.Percentage = updateInfo.Percentage;
                tempDriverItemModel.CurrentInstallStage = updateInfo.Stage;
                tempDriverItemModel.CurrentInstallStatus = updateInfo.Status;

                // Assumes the GUID is also present in WorkingItemList. First throws
                // InvalidOperationException when it is not.
                DriverItemModel driverItem = WorkingItemList.Where(l => l.GUID == updateInfo.Guid).First();
                driverItem.Percentage = updateInfo.Percentage;
                driverItem.CurrentInstallStage = updateInfo.Stage;
                driverItem.CurrentInstallStatus = updateInfo.Status;
            }

            CurrentInProgressCount = WorkingItemList.Where(i => i.CurrentInstallStage != InstallStage.End).Count();
        }

        public void UpdateDriverItemModel(InstallItemInfo updateInfo)
        {
            // The stage chooses which entry is updated. Start targets the Install entry, and any
            // other stage targets the Download entry. For example, a Start update with 40 percent
            // changes only the Install entry for that GUID.
            if (DriverDetailPageVMList.Any(l => l.GUID == updateInfo.Guid && l.WorkingType == (updateInfo.Stage == InstallStage.Start ? WorkingType.Install : WorkingType.Download)))
            {
                // just need update current model
                DriverItemModel targetModel = DriverDetailPageVMList.Where(l => l.GUID == updateInfo.Guid && l.WorkingType == (updateInfo.Stage == InstallStage.Start ? WorkingType.Install : WorkingType.Download)).First();
                targetModel.Percentage = updateInfo.Percentage;
                targetModel.CurrentInstallStage = updateInfo.Stage;
                targetModel.CurrentInstallStatus = updateInfo.Status;
            }

            // Order
            RefreshSort();

            RaisePropertyChanged(() => DriverDetailPageVMList);
        }

        public void RemoveDriverItemFromList(DriverItemModel driverDetail)
        {
            if (driverDetail == null)
            {
                return;
            }

            // Removes only the first entry equal to driverDetail. The other working-type entry for
            // the same GUID stays in the list.
            DriverDetailPageVMList.Remove(driverDetail);

            RaisePropertyChanged(() => DriverDetailPageVMList);
        }

        public void OnCanInstallAllCommand(Object param)
        {
            // True when at least one Driver-category entry is available to install or update,
            // whether it is an Install or a Download entry.
            if (DriverDetailPageVMList.Any(i => (i.InstallResultType == InstallResultType.INSTALL_AVAILABLE || i.InstallResultType == InstallResultType.UPDATE_AVAILABLE) && i.SWCate == SWCate.Driver))
            {
                CanInstallAll = true;
            }
            else
            {
                CanInstallAll = false;
            }
        }

        public ObservableCollection<DriverItemModel> DriverDetailPageVMList
        {
            get
            {
                return _driverDetailPageVMList;
            }
            set
            {
                _driverDetailPageVMList = value;
                RaisePropertyChanged(() => DriverDetailPageVMList);
            }
        }

        public ObservableCollection<DriverItemModel> WorkingItemList
        {
            get
            {
                return _WorkingItemList;
            }
            set
            {
                _WorkingItemList = value;
                RaisePropertyChanged(() => WorkingItemList);
            }
        }

        public int CurrentInProgressCount
        {
            get
            {
                return _currentInProgressCount;
            }
            set
            {
                _currentInProgressCount = value;
                RaisePropertyChanged(() => CurrentInProgressCount);
            }
        }

        public List<DriverItemModel> SortedWorkingItemList
        {
            get
            {
                return _SortedWorkingItemList;
            }
            set
            {
                _SortedWorkingItemList = value;
                RaisePropertyChanged(() => SortedWorkingItemList);
            }
        }

        public List<DriverItemModel> InstallingItemList
        {
            get
            {
                return _InstallingItemList;
            }
            set
            {
                _InstallingItemList = value;
                RaisePropertyChanged(() => InstallingItemList);
            }
        }

        public List<DriverItemModel> DownloadingItemList
        {
            get
            {
                return _DownloadingItemList;
            }
            set
            {
                _DownloadingItemList = value;
                RaisePropertyChanged(() => DownloadingItemList);
            }
        }

        public DriverItemModel DetailModel
        {
            get
            {
                return _detailModel;
            }
            set
            {
                _detailModel = value;
                RaisePropertyChanged(() => DetailModel);
            }
        }

        public bool CanInstallAll
        {
            get
            {
                return _canInstallAll;
            }
            set
            {
                _canInstallAll = value;
                RaisePropertyChanged(() => CanInstallAll);
            }
        }
        /// <summary>
        /// Plain ascending DateTime order, used by RefreshSort.
        /// </summary>
        private class DateTimeComparer : IComparer<DateTime>
        {
            public int Compare(DateTime x, DateTime y)
            {
                return x.CompareTo(y);
            }
        }
    }
}
