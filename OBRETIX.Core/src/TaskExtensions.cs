using System.Threading.Tasks;

namespace OBRETIX.Core
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Runs a task without awaiting it. A fault is observed so it never surfaces as an
        /// unobserved task exception.
        /// </summary>
        public static void Forget(this Task task)
        {
            task.ContinueWith(t => { var ignored = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
