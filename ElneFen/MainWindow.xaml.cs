/*
 * Shows the web daemon settings for editing and writes them back to the registry. The settings
 * come from an INI file beside the executable or, if there is none, from the 64-bit HKLM registry
 * key. One label and one editing control are cloned per setting from hidden template controls in
 * two grids. Each value control carries its settings entry in Tag, so UpdateConfig can copy edited
 * values back into _config. Both Connection Test and Save call UpdateConfig first; Save then
 * writes the whole configuration and offers to restart the Windows service.
 */
using DRARIRA.CommonFunct;
using DRARIRA.WindowsServiceFunct;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Xml;
using System.IO;

using Microsoft.Win32;

namespace ElneFen
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Shared by all methods: it is loaded once, the controls are built from its entries, and
        /// edits are written back into those same entry objects.
        /// </summary>
        xDRARIRAWebDaemonLib.WebDaemonConfig _config = new xDRARIRAWebDaemonLib.WebDaemonConfig();

        public MainWindow()
        {

            InitializeComponent();

            // Must run before BuildUI, which enumerates _config.Values; in the other order the
            // controls would be built from an unloaded configuration.
            LoadConfig();

            BuildUI();
        }

        private void LoadConfig()
        {
            try
            {

                // The INI file takes precedence: when it exists, the registry is not read at all.
                if (File.Exists(GetAppPath() + "WebDaemonConfig.ini"))
                {
                    _config.LoadFromINI(GetAppPath() + "WebDaemonConfig.ini");
                }
                else
                {
                    // The 64-bit view is forced so a 32-bit process reads the same key as a 64-bit
                    // one. If the key is missing, _config keeps whatever it had after
                    // construction.
                    using (RegistryKey keyLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    {
                        using (RegistryKey keyConfig = keyLM.OpenSubKey("SOFTWARE\\xDRARIRAWebDaemon"))
                        {
                            if (keyConfig != null)
                            {
                                _config.LoadFromRegistry(keyConfig);

                            }
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                //occurs if permissions are not set or on non-elevated execution, read only is no problem
                xDRARIRAWebDaemonLib.LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }
        }


        /// <summary>
        /// Template controls sit in the same grids as the generated ones, so they are collapsed
        /// first. Each clone is then made visible explicitly.
        /// </summary>
        private void BuildUI()
        {
            HideTemplateControls(gridLabels.Children);
            HideTemplateControls(gridValues.Children);

            // Both grids receive exactly one new child per non-excluded entry, in the same order,
            // so the nth generated label belongs to the nth generated value control.
            foreach (xDRARIRAWebDaemonLib.WebDaemonConfig.CfgValue cfgEntry in _config.Values)
            {

                //exclude some confgs from being displayed
                if (IsExcluded(cfgEntry))
                    continue;


                BuildLabel(cfgEntry);
                BuildValueTypeControl(cfgEntry);

            }

        }

        private void UpdateConfig()
        {
            // The loop casts every child of gridValues to Control. Collapsed templates and
            // children without a Tag are skipped, so only the generated controls are read.
            foreach (Control ctrl in gridValues.Children)
            {

                if (ctrl.Visibility != Visibility.Visible)
                    continue;

                if (ctrl.Name.StartsWith("template"))
                    continue;

                if (ctrl.Tag == null)
                    continue;

                ((xDRARIRAWebDaemonLib.WebDaemonConfig.CfgValue)ctrl.Tag).SetValue(GetValueFromControl(ctrl), false);

            }

        }


        private bool IsExcluded(xDRARIRAWebDaemonLib.WebDaemonConfig.CfgValue cfgEntry)
        {

            // An excluded entry gets neither a label nor a control. UpdateConfig therefore never
            // touches it, and its loaded value in _config stays as it was.
            if (cfgEntry.Name == "WebDaemonType")
                return true;

            return false;
        }


        private void HideTemplateControls(UIElementCollection uiElements)
        {

            foreach (Control ctrl in uiElements)
            {
                if (ctrl.Name.StartsWith("template"))
                    ctrl.Visibility = Visibility.Collapsed;

            }
        }


        private void BuildLabel(xDRARIRAWebDaemonLib.WebDaemonConfig.CfgValue cfgEntry)
        {
            Label label = CloneControl(templateLabel1);
            label.Visibility = Visibility.Visible;
            // The caption is followed by a colon, for example a caption "Server" is shown as
            // "Server:".
            label.Content = cfgEntry.Caption + ":";

            gridLabels.Children.Add(label);
        }

        private void BuildValueTypeControl(xDRARIRAWebDaemonLib.WebDaemonConfig.CfgValue cfgEntry)
        {

            Control ctrl;

            // Type.Name of System.Boolean is "Boolean", so only boolean settings get a check box.
            // Every other type is edited as text.
            if (cfgEntry.ValueType.Name == "Boolean")
            {
                ctrl = BuildCheckBox(cfgEntry);
            }
            else
            {
                // Entries marked Encrypted get a PasswordBox, so their text is masked while
                // editing.
                ctrl = cfgEntry.Encrypted ? BuildPasswordBox(cfgEntry) : BuildTextBox(cfgEntry);
            }

            ctrl.Visibility = Visibility.Visible;
            ctrl.Name = cfgEntry.Name;
            // Tag is the only link from a control back to its setting; UpdateConfig relies on it
            // to write the value back.
            ctrl.Tag = cfgEntry;

            gridValues.Children.Add(ctrl);

        }

        private object GetValueFromControl(Control ctrl)
        {

            if (ctrl is TextBox)
                return (ctrl as TextBox).Text;

            if (ctrl is PasswordBox)
                return (ctrl as PasswordBox).Password;

            // IsChecked is a nullable bool, so the value handed to SetValue is boxed as bool?. Any
            // other control type yields null.
            if (ctrl is CheckBox)
                return (ctrl as CheckBox).IsChecked;

            return null;
        }

        private Control BuildTextBox(xDRARIRAWebDaemonLib.WebDaemonConfig.CfgValue cfgEntry)
        {

            TextBox txt = CloneControl(templateTextBox);
            txt.Text = cfgEntry.GetValue();

            return txt;
        }

        private Control BuildPasswordBox(xDRARIRAWebDaemonLib.WebDaemonConfig.CfgValue cfgEntry)
        {
            PasswordBox pwd = CloneControl(templatePasswordBox);
            pwd.Password = cfgEntry.GetValue();

            return pwd;
        }


        private Control BuildCheckBox(xDRARIRAWebDaemonLib.WebDaemonConfig.CfgValue cfgEntry)
        {
            CheckBox chk = CloneControl(templateCheckBox);
            chk.IsChecked = cfgEntry.GetValue<bool>(false);

            return chk;
        }


        private T CloneControl<T>(T control) where T : System.Windows.Controls.Control
        {

            // Round-tripping through XAML produces a new, independent instance with the template's
            // serialized properties. This is needed because a WPF element can belong to only one
            // parent. XamlWriter does not serialize event handlers or bindings, so the clones
            // carry neither.
            string controlXamlDef = XamlWriter.Save(control);
            XmlReader xmlReader = XmlReader.Create(new StringReader(controlXamlDef));

            return (T)XamlReader.Load(xmlReader);

        }


        private void SaveConfigToRegistry()
        {
            try
            {

                using (RegistryKey keyLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                {
                    // Opens the key writable and creates it if it does not exist yet. Exceptions
                    // such as missing rights on HKLM end up in the log file and a message box.
                    RegistryKey keyConfig = keyLM.OpenSubKey("SOFTWARE\\xDRARIRAWebDaemon", true);
                    if (keyConfig == null)
                        keyConfig = keyLM.CreateSubKey("SOFTWARE\\xDRARIRAWebDaemon");

                    // The using block disposes the key whether it was opened or created.
                    using (keyConfig)
                    if (keyConfig != null)
                    {
                        _config.SaveToRegistry(keyConfig);

                        // The restart prompt appears only after SaveToRegistry has returned
                        // without throwing.
                        SaveConfigSucessfullyRestartService();
                    }

                }
            }
            catch (Exception ex)
            {
                xDRARIRAWebDaemonLib.LogToFileWebDAV.LOGFILE._LogToFile(ex);
                MessageBox.Show(this, ex.Message, Properties.Resources.Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SaveConfigSucessfullyRestartService()
        {
            try
            {
                // This must match the installed service name exactly, or the installed check fails
                // and only the plain saved message is shown.
                string serviceName = "DRARIRA Web Daemon Service";


                if (!ServiceFunct.IsServiceInstalled(serviceName))
                {
                    MessageBox.Show(this, Properties.Resources.MsgBoxDataSaved, Properties.Resources.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                MessageBoxResult result = MessageBox.Show(this, Properties.Resources.MsgBoxDataSavedRestartService, Properties.Resources.Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    // The service is stopped and then started so it rereads the saved settings.
                    // Failures here are only logged; no message box reports them.
                    ServiceFunct.StopService(serviceName);
                    ServiceFunct.StartService(serviceName);
                }

            }
            catch (Exception ex)
            {
                xDRARIRAWebDaemonLib.LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }
        }

        private string GetAppPath()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }



        private void btnConnectionTest_Click(object sender, RoutedEventArgs e)
        {
            bool connTest = false;
            string connTestMsg = "";

            try
            {

                // Copies the unsaved form values into _config so the test uses what is on screen.
                // These values stay in _config even if the user cancels afterwards.
                UpdateConfig();


                xDRARIRAWebDaemonLib.Helpers.WebDAVHelper webDAVHelper = new xDRARIRAWebDaemonLib.Helpers.WebDAVHelper(_config);
                connTestMsg = webDAVHelper.TestConnection();

                // TestConnection signals success with an empty string. Any other text is the
                // failure reason, and it is appended in quotes to the failure message.
                if (connTestMsg == string.Empty)
                    connTest = true;

            }
            catch (Exception ex)
            {
                // The exception message takes the place of the helper's reason text, so the user
                // still sees why the test failed.
                connTestMsg = ex.Message;
                xDRARIRAWebDaemonLib.LogToFileWebDAV.LOGFILE._LogToFile(ex);
            }


            if (connTest)
                MessageBox.Show(this, Properties.Resources.MsgBoxWebDAVSucessful, Properties.Resources.Title, MessageBoxButton.OK, MessageBoxImage.Information);
            else
                MessageBox.Show(this, Properties.Resources.MsgBoxWebDAVFailed + " \"" + connTestMsg + "\"", Properties.Resources.Title, MessageBoxButton.OK, MessageBoxImage.Error);

        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // The form values must be copied into _config before saving, or the registry would
            // receive the values as they were loaded.
            UpdateConfig();

            SaveConfigToRegistry();
        }


        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closing does not write anything to the registry; edits reach it only through Save.
            this.Close();
        }

    }
}
