/*
 * Holds one task identifier string that can be set and read from different threads.
 */
namespace SoftwareInspect
{
    public class TaskIdManager
    {
        private string taskId;

        public void SetTaskId(string taskId)
        {
            lock (lck)
            {
                this.taskId = taskId;
            }
        }

        public string GetTaskId()
        {
            return taskId;
        }

        private object lck = new object();
    }
}
