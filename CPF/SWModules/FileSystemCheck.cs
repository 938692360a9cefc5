using System;
using System.IO;
using System.Text;
using Microsoft.SPOT.IO;

namespace SWModules
{
    /// <summary>
    /// Checks that the SD card can be written and read back
    /// </summary>
    public static class FileSystemCheck
    {
        const string checkFileName = "fscheck.txt";

        /// <summary>
        /// Writes a small file on the SD card and reads it back
        /// </summary>
        /// <returns>true when what was read back is what was written</returns>
        public static bool CheckSDCard()
        {
            try
            {
                string path = Path.Combine(new VolumeInfo("SD").RootDirectory, checkFileName);
                // The timestamp makes each run's content differ, so a stale file from an earlier
                // run cannot pass.
                byte[] written = Encoding.UTF8.GetBytes("CPF file system check " + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
                using (FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    file.Write(written, 0, written.Length);
                }

                // One byte longer than written, so a file longer than expected shows as numRead
                // above written.Length.
                byte[] read = new byte[written.Length + 1];
                int numRead;
                using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    numRead = file.Read(read, 0, read.Length);
                }
                // Deleted before comparing, so the file is gone whether or not the check passes.
                File.Delete(path);

                if (numRead != written.Length)
                    return false;
                for (int i = 0; i < numRead; i++)
                    if (read[i] != written[i])
                        return false;
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
