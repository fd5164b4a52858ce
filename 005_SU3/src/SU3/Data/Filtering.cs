/*
 * Narrows lists of ItemInfo entries in place: it removes duplicate CIS codes, keeps only allowed
 * media and item types, and resolves driver items whose AND list ties other items to devices found
 * on the machine. Each filter clears the list it is given and refills it, so the caller's list
 * object carries the result into whatever step comes next. checkROL separately tests an XML node's
 * Region, OS and Lang children against the values passed in. The class is reached through its
 * lazily created Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using SU3.Information;
using SU3.Utils;

namespace SU3.Data
{
    class Filtering
    {
        #region singleton

        private static object _sync = new object();
        private static Filtering _instance;

        public static Filtering Instance
        {
            get
            {
                // The lock makes sure only one Filtering is created, even when several threads
                // read Instance at the same moment.
                lock (_sync)
                {
                    if (_instance == null)
                    {
                        _instance = new Filtering();
                    }
                }
                return _instance;
            }
        }
        #endregion
        /// <summary>
        /// Keeps the first entry for each CISCode and drops the later ones, preserving order. The
        /// comparison is exact and case-sensitive, so "abc" and "ABC" are both kept. Each Exists
        /// call scans the result built so far, so the cost grows with the square of the list
        /// length.
        /// </summary>
        public void filteringDuplicateItem(List<ItemInfo> itemInfoList)
        {
            List<ItemInfo> resultItemList = new List<ItemInfo>();
            foreach (ItemInfo itemInfo in itemInfoList)
            {
                if (!resultItemList.Exists(i => i.CISCode == itemInfo.CISCode))
                {
                    resultItemList.Add(itemInfo);
                }
            }
            // Clearing and refilling the list, rather than assigning a new one, is what lets the
            // caller see the result through the reference it passed in.
            itemInfoList.Clear();
            itemInfoList.AddRange(resultItemList);
        }

        /// <summary>
        /// Two kinds of entries survive. The first is SM1 or SM2 media whose InstallType lacks
        /// "SYSEXT" and whose ItemType contains "SW" or "SOFTWARE". The second is any entry,
        /// whatever its media type, whose ItemType contains "INFORMATION" or "HARDWARE". For
        /// example, an SM3 item of type "SW" is dropped, while an SM3 item of type "HARDWARE" is
        /// kept. All matching is case-sensitive substring search.
        /// </summary>
        public void filteringByItemType(List<ItemInfo> itemInfoList)
        {
            /* Keep sm1,2 software items that are not system extensions */
            List<ItemInfo> resultItemList = itemInfoList.FindAll(i =>
            {
                if (i.MediaType == "SM1" || i.MediaType == "SM2")
                {
                    if (!i.InstallType.Contains("SYSEXT"))
                    {
                        if (i.ItemType.Contains("SW") || i.ItemType.Contains("SOFTWARE"))
                        {
                            return true;
                        }
                    }
                }
                return i.ItemType.Contains("INFORMATION") || i.ItemType.Contains("HARDWARE");
            });
            itemInfoList.Clear();
            itemInfoList.AddRange(resultItemList);
        }

        /// <summary>
        /// Returns true only when a Region, an OS and a Lang child each match. An empty value or
        /// the wildcard token ("DNC", and for OS also the items' "DONCR") also counts as a match.
        /// Lang also matches on the part before the first dash, so "en-US" is accepted by a node
        /// holding "EN".
        /// </summary>
        public bool checkROL(string region, string os, string lang, XElement node)
        {
            // Each query takes the first child whose name contains the tag and whose value passes
            // the test. Values are compared by substring, so a Region of "US,JP" matches region
            // "jp" once it is upper-cased. A missing child of any of the three kinds makes the
            // result false.
            XElement region_node = node.Elements()
                    .Where(xml => xml.Name.ToString().Contains("Region") && (xml.Value.Contains("DNC") || xml.Value.Contains(region.ToUpper()) || string.IsNullOrEmpty(xml.Value)))
                    .FirstOrDefault();
            XElement os_node = node.Elements()
                    .Where(xml => xml.Name.ToString().Contains("OS") && (xml.Value.Contains("DONCR") || xml.Value.Contains("DNC") || xml.Value.Contains(os.ToUpper()) || string.IsNullOrEmpty(xml.Value)))
                    .FirstOrDefault();
            // For lang "en-us", both "EN-US" and "EN" are tried. A lang with no dash is simply
            // tried twice as itself.
            XElement lang_node = node.Elements()
                    .Where(xml => xml.Name.ToString().Contains("Lang") && (xml.Value.Contains("DNC") || xml.Value.Contains(lang.ToUpper()) || xml.Value.Contains(lang.ToUpper().Split('-')[0]) || string.IsNullOrEmpty(xml.Value)))
                    .FirstOrDefault();
            if (region_node != null && os_node != null && lang_node != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Items whose ItemType is exactly INFORMATION or HARDWARE (case-insensitive) are set aside
        /// and appended again at the end. A driver item is one with both an AND list and a
        /// Verify.Root. Each one is checked against the device IDs in its root, its outcome is
        /// pushed onto the items its AND list names, and the driver item itself is then removed
        /// from the list.
        /// </summary>
        public void filteringByDevice(List<ItemInfo> list)
        {
            List<ItemInfo> resultList = new List<ItemInfo>();
            if (list != null)
                resultList.AddRange(list.Where(i => i.ItemType.ToUpper() == "INFORMATION" || i.ItemType.ToUpper() == "HARDWARE"));

            foreach (ItemInfo driverInfo in list.FindAll(item => !string.IsNullOrEmpty(item.AND) && (!string.IsNullOrEmpty(item.Verify.Root))))
            {
                /* Device AND expression is included only root */
                var devices = driverInfo.Verify.Root.Split(';');
                // Stays false unless some listed ID is found by GetDeviceDriverInfo or is the
                // literal "ALWAYS". Once either happens, the remaining IDs are not queried.
                bool isExist = false;
                foreach (var deviceId in devices)
                {
                    if (string.IsNullOrEmpty(deviceId))
                        continue;
                    var deviceCmp = deviceId.Trim().ToUpper();
                    var driverSetup = new SU3.Utils.DriverInfoSetupAPI();
                    var st = driverSetup.GetDeviceDriverInfo(deviceCmp);
                    if (st != null || deviceCmp.ToUpper() == "ALWAYS")
                    {
                        /* Found a device */
                        isExist = true;
                        break;
                    }
                }

                // Each semicolon-separated entry is a CIS prefix, compared case-insensitively, so
                // "PCE" selects every item whose CISCode starts with "PCE". An empty entry, such
                // as the one after a trailing ";", is a prefix of every code.
                var cisList = driverInfo.AND.Split(';');
                foreach (var cis in cisList)
                {
                    foreach (ItemInfo info in list.FindAll(i => i.CISCode.ToUpper().StartsWith(cis.ToUpper())))
                    {
                        // Items verified by driver version take over the driver item's device
                        // list, so their own check looks at the same devices.
                        if (info.VerifyType == CheckType.DrvVer)
                        {
                            info.setVerifyRoot(driverInfo.Verify.Root);
                        }
                        // The bitwise AND sets the result to the enum value 0 when a device was
                        // found; otherwise it keeps only the lowest bit of the current value. For
                        // example, a current value of 3 becomes 1 with no device and 0 with one.
                        info.setVerifyResult((VerifyResult)((int)info.status.VerifyResult & (isExist ? 0 : 1)));
                    }
                }
            }

            /* Now determine included AND expression or not */
            foreach (ItemInfo excluded in list.FindAll(
                item => item.status.VerifyResult == VerifyResult.NOT_SUPPORTED &&
                !list.Any(i => i.AND.Contains(item.CIS))))
            {
                // Items still at NOT_SUPPORTED whose CIS appears, as a substring, in no item's AND
                // list are switched to NOT_INSTALLED. Items named in some AND list keep
                // NOT_SUPPORTED.
                excluded.status.VerifyResult = VerifyResult.NOT_INSTALLED;
            }
            // Removes the set-aside INFORMATION/HARDWARE items and every driver item, then appends
            // the set-aside items again. They therefore end up after all other items, in their
            // original relative order.
            list.RemoveAll(item => resultList.Contains(item) || (!string.IsNullOrEmpty(item.AND) && (!string.IsNullOrEmpty(item.Verify.Root))));
            list.AddRange(resultList);
        }
    }
}
