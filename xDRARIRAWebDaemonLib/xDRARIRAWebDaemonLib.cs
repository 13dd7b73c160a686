/*
 * Runs a background WebDAV sync loop on two timers, acting as a Sender or a Receiver depending on
 * the loaded config. _Start reads settings from the registry, starts the license check and spawns
 * a thread that makes one download pass and then one upload pass after short delays. The finally
 * block of each pass starts that pass's timer, and every later tick stops its timer, does its work
 * and restarts it unless _Stop has set the shared stop flag. On a Sender, download ticks first
 * fetch any new config and setup, and a setup can launch an update and stop the daemon. Each
 * transfer builds a fresh WebDAV helper from the current _cfg and blocks on its task.
 */
namespace xDRARIRAWebDaemonLib
{
    public class xDRARIRAWebDaemonLib
    {
        /// <summary>
        /// Both timers stay null until the start thread creates them, so every use of them checks
        /// for null.
        /// </summary>
        private System.Timers.Timer? _uploadTimer;
        private System.Timers.Timer? _downloadTimer;
        private Thread? m_oStartTimersThread;
        /// <summary>
        /// Shared between the start thread, the timer callbacks and _Stop. _Start clears it, and
        /// once set it blocks the remaining start-up steps and every timer restart.
        /// </summary>
        private bool m_bIsTimerStoppedByEvent;

        /// <summary>
        /// Holds defaults until LoadSetting replaces the whole object, so readers see either the
        /// old config or the new one.
        /// </summary>
        private WebDaemonConfig _cfg = new();

        /// <summary>
        /// Uses a helper built without the config, so the local folder does not depend on the
        /// WebDAV settings.
        /// </summary>
        private string GetLocalPath(TypeOfProgram programType)
        {
            var oWebDAVHelper = new Helpers.WebDAVHelper();
            return oWebDAVHelper.GetLocalDirectory(programType, "APPLICATIONS");
        }

        private void UploadEventFilesSender(TypeOfProgram programType, string strLocalDirPath)
        {
            var dir = "Scan";

            LogToFileWebDAV.LOGFILE._LogToFile("UploadEventFilesSender from \"" + strLocalDirPath + "\" to BaseDir \"" + _cfg.BaseDir + "\\" + dir + "\"", false);

            var oWebDAVHelper = new Helpers.WebDAVHelper(_cfg);
            // Has no try of its own, so a failure here reaches the catch in UploadTimerClient.
            oWebDAVHelper.UploadEventFilesSender(dir, strLocalDirPath, programType).Wait();
        }

        private void UploadSettingsFilesReceiver(TypeOfProgram programType, string strLocalDirPath)
        {
            var dir = "Settings";
            string strAppName = "";

            // Any other program type leaves strAppName empty.
            switch (programType)
            {
                case TypeOfProgram.AssetDesk:
                    strAppName = "Asset.Desk";
                    break;
                case TypeOfProgram.SecurityDesk:
                    strAppName = "Security.Desk";
                    break;
            }

            LogToFileWebDAV.LOGFILE._LogToFile("UploadSettingsFilesReceiver from \"" + strLocalDirPath + "\" to BaseDir \"" + _cfg.BaseDir + "\\" + dir + "\"", false);

            var oWebDAVHelper = new Helpers.WebDAVHelper(_cfg);
            oWebDAVHelper.UploadSettingsFilesReceiver(strAppName, dir, strLocalDirPath, programType).Wait();
        }

        private void UploadSetupReceiver(TypeOfProgram programType, string strLocalDirPath)
        {
            var dir = "";

            // Errors are caught here, so a failed setup upload does not affect the caller's other
            // uploads.
            try
            {
                LogToFileWebDAV.LOGFILE._LogToFile("UploadSetupReceiver from \"" + strLocalDirPath + "\" to BaseDir \"" + _cfg.BaseDir + "\\" + dir + "\"", false);

                var oWebDAVHelper = new Helpers.WebDAVHelper(_cfg);
                oWebDAVHelper.UploadSetupReceiver(dir, strLocalDirPath, programType).Wait();
            }
            catch (Exception ex)
            {
                _ = LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }
        }

		private void UploadConfigReceiver(TypeOfProgram programType, string strLocalDirPath)
		{
			var dir = "";

			try
			{
				LogToFileWebDAV.LOGFILE._LogToFile("UploadConfigReceiver from \"" + strLocalDirPath + "\" to BaseDir \"" + _cfg.BaseDir + "\\" + dir + "\"", false);

				var oWebDAVHelper = new Helpers.WebDAVHelper(_cfg);
				oWebDAVHelper.UploadConfigReceiver(dir, strLocalDirPath, programType).Wait();
			}
			catch (Exception ex)
			{
				_ = LogToFileWebDAV.LOGFILE._LogToFile(ex);
			}
		}

		private void UploadDemoFile(TypeOfWebDaemon oTypeOfWebDaemon)
		{
			var dir = "";

			// A type other than Sender or Receiver leaves dir empty, so the file goes straight to
			// the base directory.
			switch (oTypeOfWebDaemon)
			{
				case TypeOfWebDaemon.Sender:
					dir = "Scan";
					break;
				case TypeOfWebDaemon.Receiver:
					dir = "Settings";
					break;
			}

			LogToFileWebDAV.LOGFILE._LogToFile("Web Deamon DEMO -> Upload DemoFile to BaseDir \"" + _cfg.BaseDir + "\\" + dir + "\"", false);

			// For a machine named PC01 this gives "WebDaemonDemo-PC01.txt", so each machine
			// overwrites only its own notice.
			var strFileName = "WebDaemonDemo-" + Environment.MachineName + ".txt";

			var sb = new System.Text.StringBuilder();

			sb.AppendLine(Environment.MachineName);
			sb.AppendLine();

			// The demo flag is checked first, so when both flags are set the file carries the demo
			// notice. With neither flag set, the file holds only the machine name and a blank
			// line.
			if (SettingCommon.DRARIRALicenseClass.ms_bIsDemoVersion)
			{
				sb.AppendLine(Ressourcen.Localization.WebDaemon.strLicensedFor + " DEMO");
				sb.AppendLine(Ressourcen.Localization.WebDaemon.strNoticeDemo);
			}
			else if (SettingCommon.DRARIRALicenseClass.ms_bIsLicenseExpired)
			{
				sb.AppendLine(Ressourcen.Localization.WebDaemon.strLicensedFor + " " + SettingCommon.DRARIRALicenseClass.ms_strCompany);
				sb.AppendLine(Ressourcen.Localization.WebDaemon.strNoticeLicenseExpired);
			}

			MemoryStream stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(sb.ToString()));

			var oWebDAVHelper = new Helpers.WebDAVHelper(_cfg);
			oWebDAVHelper.CreateFile(dir, stream, strFileName).Wait();
		}

		private void DownloadSettingsFilesSender(TypeOfProgram programType, string strLocalDirPath)
        {
            string dir = "Settings";
            string strAppName = "";

            switch (programType)
            {
                case TypeOfProgram.AssetDesk:
                    strAppName = "Asset.Desk";
                    break;
                case TypeOfProgram.SecurityDesk:
                    strAppName = "Security.Desk";
                    break;
            }

            LogToFileWebDAV.LOGFILE._LogToFile("DownloadSettingsFilesSender from BaseDir " + _cfg.BaseDir + "\\" + dir + "\" + to LocalDir + \"" + strLocalDirPath + "\"", false);

            var oWebDAVHelper = new Helpers.WebDAVHelper(_cfg);
            oWebDAVHelper.DownloadSettingsFilesSender(strAppName, dir, strLocalDirPath, programType).Wait();
        }

        private void DownloadFilesReceiver(TypeOfProgram programType)
        {
            string dir = "Scan";

            var oWebDAVHelper = new Helpers.WebDAVHelper(_cfg);
            oWebDAVHelper.DownloadScanFilesReceiver(dir, programType).Wait();
        }

        /// <summary>
        /// An empty or null result means there is no setup to run. SenderCheckForUpdate treats any
        /// other value as the path of the file to start.
        /// </summary>
        private string DownloadSetupSender(string strLocalDirPath, TypeOfProgram programType)
        {
            string dir = "";

            var oWebDAVHelper = new Helpers.WebDAVHelper(_cfg);
            var task = oWebDAVHelper.DownloadSetupSender(dir, strLocalDirPath, programType);
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// As with the setup download, a non-empty result is taken as the path of a downloaded INI
        /// file.
        /// </summary>
        private string DownloadConfigSender(string strLocalDirPath, TypeOfProgram programType)
        {
            string dir = "";

            var oWebDAVHelper = new Helpers.WebDAVHelper(_cfg);
            var task = oWebDAVHelper.DownloadConfigSender(dir, strLocalDirPath, programType);
            task.Wait();
            return task.Result;
        }

        private void DownloadLicenseFile(string strLocalDirPath, TypeOfProgram programType)
        {
            string dir = "Settings";

            var oWebDAVHelper = new Helpers.WebDAVHelper(_cfg);
            oWebDAVHelper.DownloadLicenseFile(dir, strLocalDirPath).Wait();
        }

        private void SenderCheckForNewConfig(string strLocalDirPath, TypeOfProgram programType)
        {
            try
            {
                string strConfigFile = DownloadConfigSender(strLocalDirPath, programType);

                // Nothing is written when no config arrived, so the registry and the timer
                // intervals keep their current values.
                if (!string.IsNullOrEmpty(strConfigFile))
                {
                    WebDaemonConfig oWebDaemonConfig = new WebDaemonConfig();
                    oWebDaemonConfig.LoadFromINI(strConfigFile);

					using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
					{
						// CreateSubKey opens the key or creates it if it is missing, in the 64-bit
						// registry view that LoadSetting reads back.
						using (Microsoft.Win32.RegistryKey keyConfig = baseKey.CreateSubKey(@"SOFTWARE\xDRARIRAWebDaemon"))
						{
							oWebDaemonConfig.SaveToRegistry(keyConfig);
						}
					}

					// Reloads from the registry rather than copying oWebDaemonConfig, so the new
					// intervals are applied to the running timers as well.
					LoadSetting();
                }
            }
            catch (Exception ex)
            {
                _ = LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }
        }

		private bool SenderCheckForUpdate(string strLocalDirPath, TypeOfProgram programType)
        {
            try
            {
                string strSetupFile = DownloadSetupSender(strLocalDirPath, programType);

                if (!string.IsNullOrEmpty(strSetupFile))
                {
					// The setup is started with the argument "/S". Starting it does not wait for
					// it to finish.
					LogToFileWebDAV.LOGFILE._LogToFile("STARTE UPDATE " + strSetupFile, false);

                    // UPDATE
                    System.Diagnostics.Process.Start(strSetupFile, "/S");

                    // Only a started setup stops the timers; a failed start leaves them running.
                    _Stop();

                    return true;
				}
            }
            catch (Exception ex)
            {
                _ = LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }

            return false;
        }

        public void _Start()
        {
            try
            {
                LogToFileWebDAV.LOGFILE._LogToFile("DIENST STARTEN - LIBDLL From " + System.IO.File.GetCreationTime(STRFunct._AppPath() + "\\xDRARIRAWebDaemonLib.dll").ToString() + ", Version: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(), false);

                LoadSetting();

				SettingCommon.DRARIRALicenseClass.StartDRARIRALicense(STRFunct._AppPath(), GetLocalPath(TypeOfProgram.AssetDesk));

                // Cleared before the thread starts, so a _Stop during an earlier run does not
                // block this start.
                m_bIsTimerStoppedByEvent = false;

				m_oStartTimersThread = new Thread(() =>
				{
					try
					{
						var secondInterval = _cfg.GetTime;

						_downloadTimer = new System.Timers.Timer();
						_downloadTimer.Elapsed += new System.Timers.ElapsedEventHandler(DownloadTimerClient);
						_downloadTimer.AutoReset = true;
						// GetTime is in seconds, so 60 gives 60000 ms. A value of 0 gives Interval
						// 0, which System.Timers.Timer rejects with an exception; the catch below
						// logs it and no timer is scheduled.
						_downloadTimer.Interval = secondInterval * 1000;

                        // Each flag check lets a _Stop during a delay skip the remaining steps. In
                        // that case the timers exist but are never started.
                        if (!m_bIsTimerStoppedByEvent)
                            Thread.Sleep(10000);
                        if (!m_bIsTimerStoppedByEvent)
                            DownloadTimerClient(null, null);

                        if (!m_bIsTimerStoppedByEvent)
                            Thread.Sleep(5000);

						secondInterval = _cfg.PushTime;

						_uploadTimer = new System.Timers.Timer();
						_uploadTimer.Elapsed += new System.Timers.ElapsedEventHandler(UploadTimerClient);
						_uploadTimer.AutoReset = true;
						_uploadTimer.Interval = secondInterval * 1000;

                        // The upload timer is likewise started only by this call's finally block.
                        if (!m_bIsTimerStoppedByEvent)
                            UploadTimerClient(null, null);
					}
					catch (Exception ex)
					{
						_ = LogToFileWebDAV.LOGFILE._LogToFile(ex);
					}
				});

				m_oStartTimersThread.Start();
            }
            catch (Exception ex)
            {
                _ = LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }
        }

        private void LoadSetting()
        {
            // Filled before it replaces _cfg, so the other timer's thread never reads a half-loaded
            // config.
            var oCfg = new WebDaemonConfig();

			using (Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
			{
				using (Microsoft.Win32.RegistryKey? keyConfig = baseKey.OpenSubKey(@"SOFTWARE\xDRARIRAWebDaemon"))
				{
					// A missing key still replaces _cfg with defaults and returns early, so the
					// interval updates below are skipped.
					if (keyConfig == null)
					{
						_ = LogToFileWebDAV.LOGFILE._LogToFile("Missing Registrysetting HKEY_LOCAL_MACHINE\\SOFTWARE\\xDRARIRAWebDaemon", false);
						_cfg = oCfg;
						return;
					}

					oCfg.LoadFromRegistry(keyConfig);
					_cfg = oCfg;
				}
			}

			// Missing credentials are only logged. Loading goes on, and the transfers run with the
			// incomplete config.
			if (_cfg.Url == null || _cfg.User == null || _cfg.Pwd == null)
			{
				_ = LogToFileWebDAV.LOGFILE._LogToFile("Missing Registrysetting URL, User or Password under HKEY_LOCAL_MACHINE\\SOFTWARE\\xDRARIRAWebDaemon", false);
			}

			// On the first call from _Start the timers are still null. Later calls, made after a
			// config download, push the new seconds into the timers that are already running.
			if (_downloadTimer != null)
				_downloadTimer.Interval = _cfg.GetTime * 1000;
			if (_uploadTimer != null)
				_uploadTimer.Interval = _cfg.PushTime * 1000;
		}

		public void _Stop()
        {
            try
            {
                // Set before the timers stop, so a callback still in progress sees it in its
                // finally block and does not restart its timer.
                m_bIsTimerStoppedByEvent = true;

                if (_uploadTimer != null)
                    _uploadTimer.Stop();
                if (_downloadTimer != null)
                    _downloadTimer.Stop();
            }
            catch (Exception ex)
            {
                _ = LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }

			// Logged even if stopping a timer threw.
			LogToFileWebDAV.LOGFILE._LogToFile("DIENST GESTOPPT", false);
		}

		private void UploadTimerClient(object? sender, System.Timers.ElapsedEventArgs? e)
        {
			// Stopping first prevents overlapping runs even though AutoReset is true. The next
			// tick then comes one full interval after this run ends.
			if (_uploadTimer != null)
				_uploadTimer.Stop();

			try
            {
				// Without a valid license, only the demo notice is uploaded, whatever the daemon
				// type.
				if (SettingCommon.DRARIRALicenseClass.ms_bIsDemoVersion || SettingCommon.DRARIRALicenseClass.ms_bIsLicenseExpired)
				{
					LogToFileWebDAV.LOGFILE._LogToFile("Upload Intervall erreicht -> UploadDemoFile", false);
					UploadDemoFile(_cfg.WebDaemonType);
				}
				else
				{
                    var strLocalDirPath = GetLocalPath(TypeOfProgram.AssetDesk);

					switch (_cfg.WebDaemonType)
					{
						case TypeOfWebDaemon.Sender:
							LogToFileWebDAV.LOGFILE._LogToFile("Upload Intervall erreicht -> UploadEventFilesSender", false);
							UploadEventFilesSender(TypeOfProgram.AssetDesk, strLocalDirPath);

							break;
						case TypeOfWebDaemon.Receiver:
							LogToFileWebDAV.LOGFILE._LogToFile("Upload Intervall erreicht -> UploadEventFilesReceiver", false);
							// Settings upload has no catch of its own, so a failure there skips
							// the config and setup uploads for this tick. Config and setup are
							// read from the program's own base directory.
							UploadSettingsFilesReceiver(TypeOfProgram.AssetDesk, strLocalDirPath);
							UploadConfigReceiver(TypeOfProgram.AssetDesk, AppDomain.CurrentDomain.BaseDirectory);
							UploadSetupReceiver(TypeOfProgram.AssetDesk, AppDomain.CurrentDomain.BaseDirectory);

							break;
					}
				}
			}
			catch (Exception ex)
            {
                _ = LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }

            finally
            {
                // The timer restarts even after a failed run, but not once _Stop has set the flag.
                if (!m_bIsTimerStoppedByEvent)
                    _uploadTimer?.Start();
            }
		}

        private void DownloadTimerClient(object? sender, System.Timers.ElapsedEventArgs? e)
        {
			if (_downloadTimer != null)
				_downloadTimer.Stop();

			try
            {
                // Stays empty on a Receiver, which never uses it.
                string strLocalDirPath = "";

				if (_cfg.WebDaemonType == TypeOfWebDaemon.Sender)
                {
                    strLocalDirPath = GetLocalPath(TypeOfProgram.AssetDesk);

                    // Runs before the update check, so a new config is already in the registry and
                    // in _cfg when a setup is launched.
                    SenderCheckForNewConfig(strLocalDirPath, TypeOfProgram.AssetDesk);

					// The return still runs the finally block, but the flag set by _Stop keeps the
					// timer stopped.
					if (SenderCheckForUpdate(strLocalDirPath, TypeOfProgram.AssetDesk))
					{
                        // UPDATE - Lib kann überschrieben sein.
                        // Programm kann auch im Update enthalten sein, also nicht noch eigene Bestandteile anfassen....
                        // Im Update wird nur die Lib geupdated, der WebDaemonService Starter nicht......
						return;
					}

					// CheckIsLicenseExpired is called here and the expired flag is read below. If
					// a license file arrives, the restarted license check can switch this same
					// tick into licensed mode.
					if (SettingCommon.DRARIRALicenseClass.ms_bIsDemoVersion ||
                        SettingCommon.DRARIRALicenseClass.CheckIsLicenseExpired())
                    {
                        LogToFileWebDAV.LOGFILE._LogToFile("DEMO Modus oder Lizenz abgelaufen -> DownloadLicenseFile to \"" + strLocalDirPath + "\"", false);
                        DownloadLicenseFile(strLocalDirPath, TypeOfProgram.AssetDesk);
						SettingCommon.DRARIRALicenseClass.StartDRARIRALicense(STRFunct._AppPath(), GetLocalPath(TypeOfProgram.AssetDesk));
					}
				}

                // A Receiver never downloads a license file, so it relies on the flags set at
                // start-up.
                if (!SettingCommon.DRARIRALicenseClass.ms_bIsDemoVersion && !SettingCommon.DRARIRALicenseClass.ms_bIsLicenseExpired)
                {
                    LogToFileWebDAV.LOGFILE._LogToFile("LIZENZIERTER Modus", false);

                    switch (_cfg.WebDaemonType)
                    {
                        case TypeOfWebDaemon.Sender:
                            LogToFileWebDAV.LOGFILE._LogToFile("Intervall erreicht -> DownloadSettingsFilesSender", false);
                            // On a Sender this receives the local folder set above.
                            DownloadSettingsFilesSender(TypeOfProgram.AssetDesk, strLocalDirPath);
                            break;
                        case TypeOfWebDaemon.Receiver:
                            LogToFileWebDAV.LOGFILE._LogToFile("Intervall erreicht -> DownloadFilesReceiver", false);
                            DownloadFilesReceiver(TypeOfProgram.AssetDesk);
                            break;
                    }
                }
                else
                {
                    LogToFileWebDAV.LOGFILE._LogToFile("DEMO Modus", false);
                }
            }
            catch (Exception ex)
			{
				_ = LogToFileWebDAV.LOGFILE._LogToFile(ex);
			}
            finally
            {
				// A run that returned early because of an update also ends here, and the set flag
				// stops the restart.
				if (!m_bIsTimerStoppedByEvent)
					_downloadTimer?.Start();
			}
        }
    }
}
