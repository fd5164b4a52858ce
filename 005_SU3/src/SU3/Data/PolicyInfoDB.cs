/*
 * Defines two JSON shapes. PolicyInfoDB wraps PolicyInfo entries under the "policy" key.
 * ConfigInfoDB carries serial number, OS and test mode strings under keys that match their
 * property names.
 */
using SU3.Information;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SU3.Data
{
    public class PolicyInfoDB
    {
        #region Property
        [JsonProperty("policy")]
        public List<PolicyInfo> Policy
        {
            get;
            set;
        }
        #endregion
    }

    public class ConfigInfoDB
    {
        [JsonProperty("SerialNumber")]
        public string SerialNumber { get; set; }
        [JsonProperty("OS")]
        public string OS { get; set; }
        [JsonProperty("TestMode")]
        public string TestMode { get; set; }
    }
}
