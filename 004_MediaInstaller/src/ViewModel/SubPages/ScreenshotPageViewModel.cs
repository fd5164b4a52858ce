/*
 * Steps through the screenshots of DetailModel for a viewer page. Setting Index picks CurrentScr
 * from DetailModel.Screenshots and recomputes the FirstScr and LastScr flags, which the view can
 * use to tell when it is at either end.
 */
using MediaInstaller.Model;
using Serilog;
using System;
using System.Windows;

namespace MediaInstaller.ViewModel.SubPages
{
    public class ScreenshotPageViewModel : ViewModelBase
    {
        private DriverItemModel _model;
        /// <summary>
        /// -1 means no screenshot has been chosen yet.
        /// </summary>
        private int _index = -1;
        private object _currentScr;
        private bool _firstScr;
        private bool _lastScr;

        public DriverItemModel DetailModel
        {
            get { return _model; }
            set 
            {
                _model = value;
                RaisePropertyChanged(() => DetailModel);
            }
        }

        public int Index 
        { 
            get
            {
                return _index;
            }
            set
            {
                // Negative indexes are ignored and leave both Index and CurrentScr unchanged.
                // Indexes past the end are not checked here.
                if (value >= 0)
                {
                    _index = value;
                    SetCurrentScr(value);
                }
            }
        }

        public object CurrentScr
        {
            get
            {
                return _currentScr;
            }
            set
            {
                _currentScr = value;
                RaisePropertyChanged(() => CurrentScr);
            }
        }

        public bool FirstScr
        {
            get
            {
                return _firstScr;
            }
            set
            {
                _firstScr = value;
                RaisePropertyChanged(() => FirstScr);
            }
        }

        public bool LastScr
        {
            get
            {
                return _lastScr;
            }
            set
            {
                _lastScr = value;
                RaisePropertyChanged(() => LastScr);
            }
        }

        public void SetCurrentScr(int index)
        {
            // DetailModel must be set and index must fall within Screenshots, or this line throws.
            CurrentScr = DetailModel.Screenshots[index];
            SetScrPosition(index);
        }

        private void SetScrPosition(int index)
        {
            FirstScr = false;
            LastScr = false;

            // Both checks are independent. With a single screenshot, index 0 sets FirstScr and
            // LastScr to true; with three, index 2 sets only LastScr.
            if (index == 0)
            {
                FirstScr = true;
            }

            if (index == (DetailModel.Screenshots.Count - 1))
            {
                LastScr = true;
            }
        }
    }
}
