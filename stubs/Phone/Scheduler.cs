// Stand-in for the phone's background-agent platform: the scheduler (Microsoft.Phone.Scheduler),
// toasts (Microsoft.Phone.Shell) and the application settings (System.IO.IsolatedStorage).
using System;
using System.Collections.Generic;

namespace Microsoft.Phone.Scheduler
{
    public enum AgentExitReason
    {
        None,
        Completed,
        ExecutionTimeExceeded
    }

    public class ScheduledTask
    {
        public DateTime LastScheduledTime { get; set; }
        public AgentExitReason LastExitReason { get; set; }
    }

    public abstract class ScheduledTaskAgent
    {
        private bool completed;

        protected abstract void OnInvoke(ScheduledTask task);

        protected void NotifyComplete()
        {
            completed = true;
        }

        // The scheduler's part: one run of the agent for the task; true when it called NotifyComplete.
        public bool Run(ScheduledTask task)
        {
            completed = false;
            OnInvoke(task);
            task.LastScheduledTime = DateTime.Now;
            task.LastExitReason = completed ? AgentExitReason.Completed : AgentExitReason.ExecutionTimeExceeded;
            return completed;
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public class ShellToast
    {
        public string Title { get; set; }
        public string Content { get; set; }

        public void Show()
        {
            Console.WriteLine("Toast: " + Title + ": " + Content);
        }
    }
}

namespace System.IO.IsolatedStorage
{
    // Kept in this process's memory.
    public class IsolatedStorageSettings : Dictionary<string, object>
    {
        public static readonly IsolatedStorageSettings ApplicationSettings = new IsolatedStorageSettings();

        public bool TryGetValue<T>(string key, out T value)
        {
            object stored;
            bool found = base.TryGetValue(key, out stored);
            value = found ? (T)stored : default(T);
            return found;
        }

        public void Save()
        {
        }
    }
}
