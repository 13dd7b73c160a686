/*
 * Static helpers that turn strings into numbers, dates and SQL literal fragments, split and pad IP
 * addresses, apply a reversible XOR hex encoding to passwords, find application folders and copy
 * data between streams and byte arrays. Most converters catch exceptions and return a fallback
 * such as 0, false, a fixed date, the input or an empty string, so callers must read those
 * fallbacks as "not parsed". _GetParameter is the shared tokenizer, and the IP helpers use it to
 * consume an address one dotted part at a time. _PasswordEncode and _PasswordDecode form a pair
 * whose output and input formats must match.
 */
using System;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace xDRARIRAWebDaemonLib
{
    public class STRFunct
    {
        /// <summary>
        /// Returns the code that Marshal.GetLastWin32Error holds for the last platform-invoke call
        /// that set it; passing it through Win32Exception and reading NativeErrorCode gives back
        /// the same number.
        /// </summary>
        public static int _GetLastError()
        {
            return new Win32Exception(Marshal.GetLastWin32Error()).NativeErrorCode;
        }
        [DllImport("kernel32.dll")]
        static extern int GetLastError();
        /// <summary>
        /// Looks up the system message text for a Win32 error code through Win32Exception.
        /// </summary>
        public static string _GetLastErrorText(int iErrorNumber)
        {
            return new Win32Exception(iErrorNumber).Message;
        }
        [Flags]
        enum KeyStates
        {
            None = 0,
            Down = 1,
            Toggled = 2
        }

        [DllImport("kernel32.dll")]
        static extern uint FormatMessage(uint dwFlags, IntPtr lpSource,
           uint dwMessageId, uint dwLanguageId, [Out] StringBuilder lpBuffer,
           uint nSize, IntPtr Arguments);
        

        /// <summary>
        /// Builds the value part of an SQL clause: an empty string becomes " NULL" (" Is NULL" when
        /// comparing), numbers get commas turned into dots, and text is quoted with any embedded
        /// quotes doubled. Example: ("3,5", true, true) gives " =3.5", and ("O'Neil", false, true)
        /// gives " = 'O''Neil'".
        /// </summary>
        public static string _CreateSQLFieldValueByValue(string strValue, bool bValueisInt, bool bAsCompare)
        {
            string r;
            // Only the empty string maps to NULL; whitespace is kept as a value.
            if (strValue == "")
            {
                r = " NULL";
                if (bAsCompare) r = " Is" + r;
                return r;
            }
            else
            {
                // Changing the comma to a dot keeps a decimal typed with a comma separator as one
                // SQL number.
                if (bValueisInt)
                    r = strValue.Replace(",", ".");
                else
                    r = " '" + _ReplaceInvertedComma(strValue) + "'";
                if (bAsCompare) r = " =" + r;
                return r;
            }
        }
        /// <summary>
        /// Case-insensitive substring test done by upper-casing both sides; an empty search value
        /// always matches because IndexOf returns 0.
        /// </summary>
        public static bool _CheckIsInStr(string strValue, string strSearchvalue)
        {
            if (strValue.ToUpper().IndexOf(strSearchvalue.ToUpper()) != -1)
                return true;
            return false;
        }
        /// <summary>
        /// Convert.ToInt64 uses the current culture; a null string converts to 0 and so counts as
        /// an integer.
        /// </summary>
        public static bool _CheckIsINT(string strValue)
        {
            try
            {
                System.Convert.ToInt64(strValue);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// The failure fallback is 1800-01-01. An integer string instead counts days after
        /// 1900-01-01, so "10" gives 1900-01-11.
        /// </summary>
        public static DateTime _ConvertToDATETIME(string strValue)
        {
            DateTime val = new DateTime(1800, 1, 1);
            try 
            {
                if (_CheckIsINT(strValue))
                {
                    try {
                        // Set before AddDays, so if ToInt32 or AddDays throws in the inner catch,
                        // the result is 1900-01-01 and not the 1800 fallback.
                        val = new DateTime(1900, 1, 1);
                        val = val.AddDays(System.Convert.ToInt32(strValue));
                    }
                    catch{}
                }
                else
                    val = System.Convert.ToDateTime(strValue);
            }
            catch { }
            return val;
        }
        /// <summary>
        /// Out-of-range or non-numeric input returns 0, which can't be told apart from a real "0".
        /// </summary>
        public static int _ConvertToINT(string strValue)
        {
            try
            {
                return System.Convert.ToInt32(strValue);
            }
            catch
            {
                return 0;

            }

        }
        /// <summary>
        /// Convert.ToBoolean accepts only "True" or "False" in any case, so "1", "yes" or other
        /// text gives false.
        /// </summary>
        public static bool _ConvertToBOOL(string strValue)
        {
            try
            {
                return System.Convert.ToBoolean(strValue);
            }
            catch
            {
                return false;

            }

        }
        /// <summary>
        /// Same fallback rule as _ConvertToINT, over the Int64 range.
        /// </summary>
        public static long _ConvertToINT64(string strValue)
        {
            try
            {
                return System.Convert.ToInt64(strValue);
            }
            catch
            {
                return 0;

            }

        }
        /// <summary>
        /// Splits on the separator and parses each piece as uint. Pieces that fail (empty,
        /// negative, non-numeric) become 0, so the array keeps one slot per piece: "1;x;3" with ';'
        /// gives {1, 0, 3}.
        /// </summary>
        public static uint[] _ConvertToINTArray(string strValue, char cSplitChar)
        {
            var _Result = Array.ConvertAll(strValue.Split(cSplitChar), 
                strChar => { uint.TryParse(strChar , out uint _retVal ); return _retVal; });

            return _Result;
        }

        /// <summary>
        /// This probe and the double and date probes below use current-culture Convert and report
        /// only whether it threw.
        /// </summary>
        public static bool _CheckIsDECIMAL(string strValue)
        {
            try
            {
                System.Convert.ToDecimal(strValue);
                return true;
            }
            catch
            {
                return false;
            }
        }
        public static bool _CheckIsDOUBLE(string strValue)
        {
            try
            {
                System.Convert.ToDouble(strValue);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Convert.ToDateTime returns DateTime.MinValue for a null string, so null passes this
        /// check.
        /// </summary>
        public static bool _CheckIsDateTime(string strValue)
        {
            try
            {
                System.Convert.ToDateTime(strValue);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Truncates in place through ref; strings that are already short enough are left
        /// unchanged.
        /// </summary>
        public static void _CorrectLenght(ref string strValue, int iMaxSize)
        {
            if (strValue.Length > iMaxSize)
                strValue = strValue.Substring(0, iMaxSize);
        }
        /// <summary>
        /// Rounds a memory size up to a tidy value. It picks a step of 8, 16, 32 or 64 by size,
        /// rounds size/step to the nearest whole count, then raises that count to the next multiple
        /// of 4. Example: 100 uses step 16, 6.25 rounds to 6 and is raised to 8, giving 128. For
        /// 1000, step 64 gives 15.625, which rounds to 16, already a multiple of 4, giving 1024.
        /// </summary>
        public static int _CorrectPhysMem(int iPhysMem)
        {
            double dRes;
            int i = 0;
            int i2 = 0;
            bool bFound = false;
            if (iPhysMem < 32)
                i = 8;
            else
                if (iPhysMem < 128)
                    i = 16;
                else
                    if (iPhysMem < 512)
                        i = 32;
                    else
                        i = 64;

            // Math.Round uses banker's rounding, so 4/8=0.5 becomes 0; a count of 0 skips the loop
            // and the method returns 0.
            dRes = System.Math.Round(System.Convert.ToDouble(iPhysMem) / i);
            if (dRes > i2)
                while (!bFound && i2 <= 192)
                {
                    if (dRes > i2 && dRes <= i2 + 4)
                    {
                        dRes = i2 + 4;
                        bFound = true;
                    }
                    else
                        i2 = i2 + 4;
                }

            return System.Convert.ToInt32(dRes * i);

        }
        /// <summary>
        /// Formats a 25-character product ID as five dash-separated groups of five; a shorter
        /// non-empty value makes Substring throw. A result containing "BBBBB" in any case is
        /// replaced by "Volume License", and null or empty input yields "".
        /// </summary>
        public static string _CorrectDigitalProductID(string sDigitalProductID)
        {
            string sRes = "";
            if (sDigitalProductID != "" && sDigitalProductID != null)
            {
                sRes = sDigitalProductID;
                sRes = sRes.Substring(0, 5) + "-" + sRes.Substring(5, 5) + "-" + sRes.Substring(10, 5) + "-" + sRes.Substring(15, 5) + "-" + sRes.Substring(20, 5);
            }
            if (_CheckIsInStr(sRes, "BBBBB"))
                sRes = "Volume License";
            return sRes;
        }
        /// <summary>
        /// Counts non-overlapping, case-sensitive occurrences by cutting the string after each
        /// match: "aXaXa" with "a" gives 3, and "aaa" with "aa" gives 1.
        /// </summary>
        public static int _GetCountOfString(string strValue, string strSearchvalue)
        {
            int i = 0;

            while (strValue.IndexOf(strSearchvalue) >= 0)
            {
                i = i + 1;
                strValue = strValue.Substring(strValue.IndexOf(strSearchvalue) + strSearchvalue.Length);
            }

            return i;
        }
        /// <summary>
        /// Pops the text before the first separator and leaves the remainder in strValue, so
        /// repeated calls walk a list: "a;b;c" with ";" returns "a" and leaves "b;c". With no
        /// separator the whole rest is returned and strValue becomes "", so callers can loop until
        /// it is empty.
        /// </summary>
        public static string _GetValueByParameter(ref string strValue, string strSearchvalue)
        {
            int i;
            string strRes = "";
            try
            {
                i = strValue.IndexOf(strSearchvalue);
                if (i > -1)
                {
                    strRes = strValue.Substring(0, i);
                    strValue = strValue.Substring(i + strSearchvalue.Length);
                }
                else
                {
                    strRes = strValue;
                    strValue = "";
                }
            }
            catch { }

            return strRes;
        }
        /// <summary>
        /// Returns what follows the last case-insensitive occurrence of strChar, e.g.
        /// "C:\dir\file.txt" with "\" gives "file.txt"; with no match the text comes back
        /// unchanged.
        /// </summary>
        public static string _GetStringByCharFROMRight(string strText, string strChar)
        {
            if (_CheckIsInStr(strText, strChar))
                return strText.Substring(strText.ToUpper().LastIndexOf(strChar.ToUpper()) + strChar.Length);
            return strText;
        }
        /// <summary>
        /// Returns the text before the first case-insensitive occurrence of strChar, or all of it
        /// when there is none.
        /// </summary>
        public static string _GetStringByCharFROMLeft(string strText, string strChar)
        {
            if (_CheckIsInStr(strText, strChar))
                return strText.Substring(0, strText.ToUpper().IndexOf(strChar.ToUpper()));

            return strText;
        }
        /// <summary>
        /// Returns the prefix before the iNumber-th occurrence of strChar, e.g. "a.b.c" with "."
        /// and 2 gives "a.b", and "a.b" with 5 gives "a.b". The outer check ignores case, but
        /// matching inside the loop is case-sensitive.
        /// </summary>
        public static string _GetStringByCharAndNumberFROMLeft(string strText, string strChar, int iNumber)
        {
            int iCounter = 0;
            string sNewText = "";
            try
            {
                if (_CheckIsInStr(strText, strChar))
                {
                    int i;
                    bool isFound = false;
                    for (i = 0; (i <= strText.Length - 1) && !isFound; i++)
                    {
                        // A window is tested only if at least one character follows it; once none
                        // would, the rest of the text is appended as it is and the loop ends.
                        if (strText.Length > (i + strChar.Length))
                        {
                            string sTmpText = strText.Substring(i, strChar.Length);
                            if (sTmpText == strChar)
                            {
                                iCounter = iCounter + 1;
                                if (iCounter != iNumber)
                                {
                                    // An earlier occurrence adds only its first character here;
                                    // the index advances by one, so its other characters are
                                    // copied by later iterations.
                                    sNewText = sNewText + sTmpText.Substring(0, 1);
                                }
                                else
                                    isFound = true;
                            }
                            else
                            {
                                sNewText = sNewText + strText.Substring(i, 1);
                            }
                        }
                        else
                        {
                            sNewText = sNewText + strText.Substring(i, strText.Length - i);
                            break;
                        }
                    }

                }
                else
                    sNewText = strText;
            }
            catch { }
            return sNewText;
        }
        /// <summary>
        /// Throws ArgumentOutOfRangeException when iLength exceeds the string length; _Right
        /// behaves the same way.
        /// </summary>
        public static string _Left(string sParam, int iLength)
        {
            return sParam.Substring(0, iLength);
        }
        public static string _Right(string sParam, int iLength)
        {
            return sParam.Substring(sParam.Length - iLength, iLength);
        }
        /// <summary>
        /// Doubles single quotes so the value can sit inside an SQL string literal.
        /// </summary>
        public static string _ReplaceInvertedComma(string strValue)
        {
            return strValue.Replace("'", "''");
        }
        /// <summary>
        /// Directory of the assembly holding this code, which need not be the process working
        /// directory.
        /// </summary>
        public static string _AppPath()
        {
            return System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }
        /// <summary>
        /// Falls back to a Settings folder beside the assembly when the common application-data
        /// folder does not exist; the fallback path is returned without checking that it exists.
        /// </summary>
        public static string _COMMON_GetApplicationDataPath()
        {

            string strResult = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!System.IO.Directory.Exists(strResult))
                strResult = _AppPath() + @"\Settings";
            return strResult;
        }
        public static string _COMMON_GetSystem32Path()
        {


            return Environment.GetFolderPath(Environment.SpecialFolder.System);
        }
        /// <summary>
        /// Reverses _PasswordEncode: reads the input as two-digit hex pairs, XORs each value with
        /// the next key character and joins the characters. Any parse failure, such as odd length
        /// or non-hex text, returns the input unchanged, so plain text passes through. If the
        /// result starts and ends with the same three-character marker, both markers are stripped.
        /// </summary>
        public static string _PasswordDecode(string CodePwd)
        {
            if (CodePwd == null)
                return CodePwd;

            int E1;
            int E2;
            string ResultStr = "";

            string Key = "<PASSWORD_OBFUSCATION_KEY>";


            // Doubles the key until it is at least as long as the input, so key indexing cannot
            // run past its end.
            while (CodePwd.Length > Key.Length)
                Key = Key + Key;

            int KeyCounter = 0;
            try
            {
                for (int i = 0; i <= CodePwd.Length - 1; i += 2)
                {
                    E1 = System.Convert.ToChar(Key.Substring(KeyCounter, 1).ToString());
                    E2 = System.Convert.ToInt16(CodePwd.Substring(i, 2).ToString(), 16);
                    ResultStr += System.Convert.ToChar(E1 ^ E2);
                    // The key advances once per hex pair, and the encoder advances once per input
                    // character, so the two stay aligned.
                    KeyCounter = (KeyCounter + 1);


                }
            }
            catch
            {
                ResultStr = CodePwd.ToString();
            }
            // Results shorter than three characters are returned as decoded.
            if (ResultStr.Length >= 3)
                if (ResultStr.Substring(0, 3).Equals("úúú") && ResultStr.Substring(ResultStr.Length - 3, 3).Equals("úúú"))
                    return  ResultStr.Substring(3, ResultStr.Length - 6).ToString();
                else
                    return ResultStr.ToString();
            else
                return ResultStr.ToString();
        }
        public static Boolean _IsEmail(string strtext)
        {
            return Regex.IsMatch(strtext, @".+@.+[.]..+");
        }
        /// <summary>
        /// Requires four dot-separated numbers from 0 to 255, with the last one ending the string;
        /// the start is not anchored.
        /// </summary>
        public static Boolean _IsIP(String strIP)
        {
            return Regex.IsMatch(strIP, @"\b((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$\b");

        }
        /// <summary>
        /// XORs each character with the key character at the same index and writes the value as
        /// hex, padding single digits with a leading zero. For example, 'A' (0x41) against a key
        /// character 0x10 gives 0x51, written "51". Null returns null.
        /// </summary>
        public static string _PasswordEncode(string CodePwd)
        {
            if (CodePwd == null)
                return CodePwd;

            int E1;
            int E2;
            string ResultStr = "";
            string ResultStr2 = "";

            string Key = "<PASSWORD_OBFUSCATION_KEY>";


            while (CodePwd.Length > Key.Length)
                Key = Key + Key;

            try
            {

                for (int i = 0; i <= CodePwd.Length - 1; i++)
                {
                    E1 = System.Convert.ToChar(Key.Substring(i, 1).ToString());
                    E2 = System.Convert.ToChar(CodePwd.Substring(i, 1).ToString());



                    // Conversion.Hex from Microsoft.VisualBasic emits uppercase digits with no
                    // prefix.
                    ResultStr = Microsoft.VisualBasic.Conversion.Hex((E1 ^ E2)).ToString();


                    if (ResultStr.Length == 1)
                        ResultStr = "0" + ResultStr;

                    ResultStr2 = ResultStr2 + ResultStr;

                }
            }
            catch
            {

                // If anything throws, the plain input is returned in place of partial output.
                ResultStr2 = CodePwd.ToString();
            }

            return ResultStr2.ToString();
        }

        /// <summary>
        /// Decodes text in the same hex-pair XOR form as _PasswordDecode after dropping a fixed
        /// 16-character prefix. Input shorter than 16 returns "", a parse failure returns the text
        /// after the prefix, and no marker stripping is done.
        /// </summary>
        public static string _TextDecrypt(string CodePwd, string strKey)
        {
            if (CodePwd == null)
                return CodePwd;

            strKey = "<TEXT_KEY>";

            while (CodePwd.Length > strKey.Length)
                strKey = strKey + strKey;


            if (CodePwd.Length < 16)
                    return "";

            CodePwd = CodePwd.Substring(16);

    
            int E1;
            int E2;
            string ResultStr = "";

            int KeyCounter = 0;
            try
            {
                for (int i = 0; i <= CodePwd.Length - 1; i += 2)
                {
                    E1 = System.Convert.ToChar(strKey.Substring(KeyCounter, 1).ToString());
                    E2 = System.Convert.ToInt16(CodePwd.Substring(i, 2).ToString(), 16);
                    ResultStr += System.Convert.ToChar(E1 ^ E2);
                    KeyCounter = (KeyCounter + 1);


                }
            }
            catch
            {
                ResultStr = CodePwd.ToString();
            }

            return ResultStr.ToString();

        }
        public static string _GetLongIPAddress(string strIPAddress)
        {
            try
            {
                string sPart = "";
                string res = "";
                while (strIPAddress.Length > 0)
                {
                    // _GetParameter removes the part from the local copy, so the loop ends once
                    // the address is used up.
                    sPart = _GetParameter(ref strIPAddress, ".");
                    res += _PreFill(sPart, 3, "0");
                    if (strIPAddress.Length > 0)
                        res += ".";
                }

                return res;
            }
            catch
            {
                return strIPAddress;
            }

        }
        /// <summary>
        /// Remainder with truncating division, so the sign follows iValue: _Mod(-7, 3) gives -1. An
        /// iParameter of 0 throws DivideByZeroException.
        /// </summary>
        public static int _Mod(int iValue, int iParameter)
        {
            int iResult = iValue / iParameter;
            return iValue - (iParameter * iResult);
        }
        public static string _GetShortIPAddress(string strIPAddress)
        {
            try
            {
                string sPart = "";
                string res = "";
                while (strIPAddress.Length > 0)
                {
                    sPart = _GetParameter(ref strIPAddress, ".");
                    sPart = System.Convert.ToInt32(sPart).ToString();
                    res += sPart;
                    if (strIPAddress.Length > 0)
                        res += ".";
                }

                return res;
            }
            catch
            {
                return "";
            }

        }
        /// <summary>
        /// Returns the iNumber-th part (1 to 4) by discarding the parts before it; other numbers
        /// give 0, and a non-numeric part throws FormatException. workStr is a local copy, so the
        /// caller's string is untouched.
        /// </summary>
        public static int _SplitIP(string strIPAddress, int iNumber)
        {
            int iResult = 0;
            string workStr = strIPAddress;
            switch (iNumber)
            {
                case 1:
                    iResult = System.Convert.ToInt32(STRFunct._GetParameter(ref workStr, "."));
                    break;
                case 2:
                    STRFunct._GetParameter(ref workStr, ".");
                    iResult = System.Convert.ToInt32(STRFunct._GetParameter(ref workStr, "."));
                    break;
                case 3:
                    STRFunct._GetParameter(ref workStr, ".");
                    STRFunct._GetParameter(ref workStr, ".");
                    iResult = System.Convert.ToInt32(STRFunct._GetParameter(ref workStr, "."));
                    break;
                case 4:
                    STRFunct._GetParameter(ref workStr, ".");
                    STRFunct._GetParameter(ref workStr, ".");
                    STRFunct._GetParameter(ref workStr, ".");
                    iResult = System.Convert.ToInt32(STRFunct._GetParameter(ref workStr, "."));
                    break;
            }

            return iResult;


        }
        /// <summary>
        /// Tokenizer that returns the text before the first strSearchString and removes that text
        /// and the separator from strInput. A leading double quote starts a quoted token that may
        /// contain the separator: the input "a,b",c (quotes included) with "," returns a,b and
        /// leaves c. Empty input returns "" and stays empty.
        /// </summary>
        public static string _GetParameter(ref string strInput, string strSearchString)
        {
            int i = -1;
            int iSearchLen;
            string sRes = "";


            iSearchLen = strSearchString.Length;
            if (strInput != "")
            {

                if (strInput.IndexOf("\"") == 0)
                {
                    strInput = strInput.Substring(1);
                    // Without a closing quote, only the opening quote is dropped and the rest is
                    // split normally.
                    if (strInput.IndexOf("\"") > -1)
                    {
                        sRes = strInput.Substring(0, strInput.IndexOf("\""));
                        strInput = strInput.Substring(strInput.IndexOf("\"") + 1);
                    }
                }
                i = strInput.IndexOf(strSearchString);
                if (i > -1)
                {
                    // "+=" keeps the quoted text and appends any characters between the closing
                    // quote and the separator.
                    sRes += strInput.Substring(0, i);
                    strInput = strInput.Substring(i + iSearchLen);
                }
                else
                    if (i == -1)
                {
                    sRes = strInput;
                    strInput = "";
                }
            }
            return sRes;

        }
        /// <summary>
        /// Left-pads with strChar until the value is at least iDigits long: ("7", 3, "0") gives
        /// "007". A multi-character pad can overshoot, and an empty pad returns the value
        /// unchanged.
        /// </summary>
        public static string _PreFill(string strValue, int iDigits, string strChar)
        {
            while ((strValue.Length < iDigits) && (strChar != ""))
                strValue = strChar + strValue;

            return strValue;

        }
        /// <summary>
        /// Reads the whole stream from the start into a new array, so the stream must support
        /// Length and Seek. Null returns null; an exception is logged and the method returns
        /// whatever r held.
        /// </summary>
        public static Byte[] _StreamToByteArray(System.IO.Stream oStream)
        {
            Byte[] r = null;
            try
            {
                if (oStream != null)
                {
                    r = new Byte[oStream.Length];
                    oStream.Seek(0, System.IO.SeekOrigin.Begin);
                    oStream.Read(r, 0, (int)oStream.Length);
                }

            }
            catch (Exception e)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(e);
            }
            return r;

        }
        /// <summary>
        /// Copies the bytes into a new stream rewound to position 0 so the caller can read it at
        /// once; null or empty input gives an empty stream. The caller owns the returned stream.
        /// </summary>
        public static System.IO.MemoryStream _ByteArrayToMemoryStream(Byte[] oByteData)
        {
            System.IO.MemoryStream _Result = new System.IO.MemoryStream();
            try
            {
                if (oByteData != null)
                    if (oByteData.Length > 0)
                    {
                        _Result.Write(oByteData, 0, oByteData.Length);
                        _Result.Seek(0, System.IO.SeekOrigin.Begin);
                    }
            }
            catch (Exception e)
            {
                LogToFileWebDAV.LOGFILE._LogToFile(e);
            }
            return _Result;

        }

    }
}
