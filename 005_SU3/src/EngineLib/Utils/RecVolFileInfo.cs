using System;
using System.Diagnostics;
using System.IO;

namespace EngineLib.Utils
{
    /// <summary>
    /// A file on a volume without a drive letter, such as the recovery partition, named by its
    /// volume path: "\\?\Volume{GUID}\dir\file" or "\\?\GLOBALROOT\Device\...\dir\file".
    /// </summary>
    public class RecVolFileInfo
    {
        private readonly string _path;

        public static bool IsRecVolInfoString(string root)
        {
            return root != null && (root.StartsWith(@"\\?\Volume{", StringComparison.OrdinalIgnoreCase)
                || root.StartsWith(@"\\?\GLOBALROOT\", StringComparison.OrdinalIgnoreCase));
        }

        public RecVolFileInfo(string root)
        {
            _path = root;
        }

        public bool Exist
        {
            get { return File.Exists(_path); }
        }

        public FileVersionInfo Version
        {
            get { return FileVersionInfo.GetVersionInfo(_path); }
        }
    }
}
