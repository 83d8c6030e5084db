/*
 * Holds every synchronization session in one static list that all windows share for the life of
 * the process.
 */
namespace UploadFTP {
    using System.Collections.Generic;
    using UploadFTP.Core;
    using System.Runtime.CompilerServices;
    using System.Windows;
    using System.Xml.Serialization;
    using System.Security;
    using System.Windows.Controls;

	public static class SyncSessionsList {
        public static List<SyncSession> Sessions = new List<SyncSession>();  
    }
}
