using Microsoft.Win32;
using System.Configuration;
using System.Net;

namespace CheckConnection
{
    class Program
    {
        /// <summary>
        /// The program should 
        /// * check an active internet connection
        /// * write the connection state to the registry
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            CheckConnection();
        }

        /// <summary>
        /// This method checks if the licensing server is reachable over the Internet
        /// and writes the result into the registry.
        /// </summary>
        private static void CheckConnection()
        {
            //// first check internet, if there is an internet connection, we could make an  request and receive a response
            string state = CheckForInternetConnection();
            // The state is written on every run, so a stale "NoError" is replaced when the server
            // becomes unreachable.
            SaveConnectionStateInRegistry(state);
        }

        /// <summary>
        /// A request on the version site of the license server checks if the server is reachable.
        /// </summary>
        /// <returns>
        /// returns "NoError": licenseserver reachable
        /// returns "Error": licenseserver not reachable
        ///  </returns>
        static string CheckForInternetConnection()
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    // Opening the response stream is enough to prove reachability; the body is
                    // never read, and disposing the stream closes the connection. The appSettings key
                    // UrlVersionGet, where present, replaces the built-in address.
                    using (             
                        client.OpenRead(ConfigurationManager.AppSettings["UrlVersionGet"] ?? "https://license.example/license_server/web/site/version")
                    )
                    {
                        return "NoError";
                    }
                }
            }
            catch
            {
                // Any exception, whether DNS, TLS, HTTP error status or timeout, is reported as
                // "Error".
                return "Error";
            }
        }

        /// <summary>
        /// Writes the connection state into the registry
        /// </summary>
        /// <param name="state"></param>
        static void SaveConnectionStateInRegistry(string state)
        {
            RegistryKey key = GetConnectionStateRegistryKey();
            // The main application reads this value; it is always either "NoError" or "Error".
            key.SetValue("InternetError", state);
            key.Dispose();
            key.Close();
        }

        /// <summary>
        /// Creates the registry key for the connection state, if none exists
        /// </summary>
        /// <returns></returns>
        static RegistryKey GetConnectionStateRegistryKey()
        {
            string regKey = @"SOFTWARE\BRIRIVEX";
            // OpenSubKey with writable access to HKLM needs administrator rights; without them it
            // throws and the process ends without writing any state.
            RegistryKey existing = Registry.LocalMachine.OpenSubKey(regKey, true);
            //check if key already exists
            if (existing == null)
            {
                // The key returned by CreateSubKey is not used and the key is reopened below, so a
                // key that already exists is simply opened again.
                Registry.LocalMachine.CreateSubKey(regKey);
            }
            return Registry.LocalMachine.OpenSubKey(regKey, true);
        }
    }
}
