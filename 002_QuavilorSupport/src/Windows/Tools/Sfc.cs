/*
 * Runs sfc.exe from the System folder with /SCANNOW and a 60-minute timeout. Under WinPE it adds
 * offline boot and Windows folder arguments built from the given drive.
 */
using System;
using System.IO;

namespace Quavilor.Support.Windows.Tools
{
    public class Sfc : CmdToolBase
    {
        private static readonly string DEFAULT_EXEC_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "sfc.exe");
        private static readonly int TIMEOUT = 3600000; //60 mins

        public Sfc()
        {
            ExecPath = DEFAULT_EXEC_PATH;
            _timeout = TIMEOUT;
            _output = string.Empty;
        }

        public void Exec(string windowsDriveLetter, bool isWinPE)
        {
            // Set before the argument checks, so a rejected call leaves "Not executed" as the
            // output.
            _exitCode = -1;
            _output = "Not executed";

            if (string.IsNullOrEmpty(windowsDriveLetter))
                throw new ArgumentNullException("Sfc - windows drive letter is not valid");

            // For example, "C:" becomes "C:\", which gives "/SCANNOW /OFFBOOTDIR=C:\
            // /OFFWINDIR=C:\windows" under WinPE.
            if (!windowsDriveLetter.EndsWith("\\")) {
                windowsDriveLetter += "\\";
            }

            _args = "/SCANNOW";
            if (isWinPE)
            {
                _args += " /OFFBOOTDIR=" + windowsDriveLetter + " /OFFWINDIR=" + windowsDriveLetter + "windows";
            }

            Exec();
        }

    }
}
