/*
 * Holds the list of ItemInfo entries that is read from or written to JSON under the "data" key.
 * Only members with attributes are serialized.
 */
using Newtonsoft.Json;
using SU3.Information;
using SU3.Utils;
using System.Collections.Generic;

namespace SU3.Data
{
    [JsonObject(MemberSerialization.OptIn)]
    public class ItemInfoDB
    {
        #region Property
        [JsonProperty("data")]
        public List<ItemInfo> Data
        {
            get;
            set;
        }
        #endregion
    }
}
