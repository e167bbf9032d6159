using System;
using System.Security.Cryptography;

namespace ObbeZa
{
    /// <summary>
    /// AES (CBC, PKCS7 padding) of the file chunks exchanged over a direct TCP connection. The
    /// key and IV are shared with the host and are read, Base64-encoded, from RPCSettings.ini
    /// [Advanced Settings] FTEncryptionKey (16, 24 or 32 bytes) and FTEncryptionIV (16 bytes);
    /// the program holds no key of its own.
    /// </summary>
    public class AESEncryptionTool
    {
        private const string SettingsSection = "Advanced Settings";

        private readonly object m_lock = new object();
        private byte[] m_key;
        private byte[] m_iv;

        /// <summary>True when the settings file holds a usable key and IV.</summary>
        public bool KeyAvailable()
        {
            try
            {
                LoadKey();
                return true;
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("AESEncryptionTool: " + ex.Message);
                return false;
            }
        }

        public byte[] EncryptData(byte[] data)
        {
            using (Aes aes = CreateAes())
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                return encryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }

        public byte[] DecryptData(byte[] data)
        {
            using (Aes aes = CreateAes())
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                return decryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }

        private Aes CreateAes()
        {
            LoadKey();
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = m_key;
            aes.IV = m_iv;
            return aes;
        }

        private void LoadKey()
        {
            lock (m_lock)
            {
                if (m_key != null)
                {
                    return;
                }
                IniFile ini = new IniFile("RPCSettings.ini");
                string key = ini.Read("FTEncryptionKey", SettingsSection).Trim();
                string iv = ini.Read("FTEncryptionIV", SettingsSection).Trim();
                if (key.Length == 0 || iv.Length == 0)
                {
                    throw new InvalidOperationException("No transfer encryption key in RPCSettings.ini [" + SettingsSection + "]");
                }
                byte[] keyBytes = Convert.FromBase64String(key);
                byte[] ivBytes = Convert.FromBase64String(iv);
                if ((keyBytes.Length != 16 && keyBytes.Length != 24 && keyBytes.Length != 32) || ivBytes.Length != 16)
                {
                    throw new InvalidOperationException("Transfer encryption key or IV in RPCSettings.ini has the wrong length");
                }
                m_iv = ivBytes;
                m_key = keyBytes;
            }
        }
    }
}
