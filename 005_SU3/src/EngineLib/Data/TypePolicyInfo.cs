/*
 * Property-only data holders with no methods or logic. The types whose names end in Resp pair a
 * Result string with a nested TypeFail, and TypeSWItemList and TypePolicyInfo each pair a REV
 * string with a list of entries. ModelRevInfoResp repeats the SN, REGION, OS, LANG and
 * CLIENTVERSION fields of ModelRevInfoReq and adds one revision string per category.
 */
using System.Collections.Generic;

namespace EngineLib.Data
{
    /// <summary>
    /// Numeric code plus text, nested as FailInfo in ModelNameResp, FileCRCResp and
    /// ModelRevInfoResp.
    /// </summary>
    public class TypeFail
    {
        public int FailCode { get; set; }
        public string Desc { get; set; }
    }

    public class TypeSWItem
    {
        public string ID { get; set; }
        public string HASHCODE { get; set; }
        public string FURL { get; set; }
    }

    /// <summary>
    /// ITEM has no initializer, so it is null until assigned and callers must create the list
    /// before adding entries.
    /// </summary>
    public class TypeSWItemList
    {
        public string REV { get; set; }
        public List<TypeSWItem> ITEM { get; set; }
    }

    public class TypeRestrict
    {
        public string KEY { get; set; }
        public string VALUE { get; set; }
    }

    /// <summary>
    /// Same shape as TypeSWItemList: a revision string plus KEY/VALUE pairs, with RESTRICT null
    /// until assigned.
    /// </summary>
    public class TypePolicyInfo
    {
        public string REV { get; set; }
        public List<TypeRestrict> RESTRICT { get; set; }
    }

    public class TypeMessageList
    {
        public string HASHCODE { get; set; }
        public string FURL { get; set; }
    }

    public class ModelNameResp
    {
        public string XmlVersion { get; set; }
        public string Result { get; set; }
        public string SN { get; set; }
        public string ModelName { get; set; }
        public TypeFail FailInfo { get; set; }
    }

    public class FileCRCResp
    {
        public string XmlVersion { get; set; }
        public string Result { get; set; }
        public string FileName { get; set; }
        public string FileType { get; set; }
        public string CRC { get; set; }
        public TypeFail FailInfo { get; set; }
    }

    public class ActionInfoforJSONReq
    {
        public string JSON { get; set; }
    }

    public class ActionInfoResp
    {
        public string Result { get; set; }
    }
    /// <summary>
    /// Every field, including TESTMODE, is a string, so any flag or number travels as text.
    /// </summary>
    public class ModelRevInfoReq
    {
        public string XMLVERSION { get; set; }
        public string SN { get; set; }
        public string REGION { get; set; }
        public string OS { get; set; }
        public string LANG { get; set; }
        public string CLIENTVERSION { get; set; }
        public string ETC { get; set; }
        public string TESTMODE { get; set; }
    }

    /// <summary>
    /// The *_REV fields hold one revision string per category, kept separate from the request
    /// fields it repeats.
    /// </summary>
    public class ModelRevInfoResp
    {
        public string XmlVersion { get; set; }
        public string Result { get; set; }
        public string SN { get; set; }
        public string REGION { get; set; }
        public string OS { get; set; }
        public string LANG { get; set; }
        public string CLIENTVERSION { get; set; }
        public string WIN8_PROMOTION { get; set; }
        public string HDM_REV { get; set; }
        public string ADDSW_REV { get; set; }
        public string PATCH_REV { get; set; }
        public string SELFUPDATE_REV { get; set; }
        public string POLICY_REV { get; set; }
        public TypeFail FailInfo { get; set; }
    }
}
