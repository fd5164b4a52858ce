/*
 * Reads an NTFS volume's geometry once in the constructor through FSCTL_GET_NTFS_VOLUME_DATA,
 * caches it in fields and exposes it through read-only properties. From there it maps disk usage
 * in several ways. It can fetch the full cluster bitmap with FSCTL_GET_VOLUME_BITMAP, which is
 * cached and also used to find the last used cluster. It can build an incremental bitmap from
 * change-journal entries plus NTFS metadata. It can map files to clusters or extents with
 * FSCTL_GET_RETRIEVAL_POINTERS, or read MFT records raw and decode their mapping pairs. It can
 * also resolve a file ID to a path. Record lookups depend on the MFT start, cluster size and
 * record size set by the constructor.
 */
namespace Quavilor.Support.DiskManagement.NTFS
{
    using System;
    using System.ServiceProcess;
    using System.Runtime.InteropServices;
    using Quavilor.Support.IO;
    using System.IO;
    using System.Collections;
    using System.Linq;
    using Microsoft.Win32.SafeHandles;
    using Quavilor.Support.NativeWrapper.Win32APIWrapper;
    using System.Collections.Generic;
    using Quavilor.Support.DiskManagement;


    /// <summary>
    /// Class that holds all the information about a NTFS volume
    /// </summary>
    public unsafe class NtfsVolume
    {
        #region Private Fields

        #region Structures

        #region File Record Segment Header Structures. Information from here - http://www.ouah.org/wflndata.htm


        /// <summary>
        /// NTFS multi sector header.
        /// </summary>
        public struct MULTI_SECTOR_HEADER
        {
            /// <summary>
            /// The four signature bytes and two ushorts make this an 8-byte block. It sits at the
            /// very start of FILE_RECORD_SEGMENT_HEADER, so its size shifts every later header
            /// field.
            /// </summary>
            public byte Signature1;
            public byte Signature2;
            public byte Signature3;
            public byte Signature4;
            public ushort UpdateSequenceArrayOffset;
            public ushort UpdateSequenceArraySize;
        };

        /// <summary>
        /// NTFS file records flags.
        /// </summary>
        public enum FILE_RECORD_FLAG : ushort
        {
            /// <summary>
            /// Bit values for the Flags word of the record header. They can occur together, so test
            /// them with a bitwise AND rather than equality.
            /// </summary>
            FILE_RECORD_SEGMENT_IN_USE = 0x0001,
            FILE_FILE_NAME_INDEX_PRESENT = 0x0002,
        }

        /// <summary>
        /// A 48-bit segment number split into a 32-bit low part and a 16-bit high part, followed by
        /// a 16-bit sequence number, 8 bytes in all. The segment number is low + ((ulong)high
        /// &lt;&lt; 32).
        /// </summary>
        public struct FILE_REFERENCE
        {
            public uint SegmentNumberLowPart;
            public ushort SegmentNumberHighPart;
            public ushort SequenceNumber;
        }

        /// <summary>
        /// File record segment header.
        /// </summary>
        public struct FILE_RECORD_SEGMENT_HEADER
        {
            /// <summary>
            /// Mapped by Marshal.PtrToStructure directly from the first bytes of a raw record
            /// buffer in GetExtentsByFileRecordNumber. Field order and sizes must therefore match
            /// the on-disk layout exactly. Only FirstAttributeOffset and RealFileRecordSize steer
            /// the attribute walk.
            /// </summary>
            public MULTI_SECTOR_HEADER MultiSectorHeader;
            public ulong LogFileLSN;
            public ushort SequenceNumber;
            public ushort HardLinkCount;
            /// <summary>
            /// Byte offset, from the start of the record, of the first attribute header; the
            /// attribute walk starts here.
            /// </summary>
            public ushort FirstAttributeOffset;
            public ushort Flags;
            /// <summary>
            /// Bytes of the record actually in use. The attribute walk stops once an offset reaches
            /// this value, even if no end marker was seen.
            /// </summary>
            public uint RealFileRecordSize;
            public uint AllocatedFileRecordSize;
            public FILE_REFERENCE BaseFileRecordSegment;
            public ushort NextAttributeId;
            public ushort UpdateSequenceNumber;
        };

        #endregion

        /// <summary>
        /// These values can be found here - http://msdn.microsoft.com/en-us/subscriptions/ff551353.aspx
        /// </summary>
        public enum ATTRIBUTE_TYPE_CODE : uint
        {
            /// <summary>
            /// These are compared with the first four bytes of each attribute header. The walk ends
            /// on END_ATTRIBUTES_LIST, which is not among these values.
            /// </summary>
            STANDARD_INFORMATION = 0x0010,
            ATTRIBUTE_LIST = 0x0020,
            FILE_NAME = 0x0030,
            OBJECT_ID = 0x0040,
            SECURITY_DESCRIPTOR = 0x0050,
            VOLUME_NAME = 0x0060,
            VOLUME_INFORMATION = 0x0070,
            DATA = 0x0080,
            INDEX_ROOT = 0x0090,
            INDEX_ALLOCATION = 0x00A0,
            BITMAP = 0x00B0,
            REPARSE_POINT = 0x00C0,
        };

        /// <summary>
        /// These values can be found here - http://msdn.microsoft.com/en-us/subscriptions/ff551353.aspx
        /// </summary>
        public enum FORM_CODE : byte
        {
            // 0x00
            // An attribute with a resident form has no need for VCNs, because it is located inline in the MFT.
            RESIDENT_FORM = 0x00,

            // 0x01
            // If the attribute is too large for the remaining space in the MFT, some or all of it might not be able to fit in the record.
            // When this occurs, one or more ranges of clusters, called extents, are allocated for holding the rest of the attribute.
            // VCN numbers are used to refer to each consecutive cluster in the attribute, the same way LCNs are used for the whole disk.
            NONRESIDENT_FORM = 0x01,

        }

        /// <summary>
        /// see attrib.h in NTFS-3G
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ATTRIBUTE_RECORD_HEADER
        {
            /// <summary>
            /// The whole header is copied byte for byte from the record buffer using
            /// sizeof(ATTRIBUTE_RECORD_HEADER), so sequential layout and field sizes decide which
            /// bytes land in which field. RecordLength is the distance to the next attribute
            /// header.
            /// </summary>
            public ATTRIBUTE_TYPE_CODE TypeCode;
            public uint RecordLength;
            public FORM_CODE FormCode;
            public byte NameLength;
            public ushort NameOffset;
            public ushort Flags;
            public ushort AttributeId;
            /// <summary>
            /// Holds either the resident or the non-resident view of the same bytes; FormCode
            /// decides which view is meaningful.
            /// </summary>
            public FORM_ATTRIBUTE Form;
        }
        /// <summary>
        /// see attrib.h in NTFS-3G
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct FORM_ATTRIBUTE
        {
            #region --- Resident Attribute Stuff Follows ---------
            /// <summary>
            /// Explicit offsets make the resident and non-resident fields overlap. Reading
            /// ValueLength on a non-resident attribute returns part of LowestVcn, so only the view
            /// matching FormCode is valid.
            /// </summary>
            [FieldOffset(0x00)]
            public uint ValueLength;
            [FieldOffset(0x04)]
            public ushort ValueOffset;
            [FieldOffset(0x06)]
            public byte Reserved1_1;
            [FieldOffset(0x07)]
            public byte Reserved1_2;
            #endregion
            #region --- Non-Resident Attribute Stuff Follows -----
            [FieldOffset(0x00)]
            public long LowestVcn;
            [FieldOffset(0x08)]
            public long HighestVcn;
            /// <summary>
            /// Counted from the start of the attribute header, not from this struct; the caller
            /// adds it to the attribute's own offset in the record.
            /// </summary>
            [FieldOffset(0x10)]
            public ushort MappingPairsOffset;
            [FieldOffset(0x12)]
            public byte Reserved_1;
            [FieldOffset(0x13)]
            public byte Reserved_2;
            [FieldOffset(0x14)]
            public byte Reserved_3;
            [FieldOffset(0x15)]
            public byte Reserved_4;
            [FieldOffset(0x16)]
            public byte Reserved_5;
            [FieldOffset(0x17)]
            public byte Reserved_6;
            [FieldOffset(0x18)]
            public long AllocatedLength;
            [FieldOffset(0x20)]
            public long FileSize;
            [FieldOffset(0x28)]
            public long ValidDataLength;
            [FieldOffset(0x30)]
            public long TotalAllocated;
            #endregion
        }

        #endregion

        /// <summary>
        /// Added to one byte per eight clusters to size the FSCTL_GET_VOLUME_BITMAP output buffer.
        /// </summary>
        private const int VOLUME_BITMAP_BUFFER_HEADER_SIZE = 17;
        /// <summary>
        /// Equals 32; a HighPart is shifted by this to rebuild a 64-bit VCN or LCN from its two
        /// halves.
        /// </summary>
        private const int INTEGER_NBITS_SHIFT = sizeof(uint) * 8;
        private const int BITS_PER_BYTE = 8;
        /// <summary>
        /// When FSCTL_GET_RETRIEVAL_POINTERS fails with this code, the file has no allocation from
        /// VCN 0. Both extent readers then return an empty list instead of throwing.
        /// </summary>
        private const int ERROR_HANDLE_EOF = 0x26; // From C:/Program Files/Microsoft SDKs/Windows/v7.0A/Include/winerror.h
        /// <summary>
        /// Size of the single unmanaged buffer handed to each retrieval-pointer request; the header
        /// and all run entries are parsed out of it.
        /// </summary>
        private const uint MAX_BUFFER_SIZE = 5 * 1024 * 1024; // User defined. This specifies the no.of bytes used to retrieve mapping pairs
        /// <summary>
        /// Suffixes appended to the device ID after its trailing backslash is trimmed, so each
        /// names a metadata file or stream on this volume.
        /// </summary>
        private const string MFT_REF_STR = @"\$Mft";
        private const string MFT_BITMAP_REF_STR = @"\$Mft::$Bitmap";
        private const string MFT_MIRROR_REF_STR = @"\$MftMirr";
        private const string MFT_EXT_USNJRNL_J = @"\$Extend\$UsnJrnl:$J";
        private const string MFT_EXT_USNJRNL_MAX = @"\$Extend\$UsnJrnl:$Max";
        /// <summary>
        /// MFT record indexes. GetExtentsByFileRecordNumber reads these records raw instead of
        /// opening the files by name.
        /// </summary>
        private const ulong MFT_LOGFILE_RECORD_NUMBER = 2;
        private const ulong MFT_VOLUME_RECORD_NUMBER = 3;
        private const ulong MFT_BITMAP_RECORD_NUMBER = 6;
        private const ulong MFT_BADCLUSTERS_RECORD_NUMBER = 8;

        /// <summary>
        /// Stored as given. Volume opens trim a trailing backslash, while GetPathFromFileReference
        /// joins paths onto it unchanged.
        /// </summary>
        private string _deviceID;   // The device file name describing the volume to retrieve information about. E.g- \??\Volume{1234567-1234-1234} or \\.\Volume{1234567-1234-1234}
        private ulong _sectorSize;  // The number of bytes in a sector 
        private ulong _totalSectors; // The number of sectors present in the volume
        private ulong _clusterSize; // The number of bytes in a cluster
        private ulong _totalClusters; // The number of clusters present in the volume 
        private ulong _volumeSerialNumber; // The volume serial number
        /// <summary>
        /// Combined with _mftStartLcn and _clusterSize to turn a record index into a byte offset on
        /// the volume.
        /// </summary>
        private uint _bytesPerFileRecordSegment; // Size of each file record segment in bytes 
        private uint _clustersPerFileRecordSegment; // The number of clusters per file record segment 
        private ulong _mftValidDataLength; // The size, in bytes, of the Master File Table (MFT) for the NTFS volume 
        private ulong _mftStartLcn; // The logical cluster number (LCN) of the first cluster in MFT
        private ulong _mft2StartLcn; // The LCN of the first cluster in the MFT mirror 
        private ulong _mftZoneStart; // First LCN of the MFT zone 
        private ulong _mftZoneEnd; // Last LCN of the MFT zone 
        /// <summary>
        /// Filled lazily by the ClusterUsageBitmap getter or by GetLastUsedCluster, whichever runs
        /// first; both then share the same instance.
        /// </summary>
        private BitArray _clusterUsageBitmap;
        /// <summary>
        /// Zero also means "not yet computed". If the scan yields 0, every later read of
        /// LastUsedCluster rescans the bitmap.
        /// </summary>
        private ulong _lastUsedCluster;
        /// <summary>
        /// Value found in the type-code slot after a file record's last attribute; the attribute
        /// walk breaks on it.
        /// </summary>
        private const uint END_ATTRIBUTES_LIST = 0xFFFFFFFF;
        /// <summary>
        /// Stream paths appended to the trimmed device ID in GetClusterUsageBitmapIncremental. A
        /// path that fails to open or map is skipped silently, so entries missing on a given volume
        /// add nothing.
        /// </summary>
        private List<string> META_FILES = new List<string>() { @"\$AttrDef::$DATA", 
            @"\$AttrDef::$ATTRIBUTE_LIST",
            @"\:$I30:$INDEX_ALLOCATION",
            @"\:$I30:$Bitmap",
            @"\:$MountMgrDatabase:$DATA",
            @"\::$ATTRIBUTE_LIST",
            @"\$MFT::$ATTRIBUTE_LIST",
            @"\$Secure:$SDS:$DATA",
            @"\$Secure:$SDH:$INDEX_ALLOCATION",
            @"\$Secure:$SDH:$BITMAP",
            @"\$Secure:$SII:$INDEX_ALLOCATION",
            @"\$Secure:$SII:$BITMAP",
            @"\$Secure::$ATTRIBUTE_LIST",
            @"\$UpCase::$DATA",
            @"\$UpCase::$ATTRIBUTE_LIST",
            @"\$Extend:$I30:$INDEX_ALLOCATION",
            @"\$Extend:$I30:$BITMAP",
            @"\$Extend::$ATTRIBUTE_LIST",
            @"\$Extend\$UsnJrnl::$ATTRIBUTE_LIST",
            @"\$Extend\$ObjId:$O:$INDEX_ALLOCATION",
            @"\$Extend\$ObjId:$O:$BITMAP",
            @"\$Extend\$ObjId::$ATTRIBUTE_LIST",
            @"\$Extend\$Quota:$Q:$INDEX_ALLOCATION",
            @"\$Extend\$Quota:$Q:$BITMAP",
            @"\$Extend\$Quota:$O:$INDEX_ALLOCATION",
            @"\$Extend\$Quota:$O:$BITMAP",
            @"\$Extend\$Quota::$ATTRIBUTE_LIST",
            @"\$Extend\$Reparse:$R:$INDEX_ALLOCATION",
            @"\$Extend\$Reparse:$R:$BITMAP",
            @"\$Extend\$Reparse::$ATTRIBUTE_LIST",
            @"\$Extend\$RmMetadata:$I30:$INDEX_ALLOCATION",
            @"\$Extend\$RmMetadata:$I30:$BITMAP",
            @"\$Extend\$RmMetadata\$Repair::$DATA",
            @"\$Extend\$RmMetadata\$Repair:$Config:$DATA",
            @"\$Extend\$RmMetadata\$Txf:$I30:$INDEX_ALLOCATION",
            @"\$Extend\$RmMetadata\$Txf:$I30:$BITMAP",
            @"\$Extend\$RmMetadata\$Txf:$TXF_DATA:$LOGGED_UTILITY_STREAM",
            @"\$Extend\$RmMetadata\$TxfLog:$I30:$INDEX_ALLOCATION",
            @"\$Extend\$RmMetadata\$TxfLog:$I30:$BITMAP",
            @"\$Extend\$RmMetadata\$TxfLog\$Tops::$DATA",
            @"\$Extend\$RmMetadata\$TxfLog\$Tops:$T:$DATA",
            @"\$Extend\$RmMetadata\$TxfLog\$TxfLog.blf::$DATA",
            @"\$Extend\$RmMetadata::$ATTRIBUTE_LIST",
            @"\$Extend\$RmMetadata\$Repair::$ATTRIBUTE_LIST",
            @"\$Extend\$RmMetadata\$Txf::$ATTRIBUTE_LIST",
            @"\$Extend\$RmMetadata\$TxfLog::$ATTRIBUTE_LIST",
            @"\$Extend\$RmMetadata\$TxfLog\$Tops::$ATTRIBUTE_LIST",
            @"\$Extend\$RmMetadata\$TxfLog\$TxfLog.blf::$ATTRIBUTE_LIST" };
        #endregion

        #region Constructors

        /// <summary>
        /// Gets the NTFS volume information for the specified Volume.
        /// </summary>
        /// <param name="deviceID">
        /// <para> A string that contains the path of the mounted folder (for example, Volume{b75e2c83-0000-0000-0000-602f00000000}\ or \??\Volume{b75e2c83-0000-0000-0000-602f00000000}\).</para> 
        /// <para> Use a trailing backslash (\) because the returned path can be '\\?\Volume{b75e2c83-0000-0000-0000-602f00000000}' instead of \'\\?\Volume{b75e2c83-0000-0000-0000-602f00000000}\'.</para>
        /// </param>
        /// <exception cref="ArgumentNullException">deviceID is null</exception>
        /// <exception cref="InvalidOperationException">Error while calling the method IntPtr DeviceIoControl(IntPtr,uint,IntPtr,uint,IntPtr,uint,out uint,IntPtr)</exception>
        public NtfsVolume(string deviceID)
        {
            // Checked before any handle is opened; the exception carries no parameter name.
            if (deviceID == null)
            {
                throw new ArgumentNullException();
            }

            this._deviceID = deviceID;

            // The trailing backslash is removed so CreateFile opens the volume device itself
            // rather than its root directory. Read and write sharing let other users keep the
            // volume open.
            SafeFileHandle safeFileHandle = Kernel32Wrapper.CreateFile(this._deviceID.TrimEnd(new char[] { '\\' }), 0x80000000u /* GENERIC_READ */, (uint)FileShare.Read | (uint)FileShare.Write, IntPtr.Zero, (uint)FileMode.Open, 0, IntPtr.Zero);

            if (safeFileHandle.IsInvalid)
            {
                // GetLastWin32Error here reports the failure of the CreateFile call just made.
                throw new InvalidOperationException("Failed to open the volume with error code " + Marshal.GetLastWin32Error());
            }

            // This default instance only supplies Marshal.SizeOf for the unmanaged block the FSCTL
            // fills; its values are replaced by the read-back below.
            Kernel32Wrapper.NtfsVolumeDataBuffer buffer = new Kernel32Wrapper.NtfsVolumeDataBuffer();
            IntPtr pNtfsVolumeStruct = Marshal.AllocHGlobal(Marshal.SizeOf(buffer));
            uint bytesReturned = 0;

            if (!Kernel32Wrapper.DeviceIoControl(safeFileHandle, Kernel32Wrapper.FSCTL_GET_NTFS_VOLUME_DATA, IntPtr.Zero, 0, pNtfsVolumeStruct, (uint)Marshal.SizeOf(buffer), ref bytesReturned, IntPtr.Zero))
            {
                safeFileHandle.Dispose();
                safeFileHandle = null;

                throw new InvalidOperationException("Failed to get the NTFS volume information with error code " + Marshal.GetLastWin32Error());
            }

            // The result is copied into a managed struct before the unmanaged block is freed; the
            // pointer must not be used after the free.
            buffer = (Kernel32Wrapper.NtfsVolumeDataBuffer)Marshal.PtrToStructure(pNtfsVolumeStruct, typeof(Kernel32Wrapper.NtfsVolumeDataBuffer));
            Marshal.FreeHGlobal(pNtfsVolumeStruct);

            // The handle is closed before the fields are assigned, so the object holds no open
            // handle; every later method opens its own.
            safeFileHandle.Dispose();
            safeFileHandle = null;

            // These values stay fixed for the object's lifetime. The bitmap methods query the
            // volume data again rather than reading these fields.
            this._sectorSize = buffer.BytesPerSector;
            this._totalSectors = buffer.NumberSectors;
            this._clusterSize = (ulong)buffer.BytesPerCluster;
            this._totalClusters = buffer.TotalClusters;
            this._volumeSerialNumber = buffer.VolumeSerialNumber;
            this._bytesPerFileRecordSegment = buffer.BytesPerFileRecordSegment;
            this._clustersPerFileRecordSegment = buffer.ClustersPerFileRecordSegment;
            this._mftValidDataLength = buffer.MftValidDataLength;
            this._mftStartLcn = buffer.MftStartLcn;
            this._mft2StartLcn = buffer.Mft2StartLcn;
            this._mftZoneStart = buffer.MftZoneStart;
            this._mftZoneEnd = buffer.MftZoneEnd;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the device ID
        /// </summary>
        public string DeviceID
        {
            get { return _deviceID; }
        }

        /// <summary>
        /// Gets the number of bytes in a sector 
        /// </summary>
        public ulong SectorSize
        {
            get { return _sectorSize; }
        }

        /// <summary>
        /// Gets  the number of sectors present in the volume
        /// </summary>
        public ulong TotalSectors
        {
            get { return _totalSectors; }
        }

        /// <summary>
        /// Gets the number of bytes in a cluster
        /// </summary>
        public ulong ClusterSize
        {
            get { return _clusterSize; }
        }

        /// <summary>
        /// Gets the number of clusters present in the volume 
        /// </summary>
        public ulong TotalClusters
        {
            get { return _totalClusters; }
        }

        /// <summary>
        /// Gets the volume serial number.
        /// </summary>
        public UInt64 VolumeSerialNumber
        {
            get { return _volumeSerialNumber; }
        }

        /// <summary>
        /// Gets the size of each file record segment in bytes 
        /// </summary>
        public uint BytesPerFileRecordSegment
        {
            get { return _bytesPerFileRecordSegment; }
        }

        /// <summary>
        /// Gets the number of clusters per file record segment 
        /// </summary>
        public uint ClustersPerFileRecordSegment
        {
            get { return _clustersPerFileRecordSegment; }
        }

        /// <summary>
        /// Gets the size, in bytes, of the Master File Table (MFT) for the NTFS volume 
        /// </summary>
        public UInt64 MftValidDataLength
        {
            get { return _mftValidDataLength; }
        }

        /// <summary>
        /// Gets the logical cluster number (LCN) of the first cluster in MFT
        /// </summary>
        public UInt64 MftStartLcn
        {
            get { return _mftStartLcn; }
        }

        /// <summary>
        /// Gets the LCN of the first cluster in the MFT mirror 
        /// </summary>
        public UInt64 Mft2StartLcn
        {
            get { return _mft2StartLcn; }
        }

        /// <summary>
        /// Gets the first LCN of the MFT zone 
        /// </summary>
        public UInt64 MftZoneStart
        {
            get { return _mftZoneStart; }
        }

        /// <summary>
        /// Gets the last LCN of the MFT zone 
        /// </summary>
        public UInt64 MftZoneEnd
        {
            get { return _mftZoneEnd; }
        }

        /// <summary>
        /// Gets the cluster usage bitmap
        /// </summary>
        public BitArray ClusterUsageBitmap
        {
            get
            {
                // Built on first access and cached. Later reads return the same BitArray, so
                // volume changes made afterwards are not reflected, and changes a caller makes to
                // the array are seen by every reader.
                if (_clusterUsageBitmap == null)
                {
                    _clusterUsageBitmap = GetClusterUsageBitmap();
                }

                return _clusterUsageBitmap;
            }
        }

        /// <summary>
        /// Gets the last cluster in use on the volume
        /// </summary>
        public ulong LastUsedCluster
        {
            get
            {
                // A cached value of 0 is indistinguishable from "not computed", so this branch
                // runs again whenever the last scan returned 0.
                if (_lastUsedCluster == 0)
                {
                    _lastUsedCluster = GetLastUsedCluster();
                }

                return _lastUsedCluster;
            }
        }

        /// <summary>
        /// Builds a bitmap of clusters to treat as in use. It gathers extents of files the change
        /// journal lists as modified since usn, plus MFT metadata, the MFT zone, clusters 0 and 1,
        /// the USN journal streams and META_FILES. The array is one bit longer than the end of the
        /// last extent after sorting. Clusters outside every gathered extent stay false.
        /// </summary>
        public BitArray GetClusterUsageBitmapIncremental(long usn, out ulong lastClusterUsed)
        {
            SafeFileHandle safeFileHandle = null;
            List<ExtentInfo> extents = new List<ExtentInfo>();
            List<ExtentInfo> fileExtents = null;
            lastClusterUsed = 0;

            var journalInfo = new JournalInfo(this._deviceID);

            // Throws before any extent is gathered, with the journal-not-active error code as the
            // only message text.
            if (!journalInfo.IsEnabled)
            {
                throw new Exception(WinError.ERROR_JOURNAL_NOT_ACTIVE.ToString());
            }
            
            List<string> list = journalInfo.GetAllModifiedFiles(usn);

            foreach (string fileName in list)
            {
                // A modified file that can no longer be opened throws here. The failure is
                // swallowed and that file contributes no extents.
                try
                {
                    fileExtents = GetExtentsByFile(fileName);
                }
                catch(Exception)
                {
                    fileExtents = null;
                }
                if (fileExtents != null && fileExtents.Count != 0)
                {
                    extents.AddRange(fileExtents);
                }
            }
            // Unlike the journal loop, these lookups are not wrapped, so a failure for $MFT, its
            // bitmap or the mirror propagates to the caller.
            fileExtents = GetExtentsByFile(this._deviceID.TrimEnd(new char[] { '\\' }) + MFT_REF_STR);    // $MFT
            if (fileExtents != null && fileExtents.Count != 0)
            {
                extents.AddRange(fileExtents);
            }
            fileExtents = GetExtentsByFile(this._deviceID.TrimEnd(new char[] { '\\' }) + MFT_BITMAP_REF_STR);    // $MFT::$Bitmap
            if (fileExtents != null && fileExtents.Count != 0)
            {
                extents.AddRange(fileExtents);
            }
            fileExtents = GetExtentsByFile(this._deviceID.TrimEnd(new char[] { '\\' }) + MFT_MIRROR_REF_STR);    // $MFTMirr
            if (fileExtents != null && fileExtents.Count != 0)
            {
                extents.AddRange(fileExtents);
            }
            // These four are located by MFT record index; their mapping pairs are decoded from the
            // raw record bytes.
            fileExtents = GetExtentsByFileRecordNumber(MFT_BITMAP_RECORD_NUMBER);    // $Bitmap
            if (fileExtents != null && fileExtents.Count != 0)
            {
                extents.AddRange(fileExtents);
            }
            fileExtents = GetExtentsByFileRecordNumber(MFT_LOGFILE_RECORD_NUMBER);    // $LogFile
            if (fileExtents != null && fileExtents.Count != 0)
            {
                extents.AddRange(fileExtents);
            }
            fileExtents = GetExtentsByFileRecordNumber(MFT_VOLUME_RECORD_NUMBER);    // $Volume
            if (fileExtents != null && fileExtents.Count != 0)
            {
                extents.AddRange(fileExtents);
            }
            fileExtents = GetExtentsByFileRecordNumber(MFT_BADCLUSTERS_RECORD_NUMBER);    // $BadClus
            if (fileExtents != null && fileExtents.Count != 0)
            {
                extents.AddRange(fileExtents);
            }

            IntPtr volumeDataBufferPointer = IntPtr.Zero;
            Kernel32Wrapper.NtfsVolumeDataBuffer volumeDataBuffer = new Kernel32Wrapper.NtfsVolumeDataBuffer();

            // Volume data is queried again rather than read from the cached fields, so the MFT
            // zone bounds are current at the time of the call.
            try
            {
                safeFileHandle = Kernel32Wrapper.OpenVolume(this._deviceID);
                uint bytesReturned = 0;

                // GCHandle.Alloc pins a boxed copy of the struct. The FSCTL writes into that box,
                // which is why the result is read back with PtrToStructure before the handle is
                // freed.
                GCHandle gcHandleVolumeDataBuffer = GCHandle.Alloc(volumeDataBuffer, GCHandleType.Pinned);
                volumeDataBufferPointer = gcHandleVolumeDataBuffer.AddrOfPinnedObject();

                if (!Kernel32Wrapper.DeviceIoControl(safeFileHandle, Kernel32Wrapper.FSCTL_GET_NTFS_VOLUME_DATA, IntPtr.Zero, 0, volumeDataBufferPointer, (uint)Marshal.SizeOf(volumeDataBuffer), ref bytesReturned, IntPtr.Zero))
                {
                    gcHandleVolumeDataBuffer.Free();
                    throw new Exception(Marshal.GetLastWin32Error().ToString());
                }

                volumeDataBuffer = (Kernel32Wrapper.NtfsVolumeDataBuffer)Marshal.PtrToStructure(volumeDataBufferPointer, typeof(Kernel32Wrapper.NtfsVolumeDataBuffer));
                gcHandleVolumeDataBuffer.Free();
            }
            finally
            {
                if (safeFileHandle != null)
                {
                    safeFileHandle.Dispose();
                }
            }

            // The MFT zone becomes one extent of MftZoneEnd - MftZoneStart clusters. For example,
            // a start of 1000 and an end of 1200 marks clusters 1000 through 1199.
            ExtentInfo mftZone = new ExtentInfo();
            mftZone.ExtentNumber = 0;
            mftZone.StartingCluster = volumeDataBuffer.MftZoneStart;
            mftZone.TotalClusters = volumeDataBuffer.MftZoneEnd - volumeDataBuffer.MftZoneStart;
            extents.Add(mftZone);

            // Add clusters reserved for the boot sector
            ExtentInfo bootRegion = new ExtentInfo();
            bootRegion.ExtentNumber = 0;
            bootRegion.StartingCluster = 0;
            bootRegion.TotalClusters = 2;
            extents.Add(bootRegion);

            fileExtents = GetExtentsByFile(this._deviceID.TrimEnd(new char[] { '\\' }) + MFT_EXT_USNJRNL_J); // $Extend
            if (fileExtents != null && fileExtents.Count != 0)
            {
                extents.AddRange(fileExtents);
            }

            fileExtents = GetExtentsByFile(this._deviceID.TrimEnd(new char[] { '\\' }) + MFT_EXT_USNJRNL_MAX); // $Extend
            if (fileExtents != null && fileExtents.Count != 0)
            {
                extents.AddRange(fileExtents);
            }

            // Each failure is swallowed per entry, so one missing stream does not stop the others.
            foreach (string fileName in META_FILES)
            {
                try
                {
                    fileExtents = GetExtentsByFile(this._deviceID.TrimEnd(new char[] { '\\' }) + fileName);
                }
                catch
                {
                    fileExtents = null;
                }
                if (fileExtents != null && fileExtents.Count != 0)
                {
                    extents.AddRange(fileExtents);
                }
            }

            // Sorting uses ExtentInfo's own comparison, and the bitmap length is the end of
            // whichever extent sorts last. The MFT zone and boot region are added unconditionally,
            // so the list is never empty here.
            extents.Sort();
            ulong totalClusters = extents[extents.Count - 1].StartingCluster + extents[extents.Count - 1].TotalClusters;
            lastClusterUsed = totalClusters - 1;
            // For example, a last extent at cluster 5000 with 100 clusters gives 5100 bits and
            // lastClusterUsed 5099. The count is cast to int for BitArray.
            BitArray bitmap = new BitArray((int)totalClusters, false);

            foreach (ExtentInfo extent in extents)
            {
                // Overlapping or repeated extents from different sources set the same bits again,
                // so duplicates have no further effect.
                for (ulong index = 0; index < extent.TotalClusters; index++)
                {
                    bitmap.Set((int)(extent.StartingCluster + index), true);
                }
            }

            return bitmap;
        }

        /// <summary>
        /// This function will get the list of clusters occupied by a file/folder. 
        /// <remarks>
        /// It should be able to retrieve clusters for resident, non-resident, compressed and sparse files.
        /// You can also call this function to get the clusters for other NTFS non-resident attributes stored as files like - $MFT, $Volume etc. 
        /// </remarks>
        /// </summary>
        /// <param name="fileName">Path of the file</param>
        /// <returns></returns>
        public List<UInt64> GetClustersByFile(String fileName)
        {
            // Expands every allocated run of the file into individual cluster numbers, in run
            // order. The result can be very large for big files, since one entry is added per
            // cluster.
            List<UInt64> clusters = new List<ulong>();
            SafeFileHandle safeFileHandle = null;
            IntPtr ptrRetrievalPointers = IntPtr.Zero;
            GCHandle gchStartVcn = new GCHandle();

            try
            {
                // Opening failures propagate; the finally block still runs, and any pin or buffer
                // not yet taken is simply skipped.
                safeFileHandle = Kernel32Wrapper.OpenFileToReadAttributes(fileName);
                long startVcn = 0;
                // The start VCN is pinned so DeviceIoControl can read it as its input buffer. A
                // value of 0 asks for the map from the file's first cluster.
                gchStartVcn = GCHandle.Alloc(startVcn, GCHandleType.Pinned);
                IntPtr ptrStartVcn = gchStartVcn.AddrOfPinnedObject();

                // Allocate a buffer big enough so we don't need to go back
                ptrRetrievalPointers = Marshal.AllocHGlobal((int)MAX_BUFFER_SIZE);
                IntPtr ptrTempRetrievalPointers = ptrRetrievalPointers;
                uint bytesReturned = 0;

                if (!Kernel32Wrapper.DeviceIoControl(safeFileHandle, Kernel32Wrapper.FSCTL_GET_RETRIEVAL_POINTERS, ptrStartVcn, (uint)Marshal.SizeOf(startVcn), ptrTempRetrievalPointers, MAX_BUFFER_SIZE, ref bytesReturned, IntPtr.Zero))
                {

                    // EOF means there is no allocation at VCN 0, so an empty list is returned. Any
                    // other error code becomes the exception message.
                    if (Marshal.GetLastWin32Error() != ERROR_HANDLE_EOF)
                    {
                        throw new Exception(Marshal.GetLastWin32Error().ToString());
                    }
                    else
                    {
                        return clusters;
                    }
                }

                // The header holds the run count. The run entries follow it, so the read pointer
                // is advanced past the header's marshaled size.
                Kernel32Wrapper.RETRIEVAL_POINTERS_BUFFER retrievalPointers = (Kernel32Wrapper.RETRIEVAL_POINTERS_BUFFER)Marshal.PtrToStructure(ptrTempRetrievalPointers, typeof(Kernel32Wrapper.RETRIEVAL_POINTERS_BUFFER));
                int runCount = (int)retrievalPointers.ExtentCount;
                ulong prevNextVcn = 0;
                ptrTempRetrievalPointers = (IntPtr)((long)ptrTempRetrievalPointers + Marshal.SizeOf(retrievalPointers));

                for (uint index = 0; index < runCount; index++)
                {
                    Kernel32Wrapper.EXTENT_INFO extentInfo = (Kernel32Wrapper.EXTENT_INFO)Marshal.PtrToStructure(ptrTempRetrievalPointers, typeof(Kernel32Wrapper.EXTENT_INFO));
                    // Each entry gives the VCN after its run and the LCN where the run starts; a
                    // run's length is its NextVcn minus the previous entry's. For example,
                    // (NextVcn 4, Lcn 100) then (NextVcn 10, Lcn 500) yields clusters 100–103 and
                    // 500–505.
                    ulong nextVcn = extentInfo.NextVcn.LowPart + ((ulong)extentInfo.NextVcn.HighPart << INTEGER_NBITS_SHIFT);
                    ulong lcn = extentInfo.Lcn.LowPart + ((ulong)extentInfo.Lcn.HighPart << INTEGER_NBITS_SHIFT);
                    ExtentInfo extent = new ExtentInfo();
                    extent.ExtentNumber = index;
                    extent.StartingCluster = lcn;
                    extent.TotalClusters = nextVcn - prevNextVcn;

                    // An LCN of -1 marks a sparse or compressed run with no clusters on disk; it
                    // adds none, but still moves prevNextVcn forward.
                    for (ulong clusterIndex = 0; lcn != ulong.MaxValue && clusterIndex < extent.TotalClusters; clusterIndex++)
                    {
                        clusters.Add(extent.StartingCluster + clusterIndex);
                    }

                    prevNextVcn = nextVcn;
                    ptrTempRetrievalPointers = (IntPtr)((long)ptrTempRetrievalPointers + Marshal.SizeOf(extentInfo));
                }
                return clusters;
            }
            finally
            {
                // Runs on every exit path, including the early EOF return and thrown errors. The
                // handle, pin and buffer are each released only if acquired.
                if (safeFileHandle != null)
                {
                    safeFileHandle.Dispose();
                }
                if (gchStartVcn.IsAllocated)
                {
                    gchStartVcn.Free();
                }

                if (ptrRetrievalPointers != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrRetrievalPointers);
                    ptrRetrievalPointers = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Runs the same retrieval-pointer query as GetClustersByFile but returns one ExtentInfo
        /// per run instead of expanding to clusters. ExtentNumber is the run's position in the
        /// returned map, so skipped runs leave gaps in the numbering.
        /// </summary>
        public List<ExtentInfo> GetExtentsByFile(String fileName)
        {
            List<ExtentInfo> extents = new List<ExtentInfo>();
            SafeFileHandle safeFileHandle = null;
            IntPtr ptrRetrievalPointers = IntPtr.Zero;
            GCHandle gchStartVcn = new GCHandle();

            try
            {
                safeFileHandle = Kernel32Wrapper.OpenFileToReadAttributes(fileName);
                long startVcn = 0;
                gchStartVcn = GCHandle.Alloc(startVcn, GCHandleType.Pinned);
                IntPtr ptrStartVcn = gchStartVcn.AddrOfPinnedObject();

                uint bufferSize = MAX_BUFFER_SIZE;
                ptrRetrievalPointers = Marshal.AllocHGlobal((int)bufferSize);
                IntPtr ptrTempRetrievalPointers = ptrRetrievalPointers;
                uint bytesReturned = 0U;

                if (!Kernel32Wrapper.DeviceIoControl(safeFileHandle, Kernel32Wrapper.FSCTL_GET_RETRIEVAL_POINTERS, ptrStartVcn, (uint)Marshal.SizeOf(startVcn), ptrTempRetrievalPointers, bufferSize, ref bytesReturned, IntPtr.Zero))
                {
                    if (Marshal.GetLastWin32Error() != ERROR_HANDLE_EOF)
                    {
                        throw new Exception(Marshal.GetLastWin32Error().ToString());
                    }
                    else
                    {
                        return extents;
                    }
                }

                Kernel32Wrapper.RETRIEVAL_POINTERS_BUFFER retrievalPointers = (Kernel32Wrapper.RETRIEVAL_POINTERS_BUFFER)Marshal.PtrToStructure(ptrTempRetrievalPointers, typeof(Kernel32Wrapper.RETRIEVAL_POINTERS_BUFFER));
                int runCount = (int)retrievalPointers.ExtentCount;
                ptrTempRetrievalPointers = (IntPtr)((long)ptrTempRetrievalPointers + Marshal.SizeOf(retrievalPointers));
                ulong prevNextVcn = 0;

                for (uint index = 0; index < runCount; index++)
                {
                    Kernel32Wrapper.EXTENT_INFO extentInfo = (Kernel32Wrapper.EXTENT_INFO)Marshal.PtrToStructure(ptrTempRetrievalPointers, typeof(Kernel32Wrapper.EXTENT_INFO));
                    // Only the LowPart of NextVcn and Lcn is read here.
                    ulong nextVcn = extentInfo.NextVcn.LowPart;
                    ulong lcn = extentInfo.Lcn.LowPart;

                    // A run whose low LCN part is 0xFFFFFFFF adds no extent, but prevNextVcn still
                    // moves forward so the next run's length is measured from the right place.
                    if (lcn >= 0xFFFFFFFF)
                    {
                        prevNextVcn = nextVcn;
                        ptrTempRetrievalPointers = (IntPtr)((long)ptrTempRetrievalPointers + Marshal.SizeOf(extentInfo));
                    }
                    else
                    {
                        ExtentInfo extent = new ExtentInfo();
                        extent.ExtentNumber = index;
                        extent.StartingCluster = lcn;
                        // For example, a previous NextVcn of 4, a NextVcn of 10 and an LCN of 500
                        // give StartingCluster 500 and TotalClusters 6.
                        extent.TotalClusters = nextVcn - prevNextVcn;
                        extents.Add(extent);
                        prevNextVcn = nextVcn;
                        ptrTempRetrievalPointers = (IntPtr)((long)ptrTempRetrievalPointers + Marshal.SizeOf(extentInfo));
                    }
                }
                return extents;
            }
            finally
            {
                if (safeFileHandle != null)
                {
                    safeFileHandle.Dispose();
                }
                if (gchStartVcn.IsAllocated)
                {
                    gchStartVcn.Free();
                }
                if (ptrRetrievalPointers != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrRetrievalPointers);
                    ptrRetrievalPointers = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// This function will try to determine the path of the file based on the file reference number.
        /// <remarks>
        /// Be careful when working with hard links as it may be confusing.    
        /// </remarks>
        /// </summary>
        /// <param name="drive">Handle to the drive on which the file resides</param>
        /// <param name="fileReference">File reference number of the file</param>
        /// <returns></returns>
        public String GetPathFromFileReference(SafeFileHandle drive, ulong fileReference)
        {
            // Opens the file by ID relative to the drive handle with NtCreateFile, asks for
            // FileNameInformation, and joins the volume-relative name onto _deviceID. Returns null
            // when the query does not succeed.
            String path = null;
            long allocationSize = 0;

            // Call to open the FILE.
            NativeWrapper.Win32APIWrapper.NtDllWrapper.UNICODE_STRING objFileName = new NativeWrapper.Win32APIWrapper.NtDllWrapper.UNICODE_STRING();
            NativeWrapper.Win32APIWrapper.NtDllWrapper.OBJECT_ATTRIBUTES objAttributes = new NativeWrapper.Win32APIWrapper.NtDllWrapper.OBJECT_ATTRIBUTES();
            NativeWrapper.Win32APIWrapper.NtDllWrapper.IO_STATUS_BLOCK objIoStatusBlock = new NativeWrapper.Win32APIWrapper.NtDllWrapper.IO_STATUS_BLOCK();
            SafeFileHandle file;

            // The 8-byte file reference itself serves as the object name. The UNICODE_STRING
            // points at it with a byte length of 8, which is how FILE_OPEN_BY_FILE_ID receives a
            // 64-bit ID.
            IntPtr fileNameLengthPointer = Marshal.AllocHGlobal(8);
            Marshal.WriteInt64(fileNameLengthPointer, (long)fileReference);

            objFileName.Length = 8;
            objFileName.MaximumLength = 8;
            objFileName.Buffer = fileNameLengthPointer;

            objAttributes.Length = Marshal.SizeOf(objAttributes);
            // This takes the address of a local struct; it stays valid only while this method
            // runs, which covers the NtCreateFile call.
            objAttributes.ObjectName = new IntPtr(&objFileName);
            // The ID is resolved on the volume behind this handle.
            objAttributes.RootDirectory = drive;
            objAttributes.Attributes = 0x00;
            objAttributes.SecurityDescriptor = IntPtr.Zero;
            objAttributes.SecurityQualityOfService = IntPtr.Zero;

            NativeWrapper.Win32APIWrapper.NtDllWrapper.NtCreateFile(
                                                                                                    out file,
                                                                                                    FileAccess.Read,
                                                                                                    ref objAttributes,
                                                                                                    ref objIoStatusBlock,
                                                                                                    ref allocationSize,
                                                                                                    0,
                                                                                                    FileShare.Read,
                                                                                                    1 /* FILE_OPEN */,
                                                                                                    0x00002000 /* FILE_OPEN_BY_FILE_ID */,
                                                                                                    IntPtr.Zero,
                                                                                                    0
                                                                                                );

            objIoStatusBlock = new NativeWrapper.Win32APIWrapper.NtDllWrapper.IO_STATUS_BLOCK();
            // A name that does not fit in 2048 bytes makes the query return a non-zero status, and
            // the method then returns null.
            uint objInfoBufferLength = 2048;
            IntPtr objInfoBuffer = Marshal.AllocHGlobal(2048);
            IntPtr filePointer = objInfoBuffer;

            if (NtDllWrapper.NtQueryInformationFile(file, ref objIoStatusBlock, objInfoBuffer, objInfoBufferLength, NativeWrapper.Win32APIWrapper.NtDllWrapper.FILE_INFORMATION_CLASS.FileNameInformation) == 0 && objIoStatusBlock.status == 0)
            {
                NativeWrapper.Win32APIWrapper.NtDllWrapper.FILE_NAME_INFORMATION objFileNameInformation = (NativeWrapper.Win32APIWrapper.NtDllWrapper.FILE_NAME_INFORMATION)Marshal.PtrToStructure(filePointer, typeof(NativeWrapper.Win32APIWrapper.NtDllWrapper.FILE_NAME_INFORMATION));
                uint fileNameLength = objFileNameInformation.FileNameLength;
                // Skips the 4-byte FileNameLength field. The UTF-16 name follows it, and its
                // length is in bytes, hence the division by 2 to get characters.
                filePointer += 4;

                String tempPath = Marshal.PtrToStringAuto(filePointer, (int)fileNameLength / 2);
                // For example, a name of "\dir\a.txt" with a device ID ending in a backslash
                // becomes that device ID followed by "dir\a.txt". The leading backslash is trimmed
                // so Path.Combine does not treat the name as rooted.
                path = Path.Combine(this._deviceID, tempPath.TrimStart(new Char[] { '\\' }));
            }

            Marshal.FreeHGlobal(fileNameLengthPointer);
            Marshal.FreeHGlobal(objInfoBuffer);
            file.Dispose();
            return path;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Retrieves a bitmap that represents how the each cluster is being used on the volume.
        /// </summary>
        /// <returns>A bitmap that indicates how the given cluster is being used. A 1 value indicates that the cluster is being used, and a 0 value indicates that the cluster is not being used.</returns>
        /// <exception cref="ArgumentNullException">deviceID is null.</exception>
        /// <exception cref="Exception">Error while calling the method IntPtr DeviceIoControl(IntPtr,uint,IntPtr,uint,IntPtr,uint,out uint,IntPtr).</exception>
        private BitArray GetClusterUsageBitmap()
        {
            IntPtr pBufferOut = IntPtr.Zero;
            SafeFileHandle safeFileHandle = null;

            // The constructor already rejects null, so this only matters if the field were cleared
            // afterwards.
            if (this._deviceID == null)
            {
                throw new ArgumentNullException("deviceID", "Parameter can not be null");
            }

            try
            {
                safeFileHandle = Kernel32Wrapper.OpenVolume(this._deviceID);
                IntPtr pBufferIn = IntPtr.Zero;
                IntPtr pTempBufferOut = IntPtr.Zero;
                uint bytesReturned = 0;
                ulong volumeBitmapSize;
                Kernel32Wrapper.NtfsVolumeDataBuffer volumeDataBuffer = new Kernel32Wrapper.NtfsVolumeDataBuffer();
                GCHandle gcHandleVolumeDataBuffer = GCHandle.Alloc(volumeDataBuffer, GCHandleType.Pinned);
                pTempBufferOut = gcHandleVolumeDataBuffer.AddrOfPinnedObject();

                if (!Kernel32Wrapper.DeviceIoControl(safeFileHandle, Kernel32Wrapper.FSCTL_GET_NTFS_VOLUME_DATA, IntPtr.Zero, 0, pTempBufferOut, (uint)Marshal.SizeOf(volumeDataBuffer), ref bytesReturned, IntPtr.Zero))
                {
                    int dwError = Marshal.GetLastWin32Error();
                    gcHandleVolumeDataBuffer.Free();

                    throw new Exception(dwError.ToString());
                }

                volumeDataBuffer = (Kernel32Wrapper.NtfsVolumeDataBuffer)Marshal.PtrToStructure(pTempBufferOut, typeof(Kernel32Wrapper.NtfsVolumeDataBuffer));
                gcHandleVolumeDataBuffer.Free();
                // One bit per cluster, so the expected bitmap size in bits equals the cluster
                // count.
                volumeBitmapSize = volumeDataBuffer.TotalClusters;

                long startLcn = 0L;
                // A starting LCN of 0, pinned as the input buffer, asks for the bitmap of the
                // whole volume.
                GCHandle gcHandleStartLcn = GCHandle.Alloc(startLcn, GCHandleType.Pinned);
                pBufferIn = gcHandleStartLcn.AddrOfPinnedObject();

                // For example, 1000 clusters give 17 + 1000/8 = 142 bytes. The ulong cluster count
                // is cast to uint before dividing.
                uint bufferOutSize = VOLUME_BITMAP_BUFFER_HEADER_SIZE + ((uint)volumeBitmapSize / BITS_PER_BYTE);
                pBufferOut = Marshal.AllocHGlobal((int)bufferOutSize);
                pTempBufferOut = pBufferOut;

                if (!Kernel32Wrapper.DeviceIoControl(safeFileHandle, Kernel32Wrapper.FSCTL_GET_VOLUME_BITMAP, pBufferIn, (uint)Marshal.SizeOf(startLcn), pTempBufferOut, bufferOutSize, ref bytesReturned, IntPtr.Zero))
                {
                    int dwError = Marshal.GetLastWin32Error();
                    gcHandleStartLcn.Free();
                    throw new Exception(dwError.ToString());
                }

                gcHandleStartLcn.Free();

                // Read the struct. Not used
                Int64 readValue = (Int64)Marshal.PtrToStructure(pTempBufferOut, typeof(Int64));
                pTempBufferOut = (IntPtr)(pTempBufferOut.ToInt64() + 8);    // Skip the startlcn

                // Read out Bitmap Size which gives the no.of bits read
                readValue = (Int64)Marshal.PtrToStructure(pTempBufferOut, typeof(Int64));
                // Whole bytes plus one spare byte for a partial last byte. For example, 1000 bits
                // copies 126 bytes, and Length then trims the array back to exactly 1000 bits.
                int bytesRead = (int)(readValue / 8);
                bytesRead++;

                // The actual bitmap
                IntPtr pBitMap = (IntPtr)(pTempBufferOut.ToInt64() + 8);
                byte[] bits = new byte[bytesRead];
                Marshal.Copy(pBitMap, bits, 0, bytesRead);
                // BitArray takes the lowest bit of each byte first, which matches the volume
                // bitmap's order, so index i corresponds to cluster i.
                BitArray bitArr = new BitArray(bits) { Length = (int)readValue };

                return bitArr;
            }
            finally
            {
                if (safeFileHandle != null)
                {
                    // The handle is closed explicitly, then marked invalid so Dispose does not try
                    // to close it a second time.
                    Kernel32Wrapper.CloseHandle(safeFileHandle);
                    safeFileHandle.SetHandleAsInvalid();
                    safeFileHandle.Dispose();
                    safeFileHandle = null;
                }

                if (pBufferOut != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pBufferOut);
                    pBufferOut = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Returns the last cluster in use by the volume.
        /// </summary>
        /// <returns>Returns the last cluster in use if valid, 0 otherwise
        /// </returns>
        private ulong GetLastUsedCluster()
        {
            // Shares the cache with the ClusterUsageBitmap property, so whichever runs first does
            // the volume query.
            if (_clusterUsageBitmap == null)
            {
                _clusterUsageBitmap = GetClusterUsageBitmap();
            }

            // Scans from the highest index down and returns the first set bit. For example, bits
            // set at 0–5 and 900 give 900. An all-clear bitmap returns 0, the same result as when
            // only cluster 0 is in use.
            for (int i = (_clusterUsageBitmap.Count - 1); i >= 0; i--)
            {
                if (_clusterUsageBitmap.Get(i))
                {
                    return (Convert.ToUInt64(i));
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the list of extents by file record number in the MFT
        /// </summary>
        /// <param name="recordNumber">Record Number/Index in the MFT</param>
        /// <returns>
        /// List of extents
        /// </returns>
        public List<ExtentInfo> GetExtentsByFileRecordNumber(ulong recordNumber)
        {
            // Walks one raw MFT record and collects extents from every non-resident attribute.
            // Each attribute's mapping pairs are decoded separately by GetDataRuns.
            List<ExtentInfo> extentsList = new List<ExtentInfo>();

            // Despite its name, this holds a byte offset. For example, an MFT start LCN of 786432,
            // 4096-byte clusters, 1024-byte records and record 6 give 3221225472 + 6144 =
            // 3221231616.
            ulong recordLcn = this._mftStartLcn * this._clusterSize + this._bytesPerFileRecordSegment * recordNumber;
            Stream stream = new DiskStream(_deviceID, FileAccess.Read, FileShare.Read);
            stream.Seek((long)recordLcn, SeekOrigin.Begin);
            byte[] fileRecordSegmentHeaderBuffer = new byte[_bytesPerFileRecordSegment];

            // A short read of less than one whole record is treated as failure.
            if (stream.Read(fileRecordSegmentHeaderBuffer, 0, (int)_bytesPerFileRecordSegment) != (int)_bytesPerFileRecordSegment)
            {
                throw new InvalidOperationException("Failed to read the volume with error code " + Marshal.GetLastWin32Error());
            }

            stream.Dispose();

            GCHandle pinnedPacket = GCHandle.Alloc(fileRecordSegmentHeaderBuffer, GCHandleType.Pinned);
            // The pin is released straight after mapping the header; later reads copy from the
            // byte array itself.
            FILE_RECORD_SEGMENT_HEADER file = (FILE_RECORD_SEGMENT_HEADER)Marshal.PtrToStructure(pinnedPacket.AddrOfPinnedObject(), typeof(FILE_RECORD_SEGMENT_HEADER));
            pinnedPacket.Free();

            uint attributeOffset = file.FirstAttributeOffset;

            // Each step moves by the attribute's RecordLength, and the loop ends at the end marker
            // or at RealFileRecordSize.
            while (attributeOffset < file.RealFileRecordSize)
            {
                uint attributeTypeCode;
                byte* ptrAttributeTypeCode = (byte*)&attributeTypeCode;
                SArray.Copy(fileRecordSegmentHeaderBuffer, (ulong)attributeOffset, ptrAttributeTypeCode, 0UL, 4UL);

                if (attributeTypeCode == END_ATTRIBUTES_LIST)   // No more atrributes
                {
                    break;
                }

                ATTRIBUTE_RECORD_HEADER attributeHeader;
                byte* headerBytes = (byte*)&attributeHeader;
                SArray.Copy(fileRecordSegmentHeaderBuffer, (ulong)attributeOffset, headerBytes, 0UL, (ulong)sizeof(ATTRIBUTE_RECORD_HEADER));

                // Resident attributes keep their data inside the record and occupy no clusters, so
                // only non-resident ones are decoded.
                if (attributeHeader.FormCode == FORM_CODE.NONRESIDENT_FORM)
                {
                    byte[] dataRuns = null;

                    // When the mapping pairs begin exactly at the end of the record, there are no
                    // run bytes. The extents gathered so far are then returned and later
                    // attributes are not read.
                    if ((attributeHeader.RecordLength - attributeHeader.Form.MappingPairsOffset) <= 0)
                    {
                        return extentsList;
                    }

                    // The mapping pairs run from MappingPairsOffset to the end of the attribute
                    // record. For example, a RecordLength of 72 and an offset of 64 copy 8 bytes.
                    dataRuns = new byte[attributeHeader.RecordLength - attributeHeader.Form.MappingPairsOffset];
                    Buffer.BlockCopy(fileRecordSegmentHeaderBuffer, (int)attributeOffset + attributeHeader.Form.MappingPairsOffset, dataRuns, 0, ((int)attributeHeader.RecordLength - (int)attributeHeader.Form.MappingPairsOffset));
                    // Each attribute is decoded on its own, so the cluster base that run deltas
                    // build on restarts at 0 for every attribute.
                    List<ExtentInfo> extentList = GetDataRuns(dataRuns);

                    if (extentList != null && extentList.Count() != 0)
                    {
                        extentsList.AddRange(extentList);
                    }
                }

                attributeOffset = attributeOffset + attributeHeader.RecordLength;
            }

            return extentsList;
        }

        /// <summary>
        /// Decodes a mapping-pairs byte list into extents. Each run is a header byte followed by
        /// two little-endian fields. The field read into numberAllocated is a signed delta from the
        /// previous extent's start, so every StartingCluster depends on all earlier runs.
        /// </summary>
        private List<ExtentInfo> GetDataRuns(byte[] dataRuns)
        {
            List<ExtentInfo> extentsList = new List<ExtentInfo>();
            int index = 0;

            uint extentNumber = 0;
            uint lcn = 0;           // Logical Cluster Number

            while (index < dataRuns.Length)
            {
                // A zero header byte ends the list; trailing bytes after it are ignored.
                if (dataRuns[index] == 0x0)     // End of data runs
                {
                    break;
                }

                // The low nibble is the byte count of the field read into totalLength, and the
                // high nibble is the byte count of the field read into numberAllocated. For
                // example, header 0x21 is followed by 1 byte, then 2 bytes.
                byte header = dataRuns[index++];
                uint offsetLength = header & 0xFu;
                uint numberLength = (uint)(header >> 4) & 0xF;

                uint totalLength = 0;

                // Bytes are assembled least significant first. For example, the bytes 21 18 34 56
                // give totalLength 0x18 = 24 and numberAllocated 0x5634.
                for (int i = 0; i < offsetLength; i++)
                {
                    uint readNumber = dataRuns[index++];
                    readNumber = readNumber << (i * 8);
                    totalLength = totalLength + readNumber;
                }

                uint numberAllocated = 0;

                for (int i = 0; i < numberLength; i++)
                {
                    uint temp = dataRuns[index++];
                    temp = temp << (i * 8);
                    numberAllocated = numberAllocated + temp;
                }

                // Selects the top bit of the last byte read: 0x80 shifted left by 8 ×
                // (numberLength − 1). For example, 2 bytes give 0x8000, and 0x5634 & 0x8000 is 0,
                // so that delta is positive.
                uint signedBitMask = 128;         // 1000 0000 
                signedBitMask = signedBitMask << 8 * ((int)numberLength - 1);
                bool isSigned = false;

                // A negative delta's magnitude comes from the two's complement masked to
                // numberLength bytes. For example, the single byte 0xF0 gives ~0xF0 + 1 =
                // 0xFFFFFF10; masking with 0xFF leaves 0x10, so the extent starts 16 clusters
                // before the previous one.
                if ((numberLength != 0) && ((numberAllocated & signedBitMask) != 0))
                {
                    uint twoscomp = ~(numberAllocated) + 1;         // 2's complement
                    uint reverseBitMask = UInt32.MaxValue;   // 1111 1111 1111 1111 1111 1111 1111 1111
                    reverseBitMask = reverseBitMask >> (8 * (4 - (int)numberLength));
                    numberAllocated = twoscomp & reverseBitMask;
                    isSigned = true;
                }

                // A run with no delta bytes produces no extent and leaves lcn unchanged.
                if (numberLength != 0)
                {
                    ExtentInfo extent = new ExtentInfo();

                    if (isSigned)
                    {
                        extent.StartingCluster = lcn - numberAllocated;
                    }
                    else
                    {
                        extent.StartingCluster = lcn + numberAllocated;
                    }

                    extent.TotalClusters = totalLength;
                    extentsList.Add(extent);
                    // The new start becomes the base for the next delta. For example, 0x5634 =
                    // 22068, followed by a delta of −16, gives 22052.
                    lcn = (uint)extent.StartingCluster;
                }

                extentNumber = extentNumber + 1;
            }

            return extentsList;
        }

        #endregion
        
    }
}
