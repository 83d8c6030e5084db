/*
 * Orders FileData rows for a list view using the SortBy column and SortDirection inherited from
 * ListViewCustomComparer. The parent-folder entry "[..]" is settled before any column is read, so
 * it sorts first in either direction. Name is also used for any unknown column.
 */
using System;
using System.ComponentModel;

namespace UploadFTP
{
    public class FileComparer : ListViewCustomComparer<FileData>
    {
        public override int Compare(FileData x, FileData y)
        {
            int res;
            try
            {
                //[..] in remote list on FTP is always kept first.
                if (x.Name == "[..]" && y.Name == "[..]")
                    return (0);

                if (x.Name == "[..]")
                    return (-1);
                
                if (y.Name == "[..]")
                    return (1);
                
                // Only the Name sort groups folders ahead of files; Date and Size compare values
                // alone, so folders and files mix.
                switch (SortBy)
                {
                    case "Name":
                    default:
                        res = 0;
                        // XOR is false when both entries are folders or both are files, so names
                        // are compared only within one kind. Example: a folder against a file
                        // gives -1 ascending, then 1 descending, which puts folders last.
                        if (!(x.IsFolder ^ y.IsFolder))
                        {    // all folders or files
                            res = x.Name.CompareTo(y.Name);
                        }
                        else if(x.IsFolder)
                        {
                            res = -1;
                        }
                        else if(y.IsFolder)
                        {
                            res = 1;
                        }
                        if (this.SortDirection.Equals(ListSortDirection.Ascending))
                            return (res);
                        else
                            return ((-1) * res);
                    case "Date":
                        if (this.SortDirection.Equals(ListSortDirection.Ascending))
                            return x.Date.CompareTo(y.Date);
                        else
                            return (-1) * x.Date.CompareTo(y.Date);
                    case "Size":
                        if (this.SortDirection.Equals(ListSortDirection.Ascending))
                            return x.Size.CompareTo(y.Size);
                        else
                            return (-1) * x.Size.CompareTo(y.Size);
                }
            }
            catch (Exception)
            {
                // Any exception during a comparison makes the pair count as equal rather than
                // breaking the sort.
                res = 0;
            }
            return (res);
        }
    }
}
