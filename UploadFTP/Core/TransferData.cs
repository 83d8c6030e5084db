/*
 * Tracks one transfer's progress and derives its percentage, speed and time left; speed counts
 * only the bytes sent since Offset over the seconds since TimeOffset.
 */
namespace UploadFTP.Core
{
    using System;

    public struct TransferData
    {
        public long Transferred { get; set; }
        public long FileSize { get; set; }
        public TimeSpan Time { get; set; }
        /// <summary>
        /// Remaining bytes are cut to whole KiB before dividing by the speed: 8192 bytes left at 2
        /// KiB/s gives 4 seconds, while under 1024 bytes left, or no speed yet, gives zero.
        /// </summary>
        public TimeSpan TimeLeft
        {
            get
            {
                double kbLeft = (this.FileSize - this.Transferred) / 1024;
                if (kbLeft <= 0.0 || this.CurrentSpeed <= 0.0)
                {
                    return TimeSpan.FromSeconds(0.0);
                }
                return TimeSpan.FromSeconds(kbLeft / this.CurrentSpeed);
            }
        }
        public DateTime TimeOffset { get; set; }
        public long Offset { get; set; }
        public int Percentage
        {
            get
            {
                if (this.FileSize == 0L)
                {
                    return 0;
                }
                return (int)((double)this.Transferred / this.FileSize * 100.0);
            }
        }
        public bool IsUploading { get; set; }
        /// <summary>
        /// Bytes are cut to whole KiB first, so 5120 bytes past Offset over 2 seconds gives 5 / 2 =
        /// 2.5 KiB/s.
        /// </summary>
        public double CurrentSpeed
        {
            get
            {
                TimeSpan span = DateTime.Now - this.TimeOffset;
                if (span.TotalSeconds == 0.0)
                {
                    return 0.0;
                }
                return (this.Transferred - this.Offset) / 1024 / span.TotalSeconds;
            }
        }
    }
}
