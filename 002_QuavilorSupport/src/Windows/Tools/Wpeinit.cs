/*
 * Points the inherited command-tool runner at wpeinit.exe in the System folder with a 2-minute
 * timeout and sets no arguments.
 */
using System;
using System.IO;

namespace Quavilor.Support.Windows.Tools
{
    public class Wpeinit : CmdToolBase
    {
        private static readonly string DEFAULT_EXEC_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "wpeinit.exe");
        private static readonly int TIMEOUT = 120000; //2 mins

        public Wpeinit()
        {
            ExecPath = DEFAULT_EXEC_PATH;
            _timeout = TIMEOUT;
            _output = string.Empty;
        }
    }
}
