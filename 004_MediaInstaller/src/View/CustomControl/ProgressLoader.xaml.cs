/*
 * Code-behind for a loading indicator whose look is driven by three dependency properties, each of
 * which pushes its new value into a resource that the XAML reads. RingColor and RingType both
 * recolor the same "CirclesColor" brush found through the resource lookup, so whichever of them
 * changed last decides the circle color. RingDiameter writes the control's "RingSize" resource.
 * Property-changed callbacks run only when a value actually changes, so while a property keeps its
 * default, the related resource keeps whatever value the XAML gives it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MediaInstaller.View.CustomControl
{
    /// <summary>
    /// Interaction logic for ProgressLoader.xaml
    /// </summary>
    public partial class ProgressLoader : UserControl
    {
        public ProgressLoader()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Defaults to white; the callback copies each new color into the shared brush rather than
        /// binding the brush to this property.
        /// </summary>
        public static readonly DependencyProperty RingColorProperty = DependencyProperty.Register("RingColor", typeof(Color), typeof(ProgressLoader), new PropertyMetadata(Colors.White, new PropertyChangedCallback(onRingColorChanged)));

        /// <summary>
        /// Gets/sets the Color property for the <see cref="RingColor"/>
        /// background, the color may change on changing the color of the Ring.
        /// </summary>
        public Color RingColor
        {
            get { return (Color)GetValue(RingColorProperty); }
            set { SetValue(RingColorProperty, value); }
        }

        /// <summary>
        /// Handles any background color changes.
        /// </summary>
        private static void onRingColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ProgressLoader control = d as ProgressLoader;

            if (control != null)
            {
                // The cast throws if "CirclesColor" resolves to something other than a
                // SolidColorBrush; if the resource is not found, TryFindResource returns null and
                // the change is ignored.
                var solidColorBrush = (SolidColorBrush)control.TryFindResource("CirclesColor");
                if (solidColorBrush != null)
                {
                    // The color round-trips through its string form: Colors.Red gives "#FFFF0000",
                    // which BrushConverter parses back into a brush whose Color is then copied.
                    SolidColorBrush bg = new BrushConverter().ConvertFromString(e.NewValue.ToString()) as SolidColorBrush;
                    solidColorBrush.Color = bg.Color;
                }
            }
        }

        #region RingDiameter
        public static readonly DependencyProperty RingDiameterProperty =
            DependencyProperty.Register("RingDiameter", typeof(int), typeof(ProgressLoader),
            new PropertyMetadata(10, new PropertyChangedCallback(onRingDiameterChanged)));
        /// <summary>
        /// Gets/sets the diameter property for the <see cref="ProgressLoader"/>.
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
            ProgressLoader control = d as ProgressLoader;

            if (control != null)
            {
                // Stored as a double, so 10 becomes 10.0 and anything reading "RingSize" gets a
                // double rather than a boxed int.
                control.Resources["RingSize"] = (double)((int)e.NewValue);
            }
        }
        #endregion

        #region RingType
        /// <summary>
        /// Any value other than "SPLASH", in any letter case, is handled the same way as "Default".
        /// </summary>
        public static readonly DependencyProperty RingTypeProperty =
            DependencyProperty.Register("RingType", typeof(string), typeof(ProgressLoader),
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
            ProgressLoader control = d as ProgressLoader;

            if (control != null)
            {
                var solidColorBrush = (SolidColorBrush)control.TryFindResource("CirclesColor");
                if (solidColorBrush != null)
                {
                    // ToUpper makes the check case-insensitive, so "Splash" and "splash" both give
                    // white.
                    if (e.NewValue.ToString().ToUpper() == "SPLASH")
                        solidColorBrush.Color = Colors.White;
                    else
                    {
                        // Compares string forms, so a returned color equal to black ("#FF000000")
                        // picks white; any other value picks CornflowerBlue.
                        if (SU3.Information.SystemInformation.Instance.GetAppModeColor().ToString() == Colors.Black.ToString())
                            solidColorBrush.Color = Colors.White;
                        else
                            solidColorBrush.Color = Colors.CornflowerBlue;

                    }
                }
            }
        }
        #endregion
    }
}
