// Stands in for the NETMF host: Microsoft.SPOT.IO (VolumeInfo, MediaEventArgs). The SD card is a folder.
using System;
using System.IO;
using StandIns;

namespace Microsoft.SPOT.IO
{
    public class VolumeInfo
    {
        public VolumeInfo(string volumeName)
        {
        }

        // The SD card's folder: setting CPF_SD, default "SD" under the working folder; made on demand.
        public static string SdFolder()
        {
            string folder = Path.GetFullPath(Settings.Get("CPF_SD", "SD"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public string RootDirectory
        {
            get { return SdFolder(); }
        }

        public long TotalSize
        {
            get { return new DriveInfo(SdFolder()).TotalSize; }
        }

        public long TotalFreeSpace
        {
            get { return new DriveInfo(SdFolder()).TotalFreeSpace; }
        }

        // Files reach the folder when the firmware writes them; nothing is held back here.
        public void FlushAll()
        {
        }
    }

    public class MediaEventArgs : EventArgs
    {
    }
}
