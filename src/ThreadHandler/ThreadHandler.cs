/*
 * Wraps one thread so it can be named, made background and reprioritised before Start, which may
 * run only once.
 */
using System.Threading;
namespace ThreadHandler
{
    public class ThreadHandler
    {
        Thread thread;
        public ThreadHandler(string name, ThreadStart func)
        {
            thread = new Thread(func);
            thread.Name = name;
            // A background thread won't keep the process alive after every foreground thread ends.
            thread.IsBackground = true;
            thread.Priority = ThreadPriority.Normal;
        }
        public void SetThreadPriority(ThreadPriority priority)
        {
            thread.Priority = priority;
        }
        public void Start()
        {
            thread.Start();
        }
    }
}
