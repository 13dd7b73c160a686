/*
 * Moves files between a WebDAV server and local folders for both a sending and a receiving side. A
 * constructor given a config builds one client, with an optional proxy, and the WebDAV methods all
 * go through it. Downloads list a remote folder, choose names by fixed rules (an exact config
 * name, a version-tagged setup name, or names listed in a section of Applications.ini), and stream
 * each through DownloadFiles. Settings files that already exist locally are first downloaded into
 * a hidden temp folder and copied over the local file only when DirectoryCheck judges the contents
 * changed. Uploads push the setup executable under a versioned name, the config file, event files
 * and settings files, deleting some local files after success. Most methods catch exceptions, log
 * them and return null, an empty value or false rather than throwing.
 */
using DRARIRA.WebDAV;
using DRARIRA.WebDAV.Interfaces;
using DRARIRA.WebDAV.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

namespace xDRARIRAWebDaemonLib.Helpers
{
    /// <summary>
    /// Every instance reads the same static config and client, so the last instance built with a
    /// config decides which server all instances talk to.
    /// </summary>
    public class WebDAVHelper
    {
        #region Private fields

        /// <summary>
        /// Static and shared by all instances; only the config constructor sets it, and
        /// CreateWebDAVClient and the log lines that print BaseDir read it.
        /// </summary>
        private static WebDaemonConfig _cfg;
        /// <summary>
        /// Stays null until a config constructor has run, so calling a WebDAV method on a helper
        /// made with the parameterless constructor needs an earlier config instance.
        /// </summary>
        private static IWebDAV _client;

        #region Các hàm khởi tạo

        /// <summary>
        /// _cfg must be stored before CreateWebDAVClient runs, because that method reads the URL,
        /// credentials, base folder and proxy settings from it.
        /// </summary>
        public WebDAVHelper(WebDaemonConfig cfg)
        {
            LogFileDRARIRAWebDAV.ProductName = "DRARIRAWebDaemon";
            _cfg = cfg;
            _client = CreateWebDAVClient();
        }

        /// <summary>
        /// Leaves both static fields as they are, so this instance reuses whatever client an
        /// earlier config instance created; GetLocalDirectory needs no client and works either way.
        /// </summary>
        public WebDAVHelper()
        {
            LogFileDRARIRAWebDAV.ProductName = "DRARIRAWebDaemon";
        }

        #endregion Các hàm khởi tạo

        #endregion Private fields

        #region Các hàm private

        /// <summary>
        /// Maps an application id from Applications.ini to the key that holds its path in the same
        /// section; an id other than the three listed gives an empty string.
        /// </summary>
        private static string GetAppPath(string appId)
        {
            string value = "";
            switch (appId)
            {
                case "APID1":
                    value = "APPATH1";
                    break;

                case "APID2":
                    value = "APPATH2";
                    break;

                case "APID3":
                    value = "APPATH3";
                    break;
            }
            return value;
        }

        /// <summary>
        /// Accepts a bare file name only, so a name taken from a server listing and joined to a
        /// local folder stays inside that folder. Null or empty, "." and "..", any forward or back
        /// slash, and any character the platform forbids in file names are rejected; for example
        /// "a.txt" passes while "sub/a.txt" and "a\b" fail.
        /// </summary>
        private static bool IsPlainFileName(string name)
        {
            return !string.IsNullOrEmpty(name)
                && name != "."
                && name != ".."
                && name.IndexOf('\\') < 0
                && name.IndexOf('/') < 0
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Hashes both files with SHA-1 and compares the two 20-byte digests; true only when every
        /// byte matches. A missing or locked file throws inside the try, is logged, and leaves the
        /// result false, which callers treat as different contents.
        /// </summary>
        private bool HashCheck(string currentFilePath, string previousFilePath)
        {
            bool result = false;
            try
            {
                using (var sha1 = System.Security.Cryptography.HashAlgorithm.Create("SHA1"))
                {
                    byte[] cBuff;
                    // FileMode.Open throws if the file is absent, which sends control to the catch
                    // with result still false.
                    using (var fs = new FileStream(currentFilePath, FileMode.Open))
                    {
                        cBuff = sha1.ComputeHash(fs);
                    }
                    byte[] pBuff;
                    using (var fs = new FileStream(previousFilePath, FileMode.Open))
                    {
                        pBuff = sha1.ComputeHash(fs);
                    }
                    // Both buffers come from the same SHA-1 instance and have equal length; result
                    // is set true on each matching byte and the loop stops with false at the first
                    // mismatch.
                    for (int i = 0; i < cBuff.Length; i++)
                    {
                        if (cBuff[i] == pBuff[i])
                        {
                            result = true;
                        }
                        else
                        {
                            result = false;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }

            return result;
        }

        /// <summary>
        /// Returns false when both files have the same length and true when they differ; for
        /// example 1024 and 1024 bytes give false, 1024 and 980 give true.
        /// </summary>
        private bool FileSize(string currentFilePath, string previousFilePath)
        {
            // Starts true, so if either file cannot be opened the method reports the sizes as
            // different.
            bool result = true;
            try
            {
                long clength;
                using (var fs = new FileStream(currentFilePath, FileMode.Open))
                {
                    clength = fs.Length;
                }
                long finalLength;
                using (var fs = new FileStream(previousFilePath, FileMode.Open))
                {
                    finalLength = fs.Length;
                }
                if (clength == finalLength)
                {
                    result = false;
                }
            }
            catch (Exception ex)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }

            return result;
        }

        /// <summary>
        /// Kiểm tra ngày của file hiện tại và file dự định copy, chỉ cho phép copy nếu ngày mới hơn ngày cũ.
        /// </summary>
        /// <param name="currentFilePath">Đường dẫn file trên folder hiện tại</param>
        /// <param name="previousFilePath">Đường dẫn file trên folder cũ</param>
        /// <returns>True nếu cho phép File dự định copy được copy. False nếu ngược lại</returns>
        private bool FileDate(string currentFilePath, string previousFilePath)
        {
            // Starts true, so an exception while reading either timestamp lets the caller go ahead
            // with the copy.
            bool result = true;
            try
            {
                FileInfo finfo = new FileInfo(currentFilePath);
                FileInfo pfinfo = new FileInfo(previousFilePath);

                // Equal timestamps also block the copy: only a current file written strictly later
                // than the previous one returns true, e.g. 10:05 against 10:00.
                if (finfo.LastWriteTime <= pfinfo.LastWriteTime)
                {
                    result = false;
                }
            }
            catch (Exception ex)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }
            return result;
        }

        /// <summary>
        /// Pairs files by name between the local folder and the temp folder, decides for each pair
        /// whether the downloaded temp copy differs from the local file, and if so overwrites the
        /// local file with it. Every file present in both folders is checked on each call,
        /// including temp copies left from earlier calls.
        /// </summary>
        private void DirectoryCheck(string localPath, string tempPath, TypeOfProgram oProgramType)
        {
            try
            {
                bool flag;
                var currentDirectory = new DirectoryInfo(localPath);
                var previousDirectory = new DirectoryInfo(tempPath);

                // An inner join on the exact, case-sensitive file name yields the local name for
                // each pair; a name present in only one of the two folders is skipped.
                var filesToCopy = currentDirectory.EnumerateFiles().Join(previousDirectory.EnumerateFiles(), f1 => f1.Name, f2 => f2.Name, (f1, f2) => f1.Name);
                foreach (var file in filesToCopy)
                {
                    // Despite its name, targetFilePath is the downloaded temp copy and is the
                    // source of the copy below, while filePath is the local file it replaces.
                    string targetFilePath = tempPath + @"\" + file;
                    string filePath = localPath + @"\" + file;

                    // The settings ini is special-cased: the downloaded copy has four keys removed
                    // before it is compared, and if the copy runs the local file receives that
                    // stripped version.
                    if (file == "DRARIRAScanSetting.ini")
                    {
                        var ini = new IniFile(targetFilePath);

                        // Stripping happens only when ComServer or UpdPath has a value; when both
                        // are empty the file is compared by hash like any other.
                        if (ini.getValue("SETTINGS", "ComServer", false) != string.Empty || ini.getValue("SETTINGS", "UpdPath", false) != string.Empty)
                        {
                            ini.deleteValue("SETTINGS", "ComServer", false);
                            ini.deleteValue("SETTINGS", "UpdPath", false);
                            ini.deleteValue("SETTINGS", "UpdUser", false);
                            ini.deleteValue("SETTINGS", "UpdPwd", false);
                            ini.Save();

                            // After stripping, the downloaded copy is compared by length alone:
                            // equal lengths count as the same file, and only a length that
                            // differs makes the copy below run.
                            flag = !FileSize(targetFilePath, filePath);
                        }
                        else
                        {
                            // No server keys to strip, so the full SHA-1 comparison decides.
                            flag = HashCheck(targetFilePath, filePath);
                        }
                    }
                    else
                    {
                        flag = HashCheck(targetFilePath, filePath);
                    }

                    // flag is false when the contents are judged different, so the overwrite
                    // below runs in that case. It also runs when either file could not be read.
                    if (!flag)
                    {
                        bool bDateCheckInvalid = false;

                        // Only the two known program types write a log line; any other type still
                        // gets the copy, just without a log entry.
                        switch (oProgramType)
                        {
                            case TypeOfProgram.AssetDesk:
                                LogToFileWebDAV.LOGFILE._LogToFile(string.Format("Asset Desk: File Updated -> {0}", file), false);
                                break;
                            case TypeOfProgram.SecurityDesk:
                                LogToFileWebDAV.LOGFILE._LogToFile(string.Format("Security Desk: File Updated -> {0}", file), false);
                                break;
                        }
                        if (!bDateCheckInvalid)
                        {
                            // Overwrites the local file; the temp copy stays in the temp folder
                            // and is compared again on later calls, where an equal hash stops a
                            // second copy.
                            File.Copy(targetFilePath, filePath, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here ends the whole loop, so files later in the join are not
                // checked on this call.
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }
        }

        #endregion Các hàm private

        #region Các hàm xử lý với WebDAV

        /// <summary>
        /// Khởi tạo webdav client
        /// </summary>
        /// <returns></returns>
        private IWebDAV CreateWebDAVClient()
        {
            // The port number is passed as text; when the proxy is disabled or building it fails,
            // the client is created with a null proxy.
            WebProxy oProxyObject = CreateProxyObject(_cfg.ProxyEnabled, _cfg.ProxyUser, _cfg.ProxyPwd, _cfg.ProxyUrl, _cfg.ProxyPort.ToString());
            // Credentials come from the config, and the client gets a 10-second timeout.
            var client = new WebDAVClient(_cfg.Url, new System.Net.NetworkCredential { UserName = _cfg.User, Password = _cfg.Pwd }, new TimeSpan(hours: 0, minutes: 0, seconds: 10), oProxyObject); //Khoi tao
            // Server and BasePath are set on the client after construction; BasePath is the base
            // folder that the download and upload log lines print.
            client.Server = _cfg.Url;
            client.BasePath = _cfg.BaseDir;

            return client;
        }

        /// <summary>
        /// Kiểm tra kết nối webdav
        /// </summary>
        /// <returns>Chuỗi thông báo lỗi nếu có. Nếu chuỗi rỗng, là không có lỗi.</returns>
        public string TestConnection()
        {
            // Lists the root with depth 1 and blocks on Wait. A null listing returns the client's
            // Error text, while a thrown error is logged and its message returned; because Wait
            // wraps failures in an AggregateException, that message is the aggregate's own text.
            // An empty string means success.
            try
            {
                var webdavFiles = _client.ListAsync(remotePath: "", depth: 1);
                webdavFiles.Wait();

                if (webdavFiles.Result == null)
                {
                    return _client.Error;
                }
            }
            catch (Exception ex)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
                return ex.Message;
            }

            return string.Empty;
        }

        /// <summary>
        /// Hàm khởi tạo  proxy object
        /// </summary>
        /// <param name="useProxy">Kiểm tra xem có enable proxy hay không</param>
        /// <param name="proxyuser">Tài khoản xác thực</param>
        /// <param name="proxypw">Mật khẩu xác thực</param>
        /// <param name="proxyAddress">địa chỉ proxy server</param>
        /// <param name="proxyPort">Cổng proxy server</param>
        /// <returns></returns>
        private WebProxy CreateProxyObject(bool useProxy, string proxyuser, string proxypw, string proxyAddress, string proxyPort)
        {
            // Builds "address:port" from the two values, e.g. "proxy.local" and "8080" give
            // "proxy.local:8080", with local addresses not bypassed. An empty user name makes the
            // proxy use the process's default credentials; any other value, null included, sets
            // explicit credentials. An address the WebProxy constructor rejects is logged and
            // yields null.
            try
            {
                if (!useProxy) return null;
                WebProxy oProxyObject = new WebProxy(string.Format("{0}:{1}", proxyAddress, proxyPort), false);
                if (proxyuser == string.Empty)
                {
                    oProxyObject.UseDefaultCredentials = true;
                }
                else
                {
                    oProxyObject.UseDefaultCredentials = false;
                    oProxyObject.Credentials = new System.Net.NetworkCredential(proxyuser, proxypw);
                }

                return oProxyObject;
            }
            catch (Exception ex)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
                return null;
            }
        }

        /// <summary>
        /// Looks for the shared XFCSCOM folder under the common application data folder and returns
        /// the path ProcessAppIni finds there; a missing folder or any error gives an empty string.
        /// </summary>
        public string GetLocalDirectory(TypeOfProgram oProgramType, string section = "APPLICATIONS")
        {
            string directory = "";
            try
            {
                var pPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string path = $@"{pPath}\DRARIRA\XFCSCOM";
                if (Directory.Exists(path))
                {
                    directory = ProcessAppIni(path, oProgramType, section);
                }
                else
                {
                    // The folder is missing, so the method returns the empty default.
                    LogToFileWebDAV.LOGFILE._LogToFile($"Path \\\"{pPath}\\DRARIRA\\XFCSCOM\" could not be found", false);
                }
            }
            catch (Exception ex)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }
            return directory;
        }

        /// <summary>
        /// Reads Applications.ini from the given folder and returns the install path listed for the
        /// requested program type, or an empty string. For each of the three ids it reads that id's
        /// value in the section; "10" stores the id's path entry as securitypath and "30" stores it
        /// as assetpath, so a later id with the same value overwrites an earlier one. For example
        /// APID2 = 30 with APPATH2 = C:\X makes AssetDesk return C:\X.
        /// </summary>
        private string ProcessAppIni(string path, TypeOfProgram oProgramType, string section = "APPLICATIONS")
        {
            string tempDir = "";
            string assetpath = "";
            string securitypath = "";
            string[] apps = { "APID1", "APID2", "APID3" };

            try
            {
                var xfcscomDirectory = new DirectoryInfo(path);
                var files = xfcscomDirectory.EnumerateFiles().Select(f => f.Name);
                foreach (var file in files)
                {
                    // The name match ignores case, but the file is then opened with the fixed
                    // spelling "Applications.ini".
                    if (file.Equals("Applications.ini", StringComparison.OrdinalIgnoreCase))
                    {
                        var ini = new IniFileReader(path + @"\Applications.ini");
                        foreach (var app in apps)
                        {
                            string target = ini.IniReadValue(section, app);
                            switch (target)
                            {
                                case "10":
                                    securitypath = ini.IniReadValue(section, GetAppPath(app));
                                    break;

                                case "30":
                                    assetpath = ini.IniReadValue(section, GetAppPath(app));
                                    break;
                            }
                        }
                        // Any program type other than the two handled here leaves the result
                        // empty.
                        switch (oProgramType)
                        {
                            case TypeOfProgram.AssetDesk:
                                tempDir = assetpath;
                                break;

                            case TypeOfProgram.SecurityDesk:
                                tempDir = securitypath;
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }
            return tempDir;
        }

        /// <summary>
        /// Returns the value of every entry in the given section of Applications.ini, in the order
        /// the reader gives the entry names, with duplicates kept. A missing XFCSCOM folder makes
        /// EnumerateFiles throw, which is logged, and an empty list is returned.
        /// </summary>
        private List<string> GetIniFileNames(string strXFCSCOMSectionName)
        {
            List<string> oLstSetupAndSecFileNames = new List<string>();
            try
            {
                var xfcscomPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\DRARIRA\XFCSCOM";
                var xfcscomDirectory = new DirectoryInfo(xfcscomPath);
                var files = xfcscomDirectory.EnumerateFiles().Select(f => f.Name);
                foreach (var file in files)
                {
                    if (file.Equals("Applications.ini", StringComparison.OrdinalIgnoreCase))
                    {
                        var ini = new IniFileReader(xfcscomPath + @"\Applications.ini");
                        var strLstSetIds = ini.GetEntryNames(strXFCSCOMSectionName).ToList();
                        foreach (var sec in strLstSetIds)
                        {
                            var strFileName = ini.GetEntryValue(strXFCSCOMSectionName, sec);
                            oLstSetupAndSecFileNames.Add(strFileName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }
            return oLstSetupAndSecFileNames;
        }

        /// <summary>
        /// Both known program types map to the same installer name; any other type gives null, and
        /// every caller returns early on that.
        /// </summary>
        private string GetSetupFileName(TypeOfProgram oProgramType)
        {
            string strFileName = null;
            switch (oProgramType)
            {
                case TypeOfProgram.AssetDesk:
                case TypeOfProgram.SecurityDesk:
                    strFileName = "SetupDRARIRAWebDaemonSenderARM64.exe";
                    break;
            }
            return strFileName;
        }

        private string GetSetupFileNameWithVersion(TypeOfProgram oProgramType, Version oFileVersion)
        {
            string strFileName = GetSetupFileName(oProgramType);
            if (string.IsNullOrEmpty(strFileName))
            {
                return null;
            }
            strFileName = strFileName.Replace(".exe", "_" + oFileVersion.ToString() + ".exe");
            return strFileName;
        }

        /// <summary>
        /// Reads a four-part version from a versioned setup name. The text
        /// STRFunct._GetStringByCharFROMRight returns for "_" is split on dots; the last piece is
        /// taken as the extension and the four before it as major, minor, build and revision,
        /// counted from the end so extra leading pieces are ignored. For example "2.1.0.5.exe"
        /// gives Version 2.1.0.5.
        /// </summary>
        private bool TryExtractSetupVersionFromFileName(string fileName, out Version version)
        {
            version = null;
            fileName = STRFunct._GetStringByCharFROMRight(fileName, "_");
            var chunks = fileName.Split('.');
            // Fewer than five pieces cannot hold four numbers plus an extension, e.g. "2.1.exe"
            // splits into three.
            if (chunks.Length < 5)
            {
                return false;
            }

            if (!int.TryParse(chunks[chunks.Length - 5], out var major))
            {
                return false;
            }

            if (!int.TryParse(chunks[chunks.Length - 4], out var minor))
            {
                return false;
            }

            if (!int.TryParse(chunks[chunks.Length - 3], out var build))
            {
                return false;
            }

            if (!int.TryParse(chunks[chunks.Length - 2], out var revision))
            {
                return false;
            }

            version = new Version(major, minor, build, revision);
            return true;
        }

        private bool IsValidSetupFile(Resource file, TypeOfProgram oProgramType, Version oFileVersion, bool bSameVersionValid = false)
        {
            var setupFileName = GetSetupFileName(oProgramType);
            if (string.IsNullOrEmpty(setupFileName))
            {
                return false;
            }

            if (!file.DisplayName.Contains(STRFunct._GetStringByCharFROMLeft(setupFileName, ".exe")))
            {
                return false;
            }

            if (!TryExtractSetupVersionFromFileName(file.DisplayName, out var setupVersion))
            {
                return false;
            }

            if ((bSameVersionValid) && (setupVersion < oFileVersion))
            {
                return false;
            }

            if (!bSameVersionValid && (setupVersion <= oFileVersion))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Hàm download file cấu hình từ server về
        /// </summary>
        /// <param name="strWebDAVRemoteDirPath">Web dav remote dir</param>
        /// <param name="strLocalDirPath">Đường dẫn thư mục cục bộ</param>
        public async Task<string> DownloadConfigSender(string strWebDAVRemoteDirPath, string strLocalDirPath, TypeOfProgram oProgramType)
        {
            string tempPath = strLocalDirPath + @"temp";
            try
            {
                string downloadFileName = string.Empty;
                // A null listing skips everything and falls through to the final null.
                var webdavFiles = await _client.ListAsync(remotePath: strWebDAVRemoteDirPath, depth: 1);
                if (webdavFiles != null)
                {
                    foreach (var file in webdavFiles)
                    {
                        if (file.DisplayName.ToUpper() == ("WebDaemonConfig.ini").ToUpper())
                        {
                            downloadFileName = file.DisplayName;
                            break;
                        }
                    }

                    if (string.IsNullOrEmpty(downloadFileName))
                    {
                        return null;
                    }

                    if (!Directory.Exists(tempPath))
                    {
                        // Only a newly created folder is marked hidden; an existing temp folder
                        // keeps its attributes.
                        Directory.CreateDirectory(tempPath).Attributes = FileAttributes.Hidden | FileAttributes.Directory;
                    }
                    LogToFileWebDAV.LOGFILE._LogToFile("DownloadConfigSender from BaseDir \"" + _cfg.BaseDir + "\"", false);
                    // DownloadFiles logs its own errors and gives false, and then no path is
                    // returned.
                    if (DownloadFiles(strWebDAVRemoteDirPath + "/" + downloadFileName, tempPath + @"\" + downloadFileName, false).Result)
                        return tempPath + @"\" + downloadFileName;
                }
            }
            catch (Exception ex)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }

            return null;
        }

        /// <summary>
        /// Downloads the first listed setup file whose version is strictly newer than the running
        /// assembly into a hidden update folder and returns its local path, or null. The first
        /// qualifying entry in listing order is taken, not the newest one. The folder name is
        /// appended to strLocalDirPath with no separator.
        /// </summary>
        public async Task<string> DownloadSetupSender(string strWebDAVRemoteDirPath, string strLocalDirPath, TypeOfProgram oProgramType)
        {
            string tempPath = strLocalDirPath + @"webdaemonupdate";
            try
            {
                string downloadFileName = string.Empty;
                var webdavFiles = await _client.ListAsync(remotePath: strWebDAVRemoteDirPath, depth: 1);
                if (webdavFiles != null)
                {
                    foreach (var file in webdavFiles)
                    {
                        // The plain-name check runs first so that only a bare name is ever joined
                        // to tempPath and used as a remote path segment.
                        if (IsPlainFileName(file.DisplayName) && IsValidSetupFile(file, oProgramType, Assembly.GetExecutingAssembly().GetName().Version))
                        {
                            downloadFileName = file.DisplayName;
                            break;
                        }
                    }

                    if (string.IsNullOrEmpty(downloadFileName))
                    {
                        return null;
                    }

                    if (!Directory.Exists(tempPath))
                    {
                        Directory.CreateDirectory(tempPath).Attributes = FileAttributes.Hidden | FileAttributes.Directory;
                    }
                    LogToFileWebDAV.LOGFILE._LogToFile("DownloadSetupSender from BaseDir \"" + _cfg.BaseDir + "\"", false);
                    if (DownloadFiles(strWebDAVRemoteDirPath + "/" + downloadFileName, tempPath + @"\" + downloadFileName, false).Result)
                        return tempPath + @"\" + downloadFileName;
                }
            }
            catch (Exception ex)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }

            return null;
        }

        /// <summary>
        /// Hàm download các file cần thiết để sender chạy được từ server về.
        /// </summary>
        /// <param name="strXFCSCOMSectionName">Tên section trong Applications.ini</param>
        /// <param name="strWebDAVRemoteDirPath">Web DAV remote dir path</param>
        /// <param name="strLocalDirPath">Thư mục cần download đến</param>
        /// <param name="oProgramType">Loại chương trình</param>
        /// <returns></returns>
        public async Task DownloadSettingsFilesSender(string strXFCSCOMSectionName, string strWebDAVRemoteDirPath, string strLocalDirPath, TypeOfProgram oProgramType)
        {
            string tempPath = strLocalDirPath + @"/temp";
            try
            {
                // If the section is empty or the ini cannot be read, this list is empty and
                // nothing below matches.
                List<string> secFileNames = GetIniFileNames(strXFCSCOMSectionName);

                var oLstFilesToDownload = new List<string>();
                var webdavFiles = await _client.ListAsync(remotePath: strWebDAVRemoteDirPath, depth: 1);
                if (webdavFiles != null)
                {
                    LogToFileWebDAV.LOGFILE._LogToFile("DownloadSettingsFilesSender from BaseDir \"" + _cfg.BaseDir + "\", Available files Count: " + webdavFiles.Count().ToString(), false);

                    foreach (var webdavfile in webdavFiles)
                    {
                        if (secFileNames.Contains(webdavfile.DisplayName))
                        {
                            oLstFilesToDownload.Add(webdavfile.DisplayName);
                        }
                    }
                    foreach (var strFileName in oLstFilesToDownload)
                    {
                        bool bFileExists = false;

                        // Inside the loop, but the folder is only created on the first pass
                        // because later passes find it existing.
                        if (!Directory.Exists(tempPath))
                        {
                            Directory.CreateDirectory(tempPath).Attributes = FileAttributes.Hidden | FileAttributes.Directory;
                        }

                        DirectoryInfo exeDirectory = new DirectoryInfo(strLocalDirPath);
                        // Only top-level files of strLocalDirPath are checked, with an exact,
                        // case-sensitive name compare.
                        if (exeDirectory.EnumerateFiles().Where(f => f.Name == strFileName).ToList().Count > 0)
                        {
                            bFileExists = true;
                        }
                        if (!bFileExists)
                        {
                            // Blocks until the download ends and ignores its result; a failure is
                            // logged inside DownloadFiles, and the download log line below is
                            // still written.
                            DownloadFiles(strWebDAVRemoteDirPath + "/" + strFileName, strLocalDirPath + @"\" + strFileName, false).Wait();
                            switch (oProgramType)
                            {
                                case TypeOfProgram.AssetDesk:
                                    LogToFileWebDAV.LOGFILE._LogToFile(string.Format("Asset Desk: File Download -> {0}", strFileName), false);
                                    break;
                                case TypeOfProgram.SecurityDesk:
                                    LogToFileWebDAV.LOGFILE._LogToFile(string.Format("Security Desk: File Download -> {0}", strFileName), false);
                                    break;
                            }
                        }
                        else
                        {
                            // DirectoryCheck compares the whole temp folder each time, so with
                            // three existing files the first one is rechecked on every pass; once
                            // copied its hash matches and it is not copied again.
                            DownloadFiles(strWebDAVRemoteDirPath + "/" + strFileName, tempPath + @"\" + strFileName, false).Wait();
                            //So sánh và ghi file.
                            DirectoryCheck(strLocalDirPath, tempPath, oProgramType);
                        }
                    }
                    oLstFilesToDownload.Clear();
                }
            }
            catch (Exception ex)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }
        }

        /// <summary>
        /// Hàm download các file send từ xSender về
        /// </summary>
        /// <param name="strWebDAVRemoteDirPath">Web DAV remote dir path</param>
        /// <param name="oProgramType">Loại chương trình</param>
        /// <returns></returns>
        public async Task DownloadScanFilesReceiver(string strWebDAVRemoteDirPath, TypeOfProgram oProgramType)
        {
            try
            {
                var strLocalDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

                string strLocalTargetDir = "";

                if (oProgramType == TypeOfProgram.AssetDesk)
                {
                    strLocalTargetDir = $@"{strLocalDir}\DRARIRA\Asset.Desk\XFCSCOM";
                }
                LogToFileWebDAV.LOGFILE._LogToFile("DownloadFilesReceiver from BaseDir \"" + _cfg.BaseDir + @"\" + strWebDAVRemoteDirPath + @""" to LocalDir """ + strLocalTargetDir + "\"", false);
                var webdavFiles = await _client.ListAsync(remotePath: strWebDAVRemoteDirPath, depth: 1);
                if (webdavFiles != null)
                {
                    LogToFileWebDAV.LOGFILE._LogToFile("DownloadFilesReceiver from BaseDir \"" + _cfg.BaseDir + "\", Available files Count: " + webdavFiles.Count().ToString(), false);

                    if (!Directory.Exists(strLocalTargetDir))
                    {
                        Directory.CreateDirectory(strLocalTargetDir).Attributes = FileAttributes.Hidden | FileAttributes.Directory;
                    }

                    foreach (var file in webdavFiles)
                    {
                        string name = file.DisplayName;
                        // Skips an entry whose name equals the remote folder path, any name
                        // containing "WebDaemonDemo", and any name that is not a bare file name.
                        if (name != strWebDAVRemoteDirPath && !name.Contains("WebDaemonDemo") && IsPlainFileName(name))
                        {
                            // true asks DownloadFiles to delete the remote file once the local
                            // copy is written.
                            DownloadFiles(strWebDAVRemoteDirPath + "/" + name, strLocalTargetDir + @"\" + name, true).Wait();

                            switch (oProgramType)
                            {
                                case TypeOfProgram.AssetDesk:
                                    LogToFileWebDAV.LOGFILE._LogToFile(string.Format("Asset Desk: File Download -> {0}", name), false);
                                    break;
                                case TypeOfProgram.SecurityDesk:
                                    LogToFileWebDAV.LOGFILE._LogToFile(string.Format("Security Desk: File Download -> {0}", name), false);

                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }
        }

        /// <summary>
        /// Hàm download file license từ Server về Sender
        /// </summary>
        /// <param name="strWebDAVRemoteDirPath">Đường dẫn thư mục trong server</param>
        /// <param name="strLocalDirPath">Đường dẫn thư mục cục bộ</param>
        public async Task DownloadLicenseFile(string strWebDAVRemoteDirPath, string strLocalDirPath)
        {
            try
            {
                var strLstFileNames = new List<string>();
                strLstFileNames.Add("DRARIRAWebDaemon.dat");

                List<string> filesToDownload = new List<string>();

                LogToFileWebDAV.LOGFILE._LogToFile("DownloadLicenseFile from BaseDir \"" + _cfg.BaseDir + @"\" + strWebDAVRemoteDirPath + @""" to LocalDir """ + strLocalDirPath + "\"", false);
                var webdavFiles = await _client.ListAsync(remotePath: strWebDAVRemoteDirPath, depth: 1);
                if (webdavFiles != null)
                {
                    LogToFileWebDAV.LOGFILE._LogToFile("DownloadLicenseFile from BaseDir \"" + _cfg.BaseDir + "\", Available files Count: " + webdavFiles.Count().ToString(), false);
                    foreach (var webdavfile in webdavFiles)
                    {
                        LogToFileWebDAV.LOGFILE._LogToFile("DownloadLicenseFile from BaseDir FileName \"" + webdavfile.DisplayName + "\"", false);
                        if (strLstFileNames.Contains(webdavfile.DisplayName))
                        {
                            filesToDownload.Add(webdavfile.DisplayName);
                        }
                    }

                    foreach (var strFileName in filesToDownload)
                    {
                        string withPath = strLocalDirPath + @"\" + strFileName;

                        DownloadFiles(strWebDAVRemoteDirPath + "/" + strFileName, withPath, false).Wait();
                    }
                    filesToDownload.Clear();
                }
            }
            catch (Exception ex)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }
        }

        /// <summary>
        /// Returns false when the download failed; the error is logged.
        /// </summary>
        private async Task<bool> DownloadFiles(string strRemoteFileAndPathName, string strLocalFileAndPathName, bool bDropFileAfterDownload = false)
        {
            try
            {
                LogToFileWebDAV.LOGFILE._LogToFile("DownloadFiles \"" + strRemoteFileAndPathName + "\" to + \"" + strLocalFileAndPathName + "\" with Drop? " + bDropFileAfterDownload.ToString(), false);
                // The download starts before File.Create truncates an existing local file, so a
                // failed download leaves that file as it was.
                using (Stream stream = await _client.DownloadAsync(remoteFilePath: strRemoteFileAndPathName))
                {
                    // File.Create replaces an existing local file with the downloaded contents.
                    using (FileStream localFile = File.Create(strLocalFileAndPathName))
                    {
                        await stream.CopyToAsync(localFile);
                    }
                    // The remote delete runs only after the local file has been closed; if the
                    // delete throws, the catch makes the method return false even though the local
                    // file is complete.
                    if (bDropFileAfterDownload)
                    {
                        await _client.DeleteFileAsync(remoteFilePath: strRemoteFileAndPathName);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }
            return false;
        }

        /// <summary>
        /// Hàm upload file setup lên server
        /// </summary>
        /// <param name="strWebDAVRemoteDirPath">Đường dẫn thư mục web dav</param>
        /// <param name="strLocalDirPath">Thư mục cục bộ</param>
        /// <param name="oProgramType">Loại chương trình</param>
        /// <returns></returns>
        public async Task UploadSetupReceiver(string strWebDAVRemoteDirPath, string strLocalDirPath, TypeOfProgram oProgramType)
        {
            try
            {
                var setupFileName = GetSetupFileName(oProgramType);
                if (string.IsNullOrEmpty(setupFileName))
                {
                    return;
                }

                bool bUpload = false;
                string strFileNameWithPathToUpload = strLocalDirPath + setupFileName;
                if (File.Exists(strFileNameWithPathToUpload))
                {
                    // The running assembly's version is the fallback, used when the file carries
                    // no file version text.
                    Version oFileVersion = Assembly.GetExecutingAssembly().GetName().Version;

                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(strFileNameWithPathToUpload);
                    if (fileVersionInfo.FileVersion != "")
                    {
                        oFileVersion = new Version(fileVersionInfo.FileVersion);
                    }

                    var filesToDelete = new List<string>();
                    var webdavFiles = await _client.ListAsync(remotePath: strWebDAVRemoteDirPath, depth: 1);
                    // A null listing skips the deletes and the already-there check, and the upload
                    // below still runs.
                    if (webdavFiles != null)
                    {
                        bool bUploadValid = false;

                        LogToFileWebDAV.LOGFILE._LogToFile("UploadSetupReceiver from BaseDir \"" + _cfg.BaseDir + "\", Available files Count: " + webdavFiles.Count().ToString(), false);
                        foreach (var file in webdavFiles)
                        {
                            if ((file.ContentType != null) && (file.DisplayName.EndsWith(".exe")))
                            {
                                if (!IsValidSetupFile(file, oProgramType, oFileVersion, true))
                                {
                                    filesToDelete.Add(file.DisplayName);
                                }
                                else
                                {
                                    bUploadValid = true;
                                }
                            }
                        }
                        // The deletes run side by side and are awaited before the upload below
                        // starts; their errors are caught here.
                        await Task.WhenAll(filesToDelete.Select(fileToDelete => _client.DeleteFileAsync(remoteFilePath: strWebDAVRemoteDirPath + "/" + fileToDelete)));

                        // Set when at least one listed setup is at the same or a newer version
                        // than the local file, so uploading again is skipped.
                        if (bUploadValid)
                        {
                            LogToFileWebDAV.LOGFILE._LogToFile("UploadSetupReceiver from BaseDir \"" + _cfg.BaseDir + "\", setup already there, no upload", false);
                            return;
                        }
                    }

                    //Khi file tồn tại trên uploads directory thì bắt đầu upload
                    using (FileStream fileStream = File.OpenRead(strFileNameWithPathToUpload))
                    {
                        // The remote name carries the version read above, e.g. "Name_2.1.0.5.exe",
                        // which is the form IsValidSetupFile later parses.
                        bUpload = await _client.UploadAsync(remoteDirPath: strWebDAVRemoteDirPath, contentStream: fileStream, fileName: GetSetupFileNameWithVersion(oProgramType, oFileVersion));
                    }

                    // The local executable is kept whether or not the upload succeeds.
                    if (bUpload)
                    {
                        //Thông báo
                        switch (oProgramType)
                        {
                            case TypeOfProgram.AssetDesk:
                                LogToFileWebDAV.LOGFILE._LogToFile(string.Format("Asset Desk: File Uploaded -> {0}", setupFileName), false);
                                break;
                            case TypeOfProgram.SecurityDesk:
                                LogToFileWebDAV.LOGFILE._LogToFile(string.Format("Security Desk: File Uploaded -> {0}", setupFileName), false);
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }
        }

        /// <summary>
        /// Uploads WebDaemonConfig.ini from strLocalDirPath, which must end with a separator, under
        /// the same name. A failed upload leaves the local file in place for a later call.
        /// </summary>
        public async Task UploadConfigReceiver(string strWebDAVRemoteDirPath, string strLocalDirPath, TypeOfProgram oProgramType)
        {
            try
            {
                bool bUpload = false;
                string strFileNameWithPathToUpload = strLocalDirPath + "WebDaemonConfig.ini";
                if (File.Exists(strFileNameWithPathToUpload))
                {
                    //Khi file tồn tại trên uploads directory thì bắt đầu upload
                    using (FileStream fileStream = File.OpenRead(strFileNameWithPathToUpload))
                    {
                        bUpload = await _client.UploadAsync(remoteDirPath: strWebDAVRemoteDirPath, fileStream, fileName: "WebDaemonConfig.ini");
                    }
                    //Nếu upload thành công thì xóa file đó đi.
                    if (bUpload)
                    {
                        //Thông báo
                        switch (oProgramType)
                        {
                            case TypeOfProgram.AssetDesk:
                                LogToFileWebDAV.LOGFILE._LogToFile(string.Format("Asset Desk: File Uploaded -> {0}", "WebDaemonConfig.ini"), false);
                                break;
                            case TypeOfProgram.SecurityDesk:
                                LogToFileWebDAV.LOGFILE._LogToFile(string.Format("Security Desk: File Uploaded -> {0}", "WebDaemonConfig.ini"), false);

                                break;
                        }
                        File.Delete(strFileNameWithPathToUpload);
                    }
                }
            }
            catch (Exception ex)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }
        }

        /// <summary>
        /// Uploads every top-level file in strLocalDirPath whose extension, lowercased, is .xml,
        /// .config or .txt, and deletes each one locally once its upload succeeds; for example
        /// "A.TXT" is sent and "a.log" is not. A file whose upload returns false stays for a later
        /// call, while an exception stops the remaining files.
        /// </summary>
        public async Task UploadEventFilesSender(string strWebDAVRemoteDirPath, string strLocalDirPath, TypeOfProgram oProgramType)
        {
            var filesToUpload = new List<string>();
            string[] extensions = { ".xml", ".config", ".txt" };
            try
            {
                filesToUpload = Directory.GetFiles(strLocalDirPath, "*.*").Where(f => extensions.Contains(System.IO.Path.GetExtension(f).ToLower())).ToList();

                if (filesToUpload.Count > 0)
                {
                    foreach (var strFileName in filesToUpload)
                    {
                        bool bUpload = false;
                        string fileUpload = System.IO.Path.GetFileName(strFileName);
                        // Reopens the file by its name inside strLocalDirPath, which names the
                        // same file that GetFiles returned.
                        using (FileStream fileStream = File.OpenRead(strLocalDirPath + @"/" + fileUpload))
                        {
                            bUpload = await _client.UploadAsync(remoteDirPath: strWebDAVRemoteDirPath, fileStream, fileUpload);
                        }
                        //Nếu upload thành công thì xóa file đó đi.
                        if (bUpload)
                        {
                            //Thông báo
                            switch (oProgramType)
                            {
                                case TypeOfProgram.AssetDesk:
                                    LogToFileWebDAV.LOGFILE._LogToFile(string.Format("Asset Desk: File Uploaded -> {0}", fileUpload), false);
                                    break;
                                case TypeOfProgram.SecurityDesk:
                                    LogToFileWebDAV.LOGFILE._LogToFile(string.Format("Security Desk: File Uploaded -> {0}", fileUpload), false);

                                    break;
                            }
                            File.Delete(strFileName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }
        }

        /// <summary>
        /// Uploads the settings files named in the ini section plus the .dat license file, through
        /// a "webdaemonupload" staging folder under strLocalDirPath. A file is sent only when it
        /// has no staged copy yet or the local file is strictly newer than the staged one. The
        /// staged copy is what gets uploaded, and it is deleted when the upload fails so the next
        /// call tries again.
        /// </summary>
        public async Task UploadSettingsFilesReceiver(string strXFCSCOMSectionName, string strWebDAVRemoteDirPath, string strLocalDirPath, TypeOfProgram oProgramType)
        {
            bool bUpload = false;
            try
            {
                List<string> oLstSetupAndSecFileNames = GetIniFileNames(strXFCSCOMSectionName);

                //Thêm file Fcswebdaenon.dat;
                if (!oLstSetupAndSecFileNames.Contains("DRARIRAWebDaemon.dat"))
                {
                    // The name is added at most once, so the list is never empty and the Count
                    // check below always passes.
                    oLstSetupAndSecFileNames.Add("DRARIRAWebDaemon.dat");
                }
                if (oLstSetupAndSecFileNames.Count > 0)
                {
                    // Copies the license file from the application folder only when
                    // strLocalDirPath lacks it and the application folder has it; an existing
                    // local file is never overwritten here.
                    if (!File.Exists(strLocalDirPath + @"\DRARIRAWebDaemon.dat") && File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"\DRARIRAWebDaemon.dat"))
                    {
                        File.Copy(AppDomain.CurrentDomain.BaseDirectory + @"\DRARIRAWebDaemon.dat", strLocalDirPath + @"\DRARIRAWebDaemon.dat");
                    }
                    if (!Directory.Exists(strLocalDirPath + @"webdaemonupload"))
                    {
                        Directory.CreateDirectory(strLocalDirPath + @"webdaemonupload");
                    }

                    foreach (string strFileNameWithoutPath in oLstSetupAndSecFileNames)
                    {
                        //Nếu $File có tồn tại thì bắt đầu upload
                        var strFileNameToUpload = System.IO.Path.GetFileName(strFileNameWithoutPath);
                        // GetFileName drops any folder part of the ini value, so only a file of
                        // that bare name directly inside strLocalDirPath is considered.
                        if (File.Exists(strLocalDirPath + strFileNameToUpload))
                        {
                            string strFileNameWithPathToUpload = strLocalDirPath + strFileNameToUpload;
                            //Check thời gian file để up mới file.
                            if (!File.Exists(strLocalDirPath + @"webdaemonupload\" + strFileNameToUpload) || FileDate(strFileNameWithPathToUpload, strLocalDirPath + @"webdaemonupload\" + strFileNameToUpload))
                            {
                                File.Copy(strFileNameWithPathToUpload, strLocalDirPath + @"webdaemonupload\" + strFileNameToUpload, true);
                                strFileNameWithPathToUpload = strLocalDirPath + @"webdaemonupload\" + strFileNameToUpload;
                                //(Trường hợp đặc biệt)
                                if (strFileNameWithoutPath == "DRARIRAScanSetting.ini")
                                {
                                    // The staged copy, not the local file, has the four keys
                                    // removed, so the local settings ini keeps them while the
                                    // server receives the stripped version.
                                    IniFile settings = new IniFile(strLocalDirPath + @"webdaemonupload\" + strFileNameToUpload);
                                    settings.deleteValue("SETTINGS", "ComServer", false);
                                    settings.deleteValue("SETTINGS", "UpdPath", false);
                                    settings.deleteValue("SETTINGS", "UpdUser", false);
                                    settings.deleteValue("SETTINGS", "UpdPwd", false);
                                    settings.Save();
                                }

                                //Khi file tồn tại trên uploads directory thì bắt đầu upload
                                using (FileStream fileStream = File.OpenRead(strFileNameWithPathToUpload))
                                {
                                    bUpload = await _client.UploadAsync(remoteDirPath: strWebDAVRemoteDirPath, fileStream, fileName: strFileNameToUpload);
                                }
                                if (bUpload)
                                {
                                    //Thông báo
                                    switch (oProgramType)
                                    {
                                        case TypeOfProgram.AssetDesk:
                                            LogToFileWebDAV.LOGFILE._LogToFile(string.Format("Asset Desk: File Uploaded -> {0}", strFileNameToUpload), false);
                                            break;
                                        case TypeOfProgram.SecurityDesk:
                                            LogToFileWebDAV.LOGFILE._LogToFile(string.Format("Security Desk: File Uploaded -> {0}", strFileNameToUpload), false);

                                            break;
                                    }
                                }
                                else
                                {
                                    // Removing the staged copy makes the missing-copy test pass on
                                    // the next call, so the file is retried even if the local file
                                    // has not changed.
                                    File.Delete(strFileNameWithPathToUpload);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }
        }

        /// <summary>
        /// Hàm up file từ seder lên server theo từng MemoryStream
        /// </summary>
        /// <param name="remoteDirPath">Thư mục lưu trong server. Url ex: receiver-33</param>
        /// <param name="oContentStream">Nội dung file</param>
        /// <param name="strFileName">Tên file</param>
        /// <returns></returns>
        public async Task CreateFile(string remoteDirPath, MemoryStream oContentStream, string strFileName)
        {
            try
            {
                bool bRet = await _client.UploadAsync(remoteDirPath: remoteDirPath, contentStream: oContentStream, fileName: strFileName);
                if (bRet)
                {
                    LogToFileWebDAV.LOGFILE._LogToFile(string.Format("DEMO: File Uploaded -> {0}", strFileName), false);
                }
            }
            catch (Exception ex)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }
        }

        #endregion Các hàm xử lý với WebDAV
    }
}
