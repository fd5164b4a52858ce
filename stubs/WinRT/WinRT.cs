// Stand-in for the WinRT types the engine names (Windows 10 is their host): toast notifications
// over a small XML DOM, and the connection profile of the internet connection. Only the members
// the engine calls. A toast has no desktop to show on here, so Show does nothing; the connection
// profile reports no cellular (WWAN) connection.
using System;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Data.Xml.Dom
{
    public class XmlDocument
    {
        internal readonly System.Xml.XmlDocument Document = new System.Xml.XmlDocument();

        public XmlNodeList GetElementsByTagName(string tagName)
        {
            return new XmlNodeList(Document.GetElementsByTagName(tagName));
        }

        public IXmlNode CreateTextNode(string data)
        {
            return new XmlNode(Document.CreateTextNode(data));
        }

        public string GetXml()
        {
            return Document.OuterXml;
        }
    }

    public interface IXmlNode
    {
        IXmlNode AppendChild(IXmlNode newChild);
    }

    public class XmlNode : IXmlNode
    {
        internal readonly System.Xml.XmlNode Node;

        internal XmlNode(System.Xml.XmlNode node)
        {
            Node = node;
        }

        public IXmlNode AppendChild(IXmlNode newChild)
        {
            Node.AppendChild(((XmlNode)newChild).Node);
            return newChild;
        }
    }

    public class XmlElement : XmlNode
    {
        internal XmlElement(System.Xml.XmlElement element) : base(element)
        {
        }

        public void SetAttribute(string attributeName, string attributeValue)
        {
            ((System.Xml.XmlElement)Node).SetAttribute(attributeName, attributeValue);
        }
    }

    public class XmlNodeList
    {
        private readonly System.Xml.XmlNodeList _nodes;

        internal XmlNodeList(System.Xml.XmlNodeList nodes)
        {
            _nodes = nodes;
        }

        public IXmlNode this[int index]
        {
            get
            {
                System.Xml.XmlNode node = _nodes[index];
                return node is System.Xml.XmlElement element ? new XmlElement(element) : new XmlNode(node);
            }
        }
    }
}

namespace Windows.UI.Notifications
{
    using Windows.Data.Xml.Dom;
    using Windows.Foundation;

    public enum ToastTemplateType
    {
        ToastImageAndText01 = 0
    }

    public sealed class ToastDismissedEventArgs
    {
    }

    public sealed class ToastFailedEventArgs
    {
    }

    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content;
        }

        public XmlDocument Content { get; }

        /// <summary>
        /// This stub never raises these events; Windows raises Activated when the user clicks the
        /// toast, Dismissed when it is closed or times out, and Failed when it cannot be shown.
        /// </summary>
        public event TypedEventHandler<ToastNotification, object> Activated;
        public event TypedEventHandler<ToastNotification, ToastDismissedEventArgs> Dismissed;
        public event TypedEventHandler<ToastNotification, ToastFailedEventArgs> Failed;
    }

    public sealed class ToastNotifier
    {
        internal ToastNotifier(string applicationId)
        {
        }

        public void Show(ToastNotification notification)
        {
        }
    }

    public static class ToastNotificationManager
    {
        public static XmlDocument GetTemplateContent(ToastTemplateType type)
        {
            var template = new XmlDocument();
            template.Document.LoadXml("<toast><visual><binding template=\"" + type + "\"><image id=\"1\" src=\"\"/><text id=\"1\"></text></binding></visual></toast>");
            return template;
        }

        public static ToastNotifier CreateToastNotifier(string applicationId)
        {
            return new ToastNotifier(applicationId);
        }
    }
}

namespace Windows.Networking.Connectivity
{
    public sealed class ConnectionProfile
    {
        public bool IsWwanConnectionProfile { get; internal set; }
    }

    public static class NetworkInformation
    {
        /// <summary>The internet connection's profile, or null when there is no connection.</summary>
        public static ConnectionProfile GetInternetConnectionProfile()
        {
            // Non-null whenever any non-loopback, non-tunnel interface is up, even without
            // internet access; Windows instead returns the profile of the connection used for the
            // internet.
            return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() ? new ConnectionProfile() : null;
        }
    }
}
