/*
 * Runs TransferThread against the shared FtpServer fixture and checks the resulting bytes on disk.
 * Each test writes a seeded random 300 KiB payload, either locally or into the server's directory,
 * and starts a transfer through the Start helper. It then polls with FtpServer.WaitFor and
 * compares files. The fixture is shared by every test in the class, so each test uses its own
 * remote name. The pause tests use a speed limit so there is time to interrupt midway, and they
 * expect Resume to continue from the partial file's length.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace UploadFTP.Tests
{
    /// <summary>
    /// Transfers run as TransferQueue starts them: new TransferThread(...), then Start(false).
    /// </summary>
    public class TransferThreadTests : IClassFixture<FtpServer>, IDisposable
    {
        /// <summary>
        /// Big enough that at the 100 KiB/s limit a transfer lasts at least three seconds, leaving
        /// room to pause after 50 KiB.
        /// </summary>
        private const int SIZE = 300 * 1024;

        private readonly FtpServer ftp;
        /// <summary>
        /// xUnit builds a new instance per test, so every test gets its own local path, which
        /// Dispose removes.
        /// </summary>
        private readonly string local = Path.Combine(Path.GetTempPath(), "local-" + Guid.NewGuid().ToString("N"));
        private readonly byte[] content = new byte[SIZE];

        public TransferThreadTests(FtpServer ftp)
        {
            this.ftp = ftp;
            // The fixed seed makes the payload repeatable, and random bytes make any misplaced
            // chunk after a resume fail the comparison.
            new Random(7).NextBytes(content);
        }

        public void Dispose()
        {
            File.Delete(local);
        }

        /// <summary>
        /// Each call takes a fresh server entry from the fixture, so transfers share no connection
        /// state.
        /// </summary>
        private TransferThread Start(string remoteName, bool uploading, bool overwrite = true, int speedLimit = -1)
        {
            TransferThread t = new TransferThread(ftp.NewServer(), local, remoteName, uploading, overwrite, speedLimit, null);
            t.Start(false);
            return t;
        }

        [Fact]
        public void UploadAndDownloadArriveWhole()
        {
            File.WriteAllBytes(local, content);
            TransferThread upload = Start("/whole.bin", true);
            FtpServer.WaitFor(() => upload.Finished);
            Assert.Equal(content, File.ReadAllBytes(ftp.PathOf("whole.bin")));

            // Removing the upload source means the download has to recreate the file from the
            // server's copy.
            File.Delete(local);
            TransferThread download = Start("/whole.bin", false);
            FtpServer.WaitFor(() => download.Finished);
            Assert.Equal(content, File.ReadAllBytes(local));
            Assert.Equal(100, download.Data.Percentage);
        }

        [Fact]
        public void PausedUploadResumesToTheWholeFile()
        {
            File.WriteAllBytes(local, content);
            TransferThread t = Start("/paused.bin", true, true, 100);
            // Waiting past 50 KiB ensures the pause lands partway through, not before the first
            // byte.
            FtpServer.WaitFor(() => t.Data.Transferred > 50 * 1024);
            t.Pause();
            Assert.True(t.Paused);
            // After the paused run and its cancel timer have ended.
            System.Threading.Thread.Sleep(2000);
            long kept = new FileInfo(ftp.PathOf("paused.bin")).Length;
            // A partial file is required, because an empty or complete file would not show that
            // resuming continues from an offset.
            Assert.InRange(kept, 1, SIZE - 1);
            t.Resume();
            FtpServer.WaitFor(() => t.Finished);
            // The offset matching the partial length shows the transfer resumed where it stopped
            // rather than starting over.
            Assert.Equal(kept, t.Data.Offset);
            Assert.Equal(content, File.ReadAllBytes(ftp.PathOf("paused.bin")));
        }

        [Fact]
        public void PausedDownloadResumesToTheWholeFile()
        {
            File.WriteAllBytes(ftp.PathOf("pausedown.bin"), content);
            TransferThread t = Start("/pausedown.bin", false, true, 100);
            FtpServer.WaitFor(() => t.Data.Transferred > 50 * 1024);
            t.Pause();
            System.Threading.Thread.Sleep(2000);
            long kept = new FileInfo(local).Length;
            Assert.InRange(kept, 1, SIZE - 1);
            t.Resume();
            FtpServer.WaitFor(() => t.Finished);
            Assert.Equal(kept, t.Data.Offset);
            Assert.Equal(content, File.ReadAllBytes(local));
        }

        /// <summary>
        /// A port that relays each control connection to the test server, two seconds late, so
        /// that every login takes that long.
        /// </summary>
        private int SlowLoginPort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The accept loop never ends, and marking the thread as background keeps it from
            // holding the test process open.
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Task.Run(() =>
                    {
                        using (client)
                        using (TcpClient server = new TcpClient("127.0.0.1", ftp.Port))
                        {
                            // Sleeping before relaying anything delays the server's greeting,
                            // which stretches each login by two seconds.
                            Thread.Sleep(2000);
                            // This copy is started but not awaited, so both directions flow while
                            // the next line blocks until the server side closes.
                            client.GetStream().CopyToAsync(server.GetStream());
                            server.GetStream().CopyTo(client.GetStream());
                        }
                    });
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        [Fact]
        public void TransferStartedPausedWaitsForResume()
        {
            File.WriteAllBytes(local, content);
            ServerData data = ftp.Data();
            data.Port = SlowLoginPort();
            TransferThread t = new TransferThread(new Server(1) { ServerInfo = data }, local, "/startpaused.bin", true, true);
            t.Start(true);
            // The pause's cancel comes during the login; the watchdog (8.5 s) must not run it again.
            Thread.Sleep(12000);
            // Still paused after twelve seconds, with no remote file, shows the upload never began
            // on its own.
            Assert.True(t.Paused);
            Assert.False(File.Exists(ftp.PathOf("startpaused.bin")));
            t.Resume();
            FtpServer.WaitFor(() => t.Finished);
            Assert.Equal(content, File.ReadAllBytes(ftp.PathOf("startpaused.bin")));
        }

        [Fact]
        public void StoppedTransferStaysUnfinished()
        {
            File.WriteAllBytes(local, content);
            TransferThread t = Start("/stopped.bin", true, true, 50);
            FtpServer.WaitFor(() => t.Data.Transferred > 0);
            t.Stop();
            // Stop is expected to mark the transfer finished at once, without waiting for the
            // worker.
            Assert.True(t.Finished);
            System.Threading.Thread.Sleep(2000);
            // A partial remote file after the wait shows a stopped transfer is not completed
            // afterwards.
            Assert.InRange(new FileInfo(ftp.PathOf("stopped.bin")).Length, 1, SIZE - 1);
        }

        [Fact]
        public void ExistingTargetWithoutOverwriteStaysAsItWas()
        {
            File.WriteAllBytes(local, content);
            File.WriteAllText(ftp.PathOf("kept.txt"), "old");
            // With overwrite false, the existing target must be left alone.
            TransferThread t = Start("/kept.txt", true, false);
            FtpServer.WaitFor(() => t.Finished);
            Assert.Equal("old", File.ReadAllText(ftp.PathOf("kept.txt")));
        }

        [Fact]
        public void SpeedLimitHoldsTheTransferBack()
        {
            File.WriteAllBytes(local, content);
            // Timing starts before login, so the three-second bound remains a lower limit on the
            // transfer itself.
            Stopwatch watch = Stopwatch.StartNew();
            TransferThread t = Start("/limited.bin", true, true, 100);
            FtpServer.WaitFor(() => t.Finished);
            // 300 KiB at 100 KiB/s take three seconds at least.
            Assert.True(watch.Elapsed.TotalSeconds >= 3.0, watch.Elapsed.ToString());
            Assert.Equal(content, File.ReadAllBytes(ftp.PathOf("limited.bin")));
        }
    }
}
