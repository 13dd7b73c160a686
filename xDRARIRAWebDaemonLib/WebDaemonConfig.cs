/*
 * Holds the daemon settings as named text entries that can be loaded from and saved to the
 * registry, an encrypted INI file or a key/value dictionary. Each public property reads and writes
 * its own entry, which is created on first access with the property name as key through
 * CallerMemberName. The constructor touches every property once, so the dictionary is complete
 * before any load or save. Encrypted entries keep their text in _PasswordEncode form and decode it
 * on read. Registry and INI loads copy the stored text as it is, while dictionary loads and
 * property setters encode it.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using xDRARIRAWebDaemonLib;

namespace xDRARIRAWebDaemonLib
{
    public class WebDaemonConfig
    {
        /// <summary>
        /// One setting: its stored text plus name, caption, declared type, encryption flag and
        /// default. _value always holds the stored form, which is encoded for encrypted entries.
        /// </summary>
        public class CfgValue
        {
            private string _value;
            public string Name { get; private set; }
            public string Caption { get; private set; }
            public bool Encrypted { get; private set; }
            public Type ValueType { get; private set; }
            public string DefaultValue {get;private set;}
            /// <summary>
            /// The caption falls back to the name when none is given.
            /// </summary>
            internal CfgValue(string name, Type valueType = null
                , string caption = null, bool encrypted = false
                , string defaultValue = null)
            {
                Name = name;
                Caption = String.IsNullOrEmpty(caption) ? name : caption;
                Encrypted = encrypted;
                ValueType = valueType;

                DefaultValue = defaultValue;
            }

            /// <summary>
            /// Encrypted entries are decoded on every read; plain entries return the stored text,
            /// which may be null.
            /// </summary>
            public string GetValue()
            {

                if (Encrypted)
                {
                    return GetDecryptValue();
                }
                return _value;
            }
            /// <summary>
            /// Converts the text with the TypeDescriptor converter for T using the invariant
            /// culture; empty text or a failed conversion returns defaultValue. For booleans "1"
            /// and "0" become True and False, so "1" reads as true. The replace acts on every
            /// digit, so "10" fails and yields the default.
            /// </summary>
            public T GetValue<T>(T defaultValue)
            {
                try
                {
                    if (String.IsNullOrEmpty(GetValue()))
                        return defaultValue;

                    var converter = TypeDescriptor.GetConverter(typeof(T));
                    var value = GetValue();
                    if (converter is BooleanConverter)
                        value = value.Replace("1", "True").Replace("0", "False");
                    
                    return (T)converter.ConvertFromString(null, CultureInfo.InvariantCulture, value);
                }
                catch
                {
                    return defaultValue;
                }

            }

            /// <summary>
            /// Null clears the entry. ignoreEncryption stores text that is already encoded without
            /// encoding it again, which loads from storage rely on.
            /// </summary>
            public void SetValue(object value, Boolean ignoreEncryption = false)
            {
                if (value == null)
                {
                    _value = null;
                    return;
                }

                if (Encrypted && !ignoreEncryption)
                {
                    SetEncryptValue(value);
                }
                else
                {
                    _value = value.ToString();
                }
            }

            /// <summary>
            /// Registry text is already in stored form, hence ignoreEncryption. DefaultValue is
            /// used only here, when the key has no value with this name.
            /// </summary>
            internal void LoadFromRegistry(RegistryKey regKey)
            {
                var regValue = regKey.GetValue(Name, DefaultValue);
                SetValue(regValue, true);
            }

            /// <summary>
            /// Null entries are skipped, leaving any existing registry value as it is.
            /// </summary>
            internal void SaveToRegistry(RegistryKey regKey)
            {
                if (_value != null)
                {
                    regKey.SetValue(Name, _value);
                }
            }

            /// <summary>
            /// Reads the stored form straight into _value without encoding, matching SaveToINI,
            /// which writes it out unchanged.
            /// </summary>
            internal void LoadFromINI(IniFile cfg, string section)
            {
                _value = cfg.getValue(section, Name, false);
            }

            internal void SaveToINI(IniFile cfg, string section)
            {
                cfg.setValue(section, Name, _value);
            }

            private string GetDecryptValue()
            {
                return STRFunct._PasswordDecode(_value);
            }

            private void SetEncryptValue(object value)
            {
                _value = STRFunct._PasswordEncode(value.ToString());
            }
        }

        /// <summary>
        /// Every entry is read from and written to this one INI section.
        /// </summary>
        private const string _iniSection = "Settings";
        /// <summary>
        /// Keyed by the lower-cased property name, so lookups ignore case.
        /// </summary>
        private Dictionary<string, CfgValue> _values;

        /// <summary>
        /// Returns a new list on each call; changing the list does not change the config, but the
        /// entries in it are shared.
        /// </summary>
        public List<CfgValue> Values
        {
            get { return _values.Values.ToList(); }
        }

        /// <summary>
        /// Each getter registers its entry on first call with caption, type and default. Setters
        /// call GetCfgValue without these and rely on the constructor having created the entry
        /// already; otherwise the entry would get the property name as caption and type String.
        /// </summary>
        public string Url
        {
            get { return GetCfgValue(caption: "URL").GetValue(); }
            set { GetCfgValue().SetValue(value); }
        }

        public string BaseDir
        {
            get { return GetCfgValue(caption: "Basisverzeichnis", defaultValue: "Asset.Desk").GetValue(); }
            set { GetCfgValue().SetValue(value); }
        }

        public string User
        {
            get { return GetCfgValue(caption: "Benutzername").GetValue(); }
            set { GetCfgValue().SetValue(value); }
        }

        /// <summary>
        /// encrypted: true is passed in both getter and setter, so the flag is correct whichever
        /// runs first.
        /// </summary>
        public string Pwd
        {
            get { return GetCfgValue(caption: "Passwort", encrypted: true).GetValue(); }
            set { GetCfgValue(encrypted: true).SetValue(value); }
        }

        public int PushTime
        {
            // Falls back to 60 seconds when the value is empty or not an integer.
            get { return GetCfgValue<int>(caption: "Intervall für Upload (Sek)").GetValue(60); }
            set { GetCfgValue().SetValue(value); }
        }

        public int GetTime
        {
            get { return GetCfgValue<int>(caption: "Intervall für Download (Sek)").GetValue(60); }
            set { GetCfgValue().SetValue(value); }
        }

        public TypeOfWebDaemon WebDaemonType
        {
            // Stored as an integer and read as 0 when missing or unreadable; the cast does not
            // check that the value is defined in the enum.
            get { return (TypeOfWebDaemon)GetCfgValue<int>(caption: "Web Daemon Typ").GetValue(0); }
            set { GetCfgValue().SetValue((int)value); }
        }
        public bool ProxyEnabled
        {
            get { return GetCfgValue<Boolean>(caption: "Proxy verwenden").GetValue(false); }
            set { GetCfgValue().SetValue(value); }
        }

        public string ProxyUser
        {
            get { return GetCfgValue(caption: "Proxy Benutzername").GetValue(); }
            set { GetCfgValue().SetValue(value); }
        }

        public string ProxyPwd
        {
            get { return GetCfgValue(caption: "Proxy Passwort", encrypted: true).GetValue(); }
            set { GetCfgValue(encrypted: true).SetValue(value); }
        }

        public string ProxyUrl
        {
            get { return GetCfgValue(caption: "Proxy URL").GetValue(); }
            set { GetCfgValue().SetValue(value); }
        }

        public int ProxyPort
        {
            get { return GetCfgValue<int>(caption: "Proxy Port").GetValue(0); }
            set { GetCfgValue().SetValue(value); }
        }

        /// <summary>
        /// Touching each property here fills _values, which every load, save and setter depends on.
        /// </summary>
        public WebDaemonConfig()
        {
            InitConfig();
        }

        private void InitConfig()
        {
            _values = new Dictionary<string, CfgValue>();

            // GetProperties also returns Values, whose getter only builds a list once _values
            // exists.
            var properties = this.GetType()
                .GetProperties();

            foreach (var p in properties)
            {
                p.GetValue(this, null);
            }
        }

        /// <summary>
        /// Keys are matched after removing slashes and lower-casing, so "/Url" sets url; unknown
        /// keys and empty values are ignored. Values go through SetValue with encryption, so plain
        /// passwords are encoded.
        /// </summary>
        public void LoadFromDictionary(Dictionary<string, string> valuePairs)
        {
            foreach (var kvp in valuePairs)
            {
                CfgValue cfgValue = null;
                
                if (_values.TryGetValue(kvp.Key.Replace("/", "").ToLower(), out cfgValue) && kvp.Value != String.Empty)
                {
                    cfgValue.SetValue(kvp.Value);
                }
            }
        }

        /// <summary>
        /// Every entry, including WebDaemonType, is read from the registry; SaveToRegistry below
        /// writes them back the same way.
        /// </summary>
        public void LoadFromRegistry(RegistryKey regKey)
        {
            foreach (var val in _values.Values)
            {
                val.LoadFromRegistry(regKey);
            }
        }

        public void SaveToRegistry(RegistryKey regKey)
        {
            foreach (var val in _values.Values)
            {
                val.SaveToRegistry(regKey);
            }
        }

        /// <summary>
        /// A missing file leaves the current values unchanged. The file is read through the
        /// Encryption decrypting reader and expects the format that SaveToINI writes.
        /// </summary>
        public void LoadFromINI(string filePath)
        {
            if (!File.Exists(filePath))
                return;
            var cfg = new IniFile(filePath, Encryption.GetDecryptStreamReader(new FileStream (filePath, FileMode.Open, FileAccess.Read)));
            foreach (var val in _values.Values)
            {
                if (IsExcluded(val))
                    continue;
                val.LoadFromINI(cfg, _iniSection);
            }
        }

        /// <summary>
        /// Builds the whole file anew and writes it through the Encryption encrypting writer,
        /// replacing any previous content.
        /// </summary>
        public void SaveToINI(string filePath)
        {
            var cfg = new IniFile(filePath, true);
            foreach (var val in _values.Values)
            {
                if (IsExcluded(val))
                    continue;
                val.SaveToINI(cfg, _iniSection);
            }
            cfg.Save(Encryption.GetEncryptStreamWriter(new FileStream(filePath,FileMode.Create, FileAccess.Write)));
        }

        /// <summary>
        /// WebDaemonType never goes to or comes from the INI file.
        /// </summary>
        private bool IsExcluded(CfgValue cfgEntry)
        {
            if (cfgEntry.Name == "WebDaemonType")
                return true;
            return false;
        }
        private void EncryptFile(string filePath)
        {
            using (var r = new StreamReader(filePath))
            using (var w = Encryption.GetEncryptStreamWriter(new FileStream(filePath, FileMode.Create, FileAccess.Write)))
            {
                string s = r.ReadToEnd();
                r.Close();
                w.Write(s);
                w.BaseStream.Flush();
                (w.BaseStream as System.Security.Cryptography.CryptoStream).FlushFinalBlock();
                w.Close();
            }
        }

        private void DecryptFile(string filePath)
        {
            string s;
            using (var r = Encryption.GetDecryptStreamReader(new FileStream(filePath, FileMode.Open, FileAccess.Read)))
            {
                s = r.ReadToEnd();
                r.Close();

                using (var w = new StreamWriter(filePath))
                {
                    w.Write(s);
                    w.Close();
                }
            }
        }

        /// <summary>
        /// String-typed shortcut for properties whose value is read as text.
        /// </summary>
        private CfgValue GetCfgValue([CallerMemberName] string name = "",
                                     string caption = null,
                                     bool encrypted = false,
                                     string defaultValue = null)
        {
            return GetCfgValue<String>(name: name, caption: caption, encrypted: encrypted, defaultValue: defaultValue);
        }

        /// <summary>
        /// name comes from CallerMemberName, so a call from a property uses that property's name.
        /// The first call creates the entry; later calls return it and ignore their caption,
        /// encryption and default arguments.
        /// </summary>
        private CfgValue GetCfgValue<T>([CallerMemberName] string name = "",
                                        string caption = null,
                                        bool encrypted = false,
                                        string defaultValue = null)
        {
            if (!_values.ContainsKey(name.ToLower()))
            {
                _values.Add(name.ToLower(), new CfgValue(name, typeof(T), caption: caption, encrypted: encrypted, defaultValue: defaultValue));
            }
            return _values[name.ToLower()];
        }
    }
}
