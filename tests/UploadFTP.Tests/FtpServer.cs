/*
 * Starts a Python FTP server as a child process for tests, serving a new temporary folder. The
 * constructor blocks until the server prints the port it listens on. Data and NewServer then build
 * client settings for that server, and PathOf maps names into its root for checks on disk. Dispose
 * kills the process and deletes the folder and any certificate files. The static Run and WaitFor
 * help tests run a tool to completion or poll a condition.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UploadFTP;

namespace UploadFTP.Tests
{
    /// <summary>
    /// Debian's pyftpdlib serving a fresh temporary folder on 127.0.0.1; with tls it requires TLS,
    /// with a self-signed certificate made by openssl.
    /// </summary>
    public sealed class FtpServer : IDisposable
    {
        /// <summary>
        /// The server script receives these credentials, and Data gives the same ones to the
        /// client.
        /// </summary>
        public const string User = "user";
        public const string Password = "secret";

        private readonly Process process;
        private readonly bool tls;

        public string Root { get; private set; }
        public int Port { get; private set; }

        /// <summary>
        /// Public and parameterless, so xUnit can create it as a class fixture; serves plain FTP.
        /// </summary>
        public FtpServer() : this(false)
        {
        }

        public static FtpServer Secure()
        {
            return new FtpServer(true);
        }

        private FtpServer(bool tls)
        {
            this.tls = tls;
            // A GUID without dashes gives each instance its own root, so servers never share
            // files.
            Root = Path.Combine(Path.GetTempPath(), "ftp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            string arguments = string.Format("\"{0}\" \"{1}\" {2} {3}",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ftp_server.py"), Root, User, Password);
            if (tls)
            {
                // The certificate and key sit beside the root, not inside it, so they never appear
                // in listings; Dispose deletes them by the same names.
                string cert = Root + ".crt", key = Root + ".key";
                // -nodes leaves the private key unencrypted so the server can load it without a
                // passphrase.
                Run("openssl", string.Format("req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -keyout \"{0}\" -out \"{1}\"", key, cert));
                arguments += string.Format(" \"{0}\" \"{1}\"", cert, key);
            }
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            // The script's first output line must be the port number; until it arrives the
            // constructor waits.
            Port = int.Parse(process.StandardOutput.ReadLine());
        }

        public static void Run(string program, string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                // Standard error is read to its end before waiting, so a child writing much of it
                // cannot stall on a full pipe.
                p.StandardError.ReadToEnd();
                p.WaitForExit();
            }
        }

        public ServerData Data(string password = Password)
        {
            return new ServerData() { ServerName = "Test", FTPAddress = "127.0.0.1", Port = Port, Username = User,
                Password = password, HomeDirectory = "/", SecAuth = tls };
        }

        /// <summary>
        /// A server as the program builds one: new Server(id), then its ServerInfo.
        /// </summary>
        public Server NewServer(string password = Password)
        {
            return new Server(1) { ServerInfo = Data(password) };
        }

        public string PathOf(string name)
        {
            return Path.Combine(Root, name);
        }

        public static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            // Checks the condition every 50 ms and throws TimeoutException once the deadline has
            // passed.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException();
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Root, true);
            // File.Delete does not throw for a missing file, so a plain server without certificate
            // files is disposed the same way.
            File.Delete(Root + ".crt");
            File.Delete(Root + ".key");
        }
    }
}
