/*
 * One request that a Server builds and CoreThread carries out. Every request gets its own ID, the
 * number that Server's methods return and CoreThread.CancelRequest takes. TryNumber counts how
 * often CoreThread has queued it.
 */
using System.Threading;

namespace UploadFTP.Core
{
    public class FTPRequest
    {
        private static int lastID = 0;

        public FTPRequest()
        {
            ID = Interlocked.Increment(ref lastID);
        }

        public int ID { get; private set; }
        public RequestType Type { get; set; }
        public Server Sender { get; set; }
        public string LocalName { get; set; }
        public string RemoteName { get; set; }
        public string NewName { get; set; }
        public object Tag { get; set; }
        public OnRequestComplete OnComplete { get; set; }
        public OnRequestComplete OnCompleteTransfer { get; set; }
        public bool ByUser { get; set; }
        public bool IgnoreCache { get; set; }
        public FileProperties Properties { get; set; }
        public int TryNumber { get; private set; }

        public void IncreaseTry()
        {
            TryNumber++;
        }
    }
}
