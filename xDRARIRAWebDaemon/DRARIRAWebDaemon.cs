/*
 * Runs as a Windows service when started with no arguments, and otherwise acts as a one-shot
 * command-line tool that installs, removes, starts, stops or reconfigures that same service. The
 * first argument picks the action through fGetCmdLineParameter. Setting arguments of the form
 * name=value are collected by RetrieveArgs into a static dictionary, merged over the values
 * already stored under HKLM SOFTWARE\xDRARIRAWebDaemon, and written back. The service start, stop
 * and pause callbacks all call one static library instance shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;
using DRARIRA.WindowsServiceFunct;
using Microsoft.Win32;
using System.IO;
using xDRARIRAWebDaemonLib;
using DRARIRA.CommonFunct;

namespace xDRARIRAWebDaemon
{
    public class DRARIRAWebDaemon : ServiceBase
    {

        /// <summary>
        /// Used as the service name, display name and installer name, so a service installed under
        /// an earlier value would no longer be found by the d, e, s and p switches.
        /// </summary>
        const string m_strServiceName = "DRARIRA Web Daemon Service";

        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        /// <summary>
        /// Created when the type is initialized, so OnStart, OnStop and OnPause all act on the same
        /// object.
        /// </summary>
        static xDRARIRAWebDaemonLib.xDRARIRAWebDaemonLib m_oDRARIRAWebDaemonLib = new xDRARIRAWebDaemonLib.xDRARIRAWebDaemonLib();
        /// <summary>
        /// Keyed by the text before the first '=' of each argument, so a repeated setting keeps
        /// only its last value.
        /// </summary>
        private static Dictionary<string, string> _cmdParameters = new Dictionary<string, string>();

        /// <summary>
        /// Only reached from Main when there are no arguments, that is, when the process runs as
        /// the service.
        /// </summary>
        public DRARIRAWebDaemon()
        {
            InitializeComponent();
        }

        static void Main(string[] args)
        {
            // With no arguments the process assumes it was launched as the service; any argument
            // makes it run one action and exit without calling ServiceBase.Run.
            bool isService = false;
            if (args.Length > 0)
            {
                switch (fGetCmdLineParameter(args[0]))
                {
                    case "r":
                        // Runs before installation, so the key already holds the merged settings
                        // when the service is started two lines below.
                        UpdateValueInRegistry();  
                        // Registers a fixed executable name in the application folder, whatever
                        // the name of the running executable.
                        ServiceFunct.InstallService(STRFunct._AppPath() + "\\xDRARIRAWebDaemonARM64" + ".exe", m_strServiceName, m_strServiceName, "");
                        ServiceFunct.StartService(m_strServiceName);
                        break;
                    case "d":
                        ServiceFunct.StopService(m_strServiceName);
                        ServiceFunct.UnInstallService(m_strServiceName);
                        break;
                    // Same as "d" except that the stored settings key is also removed.
                    case "e":
                        ServiceFunct.StopService(m_strServiceName);
                        ServiceFunct.UnInstallService(m_strServiceName);
                        DeleteValueInRegistry();
                        break;
                    case "s":
                        ServiceFunct.StartService(m_strServiceName);
                        break;
                    case "p":
                        ServiceFunct.StopService(m_strServiceName);
                        break;
                    // Reached by unknown letters, by upper-case switches such as "-R", and by a
                    // first argument containing '=', so "url=..." alone only updates the registry.
                    default:
                        UpdateValueInRegistry();
                        break;
                }
            }
            else
                isService = true;



            if (isService)
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new DRARIRAWebDaemon() };
                ServiceBase.Run(ServicesToRun);
            }
        }

        /// <summary>
        /// Deletes the value in registry, useful as a cleanup for Uninstallation
        /// </summary>
        static private void DeleteValueInRegistry()
        {
            try
            {
                // The 64-bit view makes 32-bit and 64-bit builds address the same key.
                using (RegistryKey hkLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // Opened only to test that the key exists, because DeleteSubKeyTree with a
                    // single argument throws when the key is absent.
                    using (RegistryKey hkWebDaemon = hkLM.OpenSubKey(@"SOFTWARE\xDRARIRAWebDaemon"))
                    {
                        if (hkWebDaemon != null)
                        {
                            hkLM.DeleteSubKeyTree(@"SOFTWARE\xDRARIRAWebDaemon");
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
        /// Merges the setting arguments from the whole command line into the key at
        /// SOFTWARE\xDRARIRAWebDaemon, creating the key if absent. Errors are logged and not
        /// rethrown, so the "r" switch still goes on to install and start.
        /// </summary>
        private static void UpdateValueInRegistry()
        {
            try
            {
                // The array also holds the executable path and the switch itself; RetrieveArgs
                // ignores any entry without '='.
                foreach (string stCMDLineArgs in Environment.GetCommandLineArgs())
                {
                    RetrieveArgs(stCMDLineArgs);
                }
                // Stored values are loaded first and the command-line values applied on top before
                // saving back.
                WebDaemonConfig oCFG = new WebDaemonConfig();
                using (RegistryKey hkLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                { // Open key HKEYLM\Software\xDRARIRAWebDaemon
                    // CreateSubKey opens the key for writing if it exists and creates it
                    // otherwise.
                    using (RegistryKey hkWebDaemon = hkLM.CreateSubKey(@"SOFTWARE\xDRARIRAWebDaemon"))
                    {
                        oCFG.LoadFromRegistry(hkWebDaemon);
                        oCFG.LoadFromDictionary(_cmdParameters);
                        oCFG.SaveToRegistry(hkWebDaemon);
                    }
                }
            }
            catch (Exception ex)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }

        }

        private static void RetrieveArgs(string stringArgs)
        {
            try
            {
                // Each test is a substring search over the whole argument, name and value alike,
                // so one argument can match several branches. For example, "proxyurl=host" matches
                // both "url" and "proxyurl", and each branch writes the same key "proxyurl" with
                // the same value "host".
                if (stringArgs.Contains("="))
                {
                    if (stringArgs.Contains("url"))
                    {
                        // A split limit of 2 keeps any later '=' in the value: "url=a=b" stores
                        // key "url" with value "a=b".
                        string[] strArray = stringArgs.Split(new[] { '=' }, 2);
                        _cmdParameters[strArray[0]] = strArray[1];
                    }
                    if (stringArgs.Contains("basedir"))
                    {
                        string[] strArray = stringArgs.Split(new[] { '=' }, 2);
                        _cmdParameters[strArray[0]] = strArray[1];
                    }
                    if (stringArgs.Contains("user"))
                    {
                        string[] strArray = stringArgs.Split(new[] { '=' }, 2);
                        _cmdParameters[strArray[0]] = strArray[1];
                    }
                    if (stringArgs.Contains("pwd"))
                    {
                        string[] strArray = stringArgs.Split(new[] { '=' }, 2);
                        // Only the two password settings pass through STRFunct._PasswordDecode;
                        // all other values are stored as typed.
                        _cmdParameters[strArray[0]] = STRFunct._PasswordDecode(strArray[1]);
                    }
                    if (stringArgs.Contains("pushtime"))
                    {
                        string[] strArray = stringArgs.Split(new[] { '=' }, 2);
                        _cmdParameters[strArray[0]] = strArray[1];
                    }
                    if (stringArgs.Contains("gettime"))
                    {
                        string[] strArray = stringArgs.Split(new[] { '=' }, 2);
                        _cmdParameters[strArray[0]] = strArray[1];
                    }
                    if (stringArgs.Contains("webdaemontype"))
                    {
                        string[] strArray = stringArgs.Split(new[] { '=' }, 2);
                        _cmdParameters[strArray[0]] = strArray[1];
                    }
                    if (stringArgs.Contains("proxyenabled"))
                    {
                        string[] strArray = stringArgs.Split(new[] { '=' }, 2);
                        _cmdParameters[strArray[0]] = strArray[1];
                    }
                    if (stringArgs.Contains("proxyuser"))
                    {
                        string[] strArray = stringArgs.Split(new[] { '=' }, 2);
                        _cmdParameters[strArray[0]] = strArray[1];
                    }
                    if (stringArgs.Contains("proxypwd"))
                    {
                        string[] strArray = stringArgs.Split(new[] { '=' }, 2);
                        _cmdParameters[strArray[0]] = STRFunct._PasswordDecode(strArray[1]);
                    }
                    if (stringArgs.Contains("proxyurl"))
                    {
                        string[] strArray = stringArgs.Split(new[] { '=' }, 2);
                        _cmdParameters[strArray[0]] = strArray[1];
                    }
                    if (stringArgs.Contains("proxyport"))
                    {
                        string[] strArray = stringArgs.Split(new[] { '=' }, 2);
                        _cmdParameters[strArray[0]] = strArray[1];
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception here skips the remaining branches for this argument only; other
                // arguments are still processed.
                LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }
        }

        /// <summary>
        /// Returns the character right after the first '/' or '-'. Examples: "-r" gives "r" and
        /// "/stop" gives "s". Anything containing '=' gives "", as does text with neither prefix or
        /// with nothing after it, so these fall to the default case in Main.
        /// </summary>
        private static string fGetCmdLineParameter(string strOptions)
        {
            if (strOptions == null)
            {
                return "";
            }

            if (strOptions.Contains("="))
            {
                return "";
            }

            // The prefix may appear anywhere in the text, so "ab-c" gives "c"; a '/' or '-' in the
            // last position is passed over.
            for (int i = 0; i < strOptions.Length; i++)
            {
                if ((strOptions[i] == '/' ||
                    strOptions[i] == '-') && i + 1 < strOptions.Length)
                {
                    return strOptions[i + 1].ToString();
                }

            }

            return "";
        }

        protected override void OnStart(string[] args)
        {
            // The arguments passed by the service manager are ignored.
            m_oDRARIRAWebDaemonLib._Start();
        }

        protected override void OnStop()
        {
            m_oDRARIRAWebDaemonLib._Stop();
        }

        protected override void OnPause()
        {
            // Pausing stops the library exactly as stopping does.
            m_oDRARIRAWebDaemonLib._Stop();
        }

        protected override void Dispose(bool disposing)
        {
            // Nothing in this class assigns components, so as written only the base disposal runs.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Gives the service the same name that Main installs, starts and stops it under.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceInstaller1.ServiceName = m_strServiceName;
            this.ServiceName = m_strServiceName;
        }
    }
}
