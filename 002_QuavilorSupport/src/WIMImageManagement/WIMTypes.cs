using System;

namespace Quavilor.Support.WIMImageManagement
{
    /// <summary>WIM_GENERIC_* access rights (wimgapi.h).</summary>
    [Flags]
    public enum WIMFileAccess : uint
    {
        Read = 0x80000000,
        Write = 0x40000000,
        Mount = 0x20000000
    }

    public enum WIMFileCreationDisposition : uint
    {
        CreateNew = 1,
        CreateAlways = 2,
        OpenExisting = 3,
        OpenAlways = 4
    }

    [Flags]
    public enum WIMFlags : uint
    {
        None = 0,
        Verify = 0x2,
        Index = 0x4,
        NoApply = 0x8,
        NoDirAcl = 0x10,
        NoFileAcl = 0x20,
        ShareWrite = 0x40,
        FileInfo = 0x80,
        NoRpFix = 0x100,
        MountReadOnly = 0x200
    }

    public enum WIMCompressionType : uint
    {
        None = 0,
        Xpress = 1,
        Lzx = 2,
        Lzms = 3
    }

    /// <summary>The callback messages WIMImage handles: WM_APP + 0x1476 plus the offset from wimgapi.h.</summary>
    public enum WimMessages : uint
    {
        WIM_MSG = 0x9476,
        WIM_MSG_PROGRESS = WIM_MSG + 2,
        WIM_MSG_PROCESS = WIM_MSG + 3,
        WIM_MSG_COMPRESS = WIM_MSG + 8,
        WIM_MSG_ERROR = WIM_MSG + 9
    }

    public delegate void WIMProgressEventHandler(object sender, WIMProgressEventArgs e);

    public delegate void WIMProcessEventHandler(object sender, WIMProcessEventArgs e);
}
