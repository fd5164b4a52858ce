/*
 * View model for the license page. On construction it loads the localized EULA text, and it
 * exposes that text and an automatic driver installation flag as properties that raise change
 * notification on every assignment, even when the value is unchanged.
 */
using CommonInterface;
using System;
using System.Text;

namespace MediaInstaller.ViewModel
{
    public class EULAPageViewModel : ViewModelBase
    {
        /// <summary>
        /// Backing field for IsAutoInstallDriver; it starts false and is changed here only through
        /// that property.
        /// </summary>
        bool _IsAutoInstallDriver;
        #region Public Properties
        private string _EulaContent = "";
        public string EulaContent
        {
            get
            {
                return _EulaContent;
            }
            set
            {

                _EulaContent = value;
                RaisePropertyChanged(() => this.EulaContent);
            }
        }

        public bool IsAutoInstallDriver
        {
            get
            {
                return _IsAutoInstallDriver;
            }

            set
            {
                _IsAutoInstallDriver = value;
                RaisePropertyChanged(() => this.IsAutoInstallDriver);
            }
        }

        #endregion // Public Properties

        #region Constructor
        public EULAPageViewModel()
        {
            // Any literal backslash-r-backslash-n sequences in the resource text are turned into
            // real line breaks; assigning through the property also raises the notification.
            EulaContent = LocalizedStringManager.Instance.GetString("EULA_Message_EULADesc").ToString().Replace(@"\r\n", Environment.NewLine);
            

        }
        #endregion // Constructor



    }
}
