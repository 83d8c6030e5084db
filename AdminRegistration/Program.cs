/*
 * Writes three command-line values as strings into a nested registry key under the local machine's
 * Software key, creating each missing subkey level on the way. It runs only when given exactly
 * four arguments whose first equals a fixed token, and any exception is swallowed.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace AdminRegistration
{
    class Program
    {
        static void Main(string[] args)
        {
            // With anything else nothing is written; otherwise args[1], args[2] and args[3] map in
            // order to the three values.
            if (args.Length != 4 || args[0] != "hash--15-20")
                return;
            RegistryKey regkey = Registry.LocalMachine;
            try
            {
                // Write access is requested so subkeys and values can be set; any exception from
                // here on ends the run through the empty catch.
                regkey = regkey.OpenSubKey("Software", true);
                // Existing subkey names decide between creating and opening; each branch reassigns
                // regkey, so the next step works one level deeper.
                if (!regkey.GetSubKeyNames().Contains("Evnevia Software"))
                {
                    regkey = regkey.CreateSubKey("Evnevia Software", RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
                else
                {
                    regkey = regkey.OpenSubKey("Evnevia Software", true);
                }
                if (!regkey.GetSubKeyNames().Contains("UploadFTP"))
                {
                    regkey = regkey.CreateSubKey("UploadFTP", RegistryKeyPermissionCheck.ReadWriteSubTree);
                }
                else
                {
                    regkey = regkey.OpenSubKey("UploadFTP", true);
                }
                // A value with the same name is overwritten.
                regkey.SetValue("UserName", args[1]);
                regkey.SetValue("UserKey", args[2]);
                regkey.SetValue("UserID", args[3]);
            }
            catch (Exception)
            {
            }
        }
    }
}
