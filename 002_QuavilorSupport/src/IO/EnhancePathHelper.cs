/*
 * Converts between drive-letter paths and volume device paths by scanning
 * VolumeInfo.GetVolumes(false) for a matching volume. Both directions return null when no volumes
 * are reported or none matches, and the first matching volume in enumeration order wins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;


namespace Quavilor.Support.IO
{
    public static class EnhancePathHelper
    {
        public static EnhancedFileInfo ToEnhancedFileInfo(this FileInfo fileInfo)
        {
            if (fileInfo == null)
            {
                return null;
            }

            string fullName = fileInfo.FullName;
            VolumeInfo[] drives = VolumeInfo.GetVolumes(false);
            if (drives == null)
            {
                return null;
            }

            foreach (var drive in drives)
            {
                if (!string.IsNullOrEmpty(drive.MountPoint))
                {
                    // Only the first character of the mount point is compared, so "C:\data\a.txt"
                    // matches a mount point starting with C. IndexOf(':') + 2 skips ":\", which
                    // leaves "data\a.txt" to join to the DeviceID.
                    if (fullName.StartsWith(drive.MountPoint[0].ToString(),
                                            StringComparison.OrdinalIgnoreCase))
                    {
                        return new EnhancedFileInfo(Path.Combine(drive.DeviceID,
                                                                 fullName.Substring(fullName.IndexOf(':') + 2)));
                    }
                }
            }
            return null;
        }

        public static FileInfo ToFileInfo(this EnhancedFileInfo file)
        {
            VolumeInfo[] drives = VolumeInfo.GetVolumes(false);
            if (drives == null)
            {
                return null;
            }

            foreach (var drive in drives)
            {
                if (!string.IsNullOrEmpty(drive.MountPoint))
                {
                    // In the reverse direction the DeviceID prefix is removed and the rest is
                    // joined to that volume's mount point.
                    if (file.FullName.StartsWith(drive.DeviceID,
                                                 StringComparison.OrdinalIgnoreCase))
                    {
                        return new FileInfo(Path.Combine(drive.MountPoint,
                                            file.FullName.Remove(0, drive.DeviceID.Length)));
                    }
                }
            }

            return null;
        }
    }
}
