using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;


namespace MediaInstaller.View.CustomControl
{
    public partial class ProgressRing : UserControl
    {
        private readonly DispatcherTimer animationTimer;

        public ProgressRing()
        {
            this.InitializeComponent();

            // ContextIdle ticks run only after pending input and render work, so a busy UI thread
            // delays the spin. At 36 degrees every 75 ms, one full turn takes 750 ms.
            this.animationTimer = new DispatcherTimer(DispatcherPriority.ContextIdle, this.Dispatcher);
            this.animationTimer.Interval = new TimeSpan(0, 0, 0, 0, 75);
        }

        #region RingDiameter
        public static readonly DependencyProperty RingDiameterProperty =
            DependencyProperty.Register("RingDiameter", typeof(int), typeof(ProgressRing),
            new PropertyMetadata(20, new PropertyChangedCallback(onRingDiameterChanged)));
        /// <summary>
        /// Gets/sets the diameter property for the <see cref="ProgressRing"/>.
        /// This is a dependency property
        /// </summary>
        public int RingDiameter
        {
            get
            {
                return (int)GetValue(RingDiameterProperty);
            }
            set
            {
                SetValue(RingDiameterProperty, value);
            }

        }
        /// <summary>
        ///  Handles changes to the diameter property.
        /// </summary>
        private static void onRingDiameterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ProgressRing control = d as ProgressRing;

            if (control != null)
            {
                // uses the diameter to setup the size of the image containing the circles.
                control.ProgressRingImg.Width = (int)e.NewValue;
                // The Viewbox scales the whole 120×120 canvas to this size, so the circles shrink
                // with it.
                control.ProgressRingImg.Height = (int)e.NewValue;
            }
        }
        #endregion

        #region RingType
        public static readonly DependencyProperty RingTypeProperty =
            DependencyProperty.Register("RingType", typeof(string), typeof(ProgressRing),
            new PropertyMetadata("Default", new PropertyChangedCallback(onRingTypeChanged)));
        /// <summary>
        ///  Gets/sets the ring type property for <see cref="RingType"/>.
        ///  This is a dependency property.
        /// </summary>
        public string RingType
        {
            get
            {
                return (string)GetValue(RingTypeProperty);
            }
            set
            {
                SetValue(RingTypeProperty, value);
            }
        }

        /// <summary>
        /// Handles any changes to the RingType
        /// </summary>
        private static void onRingTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ProgressRing control = d as ProgressRing;

            if (control != null)
            {
                var solidColorBrush = (SolidColorBrush)control.TryFindResource("CirclesColor");
                if (solidColorBrush != null)
                {
                    if (e.NewValue.ToString().ToUpper() == "SPLASH")
                        solidColorBrush.Color = Colors.White;
                    else
                    {
                        if (SU3.Information.SystemInformation.Instance.GetAppModeColor().ToString() == Colors.Black.ToString())
                            solidColorBrush.Color = Colors.White;
                        else
                            solidColorBrush.Color = Colors.CornflowerBlue;

                    }
                }
            }
        }
        #endregion

        // Starts the progress ring
        private void Start()
        {
            Mouse.OverrideCursor = Cursors.Wait;
            // Start and Stop must alternate, because each Start adds another Tick handler. A
            // second Start without a Stop would turn the ring twice per tick. OverrideCursor
            // applies to the whole application, so the wait cursor covers every window while the
            // ring is visible.
            this.animationTimer.Tick += new EventHandler(HandleAnimationTick);
            this.animationTimer.Start();
        }

        // Stops the progress ring
        private void Stop()
        {
            this.animationTimer.Stop();
            Mouse.OverrideCursor = null;
            // A new delegate for the same method and target matches the one that was added.
            // Removing a handler that is not attached does nothing, so Stop can run from both
            // Unloaded and a visibility change.
            this.animationTimer.Tick -= new EventHandler(HandleAnimationTick);
        }

        // handles animating the various circles
        private void HandleAnimationTick(object sender, EventArgs e)
        {
            // This animation does not make use of threads and code behind calculations are kept to a minimum in order not to hang
            // the UI while the loader runs indefinitely. In the code behind, we only rotate the SpinnerRotate RotateTransform by an angle
            // of 36 degrees every 75 milliseconds.
            SpinnerRotate.Angle = (SpinnerRotate.Angle + 36) % 360;
        }

        
        //set up initial positions on load.
        private void HandleLoaded(object sender, RoutedEventArgs e)
        {
            // The step is 2π/10, which is 36 degrees, so the nine circles fill nine of ten slots
            // and leave one gap. An offset of π puts C0 at Left 50, Top 0, the top centre. C1
            // lands near Left 20.6, Top 9.5. Left and Top run from 0 to 100, so 20-wide circles
            // just fill the 120 canvas.
            SetPosition(this.C0, Math.PI, 0.00, 0.6283185307179586);
            SetPosition(this.C1, Math.PI, 1.00, 0.6283185307179586);
            SetPosition(this.C2, Math.PI, 2.00, 0.6283185307179586);
            SetPosition(this.C3, Math.PI, 3.00, 0.6283185307179586);
            SetPosition(this.C4, Math.PI, 4.00, 0.6283185307179586);
            SetPosition(this.C5, Math.PI, 5.00, 0.6283185307179586);
            SetPosition(this.C6, Math.PI, 6.00, 0.6283185307179586);
            SetPosition(this.C7, Math.PI, 7.00, 0.6283185307179586);
            SetPosition(this.C8, Math.PI, 8.00, 0.6283185307179586);
        }

        private void SetPosition(Ellipse ellipse, double offset, double posOffSet, double step)
        {
            ellipse.SetValue(Canvas.LeftProperty, 50 + Math.Sin(offset + (posOffSet * step)) * 50);
            ellipse.SetValue(Canvas.TopProperty, 50 + Math.Cos(offset + (posOffSet * step)) * 50);
        }

        private void HandleUnloaded(object sender, RoutedEventArgs e)
        {
            Stop();
        }

        // start or stop rotating when container visibility changes.
        private void HandleVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                Start();
            }
            else
            {
                Stop();
            }
        }
    }
}
