// For Mono: its WindowsBase has no Dispatcher.Invoke(Action), and its Invoke from another thread
// waits on the calling thread's own dispatcher, which nothing wakes. Runs the action at once on
// the dispatcher's thread; from another thread, queues it there and waits for it, passing on what
// it throws, as Invoke does.
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Threading;

public static class DispatcherExtensions
{
    public static void Invoke(this Dispatcher dispatcher, Action action)
    {
        if (dispatcher.CheckAccess())
        {
            action();
            return;
        }
        Exception thrown = null;
        using (var done = new ManualResetEvent(false))
        {
            dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() =>
            {
                try { action(); }
                catch (Exception e) { thrown = e; }
                finally { done.Set(); }
            }));
            done.WaitOne();
        }
        if (thrown != null) ExceptionDispatchInfo.Capture(thrown).Throw();
    }
}
