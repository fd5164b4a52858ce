using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Quavilor.Support.DiskManagement.NTFS;
using Quavilor.Support.NativeWrapper.Win32APIWrapper;

namespace Quavilor.Support.DiskManagement
{
    /// <summary>A physical disk, named by its device path such as "\\.\PhysicalDrive0".</summary>
    public class DiskInfo
    {
        public DiskInfo(string deviceID)
        {
            DeviceID = deviceID;
        }

        public string DeviceID { get; }
    }

    /// <summary>
    /// A run of clusters. Sorted by the cluster after its end, so the run that ends highest is last.
    /// </summary>
    public class ExtentInfo : IComparable<ExtentInfo>
    {
        public uint ExtentNumber { get; set; }

        public ulong StartingCluster { get; set; }

        public ulong TotalClusters { get; set; }

        public int CompareTo(ExtentInfo other)
        {
            int byEnd = (StartingCluster + TotalClusters).CompareTo(other.StartingCluster + other.TotalClusters);
            return byEnd != 0 ? byEnd : StartingCluster.CompareTo(other.StartingCluster);
        }
    }

    /// <summary>The USN change journal of an NTFS volume ("\\?\Volume{GUID}\").</summary>
    public class JournalInfo
    {
        private const int BufferSize = 64 * 1024;
        private readonly string _deviceID;

        public JournalInfo(string deviceID)
        {
            _deviceID = deviceID;
        }

        public bool IsEnabled
        {
            get
            {
                Kernel32Wrapper.USN_JOURNAL_DATA data;
                return Query(out data);
            }
        }

        private bool Query(out Kernel32Wrapper.USN_JOURNAL_DATA data)
        {
            data = new Kernel32Wrapper.USN_JOURNAL_DATA();
            using (SafeFileHandle volume = Kernel32Wrapper.OpenVolume(_deviceID))
            {
                if (volume.IsInvalid)
                    return false;

                int size = Marshal.SizeOf(typeof(Kernel32Wrapper.USN_JOURNAL_DATA));
                IntPtr buffer = Marshal.AllocHGlobal(size);
                try
                {
                    uint returned = 0;
                    if (!Kernel32Wrapper.DeviceIoControl(volume, Kernel32Wrapper.FSCTL_QUERY_USN_JOURNAL, IntPtr.Zero, 0, buffer, (uint)size, ref returned, IntPtr.Zero))
                        return false;

                    data = (Kernel32Wrapper.USN_JOURNAL_DATA)Marshal.PtrToStructure(buffer, typeof(Kernel32Wrapper.USN_JOURNAL_DATA));
                    return true;
                }
                finally
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }

        /// <summary>
        /// The full paths (device ID + path) of the files the journal records as changed from usn on,
        /// each once. Files that no longer exist are left out.
        /// </summary>
        public List<string> GetAllModifiedFiles(long usn)
        {
            var files = new List<string>();
            var seen = new HashSet<ulong>();
            Kernel32Wrapper.USN_JOURNAL_DATA journal;
            if (!Query(out journal))
                throw new Exception(WinError.ERROR_JOURNAL_NOT_ACTIVE.ToString());

            var volume = new NtfsVolume(_deviceID);
            using (SafeFileHandle handle = Kernel32Wrapper.OpenVolume(_deviceID))
            {
                var request = new Kernel32Wrapper.READ_USN_JOURNAL_DATA
                {
                    StartUsn = Math.Max(usn, journal.FirstUsn),
                    ReasonMask = 0xFFFFFFFF,
                    UsnJournalID = journal.UsnJournalID
                };
                int requestSize = Marshal.SizeOf(request);
                IntPtr requestBuffer = Marshal.AllocHGlobal(requestSize);
                IntPtr buffer = Marshal.AllocHGlobal(BufferSize);
                try
                {
                    while (request.StartUsn < journal.NextUsn)
                    {
                        Marshal.StructureToPtr(request, requestBuffer, false);
                        uint returned = 0;
                        if (!Kernel32Wrapper.DeviceIoControl(handle, Kernel32Wrapper.FSCTL_READ_USN_JOURNAL, requestBuffer, (uint)requestSize, buffer, BufferSize, ref returned, IntPtr.Zero) || returned <= 8)
                            break;

                        // The reply is the next USN, then USN_RECORD_V2 entries: RecordLength at 0, FileReferenceNumber at 8.
                        int offset = 8;
                        while (offset < returned)
                        {
                            int recordLength = Marshal.ReadInt32(buffer, offset);
                            if (recordLength <= 0)
                                break;

                            ulong fileReference = (ulong)Marshal.ReadInt64(buffer, offset + 8);
                            if (seen.Add(fileReference))
                            {
                                string path = volume.GetPathFromFileReference(handle, fileReference);
                                if (!string.IsNullOrEmpty(path))
                                    files.Add(path);
                            }
                            offset += recordLength;
                        }

                        request.StartUsn = Marshal.ReadInt64(buffer);
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(requestBuffer);
                    Marshal.FreeHGlobal(buffer);
                }
            }

            return files;
        }
    }
}
