using System;

namespace ObriTo.Common
{
    /// <summary>
    /// Small helpers for the web requests made outside the main window.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Fills the proxy user name and password from the "Proxy Settings" section. Only proxy
        /// types "1" and "2" carry credentials; for any other type the ref values stay as they are.
        /// </summary>
        public static void GetProxyCredentials(ref string Proxy_Uname, ref string Proxy_password)
        {
            IniFile ini = new IniFile("RPCSettings.ini");
            String proxysetting = ini.Read("proxytype", "Proxy Settings");
            if (proxysetting == "1" || proxysetting == "2")
            {
                Proxy_Uname = ini.Read("username", "Proxy Settings");
                Proxy_password = ini.Read("password", "Proxy Settings");
            }
        }
    }
}
