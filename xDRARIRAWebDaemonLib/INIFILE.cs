/*
 * Static wrappers over the Windows kernel32 profile-string functions, used to read a value from,
 * write a value to, or empty a section of an INI file.
 */
using System.Runtime.InteropServices;
using System;
using System.Text;



namespace xDRARIRAWebDaemonLib {
    public class INIFILE {
        /// <summary>
        /// No CharSet is given here, so strings are marshalled as ANSI, while the write imports use
        /// Unicode and Auto.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool WritePrivateProfileSection([MarshalAs(UnmanagedType.LPTStr)] string lpAppName, [MarshalAs(UnmanagedType.LPTStr)] string lpString, [MarshalAs(UnmanagedType.LPTStr)] string lpFileName);
        
        // ließt einen Wert Strungsparameter aus der INI-Datei
        // =====================================================================
        public static string _ReadFromINI(string strINIFileName, string strSection, string strKey, string strDefaultValue) {
            // The buffer capacity and the size passed to the API are both 255, so longer values
            // come back truncated; the API's count of copied characters is ignored.
            StringBuilder retVal = new StringBuilder(255);
            // Defaultwert ist hier der 3. Parameter.
            GetPrivateProfileString(strSection, strKey, strDefaultValue, retVal, 255, strINIFileName);
            return retVal.ToString();
        }

        // schreibt einen Wert Strungsparameter in die INI-Datei
        // =====================================================================
        public static Int64 _WriteToINI(string strINIFileName, string strSection, string strKey, string strValue) {
            // The API returns nonzero on success and zero on failure, widened here to Int64.
            return WritePrivateProfileString(strSection, strKey, strValue, strINIFileName);
        }

        // löschen einen Bereich in der INI-Datei
        // =====================================================================
        public static void _WriteSection(string strINIFileName, string strSection) {
            // WritePrivateProfileSection replaces all key entries of the section with the given
            // list, so passing an empty string leaves the section without keys.
            WritePrivateProfileSection(strSection, "", strINIFileName);
        }
    }
}
