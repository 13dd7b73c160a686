// Stand-in for the maker's DRARIRA.WindowsServiceFunct and Windows' service control manager (not
// to be had): the service is recorded in HKLM\SYSTEM\CurrentControlSet\Services\<name> and run
// by mono-service, whose lock file holds its pid.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace DRARIRA.WindowsServiceFunct
{
    public static class ServiceFunct
    {
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

        private static string GetLockFile(string strServiceName)
        {
            // The mono-service script passes its arguments on unquoted: no blanks in them.
            return Path.Combine(Path.GetTempPath(), strServiceName.Replace(' ', '_') + ".lock");
        }

        public static void InstallService(string strExePath, string strServiceName, string strDisplayName, string strDescription)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServicesKey + strServiceName))
            {
                key.SetValue("ImagePath", strExePath);
                key.SetValue("DisplayName", strDisplayName);
                key.SetValue("Description", strDescription);
            }
        }

        public static void UnInstallService(string strServiceName)
        {
            Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + strServiceName, false);
        }

        public static bool IsServiceInstalled(string strServiceName)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + strServiceName))
            {
                return key != null;
            }
        }

        /// <summary>The fields of /proc/[pid]/status of the service in the lock file; null when it does not run.</summary>
        private static Dictionary<string, string> GetServiceStatus(string strServiceName, out int pid)
        {
            string strLockFile = GetLockFile(strServiceName);
            pid = 0;
            if (!File.Exists(strLockFile) || !int.TryParse(File.ReadAllText(strLockFile).Trim(), out pid) || !File.Exists("/proc/" + pid + "/status"))
            {
                return null;
            }
            var status = File.ReadAllLines("/proc/" + pid + "/status").Select(l => l.Split(new[] { ':' }, 2)).Where(f => f.Length == 2).ToDictionary(f => f[0], f => f[1].Trim());
            // A process that has ended but was not yet reaped does not run either.
            return status["State"].StartsWith("Z") ? null : status;
        }

        public static void StartService(string strServiceName)
        {
            string strExePath;
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ServicesKey + strServiceName))
            {
                strExePath = key?.GetValue("ImagePath") as string;
            }
            if (strExePath == null)
            {
                throw new InvalidOperationException("Service \"" + strServiceName + "\" is not installed");
            }
            // mono-service starts the service in the background and returns. Its folder is the
            // service's base directory, as on Windows. The exe path is quoted to keep its
            // backslashes through Mono's splitting of Arguments.
            var startInfo = new ProcessStartInfo("mono-service", "-d:" + Path.GetDirectoryName(strExePath) + " -l:" + GetLockFile(strServiceName) + " \"" + strExePath + "\"")
            {
                UseShellExecute = false
            };
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
            }
            // Like the service control manager, return once the service has started: mono-service
            // catches SIGTERM (bit 15 of SigCgt) only after OnStart has returned.
            for (int i = 0; i < 300 && (Convert.ToUInt64(GetServiceStatus(strServiceName, out _)?["SigCgt"] ?? "0", 16) & (1UL << 14)) == 0; i++)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>SIGTERM makes mono-service call OnStop; returns when the service has ended.</summary>
        public static void StopService(string strServiceName)
        {
            if (GetServiceStatus(strServiceName, out int pid) == null)
            {
                return;
            }
            using (Process kill = Process.Start(new ProcessStartInfo("kill", "-TERM " + pid) { UseShellExecute = false }))
            {
                kill.WaitForExit();
            }
            for (int i = 0; i < 300 && GetServiceStatus(strServiceName, out _) != null; i++)
            {
                Thread.Sleep(100);
            }
        }
    }
}
