/*
 * Manages licensing and trial-period data kept in the current user's registry. It derives a serial
 * from an email with MD5 and checks entered serials against it, or against a per-segment digit
 * rule under a Japanese UI culture. It stores the email and serial, saves a DES-encrypted
 * first-run timestamp and reports the whole days since then. Each method opens and closes its own
 * registry keys, so calls share no state beyond the constants. GetRunPeriod returns 0 until
 * SaveDate has written the timestamp.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace FENSAVEX.Core
{
    class Register
    {
        /// <summary>
        /// 10,000,000 ticks per second × 86,400 seconds gives the ticks in one day, the divisor
        /// that turns a tick difference into whole days.
        /// </summary>
        const Int64 dayTicks = 864000000000;
        /// <summary>
        /// Appended to the upper-cased email before hashing, so the derived serial depends on both
        /// the email and this text.
        /// </summary>
        const string key = "fensavex node 2.0";
        /// <summary>
        /// Used as both the DES key and the IV for the stored timestamp; DES needs an 8-byte key
        /// and this string is 8 ASCII characters.
        /// </summary>
        const string dateKey = "date key";

        /// <summary>
        /// Hashes the upper-cased email plus the key, so the email's case does not change the
        /// serial; ASCII encoding turns non-ASCII characters into '?'. The loop formats 15 hash
        /// bytes into 30 hex characters, but Substring keeps only the first 15, so only the first
        /// eight bytes count (the eighth only by its high digit). For example, bytes 0x0A, 0xF3
        /// start the serial as "0AF3".
        /// </summary>
        public string GetSerialCode(string email)
        {
            string clearText = email.ToUpper() + Register.key;
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] src = ASCIIEncoding.ASCII.GetBytes(clearText);
            src = md5.ComputeHash(src);

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < 15; i++)
            {
                builder.Append(src[i].ToString("x2").ToUpper());
            }
            return builder.ToString().Substring(0, 15);
        }

        /// <summary>
        /// Writes to the same subkey that GetEmail(false) and GetLocalSerial read, creating the
        /// subkey on first use; existing values are overwritten.
        /// </summary>
        public void SaveSerial(string email, string serial)
        {
            RegistryKey subKey;
            RegistryKey currentUser = Registry.CurrentUser;
            subKey = currentUser.OpenSubKey("Software\\norroro\\DSF5", true);
            if (subKey == null)
            {
                subKey = currentUser.CreateSubKey("Software\\norroro\\DSF5");
            }
            subKey.SetValue("email", email);
            subKey.SetValue("license", serial);
            subKey.Close();
            currentUser.Close();
        }

        /// <summary>
        /// Stores the current local time as a tick count in decimal, DES-encrypted and hex-encoded,
        /// under the value name that IsDateExist and GetRunPeriod look up. Calling it again
        /// overwrites the start time, so the day count restarts.
        /// </summary>
        public void SaveDate()
        {
            RegistryKey subKey;
            RegistryKey currentUser = Registry.CurrentUser;
            subKey = currentUser.OpenSubKey("Software\\norroro\\DSF5", true);
            if (subKey == null)
            {
                subKey = currentUser.CreateSubKey("Software\\norroro\\DSF5");
            }
            string value = DateTime.Now.Ticks.ToString();

            subKey.SetValue("version", this.Encrypt(value, dateKey));
            subKey.Close();
            currentUser.Close();
        }

        /// <summary>
        /// Checks only that the timestamp value exists, not that it decrypts or parses.
        /// </summary>
        public bool IsDateExist()
        {
            RegistryKey currentUser = Registry.CurrentUser;
            RegistryKey subKey = currentUser.OpenSubKey("Software\\norroro\\DSF5", false);
            object val = null;

            if (subKey != null)
            {
                val = subKey.GetValue("version");
                subKey.Close();
            }
            currentUser.Close();

            return val != null;
        }

        /// <summary>
        /// Returns 0 when the subkey or the timestamp value is missing; otherwise decrypts the
        /// stored text and counts whole days from it to now.
        /// </summary>
        public long GetRunPeriod()
        {
            RegistryKey subKey;
            RegistryKey currentUser = Registry.CurrentUser;
            long timeRun = 0;

            subKey = currentUser.OpenSubKey("Software\\norroro\\DSF5", false);
            if (subKey == null)
            {
              return timeRun;
            }

            object o = subKey.GetValue("version", null);
            if (o != null)
            {

                string tm = this.Decrypt(o.ToString(), dateKey);
                tm = tm.Replace("?", "");

                Int64 tk;
                try
                {
                    // if return exception we make sure older version too.
                    tk = Convert.ToInt64(tm);
                }
                catch
                {
                    // Fallback for text that is not a plain integer: it is parsed as a date
                    // string, and a failed TryParse leaves the DateTime at its minimum, whose tick
                    // count is 0.
                    DateTime tkt = new DateTime();
                    DateTime.TryParse(tm, out tkt);

                    tk = tkt.Ticks;

                    if (tk == 0)
                    {
                        timeRun = 16;
                    }
                }

                // Integer division drops partial days: a timestamp 2.9 days old gives 2. A stored
                // time in the future gives a negative result, which is clamped to 0.
                timeRun = (DateTime.Now.Ticks - tk) / dayTicks;
                if (timeRun < 0)
                {
                    timeRun = 0;
                }
            }
            subKey.Close();
            currentUser.Close();

            return timeRun;
        }

        /// <summary>
        /// isVersion2 selects a machine-wide key instead of the current user's key. Returns null
        /// when the key or the email value is missing; the cast expects the value to be stored as a
        /// string.
        /// </summary>
        public string GetEmail(bool isVersion2)
        {
            RegistryKey subKey;
            RegistryKey currentUser;
            if (isVersion2)
            {
                currentUser = Registry.LocalMachine; 
                subKey = currentUser.OpenSubKey(@"Software\Jalveren\Fensavex", false);
            }
            else
            {
                currentUser = Registry.CurrentUser;
                subKey = currentUser.OpenSubKey(@"Software\norroro\DSF5", false);
            }
            string localEmail = null;

            if (subKey == null)
            {
                return localEmail;
            }

            object o = subKey.GetValue("email");
            if (o != null)
            {
                localEmail = (string)o;
            }
            subKey.Close();
            currentUser.Close();

            return localEmail;
        }

        /// <summary>
        /// Returns null when the subkey or the license value is missing.
        /// </summary>
        public string GetLocalSerial()
        {
            RegistryKey subKey;
            RegistryKey currentUser = Registry.CurrentUser;
            string localSerial = null;

            subKey = currentUser.OpenSubKey("Software\\norroro\\DSF5", false);
            if (subKey == null)
            {
                return localSerial;
            }
            object o = subKey.GetValue("license");
            if (o != null)
            {
                localSerial = (string)o;
            }
            subKey.Close();
            currentUser.Close();

            return localSerial;
        }

        /// <summary>
        /// Returns "" when the subkey is missing, but "en" when the subkey exists without a Lang
        /// value.
        /// </summary>
        public static string GetLanguage()
        {
            RegistryKey subKey;
            RegistryKey currentUser = Registry.CurrentUser;
            string returnValue = "";

            subKey = currentUser.OpenSubKey("Software\\norroro\\DSF5", false);
            if (subKey == null)
            {
                return returnValue;
            }
            object o = subKey.GetValue("Lang");
            if (o != null)
            {
                returnValue = (string)o;
            }
            else
            {
                returnValue = "en";
            }
            subKey.Close();
            currentUser.Close();

            return returnValue;
        }

        public bool ValidateSerial(string email, string serial)
        {
            CultureInfo cUICulture = CultureInfo.CurrentUICulture;
            // Under the ja-JP UI culture the email is ignored: the serial must hold three
            // 5-character segments that each pass VerifySegment. A serial shorter than 15
            // characters or with non-hex digits throws, and the catch turns that into false;
            // characters after the fifteenth are not checked.
            if (cUICulture != null && cUICulture.Name == "ja-JP")
            {
                try
                {
                    string[] segments = new string[3];
                    for (int i = 0; i < 3; i++)
                    {
                        segments[i] = serial.Substring(i * 5, 5);

                        if (!this.VerifySegment(segments[i]))
                        {
                            return false;
                        }
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
                
            }

            // In every other culture the serial must equal the derived one exactly; the comparison
            // is case-sensitive, so lower-case hex input fails.
            string realSerial = this.GetSerialCode(email);
            return realSerial == serial;
        }

        /// <summary>
        /// Reads the last four characters as hex, takes the value modulo 9 and compares its single
        /// digit with the first character, so only a first character of 0–8 can pass. Example:
        /// "A1B2C" gives 0x1B2C = 6956 and 6956 % 9 = 8, and "8" differs from "A", so the result is
        /// false.
        /// </summary>
        private bool VerifySegment(string src)
        {
            string magicChar = src.Substring(0, 1);

            int magicNumber = Convert.ToInt32(src.Substring(1, 4), 16);
            magicNumber = magicNumber % 9;

            if (magicNumber.ToString().CompareTo(magicChar) == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Converts the text with the system default code page and encrypts it with DES, using the
        /// default CBC mode and PKCS7 padding. Each output byte becomes two upper-case hex digits.
        /// For example, an 18-digit tick string is 18 bytes, is padded to 24 bytes and yields 48
        /// hex characters.
        /// </summary>
        public string Encrypt(string pToEncrypt, string sKey)
        {
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            byte[] inputByteArray = Encoding.Default.GetBytes(pToEncrypt);
            des.Key = Encoding.ASCII.GetBytes(sKey);
            des.IV = Encoding.ASCII.GetBytes(sKey);
            MemoryStream ms = new MemoryStream();
            CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            cs.FlushFinalBlock();
            StringBuilder ret = new StringBuilder();
            foreach (byte b in ms.ToArray())
            {
                ret.AppendFormat("{0:X2}", b);
            }
            return ret.ToString();
        }

        /// <summary>
        /// Reverses Encrypt: each pair of hex digits becomes one byte, and a trailing odd character
        /// is ignored. A wrong key or altered data makes FlushFinalBlock throw a
        /// CryptographicException during padding removal.
        /// </summary>
        public string Decrypt(string pToDecrypt, string sKey)
        {
            DESCryptoServiceProvider des = new DESCryptoServiceProvider();
            byte[] inputByteArray = new Byte[pToDecrypt.Length / 2];
            for (int x = 0; x < pToDecrypt.Length / 2; x++)
            {
                int i = (Convert.ToInt32(pToDecrypt.Substring(x * 2, 2), 16));
                inputByteArray[x] = (byte)i;
            }

            des.Key = Encoding.ASCII.GetBytes(sKey);
            des.IV = Encoding.ASCII.GetBytes(sKey);
            MemoryStream ms = new MemoryStream();

            CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(), CryptoStreamMode.Write);
            cs.Write(inputByteArray, 0, inputByteArray.Length);
            cs.FlushFinalBlock();

            return System.Text.Encoding.Default.GetString(ms.ToArray());
        }

        /// <summary>
        /// The "" default marks a missing value. When the key itself is missing, Registry.GetValue
        /// returns null and Convert.ToInt32(null) is 0, so the result is false. Only a value of
        /// exactly 1 returns true.
        /// </summary>
        public static bool IsUACEnabledOS()
        {
            object obj = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Policies\System", @"EnableLUA", "");
            if (obj as String == "")
            {
                return false;
            }

            if (Convert.ToInt32(obj) == 0)
            {
                return false;
            }

            if (Convert.ToInt32(obj) == 1)
            {
                return true;
            }
            return false;
        }


    }
}
