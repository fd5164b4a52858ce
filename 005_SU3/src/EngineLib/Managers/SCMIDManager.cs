/*
 * Writes the Windows Store registry value StoreContentModifier under HKLM, choosing it from a
 * three-character platform code taken from the BIOS version. The constructor fills a static
 * code-to-value map once, and every instance shares it. UpdateSCMID looks the code up and asks
 * NeedUpdate to compare both registry values that already exist. It writes only when the code is
 * mapped and a value is missing or differs. Registry and lookup errors are logged, not thrown, so
 * a failed read or write leaves the registry as it was.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Platform;
using Serilog;
using SU3.Information;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Timers;
using System.Security.Principal;

namespace EngineLib.Managers
{
    public class SCMIDManager
    {
        /// <summary>
        /// Static, so it is shared by all instances and built only by the first constructor call
        /// that finds it null.
        /// </summary>
        static private Dictionary<string, string> _dicSCMID;

        public SCMIDManager()
        {
            BuildSCMIDMap();
        }

        public void UpdateSCMID()
        {
            // For example, a BIOS version whose last three characters are "ajk" gives "AJK", which
            // maps to SEC_PC_AJA.
            string platformID = StringUtils.Right(SystemInformation.Instance.BIOSVersion, 3).ToUpper();
            // The && short-circuits, so NeedUpdate only runs for mapped codes and its indexer
            // lookups cannot miss.
            if (_dicSCMID.ContainsKey(platformID) && NeedUpdate(platformID))
            {
                Log.Information("Platform ID: " + platformID + " / expected SCM ID: " + _dicSCMID[platformID]);

                try
                {
                    // Writing under HKEY_LOCAL_MACHINE needs administrative rights, and without
                    // them the exception is caught and only its message is logged.
                    Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Store", "StoreContentModifier", _dicSCMID[platformID.ToUpper()]);
                }
                catch (Exception e)
                {
                    Log.Error(e.Message);
                }
            }
            else
            {
                // Reached both for codes absent from the map and for mapped codes whose registry
                // values already match.
                Log.Information("Not supported model.");
            }
        }

        /// <summary>
        /// Returns true when both stored values are empty, or when either non-empty one differs
        /// from the mapped value after uppercasing. For example, with code AJK, an empty config and
        /// a store value of "sec_pc_aja" uppercase to a match, so it returns false. Any exception
        /// returns false, so nothing is written.
        /// </summary>
        private bool NeedUpdate(string platformID)
        {
            try
            {
                // Registry.GetValue returns null when the key is absent, and "as string" also
                // turns non-string data into null. Both cases count as empty below.
                string scmidFromConfig = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Store\\Configuration", "SCMID", "") as string;
                string scmid = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Store", "StoreContentModifier", "") as string;
                Log.Information("Config SCMID: " + scmidFromConfig + " / Store SCMID: " + scmid);

                if (string.IsNullOrEmpty(scmidFromConfig) && string.IsNullOrEmpty(scmid))
                {
                    return true;
                }
                else if (!string.IsNullOrEmpty(scmidFromConfig) && scmidFromConfig.ToUpper() != _dicSCMID[platformID])
                {
                    return true;
                }
                else if (!string.IsNullOrEmpty(scmid) && scmid.ToUpper() != _dicSCMID[platformID])
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Error(e.Message);
            }
            return false;
        }

        /// <summary>
        /// The null guard makes repeated construction cheap. Keys must stay unique, because
        /// Dictionary.Add throws on a duplicate and the constructor would then fail.
        /// </summary>
        private void BuildSCMIDMap()
        {
            if (_dicSCMID != null)
                return;

            _dicSCMID = new Dictionary<string, string>();
            // These first five codes all share the same target value.
            _dicSCMID.Add("QEC", "SEC_PC_AJA");
            _dicSCMID.Add("QVC", "SEC_PC_AJA");
            _dicSCMID.Add("AJK", "SEC_PC_AJA");
            _dicSCMID.Add("AJD", "SEC_PC_AJA");
            _dicSCMID.Add("AJA", "SEC_PC_AJA");
            // From here on, each code maps to SEC_PC_ followed by the code itself.
            _dicSCMID.Add("AJB", "SEC_PC_AJB");
            _dicSCMID.Add("AJC", "SEC_PC_AJC");
            _dicSCMID.Add("AFU", "SEC_PC_AFU");
            _dicSCMID.Add("AFV", "SEC_PC_AFV");
            _dicSCMID.Add("AGA", "SEC_PC_AGA");
            _dicSCMID.Add("AFY", "SEC_PC_AFY");
            _dicSCMID.Add("AFZ", "SEC_PC_AFZ");
            _dicSCMID.Add("RDY", "SEC_PC_RDY");
            _dicSCMID.Add("RDU", "SEC_PC_RDU");
            _dicSCMID.Add("RDN", "SEC_PC_RDN");
            _dicSCMID.Add("AEK", "SEC_PC_AEK");
            _dicSCMID.Add("AGB", "SEC_PC_AGB");
            _dicSCMID.Add("MQS", "SEC_PC_MQS");
            _dicSCMID.Add("MTS", "SEC_PC_MTS");
            _dicSCMID.Add("AFT", "SEC_PC_AFT");
            _dicSCMID.Add("RDV", "SEC_PC_RDV");
            _dicSCMID.Add("AGE", "SEC_PC_AGE");
            _dicSCMID.Add("AGF", "SEC_PC_AGF");
            _dicSCMID.Add("RDX", "SEC_PC_RDX");
            _dicSCMID.Add("RED", "SEC_PC_RED");
            _dicSCMID.Add("AGJ", "SEC_PC_AGJ");
            _dicSCMID.Add("NEK", "SEC_PC_NEK");
            _dicSCMID.Add("NVK", "SEC_PC_NVK");
            _dicSCMID.Add("AFN", "SEC_PC_AFN");
            _dicSCMID.Add("AGL", "SEC_PC_AGL");
            _dicSCMID.Add("AFX", "SEC_PC_AFX");
            _dicSCMID.Add("AGK", "SEC_PC_AGK");
            _dicSCMID.Add("REF", "SEC_PC_REF");
            _dicSCMID.Add("AFQ", "SEC_PC_AFQ");
            _dicSCMID.Add("LHS", "SEC_PC_LHS");
            _dicSCMID.Add("MAS", "SEC_PC_MAS");
            _dicSCMID.Add("AFC", "SEC_PC_AFC");
            _dicSCMID.Add("AFD", "SEC_PC_AFD");
            _dicSCMID.Add("AFL", "SEC_PC_AFL");
            _dicSCMID.Add("AFS", "SEC_PC_AFS");
            _dicSCMID.Add("AFR", "SEC_PC_AFR");
            _dicSCMID.Add("AGO", "SEC_PC_AGO");
            _dicSCMID.Add("AGP", "SEC_PC_AGP");
            _dicSCMID.Add("AGQ", "SEC_PC_AGQ");
            _dicSCMID.Add("AGR", "SEC_PC_AGR");
            _dicSCMID.Add("AGS", "SEC_PC_AGS");
            _dicSCMID.Add("AGT", "SEC_PC_AGT");
            _dicSCMID.Add("AGH", "SEC_PC_AGH");
            _dicSCMID.Add("REG", "SEC_PC_REG");
            _dicSCMID.Add("REI", "SEC_PC_REI");
            _dicSCMID.Add("AGM", "SEC_PC_AGM");
            _dicSCMID.Add("AGN", "SEC_PC_AGN");
            _dicSCMID.Add("REH", "SEC_PC_REH");
            _dicSCMID.Add("AGU", "SEC_PC_AGU");
            _dicSCMID.Add("REN", "SEC_PC_REN");
            _dicSCMID.Add("REP", "SEC_PC_REP");
            _dicSCMID.Add("OEC", "SEC_PC_OEC");
            _dicSCMID.Add("OVC", "SEC_PC_OVC");
            _dicSCMID.Add("REJ", "SEC_PC_REJ");
            _dicSCMID.Add("REM", "SEC_PC_REM");
            _dicSCMID.Add("AGX", "SEC_PC_AGX");
            _dicSCMID.Add("AHB", "SEC_PC_AHB");
            _dicSCMID.Add("AGV", "SEC_PC_AGV");
            _dicSCMID.Add("AHA", "SEC_PC_AHA");
            _dicSCMID.Add("AGY", "SEC_PC_AGY");
            _dicSCMID.Add("RET", "SEC_PC_RET");
            _dicSCMID.Add("REQ", "SEC_PC_REQ");
            _dicSCMID.Add("REU", "SEC_PC_REU");
            _dicSCMID.Add("AGW", "SEC_PC_AGW");
            _dicSCMID.Add("AHC", "SEC_PC_AHC");
            _dicSCMID.Add("REV", "SEC_PC_REV");
            _dicSCMID.Add("RES", "SEC_PC_RES");
            _dicSCMID.Add("OOC", "SEC_PC_OOC");
            _dicSCMID.Add("AHJ", "SEC_PC_AHJ");
            _dicSCMID.Add("AHK", "SEC_PC_AHK");
            _dicSCMID.Add("RDW", "SEC_PC_RDW");
            _dicSCMID.Add("AHN", "SEC_PC_AHN");
            _dicSCMID.Add("AHM", "SEC_PC_AHM");
            _dicSCMID.Add("AHL", "SEC_PC_AHL");
            _dicSCMID.Add("REW", "SEC_PC_REW");
            _dicSCMID.Add("REZ", "SEC_PC_REZ");
            _dicSCMID.Add("REY", "SEC_PC_REY");
            _dicSCMID.Add("CFA", "SEC_PC_CFA");
            _dicSCMID.Add("AHZ", "SEC_PC_AHZ");
            _dicSCMID.Add("RFD", "SEC_PC_RFD");
            _dicSCMID.Add("RFH", "SEC_PC_RFH");
            _dicSCMID.Add("RFG", "SEC_PC_RFG");
            _dicSCMID.Add("RFS", "SEC_PC_RFS");
            _dicSCMID.Add("REX", "SEC_PC_REX");
            _dicSCMID.Add("RFA", "SEC_PC_RFA");
        }
    }

}
