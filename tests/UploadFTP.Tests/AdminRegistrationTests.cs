/*
 * Runs the administrator tool under Mono and checks the registration it writes to the
 * local-machine registry. With a hash the tool does not accept, it must write nothing. With an
 * accepted hash, it must store the name, key and ID as given. Before the runs the test records any
 * values already under the key and deletes the key. In the finally block it removes what the runs
 * left, deletes the vendor key if the test created it, and writes back the recorded values.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace UploadFTP.Tests
{
    public class AdminRegistrationTests
    {
        /// <summary>
        /// The key under HKEY_LOCAL_MACHINE, the machine-wide hive, where the registration is
        /// expected.
        /// </summary>
        private const string KEY = @"Software\Evnevia Software\UploadFTP";

        private static void RunTool(string arguments)
        {
            // The tool's path is quoted because its file name contains a space. FtpServer.Run
            // waits for the tool to exit, so the registry can be read right after.
            FtpServer.Run("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "UploadFTP Administrator.exe") + "\" " + arguments);
        }

        /// <summary>
        /// Mono keeps a key's values in memory once read, so the key is deleted before each read of
        /// what the tool wrote, and what stood there before is put back at the end.
        /// </summary>
        [Fact]
        public void ToolStoresTheRegistrationForAllUsers()
        {
            // Recorded so the finally block deletes the vendor key only when this test's runs
            // created it.
            bool hadVendorKey = Registry.LocalMachine.OpenSubKey(@"Software\Evnevia Software") != null;
            RegistryKey before = Registry.LocalMachine.OpenSubKey(KEY);
            string[] names = { "UserName", "UserKey", "UserID" };
            // Each entry is the value, or null when the key or value is absent; null entries are
            // skipped on restore.
            object[] saved = Array.ConvertAll(names, n => before == null ? null : before.GetValue(n));
            // With false, a missing key is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(KEY, false);
            try
            {
                RunTool("wrong-hash Name Key ID");
                Assert.Null(Registry.LocalMachine.OpenSubKey(KEY));

                // The quoted name stays one argument, and the tool must store it with its space.
                RunTool("hash--15-20 \"Jane Doe\" KEY-123 user-7");
                RegistryKey written = Registry.LocalMachine.OpenSubKey(KEY);
                Assert.Equal(new object[] { "Jane Doe", "KEY-123", "user-7" }, Array.ConvertAll(names, n => written.GetValue(n)));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(KEY, false);
                if (!hadVendorKey)
                    Registry.LocalMachine.DeleteSubKeyTree(@"Software\Evnevia Software", false);
                if (before != null)
                {
                    // A key is rebuilt only if one existed before, and only its non-null values
                    // are written back.
                    RegistryKey restored = Registry.LocalMachine.CreateSubKey(KEY);
                    for (int i = 0; i < names.Length; i++)
                        if (saved[i] != null)
                            restored.SetValue(names[i], saved[i]);
                    restored.Flush();
                }
            }
        }
    }
}
