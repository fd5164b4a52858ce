/*
 * Holds one driver item's display and install state for data binding; every setter stores its
 * value and raises a property-changed notification through the base class. A few setters derive
 * other values. Thumbnail turns an empty or bare name into a usable image address. ErrorType
 * mirrors itself into ErrorTypeNumber, and CurrentInstallStage sets IsIndeterminate. GetClone
 * copies the descriptive and install fields into a new item with a different working type.
 * ToString joins the identifying fields.
 */
using Foundation.MVVM;
using SU3;
using System;
using System.Collections.ObjectModel;

namespace MediaInstaller.Model
{
    /// <summary>
    /// Common base for models, adding nothing to MVVMBase.
    /// </summary>
    public class ModelBase : MVVMBase
    {
    }

    public class DriverItemModel : ModelBase
    {
        /// <summary>
        /// Starts as an empty collection, so Screenshots is not null unless a caller assigns null.
        /// </summary>
        ObservableCollection<object> _screenShot = new ObservableCollection<object>();
        private string _driverName;
        private string _cis;
        private string _rev;
        private SU3.SWCate _swCate;
        private string _version;
        private string _architecture;
        private string _multiLangTitle;
        private string _multiLangDesc;
        private string _thumbnail;
        private Guid _guid;
        private long _size;
        private string _installStatusText;
        private int _percentage;
        private SU3.ErrorMessageType _errorType;
        private int _ErrorTypeNumber;
        private SU3.InstallStatus _currentInstallStatus;
        private SU3.InstallStage _CurrentInstallStage;
        private WorkingType _WorkingType;
        private SU3.InstallResultType _installType;
        private bool _isIndeterminate;
        public string DriverName
        {
            get
            {
                return _driverName;
            }
            set
            {
                _driverName = value;
                RaisePropertyChanged(() => DriverName);
            }
        }

        public string Cis
        {
            get
            {
                return _cis;
            }
            set
            {
                _cis = value;
                RaisePropertyChanged(() => Cis);
            }
        }

        public string Rev
        {
            get
            {
                return _rev;
            }
            set
            {
                _rev = value;
                RaisePropertyChanged(() => Rev);
            }
        }

        public SU3.SWCate SWCate
        {
            get
            {
                return _swCate;
            }
            set
            {
                _swCate = value;
                RaisePropertyChanged(() => SWCate);
            }
        }

        public string Version
        {
            get
            {
                return _version;
            }
            set
            {
                _version = value;
                RaisePropertyChanged(() => Version);
            }
        }

        public string Architecture
        {
            get
            {
                return _architecture;
            }
            set
            {
                _architecture = value;
                RaisePropertyChanged(() => Architecture);
            }
        }

        public string MultiLangTitle
        {
            get
            {
                return _multiLangTitle;
            }
            set
            {
                _multiLangTitle = value;
                RaisePropertyChanged(() => MultiLangTitle);
            }
        }

        public string MultiLangDesc
        {
            get
            {
                return _multiLangDesc;
            }
            set
            {
                _multiLangDesc = value;
                RaisePropertyChanged(() => MultiLangDesc);
            }
        }

        public string Thumbnail
        {
            get
            {
                return _thumbnail;
            }
            set
            {
                // Null or empty gives the bundled placeholder image. A value starting with http,
                // https, file or "/MediaInstaller" is kept as is. Anything else is treated as a
                // file name on the image service: "a.png" becomes the configured
                // ImageServiceAddress followed by "filedownloader.aspx?type=IMG&filename=a.png".
                // The base address falls back to a built-in default when the setting is absent. It
                // must end in a slash, since no separator is added, and the name is inserted
                // exactly as given.
                if (string.IsNullOrEmpty(value))
                {
                    _thumbnail = "/MediaInstaller;component/Resource/400/ic_consulting.scale-400.png";
                }
                else if (value.StartsWith("http://") || value.StartsWith("https://") || value.StartsWith("/MediaInstaller") || value.StartsWith("file://"))
                {
                    _thumbnail = value;
                }
                else
                {
                    _thumbnail = string.Format("{0}filedownloader.aspx?type=IMG&filename={1}", System.Configuration.ConfigurationManager.AppSettings["ImageServiceAddress"] ?? "https://files.example:10443/", value);
                }
                RaisePropertyChanged(() => Thumbnail);
            }
        }

        public Guid GUID
        {
            get
            {
                return _guid;
            }
            set
            {
                _guid = value;
                RaisePropertyChanged(() => GUID);
            }
        }

        public long Size
        {
            get
            {
                return _size;
            }
            set
            {
                _size = value;
                RaisePropertyChanged(() => Size);
            }
        }

        public ObservableCollection<object> Screenshots
        {
            get
            {
                return _screenShot;
            }
            set
            {
                _screenShot = value;
                RaisePropertyChanged(() => Screenshots);
            }
        }

        public string InstallStatusText
        {
            get
            {
                return _installStatusText;
            }
            set
            {
                _installStatusText = value;
                RaisePropertyChanged(() => InstallStatusText);
            }
        }

        public int Percentage
        {
            get
            {
                return _percentage;
            }
            set
            {
                _percentage = value;
                RaisePropertyChanged(() => Percentage);
            }
        }     

        public SU3.ErrorMessageType ErrorType
        {
            get
            {
                return _errorType;
            }
            set
            {
                _errorType = value;
                // ErrorTypeNumber is set first, so listeners get the numeric notification before
                // the one for ErrorType.
                ErrorTypeNumber = (int)_errorType;
                RaisePropertyChanged(() => ErrorType);
            }
        }
        public int ErrorTypeNumber
        {
            get
            {
                return _ErrorTypeNumber;
            }
            set
            {
                _ErrorTypeNumber = value;
                RaisePropertyChanged(() => ErrorTypeNumber);
            }
        }

        public InstallStatus CurrentInstallStatus
        {
            get
            {
                return _currentInstallStatus;
            }
            set
            {
                _currentInstallStatus = value;
                RaisePropertyChanged(() => CurrentInstallStatus);
            }
        }

        public InstallStage CurrentInstallStage
        {
            get
            {
                return _CurrentInstallStage;
            }
            set
            {
                _CurrentInstallStage = value;
                // IsIndeterminate becomes true only for InstallStage.Process and false for any
                // other stage; its notification is raised before the stage's.
                IsIndeterminate = (value == InstallStage.Process);
                RaisePropertyChanged(() => CurrentInstallStage);
            }
        }

        public WorkingType WorkingType
        {
            get
            {
                return _WorkingType;
            }

            set
            {
                _WorkingType = value;
                RaisePropertyChanged(() => WorkingType);
            }
           
        }

        public SU3.InstallResultType InstallResultType
        {
            get
            {
                return _installType;
            }

            set
            {
                _installType = value;
                RaisePropertyChanged(() => InstallResultType);
            }
        }

        public bool IsIndeterminate
        {
            get
            {
                return _isIndeterminate;
            }

            set
            {
                _isIndeterminate = value;
                RaisePropertyChanged(() => IsIndeterminate);
            }
        }

        /// <summary>
        /// Defaults to the moment the item is created until something assigns it.
        /// </summary>
        DateTime _CommandInvokedTime = DateTime.Now;
        public DateTime CommandInvokedTime
        {
            get
            {
                return _CommandInvokedTime;
            }
            set
            {
                _CommandInvokedTime = value;
                RaisePropertyChanged(() => CommandInvokedTime);
            }
        }

        /// <summary>
        /// The copy goes through the setters, so Thumbnail is mapped again; an address that already
        /// starts with an accepted prefix is kept unchanged. Architecture, Screenshots,
        /// InstallStatusText, Percentage, ErrorType and CommandInvokedTime are not copied. The
        /// clone therefore has an empty screenshot list, zero percentage and its own creation time,
        /// while IsIndeterminate follows from the copied stage.
        /// </summary>
        public DriverItemModel GetClone(WorkingType newType)
        {
            DriverItemModel result = new DriverItemModel();
            result.DriverName = DriverName;
            result.Cis = Cis;
            result.Rev = Rev;
            result.SWCate = SWCate;
            result.Version = Version;
            result.MultiLangTitle = MultiLangTitle;
            result.MultiLangDesc = MultiLangDesc;
            result.Thumbnail = Thumbnail;
            result.GUID = GUID;
            result.Size = Size;
            result.CurrentInstallStatus = CurrentInstallStatus;
            result.CurrentInstallStage = CurrentInstallStage;
            result.WorkingType = newType;
            result.InstallResultType = this.InstallResultType;
            return result;
        }

        public override string ToString()
        {
            // Joins name, Cis, Rev, category and version with spaces; a null value becomes empty
            // text.
            return string.Format("{0} {1} {2} {3} {4}", DriverName, Cis, Rev, SWCate, Version); 
        }

    }
}
