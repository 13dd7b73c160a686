using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using xDRARIRAWebDaemonLib;
using Xunit;

// The tests share the registry, Applications.ini and WebDAVHelper's static client: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// `rclone serve webdav` on a free loopback port over a temporary folder holding the BaseDir
    /// Asset.Desk with Scan and Settings, and the host's Applications.ini pointing at a temporary
    /// local Asset.Desk folder (APID2=30) and Security.Desk folder (APID1=10).
    /// </summary>
    public sealed class WebDavServer : IDisposable
    {
        public const string User = "daemon";
        public const string Password = "secret";

        public static readonly string CommonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        public static readonly string ApplicationsIni = Path.Combine(CommonAppData, "DRARIRA", "XFCSCOM", "Applications.ini");

        private readonly Process m_oRclone;
        private readonly string m_strTemp = Path.Combine(Path.GetTempPath(), "backend-tests-" + Guid.NewGuid().ToString("N"));

        public string Url { get; }
        /// <summary>The BaseDir on the server's disk.</summary>
        public string BaseDir => Path.Combine(m_strTemp, "dav", "Asset.Desk");
        /// <summary>The local Asset.Desk folder, ending with a separator as APPATH does.</summary>
        public string LocalDir => Path.Combine(m_strTemp, "local") + Path.DirectorySeparatorChar;
        public string SecurityDir => Path.Combine(m_strTemp, "security") + Path.DirectorySeparatorChar;

        public WebDavServer()
        {
            Reset();
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = "http://127.0.0.1:" + port;
            m_oRclone = Process.Start(new ProcessStartInfo("rclone", $"serve webdav \"{Path.Combine(m_strTemp, "dav")}\" --addr 127.0.0.1:{port} --user {User} --pass {Password} --dir-cache-time 0s --poll-interval 0") { UseShellExecute = false });
            WaitFor(() => { using (var client = new TcpClient()) { try { client.Connect(IPAddress.Loopback, port); return true; } catch (SocketException) { return false; } } }, 20);

            Directory.CreateDirectory(Path.GetDirectoryName(ApplicationsIni));
            File.WriteAllText(ApplicationsIni, "[APPLICATIONS]\nAPID1=10\nAPPATH1=" + SecurityDir + "\nAPID2=30\nAPPATH2=" + LocalDir
                + "\n\n[Asset.Desk]\nSET1=DRARIRAScanSetting.ini\nSET2=Settings.xml\n");
        }

        /// <summary>Empties the server's BaseDir, leaving Scan and Settings, and the local folders.</summary>
        public void Reset()
        {
            foreach (string dir in new[] { Path.Combine(m_strTemp, "dav"), LocalDir, SecurityDir })
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
                Directory.CreateDirectory(dir);
            }
            Directory.CreateDirectory(Path.Combine(BaseDir, "Scan"));
            Directory.CreateDirectory(Path.Combine(BaseDir, "Settings"));
        }

        public WebDaemonConfig Config(string strPassword = Password)
        {
            return new WebDaemonConfig { Url = Url, User = User, Pwd = strPassword, BaseDir = "Asset.Desk" };
        }

        public static void WaitFor(Func<bool> condition, int iSeconds)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(stopwatch.Elapsed.TotalSeconds < iSeconds, "timed out after " + iSeconds + " s");
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            m_oRclone.Kill();
            m_oRclone.WaitForExit();
            File.Delete(ApplicationsIni);
            Directory.Delete(m_strTemp, true);
        }
    }
}
