/*
 * Keeps an INI file as its raw lines and rescans them on every lookup to find a section header and
 * the key lines under it, so a write touches only one line and leaves comments, blank lines and
 * order as they were. setValue replaces an existing key, inserts after the section's last key, or
 * appends a new section at the end. Changes stay in memory until Save is called. IniFileReader
 * wraps an IniFile read from disk and only reads, with key and section names matched
 * case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace xDRARIRAWebDaemonLib
{
    /// <summary>
    /// An INI file held as its lines, so that Save writes back comments and order unchanged.
    /// </summary>
    public class IniFile
    {
        private readonly string m_strFileName;
        private readonly List<string> m_oLines = new List<string>();

        public IniFile(string strFileName) : this(strFileName, false)
        {
        }

        /// <summary>With bEmpty the file is not read: the INI starts empty.</summary>
        public IniFile(string strFileName, bool bEmpty)
        {
            m_strFileName = strFileName;
            // A missing file yields an empty INI; Save later creates the file.
            if (!bEmpty && File.Exists(strFileName))
            {
                m_oLines.AddRange(File.ReadAllLines(strFileName));
            }
        }

        /// <summary>Reads the INI from oReader, which is closed.</summary>
        public IniFile(string strFileName, StreamReader oReader) : this(strFileName, true)
        {
            // The using closes oReader even if ReadLine throws.
            using (oReader)
            {
                string strLine;
                while ((strLine = oReader.ReadLine()) != null)
                {
                    m_oLines.Add(strLine);
                }
            }
        }

        private static bool IsSection(string strLine, out string strSection)
        {
            strLine = strLine.Trim();
            // Needs at least two characters with brackets at both ends, so "[Asset.Desk]" gives
            // "Asset.Desk", "[ x ]" gives "x", and "[]" gives an empty section name.
            strSection = strLine.Length > 1 && strLine[0] == '[' && strLine[strLine.Length - 1] == ']' ? strLine.Substring(1, strLine.Length - 2).Trim() : null;
            return strSection != null;
        }

        /// <summary>The keys of a section with the indexes of their lines; iSection is -1 for a missing section.</summary>
        private List<KeyValuePair<string, int>> GetSectionLines(string strSection, StringComparison comparison, out int iSection)
        {
            var oKeys = new List<KeyValuePair<string, int>>();
            iSection = -1;
            for (int i = 0; i < m_oLines.Count; i++)
            {
                if (IsSection(m_oLines[i], out string strName))
                {
                    // Stops at the first header after the matched one, so only the first section
                    // with that name is searched; a later duplicate section is never seen.
                    if (iSection >= 0)
                    {
                        break;
                    }
                    if (string.Equals(strName, strSection, comparison))
                    {
                        iSection = i;
                    }
                }
                else if (iSection >= 0)
                {
                    string strLine = m_oLines[i].TrimStart();
                    int iEquals = strLine.IndexOf('=');
                    // Skips lines without '=', lines starting with '=' (empty key) and lines
                    // starting with ';' or '#'.
                    if (iEquals > 0 && strLine[0] != ';' && strLine[0] != '#')
                    {
                        oKeys.Add(new KeyValuePair<string, int>(strLine.Substring(0, iEquals).Trim(), i));
                    }
                }
            }
            return oKeys;
        }

        private int FindKey(string strSection, string strKey, bool bCaseSensitive)
        {
            var comparison = bCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // When a key appears twice, the first line wins; -1 means the key or section is
            // missing.
            return GetSectionLines(strSection, comparison, out _).Where(k => string.Equals(k.Key, strKey, comparison)).Select(k => k.Value).DefaultIfEmpty(-1).First();
        }

        /// <summary>The value of the key, "" when the key or the section is missing.</summary>
        public string getValue(string strSection, string strKey, bool bCaseSensitive)
        {
            int i = FindKey(strSection, strKey, bCaseSensitive);
            // Takes everything after the first '=', so "SET1 = a=b" returns "a=b".
            return i < 0 ? "" : m_oLines[i].Substring(m_oLines[i].IndexOf('=') + 1).Trim();
        }

        public void setValue(string strSection, string strKey, string strValue)
        {
            string strLine = strKey + "=" + strValue;
            // The match ignores case, but the line is rewritten with strKey as given, so "set1"
            // replaces "SET1=..." and changes the stored key's case.
            int i = FindKey(strSection, strKey, false);
            if (i >= 0)
            {
                m_oLines[i] = strLine;
                return;
            }
            var oKeys = GetSectionLines(strSection, StringComparison.OrdinalIgnoreCase, out int iSection);
            if (iSection < 0)
            {
                // A missing section is appended at the end of the file with the key as its only
                // line.
                m_oLines.Add("[" + strSection + "]");
                m_oLines.Add(strLine);
            }
            else
            {
                // Inserts right after the last key line, so comments or blank lines that follow it
                // stay below; with no keys it goes straight under the header.
                m_oLines.Insert(oKeys.Count > 0 ? oKeys.Last().Value + 1 : iSection + 1, strLine);
            }
        }

        public void deleteValue(string strSection, string strKey, bool bCaseSensitive)
        {
            int i = FindKey(strSection, strKey, bCaseSensitive);
            if (i >= 0)
            {
                // Only the first matching line is removed; a duplicate key becomes visible
                // afterwards.
                m_oLines.RemoveAt(i);
            }
        }

        /// <summary>The keys of a section, in file order.</summary>
        public IEnumerable<string> GetKeys(string strSection)
        {
            return GetSectionLines(strSection, StringComparison.OrdinalIgnoreCase, out _).Select(k => k.Key);
        }

        public void Save()
        {
            // Overwrites the whole file with the held lines.
            File.WriteAllLines(m_strFileName, m_oLines);
        }

        /// <summary>Writes to oWriter and closes it, so that an encrypting writer writes its last block.</summary>
        public void Save(StreamWriter oWriter)
        {
            using (oWriter)
            {
                foreach (string strLine in m_oLines)
                {
                    oWriter.WriteLine(strLine);
                }
            }
        }
    }

    /// <summary>Read access to an INI file such as Applications.ini.</summary>
    public class IniFileReader
    {
        private readonly IniFile m_oIniFile;

        public IniFileReader(string strFileName)
        {
            m_oIniFile = new IniFile(strFileName);
        }

        public string IniReadValue(string strSection, string strKey)
        {
            return m_oIniFile.getValue(strSection, strKey, false);
        }

        public IEnumerable<string> GetEntryNames(string strSection)
        {
            return m_oIniFile.GetKeys(strSection);
        }

        public string GetEntryValue(string strSection, string strEntry)
        {
            return m_oIniFile.getValue(strSection, strEntry, false);
        }
    }
}
