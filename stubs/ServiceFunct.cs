// Stand-in for the maker's DRARIRA.WindowsServiceFunct and Windows' service control manager (not
// to be had): the service is recorded in HKLM\SYSTEM\CurrentControlSet\Services\<name> and run
// by mono-service, whose lock file holds its pid.
using System;
using System.Diagnostics;
using System.IO;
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
            // mono-service starts the service in the background and returns. The exe path is quoted
            // to keep its backslashes through Mono's splitting of Arguments.
            var startInfo = new ProcessStartInfo("mono-service", "-l:" + GetLockFile(strServiceName) + " \"" + strExePath + "\"")
            {
                UseShellExecute = false
            };
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
            }
        }

        /// <summary>SIGTERM makes mono-service call OnStop; returns when the service has ended.</summary>
        public static void StopService(string strServiceName)
        {
            string strLockFile = GetLockFile(strServiceName);
            if (!File.Exists(strLockFile) || !int.TryParse(File.ReadAllText(strLockFile).Trim(), out int pid))
            {
                return;
            }
            Process service;
            try
            {
                service = Process.GetProcessById(pid);
            }
            catch (ArgumentException)
            {
                return; // not running
            }
            using (Process kill = Process.Start(new ProcessStartInfo("kill", "-TERM " + pid) { UseShellExecute = false }))
            {
                kill.WaitForExit();
            }
            service.WaitForExit(30000);
        }
    }
}
