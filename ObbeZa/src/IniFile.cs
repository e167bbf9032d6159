using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ObbeZa
{
    /// <summary>
    /// Reads and writes the settings file that ObriTo and ObbeZa share. A bare file name is
    /// resolved against <see cref="DataFolder"/>, so both programs open the same file.
    /// </summary>
    public class IniFile
    {
        public static readonly string DataFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalvaBex") + Path.DirectorySeparatorChar;

        private readonly string path;

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern long WritePrivateProfileString(string section, string key, string value, string filePath);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string defaultValue, StringBuilder retVal, int size, string filePath);

        public IniFile(string fileName)
        {
            Directory.CreateDirectory(DataFolder);
            path = Path.IsPathRooted(fileName) ? fileName : Path.Combine(DataFolder, fileName);
        }

        /// <summary>The value of the key, or "" when it is absent. The default section is "General Settings".</summary>
        public string Read(string key, string section = "General Settings")
        {
            StringBuilder value = new StringBuilder(65535);
            GetPrivateProfileString(section, key, "", value, value.Capacity, path);
            return value.ToString();
        }

        public void Write(string key, string value, string section = "General Settings")
        {
            WritePrivateProfileString(section, key, value, path);
        }
    }
}
