using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Serilog;

namespace MediaInstaller.Utils
{
    public class ListScrollHelper
    {
        /// <summary>
        /// Attached to Selector controls; defaults to false.
        /// </summary>
        public static readonly DependencyProperty ByPassScrollEventToParentProperty =
            DependencyProperty.RegisterAttached("ByPassScrollEventToParent",
                typeof(bool),
                typeof(Selector),
                new PropertyMetadata(false));

        public static bool GetByPassScrollEventToParent(DependencyObject obj)
        {
            return (bool)obj.GetValue(ByPassScrollEventToParentProperty);
        }

        /// <summary>
        /// Every call adds another PreviewMouseWheel handler, whatever the value, and none is ever
        /// removed; a handler passes the wheel on only while the value is true.
        /// </summary>
        public static void SetByPassScrollEventToParent(DependencyObject obj, bool value)
        {
            var selector = obj as Selector;
            if (selector != null)
            {
                selector.SetValue(ByPassScrollEventToParentProperty, value);
                selector.PreviewMouseWheel += (sender, e) =>
                {
                    if (!e.Handled && GetByPassScrollEventToParent((DependencyObject)sender))
                    {
                        // Marking the event handled stops the selector from scrolling itself; a
                        // new MouseWheel is then raised on the logical parent, or on the visual
                        // parent when there is no logical one (inside a template).
                        e.Handled = true;
                        var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                        {
                            RoutedEvent = UIElement.MouseWheelEvent,
                            Source = sender
                        };
                        ((((Control)sender).Parent ?? VisualTreeHelper.GetParent((DependencyObject)sender)) as UIElement)?.RaiseEvent(eventArg);
                    }
                };
            }
        }
    }
}
