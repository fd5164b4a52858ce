/*
 * Reports whether a disk is offline by opening its device path and reading its attributes with
 * IOCTL_DISK_GET_DISK_ATTRIBUTES; the lowest attribute bit gives the result. Any failure to open,
 * query or marshal returns false rather than throwing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Quavilor.Support.DiskManagement;
using InterOp = Quavilor.Support.NativeWrapper.Win32APIWrapper.Kernel32Wrapper;
using static Quavilor.Support.NativeWrapper.Win32APIWrapper.Kernel32Wrapper;

namespace Quavilor.Support.Windows.Tools
{
    public static class DiskVerifier
    {
        /// <summary>
        /// Extension method, called as disk.IsDiskOffline(); disk.DeviceID must be a path that
        /// CreateFile can open as a device.
        /// </summary>
        public static bool IsDiskOffline(this DiskInfo disk)
        {
            var result = false;
            SafeFileHandle deviceHandle = null;

            using (deviceHandle = InterOp.CreateFile(disk.DeviceID,
                                                     0xC0000000u, //GENERIC_READ | GENERIC_WRITE
                                                    Convert.ToUInt32(FileShare.ReadWrite),
                                                    IntPtr.Zero,
                                                    3u, //OPEN_EXISTING
                                                    0x20000000u, //FILE_FLAG_NO_BUFFERING
                                                    IntPtr.Zero))
            {
                // An invalid handle skips the query and leaves the result false.
                if (!deviceHandle.IsInvalid)
                {
                    InterOp.GET_DISK_ATTRIBUTES diskAttributes = new InterOp.GET_DISK_ATTRIBUTES();
                    IntPtr outBuffer = IntPtr.Zero;
                    try
                    {
                        // Sized from the managed struct so the native call and PtrToStructure
                        // agree on the buffer length.
                        outBuffer = Marshal.AllocHGlobal(Marshal.SizeOf(diskAttributes));
                        uint bytesReturned = 0;

                        if (DeviceIoControl(deviceHandle,
                                            IOCTL_DISK_GET_DISK_ATTRIBUTES,
                                            IntPtr.Zero,
                                            0,
                                            outBuffer,
                                            (uint)Marshal.SizeOf(diskAttributes),
                                            ref bytesReturned,
                                            IntPtr.Zero))
                        {
                            diskAttributes = (InterOp.GET_DISK_ATTRIBUTES)Marshal.PtrToStructure(outBuffer, typeof(InterOp.GET_DISK_ATTRIBUTES));
                            // Only the lowest bit is tested: Attributes 3 gives true, and 2 gives
                            // false.
                            if ((diskAttributes.Attributes & 1) == 1)
                                result = true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        // If AllocHGlobal threw, outBuffer is still zero, which FreeHGlobal
                        // ignores.
                        Marshal.FreeHGlobal(outBuffer);
                    }
                }
            }
            deviceHandle = null;
            return result;
        }
    }
}
