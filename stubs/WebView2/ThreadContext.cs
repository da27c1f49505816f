// Part of the stand-in for the WebView2 browser control, written from this project's callers. The browser raises its
// events on the thread that owns the control, and the awaits in the handlers come back to that thread. On Mono the
// WindowsFormsSynchronizationContext (also the one Application.Run sets on a thread without one) posts to the first UI
// thread whichever thread it was made on, so the stand-in puts this context in its place while its callers run.
using System;
using System.Threading;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    internal sealed class ThreadContext : SynchronizationContext
    {
        [ThreadStatic] private static ThreadContext thisThread;
        private readonly Control marshal = new Control();

        private ThreadContext()
        {
            _ = marshal.Handle; // made on the thread it posts to
        }

        private static bool Replaces(SynchronizationContext context) => context == null || context is WindowsFormsSynchronizationContext;

        /// <summary>Makes this thread's context current (in place of Mono's WinForms one).</summary>
        public static void Install()
        {
            if (Replaces(Current)) SetSynchronizationContext(thisThread ?? (thisThread = new ThreadContext()));
        }

        /// <summary>Runs the action with this thread's context current.</summary>
        public static void Run(Action action)
        {
            var previous = Current;
            Install();
            try { action(); }
            finally { SetSynchronizationContext(previous); }
        }

        public override void Post(SendOrPostCallback d, object state) => marshal.BeginInvoke((Action)(() => Run(() => d(state))));
        public override void Send(SendOrPostCallback d, object state) => marshal.Invoke((Action)(() => Run(() => d(state))));
        public override SynchronizationContext CreateCopy() => this;
    }
}
