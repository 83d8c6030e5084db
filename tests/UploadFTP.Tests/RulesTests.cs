/*
 * Unit tests for the core library's rules. They cover parsing of Unix and Windows listing lines,
 * transfer progress figures, and how speeds, sizes and dates print and sort. They also cover the
 * file list comparer, path splitting, and reading saved setting strings. The last tests look up
 * names and IDs in the program's static server, session and task lists. Those tests add items to
 * the shared collections and remove them in finally blocks, so the lists are left as they were
 * found.
 */
using System;
using System.ComponentModel;
using UploadFTP.Core;
using Xunit;

namespace UploadFTP.Tests
{
    /// <summary>
    /// The rules that listing, sorting, progress and saved settings rest on.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void FtpFileDataReadsUnixAndWindowsLines()
        {
            // The mode, size, date and name are fields split by spaces; a date with a year and no
            // time gives midnight of that day.
            string unix = "-rwxr-xr-x   1 owner    group        1234 Mar 05  2019 run.sh";
            Assert.False(FtpFileData.CheckIfWindows(unix));
            FtpFileData file = FtpFileData.ParseUnix(unix);
            Assert.Equal("run.sh", file.Name);
            Assert.Equal(1234, file.Size);
            // Each group of three flags becomes one digit, so rwxr-xr-x reads as 755, held as a
            // plain int.
            Assert.Equal(755, file.Permissions);
            Assert.Equal(new DateTime(2019, 3, 5), file.Date);
            Assert.False(file.IsDirectory);

            // A time in place of the year means the current year, which is why the expected date
            // uses DateTime.Now.Year.
            FtpFileData folder = FtpFileData.ParseUnix("drwxr-x---   2 owner    group        4096 Dec 01 14:30 sub");
            Assert.True(folder.IsDirectory);
            // A folder's size is -1 even though its line shows 4096.
            Assert.Equal(-1, folder.Size);
            Assert.Equal(750, folder.Permissions);
            Assert.Equal(new DateTime(DateTime.Now.Year, 12, 1, 14, 30, 0), folder.Date);

            // A Windows line starts with a month-day-year date, and CheckIfWindows tells the two
            // formats apart before parsing.
            string windows = "03-05-19  02:30PM              1234 report.doc";
            Assert.True(FtpFileData.CheckIfWindows(windows));
            FtpFileData winFile = FtpFileData.ParseWindows(windows);
            Assert.Equal("report.doc", winFile.Name);
            Assert.Equal(1234, winFile.Size);
            // The two-digit year is read in the 2000s, and 02:30PM becomes 14:30.
            Assert.Equal(new DateTime(2019, 3, 5, 14, 30, 0), winFile.Date);
            // <DIR> in the size column marks a folder.
            Assert.True(FtpFileData.ParseWindows("03-05-19  02:30PM       <DIR>          docs").IsDirectory);

            // Names keep their spaces; a day padded with a space and 29 February read with their year.
            FtpFileData spaced = FtpFileData.ParseUnix("-rw-r--r--  1 ftp ftp  20480 Jul  4  2019 Q4 report  2026.pdf");
            // The name is everything after the date fields, so its doubled spaces and digits
            // survive.
            Assert.Equal("Q4 report  2026.pdf", spaced.Name);
            // The extra space before a one-digit day does not shift the fields.
            Assert.Equal(new DateTime(2019, 7, 4), spaced.Date);
            Assert.Equal("budget plan.xlsx", FtpFileData.ParseWindows("07-04-19  09:15AM   2048 budget plan.xlsx").Name);
            Assert.Equal(new DateTime(2024, 2, 29), FtpFileData.ParseUnix("-rw-r--r--  1 ftp ftp  1 Feb 29  2024 leap").Date);

            // A link's name ends before " -> "; a Windows name of three words is still read as Windows.
            Assert.Equal("latest", FtpFileData.ParseUnix("lrwxrwxrwx 1 ftp ftp 13 Dec 18 13:47 latest -> target doc.txt").Name);
            string threeWords = "07-04-19  09:15AM   4096 my budget plan.xlsx";
            // The parser is chosen by CheckIfWindows, so this checks the detection and the parse
            // together.
            Assert.Equal("my budget plan.xlsx", (FtpFileData.CheckIfWindows(threeWords) ? FtpFileData.ParseWindows(threeWords) : FtpFileData.ParseUnix(threeWords)).Name);

            // A listing's "total" line parses to "\n", which the client leaves out.
            Assert.Equal("\n", FtpFileData.ParseWindows("total 8").Name);
        }

        [Fact]
        public void TransferDataGivesPercentageAndTimeLeft()
        {
            // Percentage is Transferred over FileSize as a whole percent: 50 of 200 gives 25.
            Assert.Equal(25, new TransferData() { Transferred = 50, FileSize = 200 }.Percentage);
            // A zero FileSize gives 0 rather than dividing by zero.
            Assert.Equal(0, new TransferData() { Transferred = 50, FileSize = 0 }.Percentage);

            // 4 KiB in the two seconds since TimeOffset: 2 KiB/s, so 8 KiB left take 4 s.
            TransferData running = new TransferData()
            {
                Transferred = 4096 + 1000, Offset = 1000, FileSize = 4096 + 1000 + 8192, TimeOffset = DateTime.Now.AddSeconds(-2)
            };
            // Only bytes since Offset count, 4096 here, over the seconds since TimeOffset, in KiB
            // per second: 4 KiB over 2 s is 2. The range allows for time passing before the read.
            Assert.InRange(running.CurrentSpeed, 1.9, 2.0);
            // TimeLeft is FileSize minus Transferred, 8192 bytes, divided by the speed; it grows
            // slightly as time passes.
            Assert.InRange(running.TimeLeft.TotalSeconds, 4.0, 4.2);
            // With no time elapsed there is no speed yet, and TimeLeft is zero.
            Assert.Equal(TimeSpan.Zero, new TransferData() { Transferred = 10, FileSize = 100, TimeOffset = DateTime.Now }.TimeLeft);
        }

        [Fact]
        public void SpeedsAndSizesAreShownInTheirUnits()
        {
            // With true the value is in bytes; 1024 itself stays in b/s while 1536 prints as 1.50
            // KB/s with two decimals.
            Assert.Equal("1024 b/s", new TransferSpeed(1024, true).ToString());
            Assert.Equal("1.50 KB/s", new TransferSpeed(1536, true).ToString());
            // With false the value is already in KB, so 2048 prints as 2 MB/s, and a whole number
            // prints without decimals.
            Assert.Equal("2 MB/s", new TransferSpeed(2048, false).ToString());
            // -1 stands for an unlimited speed; it prints as ∞ and sorts below 0.
            Assert.Equal("∞", new TransferSpeed(-1).ToString());
            Assert.True(new TransferSpeed(-1).CompareTo(new TransferSpeed(0)) < 0);

            Assert.Equal("1.50 KB", new FileSize(1536, true).ToString());
            Assert.Equal("3 MB", new FileSize(3 * 1024, false).ToString());
            // -1, the size the parser gives a folder, prints as an empty string.
            Assert.Equal("", new FileSize(-1, true).ToString());
            Assert.True(new FileSize(2).CompareTo(new FileSize(1)) > 0);
        }

        [Fact]
        public void FileDateTimeSortsShownDatesFirst()
        {
            // DateTime.MinValue stands for no date: it prints empty and sorts after real dates,
            // from either side of the comparison.
            FileDateTime none = new FileDateTime(DateTime.MinValue);
            FileDateTime early = new FileDateTime(new DateTime(2012, 1, 1));
            FileDateTime late = new FileDateTime(new DateTime(2012, 6, 1));
            Assert.Equal("", none.ToString());
            Assert.True(early.CompareTo(late) < 0);
            Assert.True(early.CompareTo(none) < 0);
            Assert.True(none.CompareTo(late) > 0);
            Assert.Equal(0, none.CompareTo(new FileDateTime(DateTime.MinValue)));
        }

        [Fact]
        public void FileComparerKeepsParentFirstAndFoldersBeforeFiles()
        {
            // [..] is the parent-folder entry.
            FileData parent = new FileData() { Name = "[..]", IsFolder = true };
            FileData folder = new FileData() { Name = "b", IsFolder = true };
            FileData file = new FileData() { Name = "a", Size = new FileSize(5), Date = new FileDateTime(DateTime.MinValue) };
            FileData big = new FileData() { Name = "c", Size = new FileSize(9), Date = new FileDateTime(DateTime.MinValue) };
            FileComparer comparer = new FileComparer() { SortBy = "Name" };
            // A folder comes before a file even when the file's name sorts first.
            Assert.True(comparer.Compare(folder, file) < 0);
            Assert.True(comparer.Compare(file, big) < 0);

            comparer.SortDirection = ListSortDirection.Descending;
            // The parent entry stays first after switching to descending order.
            Assert.True(comparer.Compare(parent, folder) < 0);
            // Names reverse in descending order, so a now comes after c.
            Assert.True(comparer.Compare(file, big) > 0);

            comparer.SortBy = "Size";
            // By size, descending, the larger file comes first, while the parent still sorts ahead
            // of other folders.
            Assert.True(comparer.Compare(big, file) < 0);
            Assert.True(comparer.Compare(folder, parent) > 0);
        }

        [Fact]
        public void PathsSplitIntoParentAndName()
        {
            // A parent keeps its trailing separator, and a path ending in a separator is a folder
            // whose parent is one level up.
            Assert.Equal("/a/b/", FileData.GetParentDirectory("/a/b/c.txt"));
            Assert.Equal("/a/", FileData.GetParentDirectory("/a/b/"));
            Assert.Equal("/", FileData.GetParentDirectory("/a"));
            // Backslash paths split the same way.
            Assert.Equal(@"C:\dir\", FileData.GetParentDirectory(@"C:\dir\file.txt"));
            Assert.Equal("b", FileData.ExtractFileName("/a/b/"));
            // true drops the extension from the name.
            Assert.Equal("file", FileData.ExtractFileName(@"C:\dir\file.txt", true));
        }

        [Fact]
        public void SettingsConverterReadsSavedStrings()
        {
            // TRUE reads as true, so case is ignored, while any other word, such as yes, reads as
            // false.
            Assert.True(SettingsConverter.StringToBool("TRUE"));
            Assert.False(SettingsConverter.StringToBool("false"));
            Assert.False(SettingsConverter.StringToBool("yes"));
            Assert.Equal(ListSortDirection.Descending, SettingsConverter.StringToDirection("Descending"));
            // Descending gives descending order, but a short form such as desc gives Ascending.
            Assert.Equal(ListSortDirection.Ascending, SettingsConverter.StringToDirection("desc"));
            // Callers must pass a string: null throws NullReferenceException.
            Assert.Throws<NullReferenceException>(() => SettingsConverter.StringToBool(null));
        }

        [Fact]
        public void ServerDataSetPropertyReadsEachField()
        {
            int changes = 0;
            // PropertyChanged is a callback, counted here to see which fields raise it.
            ServerData data = new ServerData() { PropertyChanged = () => changes++ };
            data.SetProperty("Port", "2121");
            data.SetProperty("SecAuth", "True");
            data.SetProperty("FTPAddress", "ftp.example.org");
            // Port, SecAuth and FTPAddress each raise the callback once.
            Assert.Equal(3, changes);
            data.SetProperty("IsQuick", "true");
            data.SetProperty("ID", "5");
            // IsQuick and ID are set without raising the callback, though IsQuick is still stored.
            Assert.Equal(3, changes);
            Assert.Equal(2121, data.Port);
            Assert.True(data.SecAuth);
            Assert.True(data.IsQuick);
            Assert.Equal("ftp.example.org", data.FTPAddress);
            // Port is parsed as an int, so text that is not a number throws FormatException.
            Assert.Throws<FormatException>(() => data.SetProperty("Port", "abc"));
        }

        [Fact]
        public void NamesAreUniqueByExactMatch()
        {
            // A name must match exactly to count as taken: a change of case or a trailing space
            // leaves it unique.
            SyncSession session = new SyncSession() { Name = "Session 1" };
            STask task = new STask() { Name = "Task 1" };
            Server server = new Server(3) { ServerInfo = new ServerData() { ServerName = "Home" } };
            // These lists are static and shared across tests, so the items are removed again in
            // finally.
            SyncSessionsList.Sessions.Add(session);
            Scheduler.Scheduler.Tasks.Add(task);
            ServerList.Servers.Add(server);
            try
            {
                Assert.False(SyncSessionsList.IsUnique("Session 1"));
                Assert.True(SyncSessionsList.IsUnique("session 1"));
                Assert.False(Scheduler.Scheduler.IsUnique("Task 1"));
                Assert.True(Scheduler.Scheduler.IsUnique("Task 1 "));
                Assert.False(ServerList.IsUnique("Home"));
                Assert.True(ServerList.IsUnique("HOME"));
            }
            finally
            {
                SyncSessionsList.Sessions.Remove(session);
                Scheduler.Scheduler.Tasks.Remove(task);
                ServerList.Servers.Remove(server);
                task.CleanUp();
            }
        }

        [Fact]
        public void ServerListFindsServersByIDNameAndIndex()
        {
            Server first = new Server(4) { ServerInfo = new ServerData() { ServerName = "First" } };
            Server second = new Server(9) { ServerInfo = new ServerData() { ServerName = "Second" } };
            ServerList.Servers.Add(first);
            ServerList.Servers.Add(second);
            try
            {
                // IDtoIndex turns an ID into the server's position in the shared list, which is
                // not the ID itself.
                int index = ServerList.IDtoIndex(9);
                Assert.Same(second, ServerList.GetServerLink(index));
                Assert.Same(second, ServerList.byID(9));
                Assert.Same(first, ServerList.byName("First"));
                // An ID or name that is not in the list gives null, and IDtoIndex gives -1.
                Assert.Null(ServerList.byID(5));
                Assert.Null(ServerList.byName("Third"));
                Assert.Equal(-1, ServerList.IDtoIndex(5));
            }
            finally
            {
                ServerList.Servers.Remove(first);
                ServerList.Servers.Remove(second);
            }
        }
    }
}
