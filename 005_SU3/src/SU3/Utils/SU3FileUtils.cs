/*
 * Static helpers for install packages: checking a downloaded file against a server SHA-256 value,
 * extracting a package, and unpacking a self-update package and starting its setup program.
 * CheckFileIntegrity hashes the file with GetSha256Buffered. Unzip and both install methods
 * resolve each archive entry through GetEntryDestinationPath, which refuses paths outside the
 * target folder. The two install methods share one flow: copy the package under ProgramData,
 * recreate the extraction folder with makeSelfUpdateFolder, extract, then start a setup file
 * without waiting.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Reflection;
using Serilog;
using System.Threading;

using EngineLib.Utils;
using SU3.Data;
using SU3.Information;

namespace SU3.Utils
{
    public class SU3FileUtils
    {
        protected SU3FileUtils()
        {
        }

        /// <summary>
        /// Returns Success only when the file exists, its hash is non-empty, the server value is
        /// non-empty and the two match after trimming. The checks run in that order, so the first
        /// one that fails picks the code. A cancelled hash yields an empty string and so reports
        /// Process_NoInstallFile.
        /// </summary>
        public static ErrorMessageType CheckFileIntegrity(string svrFileName, string targetFile, CancellationToken ct = new CancellationToken())
        {
            FileInfo fileInfo = new FileInfo(targetFile);
            ErrorMessageType retVal = ErrorMessageType.Success;

            Log.Verbose("Enter SU3FileUtiles::CheckFileIntegrity");
            
            // A missing file returns at once, before any server call, and skips the summary
            // warning at the end.
            if( !File.Exists(targetFile) )
            {
                Log.Warning("File not found: " + targetFile);
                Log.Verbose("Leave SU3FileUtiles::CheckFileIntegrity");
                return ErrorMessageType.Process_NoInstallFile;
            }

            Log.Information("CheckFileIntegrity : {0}", targetFile);
            #region Buffered
            using (FileStream stream = new FileStream(targetFile, FileMode.Open, FileAccess.Read))
            {     
                string fileCRC = GetSha256Buffered(stream, ct );
                // The server lookup runs even after the hash was cancelled, and .Result blocks
                // this thread until it completes. The extension is passed without its leading dot,
                // so .zip becomes zip. Failures of this call are not caught here.
                string serverCRC = ServerInterface.Instance.GetCRCCode(svrFileName, fileInfo.Extension.Substring(1)).Result;

                if(string.IsNullOrEmpty(fileCRC))
                {
                    Log.Warning("File hash is null: {0}", targetFile);
                    retVal = ErrorMessageType.Process_NoInstallFile;
                }
                else if (string.IsNullOrEmpty(serverCRC))
                {
                    Log.Warning("Server hash is null: {0}", targetFile);
                    retVal = ErrorMessageType.Network_ServerCRCEmpty;
                }
                else if(fileCRC.Trim() != serverCRC.Trim())
                {
                    Log.Warning("File hash does not match with server hash.: {0}", targetFile);
                    retVal = ErrorMessageType.Network_CRCNotMatch;
                }
                stream.Close();
            }
            #endregion

            if (retVal != ErrorMessageType.Success)
            {
                Log.Warning("Invalid file CRC: " + svrFileName + ", Local: " + targetFile);
            }

            return retVal;
            }

        /// <summary>
        /// Hashes the stream in 8 MiB reads and returns the SHA-256 as 64 upper-case hex digits
        /// with no separators, or an empty string when cancelled. Length is read for every block to
        /// find the last one, so the stream must support it, as a FileStream does.
        /// </summary>
        public static string GetSha256Buffered(Stream streamIn, CancellationToken ct = new CancellationToken())
        {
            string strOut = null;

            using (SHA256Managed sha256 = new SHA256Managed())
            {
                int read;
                long totalRead = 0;
                var buffer = new byte[8 * 1024 * 1024];
                
                while ((read = streamIn.Read(buffer, 0, buffer.Length)) != 0)
                {
                    // Cancellation is checked after each read and before that block is hashed; the
                    // partial hash is dropped.
                    if(ct.IsCancellationRequested)
                        return "";
                    // Example: a 20 MiB file is read as 8, 8 and 4 MiB. On the third read 16 + 4
                    // MiB equals Length, so only that block finishes the hash.
                    if (totalRead + read == streamIn.Length)
                    {
                        // This is the last block of data, so tell .NET about it.
                        sha256.TransformFinalBlock(buffer, 0, read);
                    }
                    else
                    {
                        // This is not the last block of data yet, so don't tell .NET about it yet.
                        sha256.TransformBlock(buffer, 0, read, buffer, 0);
                    }

                    totalRead += read;
                    }
                // An empty stream has no block to finish in the loop; its hash is finished here.
                if (totalRead == 0)
                    sha256.TransformFinalBlock(buffer, 0, 0);
                // BitConverter writes byte pairs such as AB-CD; removing the dashes leaves plain
                // hex text.
                strOut = BitConverter.ToString(sha256.Hash).Replace("-", string.Empty).ToUpper();

                sha256.Clear();
                }

            return strOut;
            }

        /// <summary>
        /// Extracts a .zip archive into destDir, creating the folder if needed; any other file is
        /// moved there unchanged. Returns Process_NoInstallFile for a missing source, Cancel when
        /// stopped between entries, Process_CompressedFail for any exception, and Success
        /// otherwise. Entries already extracted stay on disk after a cancel or failure.
        /// </summary>
        public static ErrorMessageType Unzip(string zipFilePath, string destDir, CancellationToken ct = new CancellationToken())
        {
            ErrorMessageType retVal = ErrorMessageType.Success;
            ZipArchive archive = null;

            if (false == File.Exists(zipFilePath))
            {
                return ErrorMessageType.Process_NoInstallFile;
            }

            try
            {
                if (Directory.Exists(destDir))
                {
                    Log.Warning("Unzip directory already exists.");
                }
                else
                {
                    Directory.CreateDirectory(destDir);
                }

                // The test checks whether the upper-cased extension ends in ZIP, so .zip and .ZIP
                // both extract. Other files are moved, not copied, so the source path is gone
                // afterwards. A file of the same name already in destDir makes the move throw,
                // which gives Process_CompressedFail.
                if (!Path.GetExtension(zipFilePath).ToUpper().EndsWith("ZIP"))
                {
                    File.Move(zipFilePath, Path.Combine(destDir, Path.GetFileName(zipFilePath)));
                    return ErrorMessageType.Success;
                }

                using (archive = ZipFile.OpenRead(zipFilePath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // Resolving the path throws for an entry that points outside destDir; the
                        // catch below turns that into Process_CompressedFail.
                        var destinationPath = GetEntryDestinationPath(destDir, entry.FullName);
                        FileInfo destinationFileInfo = new FileInfo(destinationPath);

                        // Cancellation is checked between entries, so the entry being written
                        // always completes. Breaking out keeps Cancel, because the reset to
                        // Success below is skipped.
                        if (ct.IsCancellationRequested)
                        {
                            retVal = ErrorMessageType.Cancel;
                            break;
                        }

                        if (!destinationFileInfo.Directory.Exists)
                        {
                            Directory.CreateDirectory(destinationFileInfo.Directory.FullName);
                        }

                        // An entry with an empty Name is a folder entry (its full name ends in a
                        // slash), and it only creates the folder.
                        if (string.IsNullOrEmpty(entry.Name)) //Directory
                        {
                            Directory.CreateDirectory(destinationPath);
                        }
                        else
                        {
                            // This overload does not overwrite. A file left in an existing destDir
                            // by an earlier run makes it throw, and the whole unzip fails.
                            entry.ExtractToFile(destinationPath);
                        }
                        retVal = ErrorMessageType.Success;
                    }

                    archive.Dispose();
                    archive = null;
                }

            }
            catch (Exception ex)
            {
                var className = MethodBase.GetCurrentMethod().ReflectedType.Name;
                var methodName = MethodBase.GetCurrentMethod().Name;
                Log.Warning(className + ">" + methodName + " : " + ex.Message);
                retVal = ErrorMessageType.Process_CompressedFail;
            }
            finally
            {
                if (null != archive)
                {
                    archive.Dispose();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Copies the self-update package into the ProgramData update folder, then extracts that
        /// copy into a freshly emptied SelfUpdate folder. It starts SUSetup\selfupdate.bat from
        /// there through the shell, hidden and without waiting. Errors are only logged, so the
        /// caller cannot tell whether the setup started.
        /// </summary>
        public static void InstallSelfUpdate(string selfUpdateSrc)
        {
            // Both paths are built before the try, so an unset PROGRAMDATA variable throws to the
            // caller instead of being logged. The package copy sits one level above the SelfUpdate
            // extraction folder.
            string destDir = Path.Combine(Environment.GetEnvironmentVariable("PROGRAMDATA"), "Quavilor", "QuavilorUpdate3", "SelfUpdate");
            string selfUpdateFile = Path.Combine(Environment.GetEnvironmentVariable("PROGRAMDATA"), @"Quavilor\QuavilorUpdate3", Path.GetFileName(selfUpdateSrc));

            try
            {
                if (File.Exists(selfUpdateSrc))
                {
                    if (!Directory.Exists(Path.GetDirectoryName(selfUpdateFile)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(selfUpdateFile));
                    }
                    File.Copy(selfUpdateSrc, selfUpdateFile, true);

                    // The folder can come back with a _Client suffix when the old one could not be
                    // deleted, so the setup path is built from the returned value.
                    destDir = makeSelfUpdateFolder(destDir);

                    string setupExe = Path.Combine(destDir, "SUSetup", "selfupdate.bat");

                    if (!Directory.Exists(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                    }

                    using (ZipArchive archive = ZipFile.OpenRead(selfUpdateFile))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            var destinationPath = GetEntryDestinationPath(destDir, entry.FullName);
                            FileInfo destinationFileInfo = new FileInfo(destinationPath);

                            if (!destinationFileInfo.Directory.Exists)
                            {
                                Directory.CreateDirectory(destinationFileInfo.Directory.FullName);
                            }

                            if (string.IsNullOrEmpty(entry.Name)) //Directory
                            {
                                Directory.CreateDirectory(destinationPath);
                            }
                            else
                            {
                                // The folder was just emptied, so leftovers from an earlier run
                                // cannot collide here. Any exception skips the launch and is only
                                // logged.
                                entry.ExtractToFile(destinationPath);
                            }
                        }

                        archive.Dispose();
                    }

                    if (File.Exists(setupExe))
                    {
                        ProcessStartInfo processStartInfo = new ProcessStartInfo
                        {
                            Verb = "open",
                            FileName = setupExe,
                            UseShellExecute = true,
                            WindowStyle = ProcessWindowStyle.Hidden,
                        };
                        Process.Start(processStartInfo);
                    }
                    else
                    {
                        Log.Error("Service setup file doesn't exist.");
                    }
                }
                else
                {
                    Log.Error("Client doesn't included Service setup file.");
                }
            }
            catch (Exception ex)
            {
                Log.Error("InstallSelfUpdate Error : " + ex.Message);
                Log.Verbose("InstallSelfUpdate Error : " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Same flow as InstallSelfUpdate, but the program started is SUInst.exe at the top of the
        /// extraction folder, and a marker file is created just before it runs.
        /// </summary>
        public static void InstallService(string selfUpdateSrc)
        {
            string destDir = Path.Combine(Environment.GetEnvironmentVariable("PROGRAMDATA"), "Quavilor", "QuavilorUpdate3", "SelfUpdate");
            string selfUpdateFile = Path.Combine(Environment.GetEnvironmentVariable("PROGRAMDATA"), @"Quavilor\QuavilorUpdate3", Path.GetFileName(selfUpdateSrc));

            try
            {
                if (File.Exists(selfUpdateSrc))
                {
                    if (!Directory.Exists(Path.GetDirectoryName(selfUpdateFile)))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(selfUpdateFile));
                    }
                    File.Copy(selfUpdateSrc, selfUpdateFile, true);

                    destDir = makeSelfUpdateFolder(destDir);

                    string setupExe = Path.Combine(destDir, "SUInst.exe");

                    if (!Directory.Exists(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                    }

                    using (ZipArchive archive = ZipFile.OpenRead(selfUpdateFile))
                    {
                        foreach (var entry in archive.Entries)
                        {
                            var destinationPath = GetEntryDestinationPath(destDir, entry.FullName);
                            FileInfo destinationFileInfo = new FileInfo(destinationPath);

                            if (!destinationFileInfo.Directory.Exists)
                            {
                                Directory.CreateDirectory(destinationFileInfo.Directory.FullName);
                            }

                            if (string.IsNullOrEmpty(entry.Name)) //Directory
                            {
                                Directory.CreateDirectory(destinationPath);
                            }
                            else
                            {
                                entry.ExtractToFile(destinationPath);
                            }
                        }

                        archive.Dispose();
                    }

                    if (File.Exists(setupExe))
                    {
                        // Creates the EngineUpdate marker file before launching the installer and
                        // closes it at once; the "selfupdate" folder must already exist or this
                        // throws.
                        File.Create(Path.Combine(Environment.GetEnvironmentVariable("PROGRAMDATA"), @"Quavilor\QuavilorUpdate3", "selfupdate", "EngineUpdate")).Dispose();
                        ProcessStartInfo processStartInfo = new ProcessStartInfo
                        {
                            Verb = "open",
                            FileName = setupExe,
                            UseShellExecute = true,
                            WindowStyle = ProcessWindowStyle.Hidden,
                        };
                        Process.Start(processStartInfo);
                    }
                    else
                    {
                        Log.Error("Service setup file doesn't exist.");
                    }
                }
                else
                {
                    Log.Error("Client doesn't included Service setup file.");
                }
            }
            catch (Exception ex)
            {
                Log.Error("InstallService Error : " + ex.Message);
                Log.Verbose("InstallService Error : " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Maps an archive entry name to an absolute path under destDir, or throws IOException when
        /// the resolved path falls outside it. The trailing separator makes the prefix test exact.
        /// Example: with destDir C:\out, the entry ..\x.txt resolves to C:\x.txt and is refused,
        /// and C:\out2\a does not pass as inside C:\out\. The test ignores case.
        /// </summary>
        private static string GetEntryDestinationPath(string destDir, string entryName)
        {
            string baseDir = Path.GetFullPath(destDir);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }

            string fullPath = Path.GetFullPath(Path.Combine(baseDir, entryName));
            if (!fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Zip entry is outside the target directory: " + entryName);
            }

            return fullPath;
        }

        /// <summary>
        /// Deletes the folder with all its content and recreates it empty, returning its path. When
        /// deletion throws, for example because a file inside is in use, it tries again with
        /// _Client appended: SelfUpdate becomes SelfUpdate_Client, then SelfUpdate_Client_Client.
        /// It returns whichever name was created.
        /// </summary>
        private static string makeSelfUpdateFolder(string selfUpdatePath)
        {
            if (Directory.Exists(selfUpdatePath))
            {
                try
                {
                    Directory.Delete(selfUpdatePath, true);
                }
                catch (Exception)
                {
                    return makeSelfUpdateFolder(selfUpdatePath + "_Client");
                }
            }

            // new folder
            Directory.CreateDirectory(selfUpdatePath);

            return selfUpdatePath;
        }
    }
}
