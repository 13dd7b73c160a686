/*
 * Lazily creates one shared LogToFile for the daemon and, on that same first access, redirects the
 * WebDAV and CommonFunct library logs into the same Logs folder under the application data path.
 */
using DRARIRA.CommonFunct.Classes;

namespace xDRARIRAWebDaemonLib {
    public class LogToFileWebDAV {

        private static LogToFile m_oLogFileWebDAV;

        public static LogToFile LOGFILE {
            get {
                if (m_oLogFileWebDAV == null) {

                    m_oLogFileWebDAV = new LogToFile {
                        MaxSize = 1024 * 1024 * 5,
                        LogFileName = STRFunct._COMMON_GetApplicationDataPath() + @"\DRARIRA\DRARIRAWebDaemon\Logs\DRARIRAWebDaemon.Log"
                    };

                    // These redirections happen only inside the first creation, so the other
                    // libraries keep their own log paths until LOGFILE is read once.
                    DRARIRA.WebDAV.LogFileDRARIRAWebDAV.LOGFILE.LogFileName = STRFunct._COMMON_GetApplicationDataPath() + @"\DRARIRA\DRARIRAWebDaemon\Logs\DRARIRAWebDaemon_WebDAVError.Log";
                    DRARIRA.CommonFunct.Modules.LogToFileCommonFunct.LOGFILE.LogFileName = STRFunct._COMMON_GetApplicationDataPath() + @"\DRARIRA\DRARIRAWebDaemon\Logs\DRARIRACommonFunct.Log";
                }
                return m_oLogFileWebDAV;
            }
        }


    }
}
