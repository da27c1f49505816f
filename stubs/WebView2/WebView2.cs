// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2.WinForms.WebView2), written from this project's
// callers. Edge's engine can't run here: the control is a plain WinForms control whose CoreWebView2 shows nothing.
// The host finds the open controls through Open, to post messages as their page would.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private static readonly List<WebView2> open = new List<WebView2>();

        public WebView2()
        {
            lock (open) open.Add(this);
        }

        /// <summary>Null until EnsureCoreWebView2Async has run.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                _ = Handle; // events are delivered on the thread that owns the control
                CoreWebView2 = new CoreWebView2(this);
                ThreadContext.Install(); // the callers' awaits come back to this thread
            }
            return Task.CompletedTask;
        }

        /// <summary>Stand-in only: the controls created and not yet disposed, oldest first.</summary>
        public static IList<WebView2> Open { get { lock (open) return open.ToList(); } }

        protected override void Dispose(bool disposing)
        {
            lock (open) open.Remove(this);
            base.Dispose(disposing);
        }
    }
}
