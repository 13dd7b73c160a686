/*
 * Checks three ways WebDaemonConfig is stored and loaded: in a registry key with the password
 * encoded, in an encrypted INI file, and from a name-to-value dictionary. Also checks that
 * DRARIRALicenseWebDaemon stays in demo mode without a licence file and with one that does not
 * check out. Every registry key or folder the tests create is removed again in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using xDRARIRAWebDaemonLib;
using Xunit;

namespace Backend.Tests
{
    public class WebDaemonConfigTests
    {
        private static WebDaemonConfig Sample()
        {
            // Values chosen to differ from the defaults: the Receiver type, the proxy enabled and
            // distinct push and get times, so a loss in storage shows.
            return new WebDaemonConfig { Url = "http://127.0.0.1:1", User = "u", Pwd = "geheim", PushTime = 30, GetTime = 40, WebDaemonType = TypeOfWebDaemon.Receiver, ProxyEnabled = true };
        }

        [Fact]
        public void Registry_StoresPasswordEncoded_ReadsItBackPlain_DefaultsMissingValues()
        {
            const string strKey = @"SOFTWARE\xDRARIRAWebDaemonTests";
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(strKey))
                {
                    Sample().SaveToRegistry(key);
                    Assert.Equal(STRFunct._PasswordEncode("geheim"), key.GetValue("Pwd"));
                    // Encoded must mean changed, so the stored value may not equal the plain
                    // password.
                    Assert.NotEqual("geheim", key.GetValue("Pwd"));

                    var cfg = new WebDaemonConfig();
                    cfg.LoadFromRegistry(key);
                    Assert.Equal("geheim", cfg.Pwd);
                    Assert.Equal("http://127.0.0.1:1", cfg.Url);
                    Assert.Equal(30, cfg.PushTime);
                    Assert.Equal(TypeOfWebDaemon.Receiver, cfg.WebDaemonType);
                    Assert.True(cfg.ProxyEnabled);
                    // Values that were never saved load as defaults: BaseDir as Asset.Desk and
                    // ProxyPwd as null.
                    Assert.Equal("Asset.Desk", cfg.BaseDir);
                    Assert.Null(cfg.ProxyPwd);
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(strKey, false);
            }
        }

        [Fact]
        public void Ini_IsEncrypted_AndRoundTripsAllButWebDaemonType()
        {
            string strFile = Path.GetTempFileName();
            try
            {
                Sample().SaveToINI(strFile);
                // The name of a saved value does not appear in the file's text, so the file is not
                // a plain INI.
                Assert.DoesNotContain("Url", File.ReadAllText(strFile));

                var cfg = new WebDaemonConfig();
                cfg.LoadFromINI(strFile);
                Assert.Equal("geheim", cfg.Pwd);
                Assert.Equal("u", cfg.User);
                Assert.Equal(40, cfg.GetTime);
                Assert.True(cfg.ProxyEnabled);
                // WebDaemonType is not kept in the INI, so the Receiver that was saved loads as
                // Sender.
                Assert.Equal(TypeOfWebDaemon.Sender, cfg.WebDaemonType);
            }
            finally
            {
                File.Delete(strFile);
            }
        }

        [Fact]
        public void Dictionary_SetsNamedValues_IgnoresEmptyAndUnknownOnes()
        {
            var cfg = new WebDaemonConfig { User = "keep" };
            // Names match regardless of case and may carry a leading '/'; the empty value leaves
            // User as it was, and the unknown name is skipped.
            cfg.LoadFromDictionary(new Dictionary<string, string> { ["url"] = "http://x", ["/PushTime"] = "45", ["user"] = "", ["webdaemontype"] = "1", ["nosuch"] = "1" });
            Assert.Equal("http://x", cfg.Url);
            Assert.Equal(45, cfg.PushTime);
            Assert.Equal("keep", cfg.User);
            Assert.Equal(TypeOfWebDaemon.Receiver, cfg.WebDaemonType);
        }
    }

    public class LicenceTests
    {
        [Fact]
        public void NoLicenceFile_OrATamperedOne_IsDemo()
        {
            string strProgram = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // Two fresh folders, one for the program and one for local data, so at first there is
            // no licence file.
            string strLocal = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                var licence = new DRARIRALicenseWebDaemon();
                licence.StartDRARIRALicense(strProgram, strLocal);
                Assert.True(licence.ms_bIsDemoVersion);

                File.WriteAllText(Path.Combine(strLocal, "DRARIRAWebDaemon.dat"), "Firma;31.12.2099;" + Convert.ToBase64String(new byte[32]) + ";");
                // Licence files in both folders with a date far ahead but a third field that does
                // not check out: demo mode stays on, yet the licence is not counted as expired.
                File.WriteAllText(Path.Combine(strProgram, "DRARIRAWebDaemon.dat"), "Firma;31.12.2099;kein Schlüssel;");
                licence.StartDRARIRALicense(strProgram, strLocal);
                Assert.True(licence.ms_bIsDemoVersion);
                Assert.False(licence.ms_bIsLicenseExpired);
            }
            finally
            {
                Directory.Delete(strProgram, true);
                Directory.Delete(strLocal, true);
            }
        }
    }
}
