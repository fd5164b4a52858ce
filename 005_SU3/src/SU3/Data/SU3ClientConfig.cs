/*
 * Holds a client-side download path, serialized as "DownloadPath", and raises DownloadPathChanged
 * with the new value whenever the setter receives a different string.
 */
using Newtonsoft.Json;
using System;

namespace SU3.Data
{
    [JsonObject(MemberSerialization.OptIn)]
    public class SU3ClientConfig
    {
        #region Event
        public event Action<string> DownloadPathChanged;
        #endregion

        #region Property
        [JsonProperty("DownloadPath")]
        public string DownloadPath
        {
            get
            {
                return _downloadPath;
            }
            set
            {
                // Assigning the same value again raises no event, so handlers run once per real
                // change. The field starts as an empty string, so setting an empty string first is
                // also silent.
                if (_downloadPath != value)
                {
                    _downloadPath = value;

                    DownloadPathChanged?.Invoke(_downloadPath);
                }
            }
        }
        #endregion

        #region Field
        private string _downloadPath = string.Empty;
        #endregion

        #region Constructor
        public SU3ClientConfig()
        {
        }
        #endregion
    }
}
