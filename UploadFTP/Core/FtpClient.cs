/*
 * A plain FTP client over TCP: passive mode and binary type, with the control and data connections
 * over TLS (AUTH TLS, PBSZ 0, PROT P) when SecureAuthentication is set. A refused command throws
 * with the server's reply as its message. Every command logs in first when the client is not
 * connected, so a client that was closed after a failure can be used again at once, and logging in
 * returns to CurrentDirectory. Upload and Download report their progress through TransferCall,
 * whose answer can stop the transfer (-3) or limit its speed in KiB/s (a positive value).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace UploadFTP.Core
{
    public class FtpClient
    {
        private const int TIMEOUT = 30000;

        private string address;
        private int port;
        private string username;
        private string password;

        private TcpClient control;
        private Stream controlStream;
        private string reply = "";
        private string currentDirectory = "/";

        public FtpClient()
        {
        }

        public FtpClient(ServerData data)
        {
            ImportServerData(data);
        }

        public bool SecureAuthentication { get; set; }
        public bool LoggedIn { get; private set; }
        public TransferCallBack TransferCall { get; set; }

        /// <summary>
        /// The absolute remote folder, ending with '/'. Before the first login it is the folder
        /// that the login goes to.
        /// </summary>
        public string CurrentDirectory { get { return currentDirectory; } }

        /// <summary>
        /// A changed address or login ends the open session, so the next command logs in with the
        /// new data.
        /// </summary>
        public void ImportServerData(ServerData data)
        {
            bool changed = address != data.FTPAddress || port != data.Port || username != data.Username ||
                password != data.Password || SecureAuthentication != data.SecAuth;
            address = data.FTPAddress;
            port = data.Port;
            username = data.Username;
            password = data.Password;
            SecureAuthentication = data.SecAuth;
            if (changed)
                Close();
        }

        public void Login()
        {
            Close();
            control = new TcpClient();
            control.ReceiveTimeout = TIMEOUT;
            control.SendTimeout = TIMEOUT;
            control.Connect(address, port);
            controlStream = control.GetStream();
            Expect(ReadReply(), 2);
            if (SecureAuthentication)
            {
                Expect(Command("AUTH TLS"), 2);
                controlStream = Secure(controlStream);
            }
            int code = Command("USER " + username);
            if (code / 100 == 3)
                code = Command("PASS " + password);
            Expect(code, 2);
            if (SecureAuthentication)
            {
                Expect(Command("PBSZ 0"), 2);
                Expect(Command("PROT P"), 2);
            }
            Expect(Command("TYPE I"), 2);
            Command("CWD " + currentDirectory);
            currentDirectory = PrintDirectory();
            LoggedIn = true;
        }

        /// <summary>
        /// Safe at any time: a failed QUIT is ignored, and the sockets are freed in any case.
        /// </summary>
        public void Close()
        {
            LoggedIn = false;
            if (control == null)
                return;
            try
            {
                Send("QUIT");
            }
            catch (Exception) { }
            control.Close();
            control = null;
            controlStream = null;
        }

        public void ChangeDir(string dir)
        {
            Run("CWD " + dir, 2);
            currentDirectory = PrintDirectory();
        }

        public void MakeDir(string name)
        {
            Run("MKD " + name, 2);
        }

        public void RemoveDir(string name)
        {
            Run("RMD " + name, 2);
        }

        public void DeleteFile(string name)
        {
            Run("DELE " + name, 2);
        }

        public void RenameFile(string from, string to)
        {
            Run("RNFR " + from, 3);
            Run("RNTO " + to, 2);
        }

        public long GetFileSize(string name)
        {
            Run("SIZE " + name, 2);
            return long.Parse(reply.Substring(4).Trim(), CultureInfo.InvariantCulture);
        }

        public DateTime GetFileDate(string name)
        {
            Run("MDTM " + name, 2);
            string time = reply.Substring(4).Trim();
            return DateTime.ParseExact(time.Substring(0, 14), "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal).ToLocalTime();
        }

        /// <summary>
        /// permissions is the octal value written in decimal digits, so 755 sends SITE CHMOD 755.
        /// </summary>
        public void SetFilePermissions(string name, int permissions)
        {
            Run("SITE CHMOD " + permissions.ToString("000") + " " + name, 2);
        }

        /// <summary>
        /// Lists the current folder. Lines that do not parse, and the "." and ".." entries, are
        /// left out.
        /// </summary>
        public List<FtpFileData> GetFileListEx()
        {
            List<FtpFileData> files = new List<FtpFileData>();
            using (StreamReader data = new StreamReader(OpenData("LIST", 0), Encoding.UTF8))
            {
                string line;
                while ((line = data.ReadLine()) != null)
                {
                    FtpFileData file = FtpFileData.CheckIfWindows(line) ? FtpFileData.ParseWindows(line) : FtpFileData.ParseUnix(line);
                    if (file.Name != "\n" && file.Name != "." && file.Name != "..")
                        files.Add(file);
                }
            }
            Expect(ReadReply(), 2);
            return files;
        }

        /// <summary>
        /// With resume the upload goes on from the size that the remote file already has (APPE);
        /// without it an existing remote file is replaced only when overwrite is true.
        /// </summary>
        public void Upload(string localPath, string remoteName, bool overwrite, bool resume)
        {
            long offset = -1;
            try
            {
                offset = GetFileSize(remoteName);
            }
            catch (Exception) { }
            if (offset >= 0 && !resume && !overwrite)
                return;
            if (!resume)
                offset = 0;
            using (FileStream file = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                offset = Math.Max(0, Math.Min(offset, file.Length));
                file.Seek(offset, SeekOrigin.Begin);
                Transfer(file, (offset > 0 ? "APPE " : "STOR ") + remoteName, offset, file.Length, true);
            }
        }

        /// <summary>
        /// With resume the download goes on from the size that the local file already has (REST);
        /// without it an existing local file is replaced only when overwrite is true.
        /// </summary>
        public void Download(string remoteName, string localPath, bool overwrite, bool resume)
        {
            bool exists = File.Exists(localPath);
            if (exists && !resume && !overwrite)
                return;
            long size = GetFileSize(remoteName);
            long offset = exists && resume ? Math.Min(new FileInfo(localPath).Length, size) : 0;
            using (FileStream file = new FileStream(localPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
            {
                file.SetLength(offset);
                file.Seek(offset, SeekOrigin.Begin);
                Transfer(file, "RETR " + remoteName, offset, size, false);
            }
        }

        /// <summary>
        /// Copies between the file and a data connection opened by command, from offset on (a
        /// download asks the server to restart there). A stop asked for by TransferCall ends the
        /// session, since the server then aborts the transfer.
        /// </summary>
        private void Transfer(FileStream file, string command, long offset, long size, bool uploading)
        {
            TransferData data = new TransferData()
            {
                Transferred = offset, FileSize = size, Offset = offset, TimeOffset = DateTime.Now, IsUploading = uploading
            };
            int answer = Report(ref data);
            if (answer == -3)
                return;
            bool completed = false;
            using (Stream connection = OpenData(command, uploading ? 0 : offset))
            {
                Stream from = uploading ? (Stream)file : connection;
                Stream to = uploading ? connection : (Stream)file;
                byte[] buffer = new byte[8192];
                while (true)
                {
                    // Under a limit each chunk holds about a quarter of a second's worth.
                    int read = from.Read(buffer, 0, answer > 0 ? Math.Min(buffer.Length, answer * 256) : buffer.Length);
                    if (read <= 0)
                    {
                        completed = true;
                        break;
                    }
                    to.Write(buffer, 0, read);
                    data.Transferred += read;
                    answer = Report(ref data);
                    if (answer == -3)
                        break;
                    if (answer > 0)
                    {
                        double wait = (data.Transferred - offset) / (answer * 1024.0) - data.Time.TotalSeconds;
                        if (wait > 0)
                            Thread.Sleep(TimeSpan.FromSeconds(wait));
                    }
                }
            }
            if (completed)
                Expect(ReadReply(), 2);
            else
                Close();
        }

        private int Report(ref TransferData data)
        {
            data.Time = DateTime.Now - data.TimeOffset;
            return TransferCall != null ? TransferCall(data) : -1;
        }

        /// <summary>
        /// Opens a passive data connection and sends command over it; the server's preliminary
        /// reply must be positive.
        /// </summary>
        private Stream OpenData(string command, long rest)
        {
            Run("PASV", 2);
            string[] numbers = reply.Substring(reply.IndexOf('(') + 1).Split(')')[0].Split(',');
            IPAddress host = IPAddress.Parse(string.Join(".", numbers, 0, 4));
            int dataPort = int.Parse(numbers[4]) * 256 + int.Parse(numbers[5]);
            TcpClient data = new TcpClient();
            data.ReceiveTimeout = TIMEOUT;
            data.SendTimeout = TIMEOUT;
            data.Connect(host, dataPort);
            try
            {
                if (rest > 0)
                    Expect(Command("REST " + rest.ToString(CultureInfo.InvariantCulture)), 3);
                Expect(Command(command), 1);
                Stream stream = data.GetStream();
                return SecureAuthentication ? Secure(stream) : stream;
            }
            catch (Exception)
            {
                data.Close();
                throw;
            }
        }

        private Stream Secure(Stream stream)
        {
            SslStream ssl = new SslStream(stream, false, delegate { return true; });
            ssl.AuthenticateAsClient(address);
            return ssl;
        }

        private string PrintDirectory()
        {
            Expect(Command("PWD"), 2);
            int start = reply.IndexOf('"') + 1;
            string dir = reply.Substring(start, reply.LastIndexOf('"') - start).Replace("\"\"", "\"");
            return dir.EndsWith("/") ? dir : dir + "/";
        }

        /// <summary>
        /// Logs in first when needed, then sends the command and checks the first digit of the
        /// reply.
        /// </summary>
        private void Run(string command, int expected)
        {
            if (!LoggedIn)
                Login();
            Expect(Command(command), expected);
        }

        private void Expect(int code, int expected)
        {
            if (code / 100 != expected)
                throw new Exception(reply);
        }

        private int Command(string command)
        {
            Send(command);
            return ReadReply();
        }

        private void Send(string command)
        {
            byte[] line = Encoding.UTF8.GetBytes(command + "\r\n");
            controlStream.Write(line, 0, line.Length);
        }

        /// <summary>
        /// Reads one reply, with all the lines of a multi-line one, and returns its code.
        /// </summary>
        private int ReadReply()
        {
            string line = ReadLine();
            StringBuilder text = new StringBuilder(line);
            if (line.Length > 3 && line[3] == '-')
            {
                string end = line.Substring(0, 3) + " ";
                do
                {
                    line = ReadLine();
                    text.Append('\n').Append(line);
                } while (!line.StartsWith(end));
            }
            reply = text.ToString();
            int code;
            if (line.Length < 3 || !int.TryParse(line.Substring(0, 3), out code))
                throw new IOException(reply);
            return code;
        }

        private string ReadLine()
        {
            List<byte> line = new List<byte>();
            int b;
            while ((b = controlStream.ReadByte()) != '\n')
            {
                if (b < 0)
                    throw new IOException("The server closed the connection.");
                if (b != '\r')
                    line.Add((byte)b);
            }
            return Encoding.UTF8.GetString(line.ToArray());
        }
    }
}
