using System;
using System.IO;

namespace Quavilor.Support.Windows.Tools
{
    /// <summary>
    /// References:
    /// http://manpages.ubuntu.com/manpages/precise/man1/reagentc.1.html
    /// https://docs.microsoft.com/en-us/windows-hardware/manufacture/desktop/windows-recovery-environment--windows-re--technical-reference
    /// </summary>
    public class WinRECfg : CmdToolBase
    {
        private static readonly string DEFAULT_EXEC_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "winrecfg.exe");
        private static readonly int TIMEOUT = 180000; //3 mins

        /// <summary>
        /// Starts with empty output and the 3-minute timeout.
        /// </summary>
        public WinRECfg()
        {
            ExecPath = DEFAULT_EXEC_PATH;
            _timeout = TIMEOUT;
            _output = string.Empty;
        }

        //This command will enable Windows XP machines to support Windows RE by copying the recovery imege to a specified target,
        //registering boot configuration data(BCD), updating registry, and making any additional Windows XP system changes.
        //“winrecfg” will then reboot the machine and complete recovery image registration.
        public void SetOSImage(string path, uint index, string target = null)
        {
            // Unlike REAgentC, exit code and output are not reset here, so a thrown
            // ArgumentNullException leaves the previous run's values in place.
            if (path == null)
                throw new ArgumentNullException("path", "Can not be null");

            // Same layout as REAgentC: path and index are always passed, and target only when it
            // is non-null.
            string args = string.Format("/setosimage /path \"{0}\" /index {1}", path, index);
            if (target != null)
                args += " /target \"" + target + "\"";

            Exec(args);
        }

        //https://technet.microsoft.com/en-us/library/cc765966%28v=ws.10%29.aspx?f=255&MSPPError=-2147217396
        public void SetREImage(string path, string target = null)
        {
            if (path == null)
                throw new ArgumentNullException("path", "Can not be null");

            // The path is quoted, as it may hold spaces.
            string args = "/setreimage /path \"" + path + "\"";
            if (target != null)
                args += " /target \"" + target + "\"";

            Exec(args);
        }
    }
}
