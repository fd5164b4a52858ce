/*
 * Tutorial page view model with a page Index that starts at 1 and notifies on change. ProgramName
 * is read once from the localized strings at construction and has no setter.
 */
using System;
using CommonInterface;

namespace MediaInstaller.ViewModel
{
    public class TutorialPageViewModel : ViewModelBase
    {
        public int Index
        {
            get => _Index; set
            {
                _Index = value;
                this.RaisePropertyChanged(() => Index);
            }
        }
        public string ProgramName { get => _ProgramName; }

        private int _Index = 1;

        private string _ProgramName = LocalizedStringManager.Instance.GetString("Main_Title_AppName");

        public TutorialPageViewModel()
        {
        }
    }
}
