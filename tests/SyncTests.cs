/*
 * Drives WebDAVHelper's sender and receiver cycles against the WebDavServer fixture and checks the
 * results on disk, in the server's folder (OnServer) and in the local data folder (Local). Senders
 * upload event files to Scan and download settings, the config and newer setups; receivers upload
 * settings, the licence, the config and the setup, and move scan files into the program's XFCSCOM
 * folder. The constructor runs for each test: it resets the shared server and builds a helper from
 * the fixture's Config, so each test starts from the fixture's fresh state.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using xDRARIRAWebDaemonLib;
using xDRARIRAWebDaemonLib.Helpers;
using Xunit;

namespace Backend.Tests
{
    /// <summary>The daemon's cycles, called through WebDAVHelper as xDRARIRAWebDaemonLib does, against rclone.</summary>
    public class SyncTests : IClassFixture<WebDavServer>
    {
        private readonly WebDavServer m_oServer;
        private readonly WebDAVHelper m_oHelper;

        public SyncTests(WebDavServer server)
        {
            m_oServer = server;
            m_oServer.Reset();
            m_oHelper = new WebDAVHelper(m_oServer.Config());
        }

        private string OnServer(params string[] parts)
        {
            // The server's base folder is put in front, so OnServer("Settings", "a.xml") gives
            // BaseDir/Settings/a.xml.
            return Path.Combine(new[] { m_oServer.BaseDir }.Concat(parts).ToArray());
        }

        private string Local(string strName)
        {
            // Plain string concatenation, so LocalDir must end with a separator for the result to
            // name a file inside it.
            return m_oServer.LocalDir + strName;
        }

        [Fact]
        public void TestConnection_IsEmpty_OrTheServersRefusal()
        {
            // An empty string means success; a refused connection gives text that contains the
            // HTTP status, here 401 for the config built with "falsch".
            Assert.Equal("", m_oHelper.TestConnection());
            Assert.Contains("401", new WebDAVHelper(m_oServer.Config("falsch")).TestConnection());
        }

        [Fact]
        public void GetLocalDirectory_GivesThePathOfTheApidWithTheProgramsCode()
        {
            // The parameterless helper finds the local folders too, one per program type, without
            // any server configuration.
            Assert.Equal(m_oServer.LocalDir, new WebDAVHelper().GetLocalDirectory(TypeOfProgram.AssetDesk));
            Assert.Equal(m_oServer.SecurityDir, new WebDAVHelper().GetLocalDirectory(TypeOfProgram.SecurityDesk));
        }

        [Fact]
        public async Task SenderUpload_SendsXmlConfigAndTxtToScan_AndDeletesThemLocally()
        {
            foreach (string strName in new[] { "a.xml", "b.config", "c.TXT", "d.ini" })
            {
                // One file for each extension; only d.ini is expected to stay local.
                File.WriteAllText(Local(strName), strName);
            }
            await m_oHelper.UploadEventFilesSender("Scan", m_oServer.LocalDir, TypeOfProgram.AssetDesk);

            // Only .xml, .config and .txt files are sent, and c.TXT shows that the extension match
            // ignores case; the sent files are gone locally afterwards.
            Assert.Equal(new[] { "a.xml", "b.config", "c.TXT" }, Directory.GetFiles(OnServer("Scan")).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("b.config", File.ReadAllText(OnServer("Scan", "b.config")));
            Assert.Equal(new[] { "d.ini" }, Directory.GetFiles(m_oServer.LocalDir).Select(Path.GetFileName));
        }

        [Fact]
        public async Task SenderDownload_WritesNewFiles_ReplacesChangedOnes_LeavesSameOnes()
        {
            File.WriteAllText(OnServer("Settings", "Settings.xml"), "<neu/>");
            File.WriteAllText(OnServer("Settings", "DRARIRAScanSetting.ini"), "[SETTINGS]\nA=1\n");
            File.WriteAllText(OnServer("Settings", "Unlisted.xml"), "x");
            File.WriteAllText(Local("DRARIRAScanSetting.ini"), "[SETTINGS]\nA=1\n");
            var old = new DateTime(2020, 1, 1);
            // The old write time marks the local file: a rewrite would change it even if the
            // content stayed the same.
            File.SetLastWriteTime(Local("DRARIRAScanSetting.ini"), old);

            await m_oHelper.DownloadSettingsFilesSender("Asset.Desk", "Settings", m_oServer.LocalDir, TypeOfProgram.AssetDesk);
            Assert.Equal("<neu/>", File.ReadAllText(Local("Settings.xml")));
            // Identical content leaves the file untouched, and Unlisted.xml is not fetched, so
            // only known names come down.
            Assert.Equal(old, File.GetLastWriteTime(Local("DRARIRAScanSetting.ini")));
            Assert.False(File.Exists(Local("Unlisted.xml")));

            File.WriteAllText(OnServer("Settings", "Settings.xml"), "<anders/>");
            // On the next run a changed server file replaces the local one.
            await m_oHelper.DownloadSettingsFilesSender("Asset.Desk", "Settings", m_oServer.LocalDir, TypeOfProgram.AssetDesk);
            Assert.Equal("<anders/>", File.ReadAllText(Local("Settings.xml")));
        }

        [Fact]
        public async Task SenderDownload_ScanSettingWithServerKeys_IsComparedStripped()
        {
            File.WriteAllText(Local("DRARIRAScanSetting.ini"), "[SETTINGS]\nA=1\n");
            var old = new DateTime(2020, 1, 1);
            File.SetLastWriteTime(Local("DRARIRAScanSetting.ini"), old);

            // The same settings once ComServer and UpdPath are stripped: left alone.
            File.WriteAllText(OnServer("Settings", "DRARIRAScanSetting.ini"), "[SETTINGS]\nComServer=srv\nA=1\nUpdPath=p\n");
            await m_oHelper.DownloadSettingsFilesSender("Asset.Desk", "Settings", m_oServer.LocalDir, TypeOfProgram.AssetDesk);
            Assert.Equal(old, File.GetLastWriteTime(Local("DRARIRAScanSetting.ini")));

            // A changed setting of another length arrives, without the server's keys.
            File.WriteAllText(OnServer("Settings", "DRARIRAScanSetting.ini"), "[SETTINGS]\nComServer=srv\nA=22\nUpdUser=x\n");
            await m_oHelper.DownloadSettingsFilesSender("Asset.Desk", "Settings", m_oServer.LocalDir, TypeOfProgram.AssetDesk);
            // The replaced file lacks ComServer and UpdUser: the server's keys never reach the
            // local file, while the other lines keep their order.
            Assert.Equal("[SETTINGS]\nA=22\n", File.ReadAllText(Local("DRARIRAScanSetting.ini")));
        }

        [Fact]
        public async Task SenderConfig_ComesFromTheRoot_IntoAConfig()
        {
            var sent = m_oServer.Config();
            sent.PushTime = 17;
            sent.ProxyUrl = "proxy.local";
            // The config is written encrypted into the server's root, where the sender looks when
            // given an empty folder name.
            sent.SaveToINI(OnServer("WebDaemonConfig.ini"));

            // The result is the path of the local copy, which loads like any INI written by
            // SaveToINI.
            string strFile = await m_oHelper.DownloadConfigSender("", m_oServer.LocalDir, TypeOfProgram.AssetDesk);
            var cfg = new WebDaemonConfig();
            cfg.LoadFromINI(strFile);
            Assert.Equal(17, cfg.PushTime);
            Assert.Equal("proxy.local", cfg.ProxyUrl);
            Assert.Equal(WebDavServer.Password, cfg.Pwd);
            Assert.Equal(m_oServer.Url, cfg.Url);

            File.Delete(OnServer("WebDaemonConfig.ini"));
            // Without a config on the server, null comes back instead of a path.
            Assert.Null(await m_oHelper.DownloadConfigSender("", m_oServer.LocalDir, TypeOfProgram.AssetDesk));

            // Listed, but its download fails: no path either.
            Directory.CreateDirectory(OnServer("WebDaemonConfig.ini"));
            Assert.Null(await m_oHelper.DownloadConfigSender("", m_oServer.LocalDir, TypeOfProgram.AssetDesk));
        }

        [Fact]
        public async Task SenderUpdate_FetchesOnlyANewerSetup()
        {
            Version own = typeof(WebDAVHelper).Assembly.GetName().Version;
            File.WriteAllText(OnServer("SetupDRARIRAWebDaemonSenderARM64_" + own + ".exe"), "own");
            // A setup carrying the helper's own assembly version is not newer, so nothing is
            // fetched and null comes back.
            Assert.Null(await m_oHelper.DownloadSetupSender("", m_oServer.LocalDir, TypeOfProgram.AssetDesk));

            string strNewer = "SetupDRARIRAWebDaemonSenderARM64_" + new Version(own.Major + 1, 0, 0, 0) + ".exe";
            File.WriteAllText(OnServer(strNewer), "newer");
            string strFile = await m_oHelper.DownloadSetupSender("", m_oServer.LocalDir, TypeOfProgram.AssetDesk);
            Assert.Equal("newer", File.ReadAllText(strFile));
            // The download lands in a webdaemonupdate subfolder of the local folder; GetFullPath
            // normalises the returned path before the comparison.
            Assert.Equal(Path.Combine(m_oServer.LocalDir, "webdaemonupdate", strNewer), Path.GetFullPath(strFile));
        }

        [Fact]
        public async Task LicenceDownload_FetchesTheDatFromSettings()
        {
            File.WriteAllText(OnServer("Settings", "DRARIRAWebDaemon.dat"), "Firma;31.12.2099;x;");
            await m_oHelper.DownloadLicenseFile("Settings", m_oServer.LocalDir);
            // The licence is saved under the same name in the local folder.
            Assert.Equal("Firma;31.12.2099;x;", File.ReadAllText(Local("DRARIRAWebDaemon.dat")));

            // A failed download leaves the local licence as it was.
            File.Delete(OnServer("Settings", "DRARIRAWebDaemon.dat"));
            Directory.CreateDirectory(OnServer("Settings", "DRARIRAWebDaemon.dat"));
            await m_oHelper.DownloadLicenseFile("Settings", m_oServer.LocalDir);
            Assert.Equal("Firma;31.12.2099;x;", File.ReadAllText(Local("DRARIRAWebDaemon.dat")));
        }

        [Fact]
        public async Task ReceiverUpload_SendsListedFilesAndLicence_StripsServerKeys_OnlyOnce()
        {
            // The local ini holds ComServer, UpdPath, UpdUser and UpdPwd, which must be stripped
            // from the server copy but kept here.
            File.WriteAllText(Local("DRARIRAScanSetting.ini"), "[SETTINGS]\nComServer=srv\nUpdPath=p\nUpdUser=u\nUpdPwd=x\nA=1\n");
            File.WriteAllText(Local("Settings.xml"), "<s/>");
            File.WriteAllText(Local("DRARIRAWebDaemon.dat"), "dat");
            File.WriteAllText(Local("Other.xml"), "not listed");

            await m_oHelper.UploadSettingsFilesReceiver("Asset.Desk", "Settings", m_oServer.LocalDir, TypeOfProgram.AssetDesk);
            // Listed files and the licence go up; Other.xml stays local.
            Assert.Equal(new[] { "DRARIRAScanSetting.ini", "DRARIRAWebDaemon.dat", "Settings.xml" }, Directory.GetFiles(OnServer("Settings")).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("[SETTINGS]\nA=1\n", File.ReadAllText(OnServer("Settings", "DRARIRAScanSetting.ini")));
            Assert.Contains("ComServer", File.ReadAllText(Local("DRARIRAScanSetting.ini")));

            File.Delete(OnServer("Settings", "Settings.xml"));
            await m_oHelper.UploadSettingsFilesReceiver("Asset.Desk", "Settings", m_oServer.LocalDir, TypeOfProgram.AssetDesk);
            // A file already uploaded is not sent again, even after its server copy has gone.
            Assert.False(File.Exists(OnServer("Settings", "Settings.xml")));
        }

        [Fact]
        public async Task ReceiverConfigAndSetup_GoToTheRoot()
        {
            // The service's BaseDirectory ends with a separator; the test host's may not.
            string strProgram = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            File.WriteAllText(strProgram + "WebDaemonConfig.ini", "encrypted");
            // The built exe is copied to the setup's name so that the file has a real file version
            // to read.
            File.Copy(strProgram + "xDRARIRAWebDaemonARM64.exe", strProgram + "SetupDRARIRAWebDaemonSenderARM64.exe", true);
            try
            {
                await m_oHelper.UploadConfigReceiver("", strProgram, TypeOfProgram.AssetDesk);
                Assert.Equal("encrypted", File.ReadAllText(OnServer("WebDaemonConfig.ini")));
                // The config is uploaded to the root and then deleted from the program folder.
                Assert.False(File.Exists(strProgram + "WebDaemonConfig.ini"));

                string strOlder = OnServer("SetupDRARIRAWebDaemonSenderARM64_0.0.0.1.exe");
                File.WriteAllText(strOlder, "older");
                await m_oHelper.UploadSetupReceiver("", strProgram, TypeOfProgram.AssetDesk);
                string strVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(strProgram + "SetupDRARIRAWebDaemonSenderARM64.exe").FileVersion;
                // The setup is stored under a name that carries its file version, and the older
                // setup in the same folder is removed.
                Assert.True(File.Exists(OnServer("SetupDRARIRAWebDaemonSenderARM64_" + strVersion + ".exe")));
                Assert.False(File.Exists(strOlder));

                // In a folder, the older setup there is the one deleted.
                string strOlderInFolder = OnServer("Settings", "SetupDRARIRAWebDaemonSenderARM64_0.0.0.1.exe");
                File.WriteAllText(strOlderInFolder, "older");
                await m_oHelper.UploadSetupReceiver("Settings", strProgram, TypeOfProgram.AssetDesk);
                Assert.False(File.Exists(strOlderInFolder));
            }
            finally
            {
                File.Delete(strProgram + "SetupDRARIRAWebDaemonSenderARM64.exe");
            }
        }

        [Fact]
        public async Task ReceiverDownload_MovesScanFilesToXfcscom_LeavesDemoFiles()
        {
            // The target lies in the shared XFCSCOM folder of Asset.Desk, so a random name avoids
            // touching other files there, and finally removes it again.
            string strTarget = Path.Combine(WebDavServer.CommonAppData, "DRARIRA", "Asset.Desk", "XFCSCOM", "event-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(OnServer("Scan", Path.GetFileName(strTarget)), "<event/>");
            File.WriteAllText(OnServer("Scan", "WebDaemonDemo-PC.txt"), "demo");
            try
            {
                await m_oHelper.DownloadScanFilesReceiver("Scan", TypeOfProgram.AssetDesk);
                Assert.Equal("<event/>", File.ReadAllText(strTarget));
                // The event file has left Scan, while the WebDaemonDemo file stays on the server.
                Assert.Equal(new[] { "WebDaemonDemo-PC.txt" }, Directory.GetFiles(OnServer("Scan")).Select(Path.GetFileName));
            }
            finally
            {
                File.Delete(strTarget);
            }
        }
    }
}
