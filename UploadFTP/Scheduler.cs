/*
 * Holds the shared list of scheduled tasks and checks that a task name is not already taken.
 */
using System.Collections.Generic;

namespace UploadFTP.Scheduler
{
    static public class Scheduler
    {
        static List<STask> tasks = new List<STask>();

        static public List<STask> Tasks { get { return tasks; } }

        /// <summary>
        /// Uses an exact, case-sensitive match on Name.
        /// </summary>
        static public bool IsUnique(string taskName)
        {
            foreach (STask task in tasks)
            {
                if (task.Name == taskName)
                    return false;
            }

            return true;
        }
    }
}
