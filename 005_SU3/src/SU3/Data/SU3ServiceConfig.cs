using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SU3.CommonInterface;

namespace SU3.Data
{
    #region SU3Service
    /// <summary>
    /// Log tag for SU3 Service
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SU3ServiceConfigLog
    {
        /// <summary>
        /// Get or set the log level
        /// </summary>
        [JsonProperty("level")]
        public string Level
        {
            // Free text as read from the service config file; no value is checked here.
            get;
            set;
        }

        /// <summary>
        /// Get the log max file size
        /// </summary>
        [JsonProperty("maxFileSize")]
        public long MaxFileSize
        {
            // Stored as read; no unit or range is enforced here.
            get;
            set;
        }

        /// <summary>
        /// Get the log flush period
        /// </summary>
        [JsonProperty("flush")]
        public string Flush
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Engine tag for SU3 Service
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SU3ServiceConfig
    {
        /// <summary>
        /// Get or set the startup type.
        /// </summary>
        [JsonProperty("startupType")]
        public string StartUpType
        {
            // ModifyServiceConfig writes this from value.ToString() without any check.
            get;
            set;
        }

        /// <summary>
        /// Get the delay before starting of SU3 service.
        /// </summary>
        [JsonProperty("delay")]
        public int Delay
        {
            // Filled by int.Parse in ModifyServiceConfig; text that is not a number makes that
            // call return false.
            get;
            set;
        }

        /// <summary>
        /// Get the SU3 service is terminated or not in any case.
        /// </summary>
        [JsonProperty("terminated")]
        public bool Terminated
        {
            // ModifyServiceConfig sets this true only for text equal to "true" in any letter case;
            // any other value gives false.
            get;
            set;
        }

        /// <summary>
        /// Get the retry number to start the SU3 service if failed starting.
        /// </summary>
        [JsonProperty("retry")]
        public int Retry
        {
            // Filled by int.Parse in ModifyServiceConfig, the same as Delay.
            get;
            set;
        }
    }

    /// <summary>
    /// This class defines json object of SU3 service
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class SU3Service
    {
        /// <summary>
        ///  Get the log tag for SU3 service
        /// </summary>
        [JsonProperty("log")]
        public SU3ServiceConfigLog Log
        {
            // A file without "log" leaves this null.
            get;
            set;
        }

        /// <summary>
        /// Get the engine tag for SU3 service
        /// </summary>
        [JsonProperty("engine")]
        public SU3ServiceConfig Engine
        {
            // A file without "engine" leaves this null, and ModifyServiceConfig then fails on the
            // ENGINE branch and returns false.
            get;
            set;
        }
    }
    #endregion
}
