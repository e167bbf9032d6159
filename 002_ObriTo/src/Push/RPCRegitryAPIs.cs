using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ObriTo
{
    /// <summary>
    /// The stored form of this computer's access key (settings key "Access Password"): AES-256-CBC
    /// with a random IV that precedes the cipher text, the whole in Base64. This computer's host
    /// service reads the key back in the same form.
    /// </summary>
    public class RPCRegitryAPIs
    {
        private const string KeyPassphrase = "CalvaBex host access key";
        private static readonly byte[] KeySalt = Encoding.UTF8.GetBytes("CalvaBex.RegSettings");

        private static byte[] DeriveKey()
        {
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(KeyPassphrase, KeySalt, 10000))
            {
                return derive.GetBytes(32);
            }
        }

        /// <summary>The encrypted, Base64 form of the key; "" for an empty key.</summary>
        public static string AesHostKeyEncrypt(string plainKey)
        {
            if (string.IsNullOrEmpty(plainKey))
            {
                return string.Empty;
            }
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = DeriveKey();
                    aes.GenerateIV();
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    using (MemoryStream output = new MemoryStream())
                    {
                        output.Write(aes.IV, 0, aes.IV.Length);
                        using (CryptoStream crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            byte[] plain = Encoding.UTF8.GetBytes(plainKey);
                            crypto.Write(plain, 0, plain.Length);
                        }
                        return Convert.ToBase64String(output.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception in AesHostKeyEncrypt: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>The key in plain text; "" when the stored value is empty or cannot be decrypted.</summary>
        public static string AesHostKeyDecrypt(string encryptedKey)
        {
            if (string.IsNullOrEmpty(encryptedKey) || string.IsNullOrEmpty(encryptedKey.Trim()))
            {
                return string.Empty;
            }
            try
            {
                byte[] data = Convert.FromBase64String(encryptedKey.Trim());
                using (Aes aes = Aes.Create())
                {
                    byte[] iv = new byte[aes.BlockSize / 8];
                    if (data.Length <= iv.Length)
                    {
                        return string.Empty;
                    }
                    Buffer.BlockCopy(data, 0, iv, 0, iv.Length);
                    aes.Key = DeriveKey();
                    aes.IV = iv;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        byte[] plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                        return Encoding.UTF8.GetString(plain);
                    }
                }
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception in AesHostKeyDecrypt: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Hands this computer's access details to its host service through the settings file:
        /// the login the host registers with, its description and session (host access token),
        /// the access key (encrypted as above), the script host description and the signature of
        /// the registration. Instant access goes to section "RegSettings Instant" and marks the
        /// service type as instant ("1", or "3" next to Always-ON "2"); Always-ON access goes to
        /// "RegSettings". With keepStoredKey an already stored key is left as it is.
        /// </summary>
        public void StoreUserData(string userName, string password, string hostDesc, string hostKey, string sessionId,
            bool isDefaultKey, bool isInstant, string scriptHostDesc, bool setServiceType, bool keepStoredKey, string signature)
        {
            IniFile ini = new IniFile("RPCSettings.ini");
            string section = isInstant ? "RegSettings Instant" : "RegSettings";
            ini.Write("Username", userName, section);
            ini.Write("Password", AesHostKeyEncrypt(password), section);
            ini.Write("Host Description", hostDesc, section);
            ini.Write("SessionID", sessionId, section);
            if (!keepStoredKey || string.IsNullOrEmpty(ini.Read("Access Password", section).Trim()))
            {
                ini.Write("Access Password", AesHostKeyEncrypt(hostKey), section);
            }
            ini.Write("IsDefaultkey", isDefaultKey ? "1" : "0", section);
            if (!string.IsNullOrEmpty(scriptHostDesc))
            {
                ini.Write("ScriptHostDesc", scriptHostDesc, section);
            }
            ini.Write("Signature", signature ?? string.Empty, section);
            if (setServiceType)
            {
                string serviceType = ini.Read("ServiceType", "General Settings").Trim();
                if (isInstant)
                {
                    serviceType = (serviceType == "2" || serviceType == "3") ? "3" : "1";
                }
                else
                {
                    serviceType = (serviceType == "1" || serviceType == "3") ? "3" : "2";
                }
                ini.Write("ServiceType", serviceType, "General Settings");
            }
            RPCSuiteLog.WriteLogFile("StoreUserData : access details stored in [" + section + "]");
        }
    }
}
