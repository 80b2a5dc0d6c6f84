using System.IO;

namespace HWRevitServerInstall.Core.util
{
    class DeleteOperator
    {
        /// <summary>
        /// Deletes a log file, read-only or not.
        /// </summary>
        public static void DeleteLogFile(string path)
        {
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }
    }
}
