using System;
using System.IO;

namespace Quavilor.Support.Windows.Tools
{
    /// <summary>
    /// References:
    /// http://manpages.ubuntu.com/manpages/precise/man1/reagentc.1.html
    /// https://docs.microsoft.com/en-us/windows-hardware/manufacture/desktop/windows-recovery-environment--windows-re--technical-reference
    /// </summary>
    public class REAgentC : CmdToolBase
    {
        private static readonly string DEFAULT_EXEC_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "reagentc.exe");
        private static readonly int TIMEOUT = 180000; //3 mins

        public REAgentC()
        {
            ExecPath = DEFAULT_EXEC_PATH;
            _timeout = TIMEOUT;
            _output = string.Empty;
        }

        /// <summary>
        /// Builds "/setosimage /path "&lt;path&gt;" /index &lt;index&gt;" and appends "/target
        /// "&lt;target&gt;"" only when target is non-null; the paths are quoted, as they may hold spaces.
        /// </summary>
        public void SetOSImage(string path, uint index, string target = null)
        {
            // Exit code and output are reset before the path check, so a thrown
            // ArgumentNullException leaves nothing from an earlier run.
            _exitCode = -1;
            _output = string.Empty;

            if (path == null)
                throw new ArgumentNullException("path", "Can not be null");

            // For example, path R:\os.wim and index 1 give "/setosimage /path "R:\os.wim" /index 1".
            string args = string.Format("/setosimage /path \"{0}\" /index {1}", path, index);
            if (target != null)
                args += " /target \"" + target + "\"";

            Exec(args);
        }

        public void SetREImage(string path, string target = null)
        {
            _exitCode = -1;
            // Unlike SetOSImage, output starts as "Not executed" here.
            _output = "Not executed";

            if (path == null)
                throw new ArgumentNullException("path", "Can not be null");

            string args = "/setreimage /path \"" + path + "\"";
            if (target != null)
                args += " /target \"" + target + "\"";

            Exec(args);
        }

    }
}
