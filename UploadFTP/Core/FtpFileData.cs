/*
 * Parses one line of a server's directory listing into a name, date, permission number, size and
 * directory flag. CheckIfWindows picks the format by the line's first character, then
 * ParseUnix or ParseWindows reads each field by its position, and the name is the rest of the
 * line (for a link, up to " -> "). A value that fails to parse falls
 * back on its own: -1 for size and permissions, MinValue for the date. A line with too few fields
 * yields a Name of "\n", which callers can test for.
 */
namespace UploadFTP.Core
{
    using System;
    using System.Globalization;

    public struct FtpFileData
    {
        public string Name { get; set; }

        public DateTime Date { get; set; }

        public int Permissions { get; set; }

        public long Size { get; set; }

        public bool IsDirectory { get; set; }

        /// <summary>
        /// Turns a nine-character rwx string into its octal digits written as a decimal number.
        /// Each triple maps to hundreds, tens or ones, and each position in a triple weighs 4, 2 or
        /// 1, so "rwxr-x---" gives 700 + 50 + 0 = 750. Any character but '-' counts as set, and any
        /// other length gives -1.
        /// </summary>
        private static int rmodToInt(string rmodstr)
        {
            if (rmodstr.Length != 9)
            {
                return -1;
            }
            int permissions = 0;
            for (int i = 0; i < 9; i++)
            {
                if (rmodstr[i] != '-')
                {
                    permissions += (int)Math.Pow(10.0, 2 - i / 3) * (int)Math.Pow(2.0, 2 - i % 3);
                }
            }
            return permissions;
        }

        /// <summary>
        /// Gives the line from its field-th space-separated field (counted from 0) to its end,
        /// spaces included. A line with fewer fields throws IndexOutOfRangeException.
        /// </summary>
        private static string fieldToEnd(string input, int field)
        {
            int i = 0;
            for (int f = 0; ; f++)
            {
                while (input[i] == ' ')
                {
                    i++;
                }
                if (f == field)
                {
                    return input.Substring(i);
                }
                while (input[i] != ' ')
                {
                    i++;
                }
            }
        }

        /// <summary>
        /// A Windows listing line starts with its date (a digit) and a Unix one with its type
        /// letter, so a leading digit means Windows.
        /// </summary>
        public static bool CheckIfWindows(string input)
        {
            return input.Length > 0 && char.IsDigit(input[0]);
        }

        public static FtpFileData ParseUnix(string input)
        {
            FtpFileData data = new FtpFileData();

            // Expected fields: permissions, links, owner, group, size, month, day, time or year,
            // name.
            string[] source = input.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            try 
            {
                data.IsDirectory = source[0][0] == 'd';
                try
                {
                    data.Permissions = rmodToInt(source[0].Substring(1));
                }
                catch (Exception)
                {
                    data.Permissions = -1;
                }
                try
                {
                    data.Size = data.IsDirectory ? -1 : long.Parse(source[4]);
                }
                catch (Exception)
                {
                    data.Size = -1;
                }
                try
                {
                    // A four-character eighth field is read as the year. A five-character one is
                    // read as hh:mm in the current year, so "14:30" gives hour 14, minute 30.
                    // Month and day (one or two digits) are read together with that year.
                    // Anything else gives MinValue.
                    data.Date = DateTime.ParseExact(source[5] + " " + source[6] + " " + (source[7].Length == 4 ? source[7] : DateTime.Now.Year.ToString()), "MMM d yyyy", CultureInfo.InvariantCulture);
                    if (source[7].Length == 5)
                    {
                        data.Date = new DateTime(DateTime.Now.Year, data.Date.Month, data.Date.Day, int.Parse(source[7].Substring(0, 2)), int.Parse(source[7].Substring(3, 2)), 0);
                    }
                    else if (source[7].Length != 4)
                    {
                        data.Date = DateTime.MinValue;
                    }
                }
                catch (Exception)
                {
                    data.Date = DateTime.MinValue;
                }
                // The name is the rest of the line from the ninth field on, spaces included; a
                // link's name ends where " -> " begins.
                data.Name = fieldToEnd(input, 8);
                if (source[0][0] == 'l')
                {
                    data.Name = data.Name.Split(new string[] { " -> " }, StringSplitOptions.None)[0];
                }
            }
            catch (Exception)
            {
                data.Name = "\n";
                return data;
            }
            return data;
        }

        public static FtpFileData ParseWindows(string input)
        {
            FtpFileData data = new FtpFileData();

            string[] source = input.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                try
                {
                    data.Date = DateTime.ParseExact(source[0] + " " + source[1], "MM-dd-yy h:mmtt", CultureInfo.InvariantCulture);
                }
                catch (Exception)
                {
                    data.Date = DateTime.MinValue;
                }
                // The third field holds either <DIR> or the size in bytes.
                data.IsDirectory = source[2] == "<DIR>";
                try
                {
                    data.Size = data.IsDirectory ? -1 : long.Parse(source[2]);
                }
                catch (Exception)
                {
                    data.Size = -1;
                }
                data.Name = fieldToEnd(input, 3);
                data.Permissions = -1;
            }
            catch (Exception)
            {
                data.Name = "\n";
                return data;
            }
            return data;
        }
    }
}
