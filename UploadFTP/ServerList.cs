/*
 * Holds every server in one static list that all windows share for the life of the process, and
 * finds a server by its ID, its name or its position.
 */
using System.Collections.Generic;

namespace UploadFTP
{
    public static class ServerList
    {
        private static List<Server> servers = new List<Server>();
        public static List<Server> Servers { get { return servers; } }

        /// <summary>
        /// True until SyncCenter has shown its hint once.
        /// </summary>
        private static bool showUIHint = true;
        public static bool ShowUIHint { get { return showUIHint; } set { showUIHint = value; } }

        public static int ServersCount { get { return servers.Count; } }

        public static Server GetServerLink(int index)
        {
            return servers[index];
        }

        /// <summary>
        /// Returns null when no server has this ID.
        /// </summary>
        public static Server byID(int id)
        {
            foreach (Server s in servers)
                if (s.ID == id)
                    return s;
            return null;
        }

        /// <summary>
        /// Returns null when no server has this name.
        /// </summary>
        public static Server byName(string name)
        {
            foreach (Server s in servers)
                if (s.ServerInfo.ServerName == name)
                    return s;
            return null;
        }

        /// <summary>
        /// Returns -1 when no server has this ID.
        /// </summary>
        public static int IDtoIndex(int id)
        {
            for (int i = 0; i < servers.Count; i++)
                if (servers[i].ID == id)
                    return i;
            return -1;
        }

        /// <summary>
        /// Names are compared with ==, which is ordinal and case-sensitive, as for sync sessions
        /// and tasks.
        /// </summary>
        public static bool IsUnique(string serverName)
        {
            return byName(serverName) == null;
        }
    }
}
