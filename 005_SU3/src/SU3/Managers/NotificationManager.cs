/*
 * Shows a Windows toast notification carrying a text line and an icon. Clicking the toast starts
 * the update client executable through the shell. The Failed and Dismissed handlers are attached
 * but do nothing.
 */
using System.Diagnostics;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace SU3.Managers
{
    public class NotificationManager
    {
        public NotificationManager()
        {

        }

        private static NotificationManager _instance;
        private string dirPath = @"C:\Program Files\Quavilor\QuavilorUpdate";
        private static object _sync = new object();

        public static NotificationManager Instance
        {
            get
            {
                lock (NotificationManager._sync)
                {
                    _instance = new NotificationManager();
                }

                return _instance;
            }
        }

        private void Toast_Failed(ToastNotification sender, ToastFailedEventArgs args)
        {
        }

        private void Toast_Dismissed(ToastNotification sender, ToastDismissedEventArgs args)
        {
            return;
        }

        /// <summary>
        /// Runs on a toast click. The executable it starts sits under the same folder as dirPath
        /// but is written out in full here, so both paths must change together.
        /// </summary>
        private void Toast_Activated(ToastNotification sender, object args)
        {
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.Verb = "open";
            psi.FileName = $@"C:\Program Files\Quavilor\QuavilorUpdate\Client\SUClient.exe";
            // The "open" verb only takes effect when UseShellExecute is true.
            psi.UseShellExecute = true;
            Process.Start(psi);
        }

        /// <summary>
        /// Fills the first text element and the first image element of the ToastImageAndText01
        /// template, attaches the three handlers, then shows the toast.
        /// </summary>
        public void ShowMessage(string text)
        {
            XmlDocument toastTemplate = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastImageAndText01);
            
            XmlNodeList toastTextElements = toastTemplate.GetElementsByTagName("text");
            toastTextElements[0].AppendChild(toastTemplate.CreateTextNode(text));
            // The template is expected to contain an image element; the cast result is used
            // without a null check.
            XmlElement toastImageAttribute = toastTemplate.GetElementsByTagName("image")[0] as XmlElement;
            toastImageAttribute.SetAttribute("src", $@"file:///{dirPath}\icon.png");

            ToastNotification toast = new ToastNotification(toastTemplate);
            toast.Activated += Toast_Activated;
            toast.Dismissed += Toast_Dismissed;
            toast.Failed += Toast_Failed;
            // The application id passed here decides which app the toast is shown under.
            ToastNotifier notifier = ToastNotificationManager.CreateToastNotifier("QuavilorUpdate");
            notifier.Show(toast);
        }
    }
}
