/*
 * Runs one install item's command list. AddCmd turns a ProcessItem's commands, or its single
 * install file with an optional reboot, into numbered CmdInfo entries on a queue. Install dequeues
 * them in order, skipping those at or below the item's recorded ProcessStep, so an interrupted
 * install resumes after its last finished command. Execution commands start child processes and
 * wait for them, while reboot, shutdown and wait commands change the item's status or pause
 * instead. Unzip checks a downloaded archive's SHA-256 against the server's value before
 * extracting it.
 */
using SU3.Data;
using SU3.Information;
using SU3.Install;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace SU3.Utils.Handlers
{
    /// <summary>
    /// One queued command. cmdSeq is its 1-based position in the item's list and is compared with
    /// ProcessStep to skip finished commands.
    /// </summary>
    public class CmdInfo
    {
        public Guid guid = new Guid();
        public InstCmdType cmdType = InstCmdType.UNKNOWN;
        public string cmdExe = "";
        public string cmdArg = "";
        public int cmdSeq = 0;

        public CmdInfo()
        {
            guid = new Guid();
            cmdType = InstCmdType.UNKNOWN;
            cmdExe = "";
            cmdArg = "";
            cmdSeq = 0;
        }
        public CmdInfo(Guid guid, InstCmdType cmdType, string cmdExe, string cmdArg, int cmdCnt)
        {
            this.guid = guid;
            this.cmdType = cmdType;
            this.cmdExe = cmdExe;
            this.cmdArg = cmdArg;
            this.cmdSeq = cmdCnt;
        }
    }
 
    class ProcessHandler
    {
        /// <summary>
        /// Filled by AddCmd and drained by Install. Entries from a second AddCmd call are added
        /// behind any not yet dequeued.
        /// </summary>
        private readonly ConcurrentQueue<CmdInfo> cmdQueue = new ConcurrentQueue<CmdInfo>();

        private readonly InstallItem item;
        /// <summary>
        /// Reset to 0 at each AddCmd call; afterwards it holds the number of commands added.
        /// </summary>
        private int cmdCnt;
        private bool bNeedToReboot;

        public ProcessHandler(InstallItem item)
        {
            this.item = item;
        }

        public bool NeedToReboot { get { return this.bNeedToReboot; } }

        /// <summary>
        /// 윈도우 탐색기에서 압축된 TC 파일을 해제하면 EXE가 실행 되지 않는 문제가 확인됨, 원인 불명...
        /// 그래서 코드상에서 압축 해제를 하기로 함.
        /// </summary>
        /// <param name="pi"></param>
        /// <returns></returns>
        public bool Unzip(ProcessItem pi, string baseDir)
        {
            bool result = false;

            // The server CRC is looked up by the file name of the item's install path and the
            // three characters after its dot; for example, "setup.zip" gives "zip". A shorter
            // extension throws and ends in the catch with false.
            string filename = Path.GetFileName(DataSourceManager.Instance.getItemInfo(item.Guid).InstallPath);
       
            // The extraction target is a folder named after the item's Guid, next to the archive
            // Guid.ZIP in baseDir.
            string path = baseDir + @"\" + item.Guid;
            string zipPath = item.Guid + ".ZIP";
            try
            {
                //우선 압축이 풀려 있는지 확인 
                if (File.Exists(Path.Combine(baseDir, zipPath)))
                {
                    // A step above zero means commands already ran from an earlier extraction, so
                    // that folder is reused as it is.
                    if (pi.ProcessStep != 0)
                    {
                        return true;
                    } else
                    {
                        //Zip파일 경로가 있지만 해제는 되지 않았다면 Base 디렉토리는 지운다.
                        if (Directory.Exists(path))
                            Directory.Delete(path, true);
                    }

                    string crcCode = SU3FileUtils.GetSha256Buffered(new FileStream(Path.Combine(baseDir, zipPath), FileMode.Open, FileAccess.Read), new System.Threading.CancellationToken());

                    // .Result blocks this thread until the server answers.
                    string tcCrc = ServerInterface.Instance.GetCRCCode(filename, Path.GetExtension(filename).Substring(1, 3)).Result;

                    //압축을 분석하여 다시 해제하여야 하는지 확인.
                    if (crcCode.Trim() != tcCrc.Trim())
                    {
                        // A hash mismatch returns false without extracting.
                        return false;
                    }

                    // ExtractToDirectory throws when a target file already exists. For a step-zero
                    // run, the old folder was deleted above.
                    ZipFile.ExtractToDirectory(Path.Combine(baseDir, zipPath), path);
                    result = true;
                }
                else
                {
                    Serilog.Log.Warning("Error : Unzip - No File");
                }
            }
            catch (Exception e)
            {
                string currentMethod = MethodBase.GetCurrentMethod().ReflectedType.Name;
                string currentMethod2 = MethodBase.GetCurrentMethod().Name;
                Serilog.Log.Warning(currentMethod + ">" + currentMethod2 + " : " + e.Message);

                Serilog.Log.Verbose(e.StackTrace);
            }
            return result;
        }
        /// <summary>
        /// Tclient가 수행 할 내용을 담은 Command 들을 Que 에 삽입 함.
        /// </summary>
        /// <param name="di"></param>
        /// <returns></returns>
        public ErrorMessageType AddCmd(ProcessItem di)
        {
            ErrorMessageType result = ErrorMessageType.Success;
            cmdCnt = 0;
            // Without a command list, the item's install file becomes command 1. A reboot is added
            // as command 2 when the second parameter is /REBOOT, in any letter case.
            if (di.instCmdList == null)
            {
                if (di.installFile != string.Empty)
                {
                    cmdCnt = 0;
                    if (di.installPara2.ToUpper() == "/REBOOT")
                    {
                        cmdQueue.Enqueue(new CmdInfo(di.guid, InstCmdType.GENERAL_EXECUTION, di.installFile, di.installPara1, ++cmdCnt));
                        cmdQueue.Enqueue(new CmdInfo(di.guid, InstCmdType.REBOOT, "", "", ++cmdCnt));
                    }
                    else
                    {
                        cmdQueue.Enqueue(new CmdInfo(di.guid, InstCmdType.GENERAL_EXECUTION, di.installFile, di.installPara1, ++cmdCnt));
                    }
                    result = ErrorMessageType.Success;
                }
                else
                {
                    Serilog.Log.Warning("Error : AddCmd - No installFile");
                    result = ErrorMessageType.Process_UnknownInstCmd;
                }
            }
            else
            {
                cmdCnt = 0;
                // Each listed command gets sequence index plus 1. Only GENERAL_EXECUTION reads an
                // executable and optional PARAMETERS; other types are queued with empty strings.
                while (cmdCnt < di.instCmdList.Count)
                {
                    string cmdExe = "";
                    string cmdParam = "";
                    switch (di.instCmdList[cmdCnt].InstType)
                    {
                        case InstCmdType.GENERAL_EXECUTION:
                            cmdExe = di.instCmdList[cmdCnt].InstParam["EXCUTION_FILE_NAME"];
                            cmdParam = di.instCmdList[cmdCnt].InstParam.ContainsKey("PARAMETERS") ? di.instCmdList[cmdCnt].InstParam["PARAMETERS"] : "";
                            break;
                    }

                    cmdQueue.Enqueue(new CmdInfo(di.guid, di.instCmdList[cmdCnt].InstType, cmdExe, cmdParam, cmdCnt + 1));
                    cmdCnt++;
                }
                if (cmdCnt == di.instCmdList.Count)
                {
                    result = ErrorMessageType.Success;
                }
                else
                {
                    result = ErrorMessageType.Process_UnknownInstCmd;
                }
            }
            return result;
        }
        /// <summary>
        /// Replaced with a new Process for each execution command.
        /// </summary>
        private Process p = new Process();

        /// <summary>
        /// Command Que 에 삽입된 항목들을 수행 함.
        /// </summary>
        /// <param name="di"></param>
        /// <returns></returns>
        public ErrorMessageType Install(ProcessItem di, string unzipDir, bool archiveFile=true)
        {

            ErrorMessageType result = ErrorMessageType.Success;

            Serilog.Log.Information(string.Format("Start Install : {0}", di.guid));
            CmdInfo cmdInfo = null;

            // When every queued command is already done (for example, ProcessStep 2 with two
            // queued commands), this returns at once, reports no reboot and leaves the queue
            // filled.
            if (di.ProcessStep == cmdQueue.Count)
            {
                bNeedToReboot = false;
                return ErrorMessageType.Success;
            }

            while (cmdQueue.Count > 0)
            {
                cmdQueue.TryDequeue(out cmdInfo);
                // For example, with ProcessStep 1, command 1 is dequeued and dropped, and command
                // 2 runs.
                if(di.ProcessStep >= cmdInfo.cmdSeq)
                {
                    result = ErrorMessageType.Success;
                    continue;
                }

                string CurDir = Environment.CurrentDirectory;
                try
                {
                    // The sequence is stored before running, while the item's ProcessStep is set
                    // only after the process exits.
                    SU3.Data.InstallStatusDB.Instance.SetCmdSeq(di.guid.ToString(), cmdInfo.cmdSeq);
                    Serilog.Log.Warning("CmdType - {0}", cmdInfo.cmdType);

                    switch (cmdInfo.cmdType)
                    {
                        case InstCmdType.GENERAL_EXECUTION:
                            // Relative executable names resolve against the install path in media
                            // mode, otherwise against the unzip folder.
                            Environment.CurrentDirectory = ConfigManager.Instance.MediaMode ? di.installPath : unzipDir;
                            string path = getInstallPath(cmdInfo.cmdExe);

                            p = new Process();
                            p.StartInfo = new ProcessStartInfo(path);
                            p.StartInfo.Arguments = cmdInfo.cmdArg;
                            // UseShellExecute must be false for output redirection to be allowed.
                            p.StartInfo.UseShellExecute = false;
                            p.StartInfo.RedirectStandardOutput = true;
                            p.Exited += process_Exited;

                            p.Start();
                            // Output is redirected and read asynchronously so the child cannot
                            // block on a full pipe while WaitForExit waits.
                            p.BeginOutputReadLine();
                            // Blocks with no timeout until the child exits.
                            p.WaitForExit();
                            int exitCode = p.ExitCode;

                            item.Status = InstallStatus.InProgress;
                            item.ProcessStep = cmdInfo.cmdSeq;

                            p.Close();

                            // If Start throws, the catch restores the current directory.
                            Environment.CurrentDirectory = CurDir;
                            // A non-zero exit code is the installer's own failure; 3010 and 1641
                            // are Windows installers' success with a restart to come.
                            if (exitCode != 0 && exitCode != 3010 && exitCode != 1641)
                            {
                                item.Status = InstallStatus.Error;
                                Serilog.Log.Warning("Error : Install - exit code {0}", exitCode);
                                return ErrorMessageType.Process_Error;
                            }
                            result = ErrorMessageType.Success;


                            break;

                        // A reboot ends the run here. Commands after it stay in the queue for a
                        // later Install call.
                        case InstCmdType.REBOOT:
                            item.Status = InstallStatus.BulkInstalled;
                            item.ProcessStep = cmdInfo.cmdSeq;
                            bNeedToReboot = true;
                            result = ErrorMessageType.Success;
                            return result;

                        // Shutdown also returns at once, but leaves NeedToReboot unchanged.
                        case InstCmdType.SHUTDOWN:
                            item.Status = InstallStatus.Shutdown;
                            item.ProcessStep = cmdInfo.cmdSeq;
                            result = ErrorMessageType.Success;
                            return result;
                        case InstCmdType.WAIT:
                            {
                                int _sec = 0;
                                // An unparsable argument leaves 0. The value goes to Thread.Sleep,
                                // which counts milliseconds, so "5000" waits five seconds.
                                Int32.TryParse(cmdInfo.cmdArg, out _sec);

                                item.Status = InstallStatus.InProgress;
                                System.Threading.Thread.Sleep(_sec);
                                result = ErrorMessageType.Success;
                            }

                            break;
                        case InstCmdType.UNKNOWN:
                            item.Status = InstallStatus.Error;
                            Serilog.Log.Warning("Error : Install - CmdType UNKNOWN");
                            result = ErrorMessageType.Process_UnknownInstCmd;

                            return result;
                    }
                }
                catch (Exception e)
                {
                    // Restores the directory changed for the execution, then marks the item as
                    // failed.
                    Environment.CurrentDirectory = CurDir;
                    item.Status = InstallStatus.Error;
                    string currentMethod = MethodBase.GetCurrentMethod().ReflectedType.Name;
                    string currentMethod2 = MethodBase.GetCurrentMethod().Name;
                    Serilog.Log.Warning(currentMethod + ">" + currentMethod2 + " : " + e.Message);
                    result = ErrorMessageType.Process_Error;
                    Serilog.Log.Verbose(e.StackTrace);
                    return result;
                }
            }

            //프로세스가 진행 중 사용자에 의해 취소 되었는지 확인 한다. 
            if (File.Exists(Path.Combine(unzipDir, "user.cancel")))
            {
                // The cancel marker is checked only after all commands ran, and always in the
                // unzip folder, even in media mode.
                Serilog.Log.Warning("{0} is canceled.", di.guid);
                item.Percentage = 1;
                item.Status = InstallStatus.Cancel;
                result = ErrorMessageType.Cancel;
                return result;
            }

            // An uncategorised item whose last command was not a reboot, and whose CIS code lacks
            // the five-zero prefix, is also marked for reboot. cmdInfo is null when nothing was
            // dequeued, which skips this.
            if (DataSourceManager.Instance.getItemInfo(di.guid).SWCate2 == SWCate.Unknown && cmdInfo != null && cmdInfo.cmdType != InstCmdType.REBOOT && !item.CISCode.StartsWith("00000"))
            {
                item.Status = InstallStatus.BulkInstalled;
                bNeedToReboot = true;
            }

            return result;
        }



        private string getInstallPath(string path)
        {
            // A name not found in the current directory is tried with the x86 check first, then
            // x64. If neither finds it, the name is returned unchanged for Process to resolve.
            if (!File.Exists(Path.Combine(Environment.CurrentDirectory, path)))
            {
                bool x86 = SU3CondEnvUtil.IsExistFile(path, false);
                bool x64 = SU3CondEnvUtil.IsExistFile(path, true);

                if (x86)
                {
                    return Environment.ExpandEnvironmentVariables(SU3CondEnvUtil.GetPathEnvVarbyArch(path));
                }
                else if (x64)
                {
                    return Environment.ExpandEnvironmentVariables(SU3CondEnvUtil.GetPathEnvVarbyArch(path, true));
                }
            }

            return path;
        }
        private void process_Exited(object sender, EventArgs e)
        {
            ;
        }
    }
}
