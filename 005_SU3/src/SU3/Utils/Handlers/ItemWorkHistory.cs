/*
 * JSON model for one item's action record, serialized opt-in under the upper-case names shown. It
 * repeats the eight header fields of ActionLog and adds fields for the item and for the action
 * taken on it; instances are carried in ActionLog.REQUEST.
 */
using Newtonsoft.Json;

namespace SU3.Utils.Handlers
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ItemWorkHistory
    {
        [JsonProperty("XMLVERSION")]
        public string XMLVERSION { get; set; }
        [JsonProperty("SN")]
        public string SN { get; set; }
        [JsonProperty("REGION")]
        public string REGION { get; set; }
        [JsonProperty("OS")]
        public string OS { get; set; }
        [JsonProperty("LANG")]
        public string LANG { get; set; }
        [JsonProperty("CLIENTVERSION")]
        public string CLIENTVERSION { get; set; }
        [JsonProperty("ETC")]
        public string ETC { get; set; }
        [JsonProperty("TESTMODE")]
        public string TESTMODE { get; set; }

        [JsonProperty("SWMTYPE")]
        public string SWMTYPE { get; set; }
        [JsonProperty("CIS")]
        public string CIS { get; set; }
        [JsonProperty("REV")]
        public string REV { get; set; }

        [JsonProperty("AUTOINSTALL")]
        public string AUTOINSTALL { get; set; }
        [JsonProperty("ACTIONTYPE")]
        public string ACTIONTYPE { get; set; }
        /// <summary>
        /// The result code and the action time are plain strings, so their format is set wholly by
        /// the code that fills them in.
        /// </summary>
        [JsonProperty("RESULTCODE")]
        public string RESULTCODE { get; set; }
        [JsonProperty("ACTIONDT")]
        public string ACTIONDT { get; set; }
        [JsonProperty("ERRORDETAIL")]
        public string ERRORDETAIL { get; set; }
    }
}
