/*
 * Reads a license file named DRARIRAWebDaemon.dat, checks that its company name and expiration
 * date match an encrypted checksum stored with them, and exposes the outcome as demo and expiry
 * flags. StartDRARIRALicense is the entry point: it sets the file path, calls _Decrypt to fill the
 * company and date fields and verify them, and on success calls CheckIsLicenseExpired to evaluate
 * the date. The instance fields are the shared state between these steps, so _Decrypt must run
 * before CheckIsLicenseExpired has a date to parse. Two locations are tried in order: the given
 * asset-desk directory first, then the program directory.
 */
using System;
using System.IO;
using System.Globalization;
using System.Text;
using System.Security.Cryptography;
using Microsoft.VisualBasic;
using DRARIRA.CommonFunct.Classes;
using DRARIRA.CryptoClassLibrary;

namespace xDRARIRAWebDaemonLib {
    public class DRARIRALicenseWebDaemon {
        /// <summary>
        /// Set by StartDRARIRALicense before each _Decrypt call, which reads whatever path is
        /// stored here.
        /// </summary>
        private string fstrLicenseFileName = "";
        private string fstrCompany = "";
        /// <summary>
        /// Kept as raw text from the file and parsed only in CheckIsLicenseExpired.
        /// </summary>
        private string fstrExpirationDate = "";
        /// <summary>
        /// Starts true, so an instance counts as demo until a license file passes _Decrypt.
        /// </summary>
        private bool fbIsDemoVersion = true;
        private bool fbIsLicenseExpired = false;


        public string ms_strCompany {
            get {
                return fstrCompany;
            }
            set {
                fstrCompany = value;
            }
        }

        public string ms_strExpirationDate {
            get {
                return fstrExpirationDate;
            }
            set {
                fstrExpirationDate = value;
            }
        }

        public bool ms_bIsDemoVersion {
            get {
                return fbIsDemoVersion;
            }
            set {
                fbIsDemoVersion = value;
            }
        }

        public bool ms_bIsLicenseExpired {
            get {
                return fbIsLicenseExpired;
            }
            set {
                fbIsLicenseExpired = value;
            }
        }

        /// <summary>
        /// Joined with the company name read from the file to form the decryption key, so the key
        /// differs for each company.
        /// </summary>
        private const string fPrivateKey = "PRIVATE_KEY_PLACEHOLDER";

        /// <summary>
        /// Resets demo mode but not the expiry flag, then tries the asset-desk file; the
        /// program-directory file is read only if the first attempt left the instance in demo mode
        /// or expired, and its values then overwrite the fields.
        /// </summary>
        public void StartDRARIRALicense(string strProgrammPath, string strLocalXFCSCOMAssetDeskPath) {
            fbIsDemoVersion = true;

            // wenn Pfad und File vorhanden, Lizenz lesen und überpfüfen
            if (strLocalXFCSCOMAssetDeskPath != "" &&
                Directory.Exists(strLocalXFCSCOMAssetDeskPath) &&
                File.Exists(strLocalXFCSCOMAssetDeskPath + "\\DRARIRAWebDaemon.dat")) {
                fstrLicenseFileName = strLocalXFCSCOMAssetDeskPath + "\\DRARIRAWebDaemon.dat";

                if (_Decrypt() == true) {
                    fbIsDemoVersion = false;
                    CheckIsLicenseExpired();
                }
            }
                
            // wenn fbIsDemoVersion == true, Local Directory überprüfen
            if (fbIsDemoVersion || fbIsLicenseExpired) {
                // wenn Programmverzeichnis nicht übergeben, Programmpfad verwenden
                if (strProgrammPath == "") {
                    strProgrammPath = STRFunct._AppPath();
                }

                if (File.Exists(strProgrammPath + "\\DRARIRAWebDaemon.dat")) {
                    fstrLicenseFileName = strProgrammPath + "\\DRARIRAWebDaemon.dat";

                    if (_Decrypt() == true) {
                        fbIsDemoVersion = false;
                        CheckIsLicenseExpired();
                    }
                }
            }
        }

        /// <summary>
        /// The initial one-year-ahead value of dte is always overwritten by TryParse. If the date
        /// text does not parse, for example when it is empty, the flag keeps its previous value.
        /// Parsing uses the current culture; a parsed date earlier than now, such as a past
        /// year-end, sets the flag to true.
        /// </summary>
        public bool CheckIsLicenseExpired() {
            // Überprüfung des Ablaufdatum
            DateTime dte = System.DateTime.Now.AddYears(1);
            if (DateTime.TryParse(fstrExpirationDate, out dte)) {
                if (dte < DateTime.Now) {
                    fbIsLicenseExpired = true;
                }
                else {
                    fbIsLicenseExpired = false;
                }
            }

            return fbIsLicenseExpired;
        }

        /// <summary>
        /// Reads only the first line, expected as "company;date;checksum", and splits it at ";"
        /// with _GetParameter. It rebuilds "company;date;", hashes it with MD5 and compares the hex
        /// result to the decrypted third field. It returns true only on an exact match; a missing
        /// file, a mismatch or any exception gives false. The company and date fields stay set even
        /// when the check fails.
        /// </summary>
        public bool _Decrypt() {
            bool functionReturnValue = false;

            try {
                if (File.Exists(fstrLicenseFileName)) {
                    StreamReader oReadStream = null;

                    try {
                        string strLine = "";

                        oReadStream = new StreamReader(
                              fstrLicenseFileName,
                              System.Text.Encoding.UTF8);

                        CultureInfo culDE = new CultureInfo("de-DE", true);

                        strLine = oReadStream.ReadLine();

                        fstrCompany = STRFunct._GetParameter(ref strLine, ";");
                        fstrExpirationDate = STRFunct._GetParameter(ref strLine, ";");
                        string strCryptedLine = STRFunct._GetParameter(ref strLine, ";");

                        string strHandrivertes = fstrCompany +
                                                  ";" + fstrExpirationDate +
                                                    ";";

                        // Pruefsumme und Lizenzschlüssel decrypten
                        // der Private Key besteht aus dem festen Private Key und dem Firmenname
                        strCryptedLine = CryptoEngine.Decrypt(strCryptedLine, fPrivateKey + ms_strCompany);

                        MD5CryptoServiceProvider x = new MD5CryptoServiceProvider();

                        // die implicit 0x00 am Ende zu den Daten hinzufügen
                        byte[] bs = Encoding.ASCII.GetBytes(strHandrivertes + "\0");
                        bs = x.ComputeHash(bs);
                        StringBuilder s = new StringBuilder();

                        foreach (byte b in bs) {
                            // b.ToString("X") yields one digit for values under 16, so each byte
                            // is filled to two characters, for example 0x0A gives "0A", making 32
                            // uppercase hex digits for the 16-byte hash.
                            s.Append(STRFunct._PreFill(b.ToString("X"), 2, "0"));
                        }

                        // The comparison is case-sensitive, so the decrypted checksum must be
                        // uppercase hex.
                        if (s.ToString() != strCryptedLine) {
                            LogToFileWebDAV.LOGFILE._LogToFile("Verschlüsselung vorn mit hinten nicht identisch", false);
                            // Lizenz falsch
                            return false;
                        }
                        functionReturnValue = true;
                    }
                    catch (Exception exp) {
                        LogToFileWebDAV.LOGFILE._LogToFile("Lese Datei FEHLER: " + exp.ToString(), false);
                    }
                    finally {
                        // The finally block also runs on the early return false, so the reader is
                        // closed on every path.
                        if (oReadStream != null) {
                            oReadStream.Close();
                        }
                    }
                }
            }
            catch (System.Exception exp) {
                // Catches exceptions raised outside the inner try, such as from File.Exists.
                LogToFileWebDAV.LOGFILE._LogToFile(exp);
            }


            return functionReturnValue;
        }

    }
}
