/*
 * Holds a speed for display and sorting: ToString scales the raw value by 1024 up to three times
 * and picks a unit label, and CompareTo orders speeds by the raw value.
 */
using System;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization.Formatters.Binary;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace UploadFTP
{
    public class TransferSpeed : IComparable<TransferSpeed>
    {
        /// <summary>
        /// Transfer speed - bytes per second
        /// </summary>
        long speed;

        /// <summary>
        /// Units
        /// </summary>
        bool inBytes;

        /// <summary>
        /// Chooses the label set: true starts at b/s and climbs to GB/s, false starts at KB/s and
        /// climbs to TB/s.
        /// </summary>
        public bool InBytes
        {
            get { return inBytes; }
            set { inBytes = value; }
        }

        public override string ToString()
        {
            // Any negative value is shown as infinity, and CompareTo sorts it below every
            // non-negative speed.
            if (speed < 0)
                return "∞";
            else
            {
                double floatingSpeed = speed;
                string measureUnit = inBytes ? "b" : "KB";

                // Each step divides only when the value is strictly above 1024, so 1024 stays
                // "1024 b/s" while 1536 with InBytes becomes 1.5 KB.
                if (floatingSpeed > 1024)
                {
                    floatingSpeed /= 1024;
                    measureUnit = inBytes ? "KB" : "MB";
                }

                if (floatingSpeed > 1024)
                {
                    floatingSpeed /= 1024;
                    measureUnit = inBytes ? "MB" : "GB";
                }

                if (floatingSpeed > 1024)
                {
                    floatingSpeed /= 1024;
                    measureUnit = inBytes ? "GB" : "TB";
                }

                // Values within 0.01 of a whole number print as integers, so 2048 bytes gives "2
                // KB/s"; other values get two decimals padded to width four, such as "1.50 KB/s".
                string value = (Math.Abs((int)floatingSpeed - floatingSpeed) < 0.01
                    ? ((int)floatingSpeed).ToString()
                    : String.Format("{0, 4:f2}", floatingSpeed));

                return value + " " + measureUnit + "/s";
            }
        }
        
        public int CompareTo(TransferSpeed obj)
        {
            if (this.speed > obj.speed)
                return 1;
            else if (this.speed == obj.speed)
                return 0;
            else
                return -1;
        }

        public TransferSpeed(long speed, bool inBytes = false)
        {
            this.speed = speed;
            this.inBytes = inBytes;
        }

        public long Value
        {
            get { return speed; }
            set { speed = value; }
        }
    }
}
