// Stand-in for the maker's DRARIRA.CommonFunct logging (not to be had): appends time-stamped
// lines to a log file and keeps it under MaxSize.
using System;
using System.IO;

namespace DRARIRA.CommonFunct.Classes
{
    public class LogToFile
    {
        private readonly object m_oLock = new object();

        public long MaxSize { get; set; } = 1024 * 1024;

        public string LogFileName { get; set; } = Path.Combine(Path.GetTempPath(), "DRARIRA.Log");

        public bool _LogToFile(Exception ex)
        {
            return _LogToFile(ex.ToString(), false);
        }

        public bool _LogToFile(string strText, bool bNoTimeStamp)
        {
            try
            {
                lock (m_oLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFileName));
                    // A full log is moved aside to .bak, so at most two files of MaxSize remain.
                    if (File.Exists(LogFileName) && new FileInfo(LogFileName).Length > MaxSize)
                    {
                        File.Copy(LogFileName, LogFileName + ".bak", true);
                        File.Delete(LogFileName);
                    }
                    File.AppendAllText(LogFileName, (bNoTimeStamp ? "" : DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " ") + strText + Environment.NewLine);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}

namespace DRARIRA.CommonFunct.Modules
{
    public static class LogToFileCommonFunct
    {
        public static Classes.LogToFile LOGFILE { get; } = new Classes.LogToFile();
    }
}
