/*
 * Fixed names for the config file, setup executable and registry key, plus one shared license
 * object created with the type and exposed read-only.
 */
namespace xDRARIRAWebDaemonLib
{
    public static class SettingCommon
    {
        public const string _configFileName = "WebDaemonConfig.ini";
        public const string _setupFileName = @"SetupDRARIRAWebDaemonSenderARM64.exe";
        public const string _configRegKey = @"SOFTWARE\xDRARIRAWebDaemon";
        public static DRARIRALicenseWebDaemon DRARIRALicenseClass { get { return m_oDRARIRALicenseWebDaemon; } }

        static DRARIRALicenseWebDaemon m_oDRARIRALicenseWebDaemon = new DRARIRALicenseWebDaemon();
    }
}
