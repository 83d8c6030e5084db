/*
 * Drives the program's FtpClient against a local test FTP server that the class shares. Each test
 * works in its own subfolder of the server's root. Results are checked both through the client and
 * directly on disk through PathOf. The tests cover refused and accepted logins, a TLS login,
 * listing and parsing of names, sizes and folders, and a new login after Close. They also cover
 * the remote commands for folders, renames, sizes, dates, permissions and deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UploadFTP.Core;
using Xunit;

namespace UploadFTP.Tests
{
    /// <summary>
    /// xUnit creates one FtpServer for all tests in this class and disposes it after them, so tests
    /// must use distinct folder names.
    /// </summary>
    public class FtpClientTests : IClassFixture<FtpServer>
    {
        private readonly FtpServer ftp;

        public FtpClientTests(FtpServer ftp)
        {
            this.ftp = ftp;
        }

        [Fact]
        public void LoginTakesTheServersDataAndReportsARefusal()
        {
            // The wrong password makes the server refuse the login.
            Server server = ftp.NewServer("wrong");
            // A command logs in by itself; the refusal carries the server's reply.
            Exception refused = Assert.ThrowsAny<Exception>(() => server.Client.GetFileListEx());
            // 530 is the FTP reply code for a refused login, and the exception message begins with
            // it.
            Assert.StartsWith("530", refused.Message);
            Assert.False(server.Client.LoggedIn);

            // The same client logs in after ServerInfo is replaced, so the credentials are read
            // from ServerInfo when logging in.
            server.ServerInfo = ftp.Data();
            server.Client.Login();
            Assert.True(server.Client.LoggedIn);
            server.Client.Close();
            Assert.False(server.Client.LoggedIn);
        }

        [Fact]
        public void LoginAndListingOverTls()
        {
            // A second server that requires TLS; disposing it stops it and deletes its folder and
            // certificate files.
            using (FtpServer secure = FtpServer.Secure())
            {
                File.WriteAllText(secure.PathOf("secret.txt"), "over tls");
                FtpClient client = secure.NewServer().Client;
                // SecureAuthentication follows SecAuth, which Data sets from the server's tls
                // flag.
                Assert.True(client.SecureAuthentication);
                client.Login();
                FtpFileData file = Assert.Single(client.GetFileListEx());
                Assert.Equal("secret.txt", file.Name);
                // 8 is the byte length of the text written above.
                Assert.Equal(8, file.Size);
                client.Close();
            }
        }

        [Fact]
        public void ListingGivesNamesSizesFoldersAndFullNames()
        {
            Directory.CreateDirectory(ftp.PathOf("list/sub"));
            File.WriteAllText(ftp.PathOf("list/a.txt"), "abc");
            File.WriteAllBytes(ftp.PathOf("list/b.bin"), new byte[1000]);
            FtpClient client = ftp.NewServer().Client;

            client.ChangeDir("/list/");
            List<FtpFileData> files = client.GetFileListEx().OrderBy(f => f.Name).ToList();

            Assert.Equal(new[] { "a.txt", "b.bin", "sub" }, files.Select(f => f.Name));
            // A folder reports size -1 instead of the size its listing line shows.
            Assert.Equal(new long[] { 3, 1000, -1 }, files.Select(f => f.Size));
            Assert.Equal(new[] { false, false, true }, files.Select(f => f.IsDirectory));
            // CoreThread names each item CurrentDirectory + name, with '/' after a folder.
            Assert.Equal("/list/", client.CurrentDirectory);
            Assert.Equal(new[] { "/list/a.txt", "/list/b.bin", "/list/sub/" },
                files.Select(f => client.CurrentDirectory + (f.IsDirectory ? f.Name + "/" : f.Name)));
            // After a lost session the client logs in again and returns to its folder.
            client.Close();
            // Close ended the session, yet this listing logs in again, changes back to /list/ and
            // still finds all three items.
            Assert.Equal(3, client.GetFileListEx().Count);
            Assert.Equal("/list/", client.CurrentDirectory);
            client.Close();
        }

        [Fact]
        public void RemoteCommandsChangeTheServersFiles()
        {
            Directory.CreateDirectory(ftp.PathOf("cmd"));
            File.WriteAllText(ftp.PathOf("cmd/old.txt"), "hello");
            // A fixed write time lets GetFileDate be compared exactly.
            DateTime written = new DateTime(2020, 5, 6, 7, 8, 9);
            File.SetLastWriteTime(ftp.PathOf("cmd/old.txt"), written);
            FtpClient client = ftp.NewServer().Client;
            client.ChangeDir("/cmd/");

            client.MakeDir("made");
            Assert.True(Directory.Exists(ftp.PathOf("cmd/made")));
            client.RemoveDir("made");
            Assert.False(Directory.Exists(ftp.PathOf("cmd/made")));

            client.RenameFile("old.txt", "new.txt");
            Assert.True(File.Exists(ftp.PathOf("cmd/new.txt")));
            Assert.Equal(5, client.GetFileSize("new.txt"));
            Assert.Equal(written, client.GetFileDate("new.txt"));

            // The mode is passed as the decimal number whose digits are the octal mode, the same
            // form the listing parser returns.
            client.SetFilePermissions("new.txt", 640);
            Assert.Equal(640, client.GetFileListEx().Single(f => f.Name == "new.txt").Permissions);

            client.DeleteFile("new.txt");
            Assert.False(File.Exists(ftp.PathOf("cmd/new.txt")));
            // Deleting the file again is refused with 550, the reply for a file that is
            // unavailable.
            Assert.StartsWith("550", Assert.ThrowsAny<Exception>(() => client.DeleteFile("new.txt")).Message);
            // Changing to a folder that does not exist throws.
            Assert.ThrowsAny<Exception>(() => client.ChangeDir("/missing/"));
            client.Close();
        }
    }
}
