/*
 * Converts between the upper-case text tokens used for operation types, operators and condition
 * parameter names and their enum values, and defines small data carriers passed through install
 * and verify work. Each parser upper-cases its input, compares it with a fixed set of tokens and
 * falls back to NotDefined. Each ToString method maps back and gives an empty string for anything
 * it does not match. Several carriers use Newtonsoft opt-in serialization, so only members marked
 * JsonProperty are written or read, and the JSON names need not match the member names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using SU3.Utils;

namespace SU3.Information
{
    #region Utilities/Enumerations
    /// <summary>
    /// Collection of Enumeration related utilities and constants
    /// </summary>
    public static class SU3Notation
    {
        /// <summary>
        /// Parse to Enumeration value
        /// </summary>
        /// <param name="str">Target string</param>
        /// <returns>SU3 OP Type</returns>
        public static SU3OPType ParseOPType(string str)
        {
            // Matching is case-insensitive because the input is upper-cased first, so "op_exist"
            // gives OpExist, while "OPEXIST" gives NotDefined. A null str throws here rather than
            // giving NotDefined.
            string word = str.ToUpper();
            SU3OPType type;

            if (word == "OP_RELATION")
            {
                type = SU3OPType.OpRelation;
            }
            else if (word == "OP_EXIST")
            {
                type = SU3OPType.OpExist;
            }
            else if (word == "BASE_OP")
            {
                type = SU3OPType.BaseOp;
            }
            else
            {
                type = SU3OPType.NotDefined;
            }

            return type;
        }

        /// <summary>
        /// Paring to string
        /// </summary>
        /// <param name="param">param</param>
        /// <returns>converted string from param</returns>
        public static string ToStringOPType(SU3OPType param)
        {
            // Inverse of ParseOPType for its three defined values, so a round trip keeps them;
            // NotDefined becomes "", which parses back to NotDefined.
            string val;
            if (param == SU3OPType.OpRelation)
            {
                val = "OP_RELATION";
            }
            else if (param == SU3OPType.OpExist)
            {
                val = "OP_EXIST";
            }
            else if (param == SU3OPType.BaseOp)
            {
                val = "BASE_OP";
            }
            else
            {
                val = "";
            }

            return val;
        }

        /// <summary>
        /// Parsing string to OP value
        /// </summary>
        /// <param name="str">string</param>
        /// <returns>converted OP value from str</returns>
        public static SU3OPValue ParseOPValue(string str)
        {
            // Each comparison operator is accepted both as a symbol and as a two-letter mnemonic,
            // in any case, so "<=", "le" and "LE" all give LE. Y, N, AND and OR have only a word
            // form.
            string word = str.ToUpper();
            SU3OPValue card;

            if (word == "<" || word == "LT")
            {
                card = SU3OPValue.LT;
            }
            else if (word == ">" || word == "GT")
            {
                card = SU3OPValue.GT;
            }
            else if (word == "<=" || word == "LE")
            {
                card = SU3OPValue.LE;
            }
            else if (word == ">=" || word == "GE")
            {
                card = SU3OPValue.GE;
            }
            else if (word == "=" || word == "EQ")
            {
                card = SU3OPValue.EQ;
            }
            else if (word == "!=" || word == "NE")
            {
                card = SU3OPValue.NE;
            }
            else if (word == "Y")
            {
                card = SU3OPValue.Y;
            }
            else if (word == "N")
            {
                card = SU3OPValue.N;
            }
            else if (word == "AND")
            {
                card = SU3OPValue.AND;
            }
            else if (word == "OR")
            {
                card = SU3OPValue.OR;
            }
            else
            {
                card = SU3OPValue.NotDefined;
            }

            return card;
        }

        /// <summary>
        /// converting Enum type SU3 OP value to string
        /// </summary>
        /// <param name="v">SU3 OP value</param>
        /// <returns>Converted string from v</returns>
        public static string ToStringOPValue(SU3OPValue v)
        {
            // Only the mnemonic form is produced, so the symbol does not survive a round trip:
            // "<=" parses to LE and is written back as "LE". A mnemonic such as "LE" comes back
            // unchanged.
            string val;

            if (v == SU3OPValue.LT)
            {
                val = "LT";
            }
            else if (v == SU3OPValue.GT)
            {
                val = "GT";
            }
            else if (v == SU3OPValue.LE)
            {
                val = "LE";
            }
            else if (v == SU3OPValue.GE)
            {
                val = "GE";
            }
            else if (v == SU3OPValue.EQ)
            {
                val = "EQ";
            }
            else if (v == SU3OPValue.NE)
            {
                val = "NE";
            }
            else if (v == SU3OPValue.Y)
            {
                val = "Y";
            }
            else if (v == SU3OPValue.N)
            {
                val = "N";
            }
            else if (v == SU3OPValue.AND)
            {
                val = "AND";
            }
            else if (v == SU3OPValue.OR)
            {
                val = "OR";
            }
            else
            {
                val = "";
            }

            return val;
        }

        /// <summary>
        /// Parsing the SU3 Parameter Name to Enum
        /// </summary>
        /// <param name="str">Target string</param>
        public static SU3CondParamName ParseCondParamName(string str)
        {
            string word = str.ToUpper();
            // Starts as NotDefined, so any token outside the chain, including an empty string,
            // keeps that value.
            SU3CondParamName card = SU3CondParamName.NotDefined;

            if (word == "BIOS_VERSION")
            {
                card = SU3CondParamName.BIOSVersion;
            }
            else if (word == "DRIVER_VERSION")
            {
                card = SU3CondParamName.DriverVersion;
            }
            else if (word == "FILE_VERSION")
            {
                card = SU3CondParamName.FileVersion;
            }
            else if (word == "REG_VALUE")
            {
                card = SU3CondParamName.RegValue;
            }
            else if (word == "FW_VERSION")
            {
                card = SU3CondParamName.FWVersion;
            }
            else if (word == "WCDMA_VERSION")
            {
                card = SU3CondParamName.WCDMAVersion;
            }
            else if (word == "MICOM_VERSION")
            {
                card = SU3CondParamName.MICOMVersion;
            }
            else if (word == "HW_ID")
            {
                card = SU3CondParamName.HWID;
            }
            else if (word == "FULL_FILE_PATH")
            {
                card = SU3CondParamName.FullFilePath;
            }
            else if (word == "REG_KEY")
            {
                card = SU3CondParamName.RegKey;
            }
            else if (word == "VENDOR_ID")
            {
                card = SU3CondParamName.VendorID;
            }
            else if (word == "MODEL_NAME")
            {
                card = SU3CondParamName.ModelName;
            }
            else if (word == "REG_VALUE_NAME")
            {
                card = SU3CondParamName.RegValueName;
            }
            else if (word == "REG_VALUE_TYPE")
            {
                card = SU3CondParamName.RegValueType;
            }
            else if (word == "PRODUCT_ID")
            {
                card = SU3CondParamName.ProductID;
            }
            else if (word == "PACKAGE_FAMILY_NAME")
            {
                card = SU3CondParamName.PackageFamilyName;
            }

            else if (word == "UWA_VERSION")
            {
                card = SU3CondParamName.UWAVersion;
            }
            return card;
        }

        /// <summary>
        /// Parameter name to string
        /// </summary>
        /// <param name="param">Param Name</param>
        /// <returns>Converted string from param</returns>
        public static string ToStringParamName(SU3CondParamName param)
        {
            // Starts empty, so NotDefined, or any value without a branch, converts to "". Each
            // branch is the exact inverse of one in ParseCondParamName: RegValueName becomes
            // "REG_VALUE_NAME", which parses back to RegValueName.
            string val = "";

            if (param == SU3CondParamName.BIOSVersion)
            {
                val = "BIOS_VERSION";
            }
            else if (param == SU3CondParamName.DriverVersion)
            {
                val = "DRIVER_VERSION";
            }
            else if (param == SU3CondParamName.FileVersion)
            {
                val = "FILE_VERSION";
            }
            else if (param == SU3CondParamName.RegValue)
            {
                val = "REG_VALUE";
            }
            else if (param == SU3CondParamName.FWVersion)
            {
                val = "FW_VERSION";
            }
            else if (param == SU3CondParamName.WCDMAVersion)
            {
                val = "WCDMA_VERSION";
            }
            else if (param == SU3CondParamName.MICOMVersion)
            {
                val = "MICOM_VERSION";
            }
            else if (param == SU3CondParamName.HWID)
            {
                val = "HW_ID";
            }
            else if (param == SU3CondParamName.FullFilePath)
            {
                val = "FULL_FILE_PATH";
            }
            else if (param == SU3CondParamName.RegKey)
            {
                val = "REG_KEY";
            }
            else if (param == SU3CondParamName.VendorID)
            {
                val = "VENDOR_ID";
            }
            else if (param == SU3CondParamName.ModelName)
            {
                val = "MODEL_NAME";
            }
            else if (param == SU3CondParamName.RegValueName)
            {
                val = "REG_VALUE_NAME";
            }
            else if (param == SU3CondParamName.RegValueType)
            {
                val = "REG_VALUE_TYPE";
            }
            else if (param == SU3CondParamName.ProductID)
            {
                val = "PRODUCT_ID";
            }
            else if (param == SU3CondParamName.PackageFamilyName)
            {
                val = "PACKAGE_FAMILY_NAME";
            }
            else if (param == SU3CondParamName.UWAVersion)
            {
                val = "UWA_VERSION";
            }

            return val;
        }
    } // > SU3Notation

    /// <summary>
    /// Four free-form strings whose meaning depends on the condition parameter being checked. Any
    /// slot left out of the constructor call is an empty string, never null.
    /// </summary>
    public class VerifyValue
    {
        public string Root { get; set; }          // For DriverVersion param
        public string Attribute { get; set; }     // For version param
        public string Param1 { get; set; }   // For FileVersion, Bios version param
        public string Param2 { get; set; }   // For REG_VALUE

        public VerifyValue(string root = "", string attribute = "", string param1 = "", string param2 = "")
        {
            Root = root;
            Attribute = attribute;
            Param1 = param1;
            Param2 = param2;
        }
    }

    #endregion

    /// <summary>
    /// Because of opt-in serialization, only InstType and InstParam take part in JSON. There is no
    /// parameterless constructor, so values come in through the constructor arguments.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class InstallCommand
    {
        [JsonProperty("InstType")]
        public InstCmdType InstType { get; set; }
        [JsonProperty("InstParam")]
        public Dictionary<string, string> InstParam { get; set; }

        public InstallCommand(InstCmdType instType, Dictionary<string, string> instParam)
        {
            InstType = instType;
            InstParam = instParam;
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public class ProcInfo
    {
        /// <summary>
        /// These private fields are still serialized because they carry JsonProperty. The parameter
        /// map is stored under the JSON name "ProcName", not under a name matching the field.
        /// </summary>
        [JsonProperty("ProcType")]
        private ProcType _procType;

        [JsonProperty("ProcName")]
        private Dictionary<string, string> _procParam;

        /// <summary>
        /// Defaults to CONDITION_NOT_AVAILABLE both for the parameterless constructor and for the
        /// two-argument one, which chains to the three-argument form with that value.
        /// </summary>
        [JsonProperty("ProcResult")]
        private ConditionResult _result = ConditionResult.CONDITION_NOT_AVAILABLE;
        /// <summary>
        /// Leaves _procParam null and _procType at its enum default, unless JSON deserialization
        /// fills the fields afterwards.
        /// </summary>
        public ProcInfo()
        {

        }
        public ProcInfo(ProcType type, Dictionary<string, string> procParam)
            : this(type, procParam, ConditionResult.CONDITION_NOT_AVAILABLE)
        {
        }

        public ProcInfo(ProcType type, Dictionary<string, string> procParam, ConditionResult result)
        {
            this._procType = type;
            this._procParam = procParam;
            this._result = result;
        }

        public ProcType Type
        {
            get { return _procType; }
        }

        /// <summary>
        /// The only settable property, so the result can be recorded after evaluation while type
        /// and parameters stay fixed.
        /// </summary>
        public ConditionResult Available
        {
            get { return _result; }
            set { _result = value; }
        }

        public Dictionary<string, string> ParamList
        {
            get { return _procParam; }
        }

        /// <summary>
        /// Builds one line such as "Type: X, (Key: a, Value: b), Result: Y". Each parameter pair is
        /// followed by ", ", so the result part always comes after a separator. It needs a non-null
        /// parameter map, which the parameterless constructor does not set.
        /// </summary>
        public string DebugString()
        {
            // Boxing to Enum makes ToString print the member name, or the number when the value is
            // not a defined member.
            Enum e1 = this._procType as Enum;
            Enum e2 = this._result as Enum;

            StringBuilder retString = new StringBuilder();
            retString.Append("Type: " + e1.ToString());
            retString.Append(", ");
            foreach (var param in _procParam)
            {
                retString.Append("(Key: " + param.Key + ", Value: " + param.Value + "), ");
            }
            retString.Append("Result: " + e2.ToString());

            return retString.ToString();
        }
    }

    /// <summary>
    /// About our WinRT App Specifics
    /// </summary>
    public class ItemStatus
    {
        public VerifyResult VerifyResult { get; set; }
        public ConditionResult ConditionResult { get; set; }

        public ItemStatus(VerifyResult vr, ConditionResult cr)
        {
            this.VerifyResult = vr;
            this.ConditionResult = cr;
        }

        /// <summary>
        /// A default status is NOT_SUPPORTED for verification and CONDITION_NONE for the condition,
        /// not the CONDITION_NOT_AVAILABLE default that ProcInfo uses.
        /// </summary>
        public ItemStatus()
        {
            this.VerifyResult = VerifyResult.NOT_SUPPORTED;
            this.ConditionResult = ConditionResult.CONDITION_NONE;
        }
    }

    /// <summary>
    /// Simple data structure for Policy information
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PolicyInfo
    {
        /// <summary>
        /// Key and Value are serialized under their own names; Value stays a plain string whatever
        /// the policy type.
        /// </summary>
        [JsonProperty("Key")]
        public PolicyType Key { get; set; }
        [JsonProperty("Value")]
        public string Value { get; set; }
    }
}
