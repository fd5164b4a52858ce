using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SU3.Utils
{
    /// <summary>
    /// Reads the environment that verify checks and conditions compare against: paths and registry
    /// keys in the 32- or 64-bit view, installed Store apps, the embedded controller's version.
    /// </summary>
    public static class SU3CondEnvUtil
    {
        private const string PackageRepository = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

        /// <summary>
        /// Rewrites %ProgramFiles%, %CommonProgramFiles% and System32 for the 32-bit view, or for
        /// the 64-bit view when wow64Disabled, as this process sees them. Variables stay unexpanded.
        /// </summary>
        public static string GetPathEnvVarbyArch(string path, bool wow64Disabled = false)
        {
            if (string.IsNullOrEmpty(path))
                return path;

            if (!wow64Disabled && Environment.Is64BitProcess)
            {
                path = Replace(path, "%ProgramFiles%", "%ProgramFiles(x86)%");
                path = Replace(path, "%CommonProgramFiles%", "%CommonProgramFiles(x86)%");
                path = Replace(path, @"\System32\", @"\SysWOW64\");
            }
            else if (wow64Disabled && !Environment.Is64BitProcess)
            {
                path = Replace(path, "%ProgramFiles%", "%ProgramW6432%");
                path = Replace(path, "%CommonProgramFiles%", "%CommonProgramW6432%");
                path = Replace(path, @"\System32\", @"\Sysnative\");
            }

            return path;
        }

        private static string Replace(string text, string from, string to)
        {
            int index = text.IndexOf(from, StringComparison.OrdinalIgnoreCase);
            return index < 0 ? text : text.Substring(0, index) + to + text.Substring(index + from.Length);
        }

        public static bool IsExistFile(string path, bool x64)
        {
            return File.Exists(Environment.ExpandEnvironmentVariables(GetPathEnvVarbyArch(path, x64)));
        }

        /// <summary>The hive a key path starts with (HKLM\..., HKEY_CURRENT_USER\...), in the chosen view.</summary>
        public static RegistryKey GetRootRegistryKey(string keyPath, out string subKeyPath, bool x64View)
        {
            int split = keyPath.IndexOf('\\');
            string hiveName = (split < 0 ? keyPath : keyPath.Substring(0, split)).ToUpperInvariant();
            subKeyPath = split < 0 ? string.Empty : keyPath.Substring(split + 1);

            RegistryHive hive;
            switch (hiveName)
            {
                case "HKLM": case "HKEY_LOCAL_MACHINE": hive = RegistryHive.LocalMachine; break;
                case "HKCU": case "HKEY_CURRENT_USER": hive = RegistryHive.CurrentUser; break;
                case "HKCR": case "HKEY_CLASSES_ROOT": hive = RegistryHive.ClassesRoot; break;
                case "HKU": case "HKEY_USERS": hive = RegistryHive.Users; break;
                case "HKCC": case "HKEY_CURRENT_CONFIG": hive = RegistryHive.CurrentConfig; break;
                default: throw new ArgumentException("Unknown registry hive: " + hiveName, "keyPath");
            }

            return RegistryKey.OpenBaseKey(hive, x64View ? RegistryView.Registry64 : RegistryView.Registry32);
        }

        public static bool IsExistRegKey(string keyPath, bool x64View)
        {
            try
            {
                string subKeyPath;
                using (RegistryKey root = GetRootRegistryKey(keyPath, out subKeyPath, x64View))
                using (RegistryKey key = root.OpenSubKey(subKeyPath))
                {
                    return key != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string GetRegValueString(RegistryKey key, string name)
        {
            return key.GetValue(name)?.ToString();
        }

        public static uint GetRegValueDword(RegistryKey key, string name)
        {
            return unchecked((uint)Convert.ToInt32(key.GetValue(name)));
        }

        /// <summary>
        /// The installed version of the Store app with this package family name
        /// (Name_PublisherId), or null when it is not installed.
        /// </summary>
        public static string GetUWAVersionByFamilyName(string familyName)
        {
            return FindPackages().Where(p => string.Equals(p[0] + "_" + p[4], familyName, StringComparison.OrdinalIgnoreCase))
                                 .Select(p => p[1]).FirstOrDefault();
        }

        /// <summary>The installed version (Item1) and family name (Item2) of the Store app with this name, or null.</summary>
        public static Tuple<string, string> GetUWAVersionByName(string name)
        {
            return FindPackages().Where(p => p[0].EndsWith(name, StringComparison.OrdinalIgnoreCase))
                                 .Select(p => Tuple.Create(p[1], p[0] + "_" + p[4])).FirstOrDefault();
        }

        /// <summary>Installed package full names split into Name, Version, Arch, ResourceId, PublisherId.</summary>
        private static string[][] FindPackages()
        {
            try
            {
                using (RegistryKey packages = Registry.CurrentUser.OpenSubKey(PackageRepository))
                {
                    if (packages == null)
                        return new string[0][];

                    return packages.GetSubKeyNames().Select(n => n.Split('_')).Where(p => p.Length == 5).ToArray();
                }
            }
            catch (Exception)
            {
                return new string[0][];
            }
        }

        /// <summary>The embedded controller's firmware version as "major.minor", or null when it cannot be read.</summary>
        public static string GetMICOMVersion()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT EmbeddedControllerMajorVersion, EmbeddedControllerMinorVersion FROM Win32_BIOS"))
                {
                    foreach (ManagementObject bios in searcher.Get())
                    {
                        return bios["EmbeddedControllerMajorVersion"] + "." + bios["EmbeddedControllerMinorVersion"];
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }
    }

    public static class SU3Comparer
    {
        /// <summary>
        /// The sign of a - b for dotted versions ("1.10" is above "1.9"); a missing part counts as 0
        /// and a null or empty a (not installed) is below everything.
        /// </summary>
        public static int CompareStringVersion(string a, string b)
        {
            if (string.IsNullOrEmpty(a))
                return string.IsNullOrEmpty(b) ? 0 : -1;
            if (string.IsNullOrEmpty(b))
                return 1;

            string[] left = a.Trim().Split('.', ',');
            string[] right = b.Trim().Split('.', ',');
            for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
            {
                string l = i < left.Length ? left[i].Trim() : "0";
                string r = i < right.Length ? right[i].Trim() : "0";
                long ln, rn;
                int result = long.TryParse(l, out ln) && long.TryParse(r, out rn)
                    ? ln.CompareTo(rn)
                    : string.Compare(l, r, StringComparison.OrdinalIgnoreCase);
                if (result != 0)
                    return Math.Sign(result);
            }

            return 0;
        }

        /// <summary>The sign of the file's version - version.</summary>
        public static int CompareFileVersion(FileVersionInfo file, string version)
        {
            string fileVersion = file == null ? null
                : string.Format("{0}.{1}.{2}.{3}", file.FileMajorPart, file.FileMinorPart, file.FileBuildPart, file.FilePrivatePart);
            return CompareStringVersion(fileVersion, version);
        }
    }

    public static class SecurityPermission
    {
        /// <summary>Whether this process can create a file in the folder.</summary>
        public static bool hasWriteAccessToFolder(string folder)
        {
            try
            {
                string probe = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class KnownFolders
    {
        [DllImport("shell32.dll")]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid folderId, uint flags, IntPtr token, out IntPtr path);

        /// <summary>
        /// The folder of the user who is logged on; where the shell cannot be asked, the Downloads
        /// folder of the user profile.
        /// </summary>
        public static string GetPathOfLoggedOnUser(KnownFolder folder)
        {
            try
            {
                IntPtr path;
                if (folder == KnownFolder.Downloads && SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out path) == 0)
                {
                    string result = Marshal.PtrToStringUni(path);
                    Marshal.FreeCoTaskMem(path);
                    return result;
                }
            }
            catch (Exception)
            {
            }

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), folder.ToString());
        }
    }

    /// <summary>Compresses a text payload: gzip, then base64.</summary>
    public static class Compress
    {
        public static string Zip(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            using (var output = new MemoryStream())
            {
                using (var zip = new GZipStream(output, CompressionLevel.Optimal, true))
                {
                    zip.Write(data, 0, data.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }
    }

    /// <summary>AES-256-CBC over UTF-8 text; the result is base64 of the IV followed by the cipher text.</summary>
    public static class AES256
    {
        public static string Encrypt(string plain, byte[] key)
        {
            byte[] key256 = new byte[32];
            Array.Copy(key, key256, Math.Min(key.Length, key256.Length));

            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Key = key256;
                aes.GenerateIV();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] data = Encoding.UTF8.GetBytes(plain);
                    byte[] cipher = encryptor.TransformFinalBlock(data, 0, data.Length);
                    return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray());
                }
            }
        }
    }
}
