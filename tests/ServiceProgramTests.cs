/*
 * Runs the built program in a child mono process with command-line switches and name=value
 * settings, then checks what it leaves behind: values under the settings key, the service
 * registration, lines in the log file and files on the WebDAV fixture server. xUnit builds the
 * class anew for each test, so the constructor resets the shared server before every test. Dispose
 * then stops and removes the service and deletes the settings key, so a failing test leaves
 * neither a running service nor settings for the next one. ServiceFunct is also called directly to
 * install, query and stop the service.
 */
using System;
using System.Diagnostics;
using System.IO;
using DRARIRA.WindowsServiceFunct;
using Microsoft.Win32;
using xDRARIRAWebDaemonLib;
using Xunit;

namespace Backend.Tests
{
    /// <summary>The built xDRARIRAWebDaemonARM64.exe, run as its users run it.</summary>
    public class ServiceProgramTests : IClassFixture<WebDavServer>, IDisposable
    {
        private const string ServiceName = "DRARIRA Web Daemon Service";
        private const string SettingsKey = @"SOFTWARE\xDRARIRAWebDaemon";
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xDRARIRAWebDaemonARM64.exe");
        /// <summary>
        /// The program's log, read by LogSince from a recorded length so that only lines written
        /// since then count.
        /// </summary>
        private static readonly string LogFile = Path.Combine(WebDavServer.CommonAppData, "DRARIRA", "DRARIRAWebDaemon", "Logs", "DRARIRAWebDaemon.Log");

        private readonly WebDavServer m_oServer;

        public ServiceProgramTests(WebDavServer server)
        {
            m_oServer = server;
            m_oServer.Reset();
        }

        public void Dispose()
        {
            // Each of these calls returns quietly when there is nothing to remove, so Dispose also
            // fits tests that never installed a service.
            ServiceFunct.StopService(ServiceName);
            ServiceFunct.UnInstallService(ServiceName);
            Registry.LocalMachine.DeleteSubKeyTree(SettingsKey, false);
        }

        private static void Run(params string[] args)
        {
            // From another folder than the program's: -r must still install the program itself.
            var startInfo = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args)) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() };
            // The exe path is quoted, but the arguments are joined with single blanks and not
            // quoted, so no argument may contain a blank.
            using (Process process = Process.Start(startInfo))
            {
                // WaitForExit(60000) gives false after a minute, so a hanging program fails the
                // test instead of blocking it; any nonzero exit code fails as well.
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(0, process.ExitCode);
            }
        }

        private static string Setting(string strName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SettingsKey))
            {
                return key?.GetValue(strName) as string;
            }
        }

        private static string LogSince(long lStart)
        {
            using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                // A start past the end, as after the log was moved aside and begun anew, reads
                // from the end and gives an empty string.
                stream.Position = Math.Min(lStart, stream.Length);
                return reader.ReadToEnd();
            }
        }

        private static long LogLength()
        {
            // 0 when there is no log yet, so a later LogSince reads the whole file.
            return File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
        }

        [Fact]
        public void Settings_AreMergedIntoTheRegistry_PasswordEncoded()
        {
            // Settings given without a switch are only stored; the password is stored in its
            // encoded form, not as typed.
            Run("url=http://127.0.0.1:1", "user=u", "pwd=geheim", "basedir=Asset.Desk", "webdaemontype=1");
            Assert.Equal("http://127.0.0.1:1", Setting("Url"));
            Assert.Equal(STRFunct._PasswordEncode("geheim"), Setting("Pwd"));
            Assert.Equal("1", Setting("WebDaemonType"));

            // A second run merges into the first: Url and Pwd, which it leaves out, keep their
            // values, and a value containing '=' or '?' after the first '=' arrives whole.
            Run("user=v", "proxyport=3128", "proxypwd=ab==", "proxyurl=http://proxy/?a=b");
            Assert.Equal("v", Setting("User"));
            Assert.Equal("3128", Setting("ProxyPort"));
            Assert.Equal(STRFunct._PasswordEncode("ab=="), Setting("ProxyPwd"));
            Assert.Equal("http://proxy/?a=b", Setting("ProxyUrl"));
            Assert.Equal("http://127.0.0.1:1", Setting("Url"));
            Assert.Equal(STRFunct._PasswordEncode("geheim"), Setting("Pwd"));
            // Runs with settings only never register the service.
            Assert.False(ServiceFunct.IsServiceInstalled(ServiceName));
        }

        [Fact]
        public void Register_RunsTheServiceInDemo_StopStartAndRemoveIt()
        {
            string strDemo = "WebDaemonDemo-" + Environment.MachineName + ".txt";
            long lStart = LogLength();
            // -r registers and starts the service; the short push and get times keep the cycles
            // brief enough for the waits below.
            Run("-r", "url=" + m_oServer.Url, "user=" + WebDavServer.User, "pwd=" + WebDavServer.Password, "basedir=Asset.Desk", "webdaemontype=1", "pushtime=2", "gettime=2");
            Assert.True(ServiceFunct.IsServiceInstalled(ServiceName));
            // Only log text written after lStart counts, so a start line left by an earlier test
            // cannot satisfy the wait.
            WebDavServer.WaitFor(() => File.Exists(LogFile) && LogSince(lStart).Contains("DIENST STARTEN"), 30);
            // A Receiver's first upload cycle, 15 s after the start.
            WebDavServer.WaitFor(() => File.Exists(Path.Combine(m_oServer.BaseDir, "Settings", strDemo)), 40);
            // Without a licence file, the file uploaded to Settings carries the DEMO marker.
            Assert.Contains("DEMO", File.ReadAllText(Path.Combine(m_oServer.BaseDir, "Settings", strDemo)));

            lStart = LogLength();
            Run("-p");
            // The stop line is already in the log when Run returns, so no wait is needed here.
            Assert.Contains("DIENST GESTOPPT", LogSince(lStart));

            // With the other daemon type stored and the service started again with -s, the demo
            // file is expected in Scan instead of Settings.
            Run("webdaemontype=0");
            Run("-s");
            WebDavServer.WaitFor(() => File.Exists(Path.Combine(m_oServer.BaseDir, "Scan", strDemo)), 40);

            // -d removes the registration but keeps the stored settings, unlike -e below.
            Run("-d");
            Assert.False(ServiceFunct.IsServiceInstalled(ServiceName));
            Assert.Equal(m_oServer.Url, Setting("Url"));
        }

        [Fact]
        public void Erase_UninstallsAndDeletesTheSettings()
        {
            Run("url=http://127.0.0.1:1");
            // The service is registered through ServiceFunct rather than with -r, so it is never
            // started and this test needs no server.
            ServiceFunct.InstallService(Exe, ServiceName, ServiceName, "");
            Run("-e");
            Assert.False(ServiceFunct.IsServiceInstalled(ServiceName));
            Assert.Null(Setting("Url"));
        }
    }
}
