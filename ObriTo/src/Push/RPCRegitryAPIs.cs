using System;
using System.Security.Cryptography;
using System.Text;

namespace ObriTo
{
    /// <summary>
    /// The stored form of this computer's access key (settings key "Access Password"): protected
    /// with the Windows data protection API for this machine, so this computer's host service can
    /// read it back, and Base64-encoded.
    /// </summary>
    public class RPCRegitryAPIs
    {
        /// <summary>The protected, Base64 form of the key; "" for an empty key.</summary>
        public static string AesHostKeyEncrypt(string plainKey)
        {
            if (string.IsNullOrEmpty(plainKey))
            {
                return string.Empty;
            }
            try
            {
                return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plainKey), null, DataProtectionScope.LocalMachine));
            }
            catch (Exception ex)
            {
                RPCSuiteLog.WriteLogFile("Exception in AesHostKeyEncrypt: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>The key in plain text; "" when the stored value is empty or cannot be read.</summary>
        public static string AesHostKeyDecrypt(string encryptedKey)
        {
            if (string.IsNullOrEmpty(encryptedKey) || string.IsNullOrEmpty(encryptedKey.Trim()))
            {
                return string.Empty;
            }
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encryptedKey.Trim()), null, DataProtectionScope.LocalMachine));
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
        /// service type as instant ("1", or "3" next to a running Always-ON "2"); Always-ON access
        /// goes to "RegSettings". With keepStoredKey an already stored key is left as it is.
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
                    serviceType = (serviceType == "2" || serviceType == "3") && ini.Read("ServiceStarted", "General Settings").Trim() == "1" ? "3" : "1";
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
