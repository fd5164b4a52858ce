/*
 * Base for the enhanced file system types. It holds the path, name and cached existence that
 * subclasses keep current in Refresh. Its regex helpers accept only paths that start with \\?\
 * followed either by text up to a closing brace or by GLOBALROOT\Device\HarddiskVolumeShadowCopy
 * and digits. The time properties and Extension throw NotImplementedException.
 */
using System;
using System.IO;
using Quavilor.Support.NativeWrapper.Win32APIWrapper;
using System.Text.RegularExpressions;

namespace Quavilor.Support.IO
{
    public abstract class EnhancedFileSystemInfo
    {
        #region fields
        /// <summary>
        /// The path as passed by the caller, before trimming.
        /// </summary>
        protected string OriginalPath;
        /// <summary>
        /// Set by the subclass; Name, ToString and all native calls work from this value.
        /// </summary>
        protected string _fullName = string.Empty;
        protected string _name = string.Empty;
        /// <summary>
        /// Cached by the subclass's Refresh or Delete, not read from disk here.
        /// </summary>
        protected bool _exists;
        #endregion

        #region constructors
        protected EnhancedFileSystemInfo()
        {
        }
        #endregion

        #region properties
        public DateTime CreationTime
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public DateTime CreationTimeUtc
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public bool Exists
        {
            get
            {
                return _exists;
            }
        }

        public string Extension
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public string FullName
        {
            get
            {
                return _fullName;
            }
        }

        public DateTime LastAccessTime
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public DateTime LastAccessTimeUtc
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public DateTime LastWriteTime
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public DateTime LastWriteTimeUtc
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
        }
        #endregion

        #region methods
        public override string ToString()
        {
            return _fullName;
        }

        /// <summary>
        /// The volume prefix must be followed by a backslash, and the remainder may not contain any
        /// of &lt; &gt; : " / | ? *. A trailing backslash is allowed, unlike in IsValidFilePath.
        /// </summary>
        protected static bool IsValidDirectoryPath(string path)
        {
            Regex drive = new Regex(@"^\\\\\?\\(((?!GLOBALROOT)[^}]+([}]{1}))|(GLOBALROOT\\Device\\HarddiskVolumeShadowCopy(\d+)))\\");
            if (!drive.Match(path).Success)
            {
                return false;
            }
            else
            {
                path = drive.Replace(path, string.Empty);
            }

            Regex invalidPathChars = new Regex(@"([<>:""/|?*])");
            if (invalidPathChars.Match(path).Success)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same prefix test but without the required backslash after it, then the same character
        /// check. A trailing backslash fails, so directory-style paths are rejected.
        /// </summary>
        protected static bool IsValidFilePath(string path)
        {
            Regex drive = new Regex(@"^\\\\\?\\(((?!GLOBALROOT)[^}]+([}]{1}))|(GLOBALROOT\\Device\\HarddiskVolumeShadowCopy(\d+)))");
            if (!drive.Match(path).Success)
            {
                return false;
            }
            else
            {
                path = drive.Replace(path, string.Empty);
            }

            Regex invalidPathChars = new Regex(@"([<>:""/|?*])");
            if (invalidPathChars.Match(path).Success)
            {
                return false;
            }

            if (path.EndsWith("\\"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True only when nothing but backslashes and spaces follows the prefix, such as the prefix
        /// plus "\". A path without the prefix is never a root.
        /// </summary>
        protected static bool IsRootPath(string path)
        {
            Regex drive = new Regex(@"^\\\\\?\\(((?!GLOBALROOT)[^}]+([}]{1}))|(GLOBALROOT\\Device\\HarddiskVolumeShadowCopy(\d+)))");

            if (drive.Match(path).Success)
            {
                path = drive.Replace(path, string.Empty).Trim(new char[] { '\\', ' ' });

                if (path.Equals(string.Empty))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the matched prefix with a backslash appended, or an empty string when the path
        /// has no prefix.
        /// </summary>
        protected static string GetRootDirectory(string path)
        {
            Regex drive = new Regex(@"^\\\\\?\\(((?!GLOBALROOT)[^}]+([}]{1}))|(GLOBALROOT\\Device\\HarddiskVolumeShadowCopy(\d+)))");

            Match m = drive.Match(path);

            if (m.Success)
            {
                return m.Value + "\\";
            }

            return string.Empty;
        }
        /// <summary>
        /// Returns the text after the last backslash, after trimming trailing spaces. "A\dir\f.txt"
        /// gives "f.txt", while a path ending in a backslash or containing none gives an empty
        /// string.
        /// </summary>
        protected static string GetFileName(string path)
        {
            path = path.TrimEnd(new char[] { ' ' });
            Regex fileName = new Regex(@"\\[^\\]*$");
            Match m = fileName.Match(path);

            if (m.Success)
            {
                return m.Value.Trim(new char[] { '\\' });

            }

            return string.Empty;
        }

        public abstract void Delete();

        public abstract void Refresh();

        public abstract FileAttributes Attributes { get; set; }
        #endregion
    }
}
