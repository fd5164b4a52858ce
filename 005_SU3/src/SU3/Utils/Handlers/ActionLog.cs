/*
 * JSON model for an action-log upload. Serialization is opt-in, so only the [JsonProperty] members
 * are written: eight string header fields under their own upper-case names, plus REQUEST, a list
 * of ItemWorkHistory records.
 */
using Newtonsoft.Json;
using System.Collections.Generic;


namespace SU3.Utils.Handlers
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ActionLog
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

        [JsonProperty("REQUEST")]
        public List<ItemWorkHistory> REQUEST { get; set; }
    }
}
