/*
 * Looks up a device by hardware ID through the Windows SetupAPI, then reads its driver version and
 * provider from the device's driver registry key. GetDeviceDriverInfo walks every enumerated
 * device and matches its hardware IDs against a shortened form of the requested ID from
 * GeneralizeHWID. It collects one DriverInformation per match. The property helpers share a
 * two-call pattern: ask for the size, then fill an unmanaged buffer and copy it out.
 */
using SU3.Information;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace SU3.Utils
{
    /// <summary>
    /// Query drive info from OS. (Rev, Version)
    /// </summary>
    class DriverInfoSetupAPI
    {
        /// <summary>
        /// Returns the preferred match. It returns null when nothing matches, the device list
        /// cannot be opened, or an exception is caught. Entries whose provider is not Microsoft are
        /// inserted at the front, and Microsoft entries are appended with version 0.0.0.0. So a
        /// non-Microsoft driver wins, and among several such drivers the one enumerated last wins.
        /// </summary>
        public DriverInformation GetDeviceDriverInfo(String hwId)
        {           
            var devInfoData = new NativeMethod.SP_DEVINFO_DATA();
            // SetupDiEnumDeviceInfo requires cbSize to hold the structure's size before it fills
            // the structure.
            devInfoData.cbSize = (uint)Marshal.SizeOf(devInfoData);
            // Computed once. Device IDs are matched against it with Contains, so a longer device
            // ID that includes the shortened form still matches.
            var genHwId = GeneralizeHWID(hwId);
            var infoList = new List<DriverInformation>();
            DriverInformation result = null;
            IntPtr devInfoHandle = NativeMethod.INVALID_HANDLE_VALUE;

            try
            {
                // The list handle is released in the finally block on every path once it is valid.
                devInfoHandle = NativeMethod.SetupDiGetClassDevsWrapper(IntPtr.Zero, null, IntPtr.Zero, 14u);
                if (devInfoHandle == NativeMethod.INVALID_HANDLE_VALUE)
                {
                    return null;
                }

                // The loop ends when SetupDiEnumDeviceInfo returns false, which marks the end of
                // the list. devInfoData is refilled for each index.
                for (uint i = 0; NativeMethod.SetupDiEnumDeviceInfo(devInfoHandle, i, ref devInfoData); i++)
                {
                    var hwIds = GetSetupDiDevRegPropMultiSz(devInfoHandle, devInfoData, NativeMethod.SetupDiGetDeviceRegistryPropertyEnum.SPDRP_HARDWAREID);

                    var devInst = 0;
                    var devnodeStatus = 0;
                    if (hwIds.Count > 0)
                    {
                        foreach (var deviceHwId in hwIds)
                        {
                            // Both sides are upper case here, so matching ignores case. A device
                            // can match through any of its hardware IDs.
                            if (deviceHwId.ToUpper().Contains(genHwId))
                            {
                                // Only devices whose node status query returns CR_SUCCESS are
                                // recorded.
                                if (NativeMethod.CM_Get_DevNode_Status(ref devInst, ref devnodeStatus, (int)devInfoData.devInst, 0) == NativeMethod.CR_SUCCESS)
                                {
                                    var friendlyName = GetSetupDiDevRegProp(devInfoHandle, devInfoData, NativeMethod.SetupDiGetDeviceRegistryPropertyEnum.SPDRP_DEVICEDESC);
                                    var hkey = NativeMethod.SetupDiOpenDevRegKey(devInfoHandle, ref devInfoData, NativeMethod.DICS_FLAG_GLOBAL, 0, NativeMethod.DIREG_DRV, NativeMethod.KEY_READ);
                                    if (hkey != NativeMethod.INVALID_HANDLE_VALUE)
                                    {
                                        // The SafeRegistryHandle is created owning hkey, so
                                        // closing driverKey releases the native key.
                                        var driverKey = Microsoft.Win32.RegistryKey.FromHandle(new Microsoft.Win32.SafeHandles.SafeRegistryHandle(hkey, true));
                                        var driverVersion = (driverKey.GetValue("DriverVersion") ?? "0.0.0.0").ToString();
                                        var provider = (driverKey.GetValue("ProviderName") ?? "").ToString();

                                        // workaround: to sort MS driver to most bottom
                                        if (provider.ToUpper() != "MICROSOFT")
                                        {
                                            infoList.Insert(0, new DriverInformation(deviceHwId, deviceHwId, driverVersion, provider, friendlyName));
                                        }
                                        else
                                        {
                                            infoList.Add(new DriverInformation(deviceHwId, deviceHwId, "0.0.0.0", provider, friendlyName));
                                        }
                                        driverKey.Close();
                                        // After a readable driver key, the remaining hardware IDs
                                        // of this device are skipped, so each device adds at most
                                        // one such entry. Enumeration then continues with the next
                                        // device.
                                        break;
                                    }
                                    else
                                    {
                                        infoList.Add(new DriverInformation(deviceHwId, deviceHwId, "0.0.0.0", "", friendlyName));
                                        NativeMethod.RegCloseKey(hkey);
                                    }
                                }
                            }
                        }
                    }
                }

                // Every match is logged, not only the one returned.
                foreach (var dr  in infoList)
                {
                    var log = new StringBuilder();
                    log.AppendLine("Driver Info");
                    log.AppendLine("\tUser HWID: " + hwId);
                    log.AppendLine("\tName: " + dr.DevName);
                    log.AppendLine("\tDrv. Version: " + dr.Version);
                    log.AppendLine("\tProvider name: " + dr.Provider);

                    Serilog.Log.Debug(log.ToString());
                }

                if (infoList.Count > 0)
                {
                    // Example: a Microsoft match followed by another provider's match leaves the
                    // list as [other, Microsoft], so the other provider's entry is returned.
                    result = infoList[0];
                }
            }
            catch (Exception e)
            {
                var className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                var methodName = MethodBase.GetCurrentMethod().Name;

                Serilog.Log.Error(className + ">" + methodName + " : " + e.Message);
                Serilog.Log.Verbose(e.StackTrace);
            }
            finally
            {
                // Destroyed also when the enumeration throws.
                if (devInfoHandle != NativeMethod.INVALID_HANDLE_VALUE)
                    NativeMethod.SetupDiDestroyDeviceInfoListWrapper(devInfoHandle);
            }
            return result;
        }

        /// <summary>
        /// Splits a multi-string property into its strings. The buffer is decoded as UTF-16 and cut
        /// at each null. The loop stops at an empty string (the double-null terminator) or when no
        /// null remains. For "A\0B\0\0" the result is A and B. A missing property gives an empty
        /// list.
        /// </summary>
        private List<string> GetSetupDiDevRegPropMultiSz(IntPtr hDevInfo, NativeMethod.SP_DEVINFO_DATA devInfoData, NativeMethod.SetupDiGetDeviceRegistryPropertyEnum propertyEnum)
        {
            var buffer = GetSetupDiDevRegPropBuffer(hDevInfo, devInfoData, propertyEnum);

            var result = new List<string>();
            if (buffer != null)
            {
                string s = System.Text.Encoding.Unicode.GetString(buffer, 0, buffer.Length);
                int start = 0;
                int index = s.IndexOf('\0', start);
                while (index > start)
                {
                    result.Add(s.Substring(start, index - start));
                    start = index + 1;
                    index = s.IndexOf('\0', start);
                }
            }

            return result;
        }

        /// <summary>
        /// Reads a single-string property and cuts it at its first null terminator. A missing
        /// property gives an empty string.
        /// </summary>
        private string GetSetupDiDevRegProp(IntPtr hDevInfo, NativeMethod.SP_DEVINFO_DATA devInfoData, NativeMethod.SetupDiGetDeviceRegistryPropertyEnum propertyEnum)
        {
            var buffer = GetSetupDiDevRegPropBuffer(hDevInfo, devInfoData, propertyEnum);

            var result = "";
            if (buffer != null)
            {
                result = Encoding.Unicode.GetString(buffer);
                result = result.Substring(0, result.IndexOf('\0'));
            }

            return result;
        }

        /// <summary>
        /// The first call passes no buffer, so it fails and reports the needed byte count in its
        /// last out argument, here named dataType. The second call fills an unmanaged buffer of
        /// that size. Returns null when the property is absent or the second call fails.
        /// </summary>
        private byte[] GetSetupDiDevRegPropBuffer(IntPtr hDevInfo, NativeMethod.SP_DEVINFO_DATA devInfoData, NativeMethod.SetupDiGetDeviceRegistryPropertyEnum propertyEnum)
        {
            uint ulProperty;
            var dataType = 0u;
            IntPtr ptrBuffer;
            var propertyBuffer = default(byte[]);

            if (!NativeMethod.SetupDiGetDeviceRegistryProperty(hDevInfo, ref devInfoData, (uint)propertyEnum, out ulProperty, IntPtr.Zero, 0, out dataType) &&
                (dataType > 0))
            {
                ptrBuffer = Marshal.AllocHGlobal((int)dataType);
                if (NativeMethod.SetupDiGetDeviceRegistryProperty(hDevInfo, ref devInfoData, (uint)propertyEnum, out ulProperty, ptrBuffer, dataType, out dataType))
                {
                    // The array is one byte longer than the copied data, and that spare byte stays
                    // zero.
                    propertyBuffer = new byte[dataType + 1];
                    Marshal.Copy(ptrBuffer, propertyBuffer, 0, (int)dataType);
                };
                // The unmanaged buffer is freed once its bytes are in managed memory.
                Marshal.FreeHGlobal(ptrBuffer);
            }
            return propertyBuffer;
        }

        /// <summary>
        /// Shortens a hardware ID so that it matches more device IDs. It upper-cases and trims the
        /// ID, cuts it before the first of &amp;SUBSYS_, &amp;REV_, &amp;CC_ or &amp;MI_, and
        /// strips asterisks. Example: pci\ven_1111&amp;dev_2222&amp;subsys_3333&amp;rev_01 becomes
        /// PCI\VEN_1111&amp;DEV_2222.
        /// </summary>
        private string GeneralizeHWID(String hwId)
        {
            var tempStr = hwId.ToUpper();
            tempStr = tempStr.Trim();

            if (tempStr.Contains("&SUBSYS_"))
            {
                tempStr = tempStr.Substring(0, tempStr.IndexOf("&SUBSYS_"));
            }

            if (tempStr.Contains("&REV_"))
            {
                tempStr = tempStr.Substring(0, tempStr.IndexOf("&REV_"));
            }

            if (tempStr.Contains("&CC_"))
            {
                tempStr = tempStr.Substring(0, tempStr.IndexOf("&CC_"));
            }

            if (tempStr.Contains("&MI_"))
            {
                tempStr = tempStr.Substring(0, tempStr.IndexOf("&MI_"));
            }

            tempStr = tempStr.Replace("*", "");

            return tempStr;
        }
    }
}
