using System;
using System.IO;
using System.Linq;
using System.Threading;
using SU3.Information;

namespace SU3.Download
{
    /// <summary>
    /// What the single and the bulk downloader share: the request id, the running flag their
    /// loops watch, the signals that wake those loops, and the cancellation source. A downloader
    /// takes items from its construction until it is cleaned up.
    /// </summary>
    public abstract class DriverDownloader
    {
        protected Guid _id;
        protected bool _isRunning = true;
        protected readonly AutoResetEvent _sigDownload = new AutoResetEvent(false);
        protected readonly AutoResetEvent _sigPkgMgr = new AutoResetEvent(false);
        protected readonly object _lock = new object();
        protected CancellationTokenSource _cts;

        /// <summary>Stops taking items and wakes the loops so that they end.</summary>
        protected void Cleanup()
        {
            lock (_lock)
            {
                _isRunning = false;
                if (_cts != null)
                {
                    _cts.Dispose();
                    _cts = null;
                }
            }

            _sigDownload.Set();
            _sigPkgMgr.Set();
        }

        /// <summary>
        /// The file or folder name an item is saved under: its title made safe for a file name,
        /// then its CIS code, which keeps names of different items apart.
        /// </summary>
        public static string GetItemDownloadTargetName(ItemInfo item)
        {
            string title = string.IsNullOrEmpty(item.MultiLangTitle) ? item.DisplayName : item.MultiLangTitle;
            char[] invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            string safe = new string((title ?? string.Empty).Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
            return string.IsNullOrEmpty(safe) ? item.CISCode : safe + "_" + item.CISCode;
        }
    }
}
